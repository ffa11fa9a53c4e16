/*
 * Wraps an OpenGL uniform buffer that is tied to a glsl block by name and binding point.
 * CreateWithType sizes a managed T[] and the GL storage from the byte size of T, then allocates
 * the storage and binds it. BindToProgram points a program's block at the same binding. The Update
 * overloads copy a struct, an object or the whole managed array into the buffer, while CopyToIndex
 * and CopyFromIndex move one item's values into or out of the managed array.
 */
using OpenTK.Graphics.OpenGL;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Vintagestory.API.Client;
using Vintagestory.API.Util;

namespace RenriLia.Utils;

/// <summary>
/// UniformBufferObject that corresponds to a block within glsl, by name.
/// </summary>
internal class NamedUBO : UBORef
{
	public Array Data { get; private set; }
	public int ItemCount { get; private set; }
	public int ValueCount { get; private set; }
	public int ValuesPerItem { get; private set; }
	public int BufferSize { get; private set; }
	public string BlockName { get; private set; }
	/// <summary>
	/// Only CreateBuffer reads this, and DynamicStorageBit is what lets the NamedBufferSubData
	/// calls in Update write to the immutable storage. CreateWithType allocates at once, so a later
	/// change here takes effect only on another CreateBuffer call.
	/// </summary>
	public BufferStorageFlags bufferStorageFlags { get; set; } = BufferStorageFlags.DynamicStorageBit;
	public int Binding { get; set; }
	public static NamedUBO CreateWithType<T>(int bindingPoint, string blockName, int count, int valuesPerItem = 1)
	{
		NamedUBO ubo = new()
		{
			BlockName = blockName,
			Binding = bindingPoint,
			Size = Marshal.SizeOf<T>(),
			ItemCount = count,
			ValuesPerItem = valuesPerItem
		};
		// Example: count 4, valuesPerItem 2 and a 16-byte T give ValueCount 8 and BufferSize 128
		// bytes.
		ubo.ValueCount = ubo.ItemCount * ubo.ValuesPerItem;
		ubo.Data = new T[ubo.ValueCount];
		ubo.BufferSize = ubo.Size * ubo.ValueCount;
		ubo.CreateBuffer();
		return ubo;
	}

	public void CreateBuffer()
	{
		GL.CreateBuffers(1, out Handle);
		// The storage starts with no data and cannot be resized afterwards.
		GL.NamedBufferStorage(Handle, BufferSize, 0, bufferStorageFlags);
		GL.BindBufferBase(BufferRangeTarget.UniformBuffer, Binding, Handle);
	}

	public void BindToProgram(int program)
	{
		int index = GL.GetUniformBlockIndex(program, BlockName);
		// -1 means the program has no active block of that name, and such a program is left
		// unbound.
		if (index != -1) GL.UniformBlockBinding(program, index, Binding);
	}

	public override void Bind()
	{
		GL.BindBuffer(BufferTarget.UniformBuffer, Handle);
		GL.BindBufferBase(BufferRangeTarget.UniformBuffer, Binding, Handle);
	}

	public override void Unbind() => GL.BindBuffer(BufferTarget.UniformBuffer, 0);

	public override void Update<T>(T data)
	{
		// Size is the byte size of one value type from creation, so the struct must match it
		// exactly.
		if (Unsafe.SizeOf<T>() != Size)
		{
			throw new ArgumentException($"Supplied struct must be of byte size {Size} but has size {Unsafe.SizeOf<T>()}");
		}

		using (GCHandleProvider handleProvider = new(data))
		{
			GL.NamedBufferSubData(Handle, 0, Size, handleProvider.Pointer);
		}
	}

	/// <summary>
	/// The offset and size are byte counts into the buffer, and the struct still has to match Size.
	/// </summary>
	public override void Update<T>(T data, int offset, int size)
	{
		if (Unsafe.SizeOf<T>() != Size)
		{
			throw new ArgumentException($"Supplied struct must be of byte size {Size} but has size {Unsafe.SizeOf<T>()}");
		}

		using (GCHandleProvider handleProvider = new(data))
		{
			GL.NamedBufferSubData(Handle, offset, size, handleProvider.Pointer);
		}
	}

	public override void Update(object data, int offset, int size)
	{
		GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
		IntPtr vhandle = handle.AddrOfPinnedObject();
		GL.NamedBufferSubData(Handle, offset, size, vhandle);
		handle.Free();
	}

	/// <summary>
	/// Pins the managed array so it stays in place during the copy, uploads all of it, then frees
	/// the handle.
	/// </summary>
	public void Update()
	{
		GCHandle handle = GCHandle.Alloc(Data, GCHandleType.Pinned);
		IntPtr vhandle = handle.AddrOfPinnedObject();
		GL.NamedBufferSubData(Handle, 0, BufferSize, vhandle);
		handle.Free();
	}

	/// <summary>
	/// An item index maps to the values starting at index*ValuesPerItem, and data may not be longer
	/// than ValuesPerItem.
	/// </summary>
	public void CopyToIndex<T>(int index, Span<T> data) =>
		data.CopyTo((Data as T[]).AsSpan(index * ValuesPerItem, ValuesPerItem));

	/// <summary>
	/// output must hold at least ValuesPerItem values.
	/// </summary>
	public void CopyFromIndex<T>(int index, ref Span<T> output) =>
		(Data as T[]).AsSpan(index * ValuesPerItem, ValuesPerItem).CopyTo(output);

	/// <summary>
	/// The buffer contents are undefined until the next upload.
	/// </summary>
	public void Invalidate() => GL.InvalidateBufferData(Handle);
}

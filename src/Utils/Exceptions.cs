namespace RenriLia.Utils;

/// <summary>
/// Thrown if attempting to load a framebuffer with (color bufferCount, has depth attachment)
/// that isn't supported by the underlying api.<br />
/// Usually means the wrong color attachment format was specified.
/// </summary>
public class IncompleteFramebufferException : Exception
{
	/// <summary>
	/// All exception types here only forward to the base constructors; they exist so callers can
	/// catch each failure kind separately.
	/// </summary>
	public IncompleteFramebufferException() : base()
	{ }

	/// <summary>
	/// The message should name the attachment setup that failed so the bad format can be found.
	/// </summary>
	public IncompleteFramebufferException(string message) : base(message)
	{ }

	public IncompleteFramebufferException(string message, Exception innerException) : base(message, innerException)
	{ }
}

/// <summary>
/// Thrown if attempting to load a shader that cannot compile.<br />
/// Usually means there is a mistake in the loaded glsl.
/// </summary>
public class ShaderCompileException : Exception
{
	public ShaderCompileException() : base()
	{ }

	/// <summary>
	/// Pass the compiler info log as the message so the glsl error is visible.
	/// </summary>
	public ShaderCompileException(string message) : base(message)
	{ }

	public ShaderCompileException(string message, Exception innerException) : base(message, innerException)
	{ }
}

/// <summary>
/// Thrown if attempting to load a shader that cannot link.<br />
/// Usually means that uniforms within the attached shaders differ or are missing.<br />
/// Half uniforms that differ only by precision specifier will not always cause a linker error.
/// </summary>
public class ShaderLoadException : Exception
{
	public ShaderLoadException() : base()
	{ }

	/// <summary>
	/// Link failures land here rather than in ShaderCompileException; catch both when loading a
	/// program.
	/// </summary>
	public ShaderLoadException(string message) : base(message)
	{ }

	public ShaderLoadException(string message, Exception innerException) : base(message, innerException)
	{ }
}

/// <summary>
/// Thrown if attempting to install an invalid TranspilerEffect.
/// </summary>
public class InvalidPatchException : Exception
{
	public InvalidPatchException() : base()
	{ }

	/// <summary>
	/// Raised when a transpiler effect is rejected before install.
	/// </summary>
	public InvalidPatchException(string message) : base(message)
	{ }

	public InvalidPatchException(string message, Exception innerException) : base(message, innerException)
	{ }
}

/// <summary>
/// Thrown if attempting to reflect a nonexistent field.
/// </summary>
public class ReflectionException : Exception
{
	public ReflectionException() : base()
	{ }

	/// <summary>
	/// The message should name the member that could not be found by reflection.
	/// </summary>
	public ReflectionException(string message) : base(message)
	{ }

	public ReflectionException(string message, Exception innerException) : base(message, innerException)
	{ }
}

/*
 * Holds the uniform state of a screen-space reflection shader and pushes each changed value into
 * the base class's uniform queue. Values come from game settings, mod settings and framebuffer
 * rebuilds, and each watcher or event handler forwards them to a property setter that queues only
 * on change. Screen size and projection feed derived values: the pixel matrix, its product with
 * the projection as the pixel-projection matrix, and the half size of the near plane. Recompile
 * clears the cached values to sentinels and reapplies the defaults so that the new program
 * receives its uniforms again.
 */
using System;
using RenriLia.RenriLia;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace RenriLia.Programs
{
	internal class ScreenSpaceReflectionShaderProgram(RenriLiaModSystem mod) : UniformQueueShaderProgram("renrilia", mod.LogInterceptor)
	{
		private int _gBuffer;
		private int _cameraDepth;
		private Size2i _screenSize;
		private float _fieldOfView;
		private float _zNear;
		private float _cameraPitch;
		private float _viewDistance;
		private float[] _pixelProjectionMatrix;
		private float[] _projectionMatrix;
		private float[] _pixelMatrix;
		private float _stride;
		private float _maxSteps;
		private float _maxDistance;
		private Vec2f _halfSizeNearPlane;
		private OnSettingsChanged<int> _viewDistanceWatcher;

		private SettingsManager _modSettings => mod.ModSettings;
		private Events _modEvents => mod.Events;
		private ISettings _gameSettings => mod.CApi.Settings;

		/// <summary>
		/// Edge adjustment is a compile-time define written as 1 or 0, so changing it needs a
		/// recompile rather than a uniform update.
		/// </summary>
		protected override void SetPrefix()
		{
			FragmentShader.PrefixCode = $"#define CS_EDGEADJUST_ENABLED {(_modSettings.SSREdgeAdjustEnabled ? 1 : 0)}\r\n";
		}

		/// <summary>
		/// The field of view is written to the field directly and must come before ScreenSize,
		/// whose setter calls OnScreenChanged and reads FieldOfView to compute the near-plane half
		/// size.
		/// </summary>
		protected override void SetDefaults()
		{
			_fieldOfView = float.DegreesToRadians(_gameSettings.Int.Get("fieldOfView"));
			ScreenSize = RenriLiaModSystem.Instance.FetchScreenSize();
			ViewDistance = _gameSettings.Int.Get("viewDistance");
			ZNear = 0.1f;
			MaxDistance = _modSettings.maxDistance;
			MaxSteps = _modSettings.maxSteps;
			Stride = _modSettings.stride;
			GBuffer = 0;
			CameraDepth = 1;
		}

		protected override void AddSettingsWatchers()
		{
			// The delegate is kept in a field so DisposeManaged can pass the same instance to
			// RemoveWatcher.
			_viewDistanceWatcher = OnViewDistanceChanged;
			_gameSettings.Int.AddWatcher("viewDistance", _viewDistanceWatcher);
			_modEvents.OnRebuildFrameBuffers += OnRebuildFrameBuffers;
			_modSettings.OnmaxDistanceChanged += OnmaxDistanceChanged;
			_modSettings.OnmaxStepsChanged += OnmaxStepsChanged;
			_modSettings.OnstrideChanged += OnstrideChanged;
			_modSettings.OnSSREdgeAdjustEnabledChanged += OnSSREdgeAdjustEnabledChanged;
		}

		/// <summary>
		/// Every cached value is reset to -1 or null first; otherwise the setters' equality checks
		/// would match the old values and SetDefaults would queue nothing for the freshly compiled
		/// program.
		/// </summary>
		public override bool Recompile()
		{
			bool recompileResult;

			_gBuffer = -1;
			_cameraDepth = -1;

			_halfSizeNearPlane = null;
			_screenSize = null;

			_viewDistance = -1;
			_fieldOfView = -1;
			_zNear = -1;
			_cameraPitch = -1;

			_pixelProjectionMatrix = null;
			_projectionMatrix = null;
			_pixelMatrix = null;

			_stride = -1;
			_maxSteps = -1;
			_maxDistance = -1;

			recompileResult = base.Compile();
			SetDefaults();
			return recompileResult;
		}

		public int GBuffer
		{
			get => _gBuffer;
			set
			{
				if (_gBuffer == value) return;
				QueueUniformInt("gBufferIn", value);
				_gBuffer = value;
			}
		}
		public int CameraDepth
		{
			get => _cameraDepth;
			set
			{
				if (_cameraDepth == value) return;
				QueueUniformInt("cameraDepth", value);
				_cameraDepth = value;
			}
		}
		/// <summary>
		/// The check compares references, and the stored array is a copy, so it only short-circuits
		/// when the getter's own array is passed back; any other array, even with equal contents,
		/// recomputes the pixel-projection matrix.
		/// </summary>
		public float[] ProjectionMatrix
		{
			get => _projectionMatrix;
			set
			{
				if (_projectionMatrix == value) return;
				// This one is expensive to clone, but cloning it makes sure that we don't reference
				// memory that can be edited by the caller. It does cost a minor amount of frame rate.
				_projectionMatrix = (float[])value.Clone();
				// Returns early until both this and PixelMatrix have been set.
				CalculatePixelProjMtx();
			}
		}
		public float[] PixelMatrix
		{
			get => _pixelMatrix;
			set
			{
				if (_pixelMatrix == value) return;
				// This one is expensive to clone, but cloning it makes sure that we don't reference
				// memory that can be edited by the caller. It does cost a minor amount of frame rate.
				_pixelMatrix = (float[])value.Clone();
				CalculatePixelProjMtx();
			}
		}
		public float[] PixelProjectionMatrix
		{
			get => _pixelProjectionMatrix;
			set
			{
				if (_pixelProjectionMatrix == value) return;
				QueueUniformFloatArr("pixelProjectionMatrix", value);
				// This one is expensive to clone, but cloning it makes sure that we don't reference
				// memory that can be edited by the caller.
				_pixelProjectionMatrix = (float[])value.Clone();
			}
		}
		public float Stride
		{
			get => _stride;
			set
			{
				if (_stride == value) return;
				QueueUniformFloat("stride", value);
				_stride = value;
			}
		}
		public float MaxSteps
		{
			get => _maxSteps;
			set
			{
				if (_maxSteps == value) return;
				QueueUniformFloat("maxSteps", value);
				_maxSteps = value;
			}
		}
		public float MaxDistance
		{
			get => _maxDistance;
			set
			{
				if (_maxDistance == value) return;
				QueueUniformFloat("maxDistance", value);
				_maxDistance = value;
			}
		}
		public float ViewDistance
		{
			get => _viewDistance;
			set
			{
				if (_viewDistance == value) return;
				QueueUniformFloat("viewDistance", value);
				_viewDistance = value;
			}
		}
		public float ZNear
		{
			get => _zNear;
			set
			{
				if (_zNear == value) return;
				QueueUniformFloat("zNear", value);
				_zNear = value;
			}
		}
		public float CameraPitch
		{
			get => _cameraPitch;
			set
			{
				if (_cameraPitch == value) return;
				QueueUniformFloat("cameraPitch", value);
				_cameraPitch = value;
			}
		}

		/// <summary>
		/// Not sent as a uniform itself; a change recomputes HalfSizeNearPlane, which needs
		/// ScreenSize to be set already.
		/// </summary>
		public float FieldOfView
		{
			get => _fieldOfView;
			set
			{
				if (_fieldOfView == value) return;
				_fieldOfView = value;
				OnScreenChanged();
			}
		}
		public Vec2f HalfSizeNearPlane
		{
			get => _halfSizeNearPlane;
			set
			{
				if (_halfSizeNearPlane == value) return;
				_halfSizeNearPlane = value.Clone();
				QueueUniformVec2f("halfSizeNearPlane", value);
			}
		}
		public Size2i ScreenSize
		{
			get => _screenSize;
			set
			{
				if (_screenSize == value) return;
				QueueUniformVec2i("screenSize", new Vec2i(value.Width, value.Height));
				_screenSize = value.Clone();
				// Builds a matrix that maps normalized device coordinates in -1..1 to pixels by
				// scaling and offsetting with half the size, indices 12 and 13 being the
				// translation in the column-major layout Mat4f uses; for 1920x1080, indices 0 and
				// 12 get 960 and 5 and 13 get 540, so x = -1 maps to 0 and x = 1 to 1920.
				float width = .5f * _screenSize.Width;
				float height = .5f * _screenSize.Height;
				float[] matrix = Mat4f.Create();
				Mat4f.Identity(matrix);
				matrix[0] = width;
				matrix[5] = height;
				matrix[12] = width;
				matrix[13] = height;
				// Assigning through the property recomputes the pixel-projection matrix once a
				// projection matrix exists.
				PixelMatrix = matrix;
				OnScreenChanged();
			}
		}

		/// <summary>
		/// Multiplies the pixel matrix by the projection so the shader can take a point straight to
		/// pixel coordinates; the values are copied so the setter gets an array not shared with the
		/// Matrixf.
		/// </summary>
		private void CalculatePixelProjMtx()
		{
			if (_pixelMatrix == null || _projectionMatrix == null) return;
			Matrixf result = Matrixf.Create();

			result.Set(_pixelMatrix);
			result.Mul(_projectionMatrix);
			this.PixelProjectionMatrix = (float[])result.Values.Clone();
		}

		private void OnRebuildFrameBuffers() => ScreenSize = RenriLiaModSystem.Instance.FetchScreenSize();
		private void OnScreenChanged()
		{
			// The vertical half extent of the near plane at unit distance is tan(fov/2), and the
			// horizontal one scales it by the aspect ratio; a 90° field of view on 1920x1080 gives
			// tan(45°) = 1 and so (1.777, 1).
			float scaleHeight = (float)Math.Tan(FieldOfView / 2.0f);
			HalfSizeNearPlane = new Vec2f(scaleHeight * ScreenSize.Width / ScreenSize.Height, scaleHeight);
		}
		private void OnViewDistanceChanged(int e) => ViewDistance = e;
		private void OnstrideChanged(float e) => Stride = e;
		private void OnmaxStepsChanged(float e) => MaxSteps = e;
		private void OnmaxDistanceChanged(float e) => MaxDistance = e;
		/// <summary>
		/// Writes the new define into the prefix, then rebuilds the program and requeues the
		/// uniforms.
		/// </summary>
		private void OnSSREdgeAdjustEnabledChanged(bool e)
		{
			SetPrefix();
			Recompile();
		}

		/// <summary>
		/// Removes the same handlers AddSettingsWatchers attached, so the settings and events stop
		/// calling into this program.
		/// </summary>
		protected override void DisposeManaged()
		{
			_gameSettings.Int.RemoveWatcher("viewDistance", _viewDistanceWatcher);
			_modEvents.OnRebuildFrameBuffers -= OnRebuildFrameBuffers;
			_modSettings.OnmaxDistanceChanged -= OnmaxDistanceChanged;
			_modSettings.OnmaxStepsChanged -= OnmaxStepsChanged;
			_modSettings.OnstrideChanged -= OnstrideChanged;
			_modSettings.OnSSREdgeAdjustEnabledChanged -= OnSSREdgeAdjustEnabledChanged;
		}
	}
}

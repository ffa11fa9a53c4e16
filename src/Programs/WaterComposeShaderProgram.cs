/*
 * Feeds the water compose shader its uniforms from mod and game settings, the screen size, and
 * values assigned from outside. Each property setter compares against its backing field and queues
 * the uniform only on a change, so the fields track the last queued values. The screen size yields
 * a pixel matrix; multiplied by the MVP matrix, that gives PixelMVPMatrix, and combined with the
 * field of view it gives HalfSizeNearPlane. Recompile resets the fields before SetDefaults so the
 * new program is filled again. DisposeManaged removes the handlers that AddSettingsWatchers
 * registers.
 */
using RenriLia.RenriLia;

using System;

using Vintagestory.API.Client;      // Matrixf
using Vintagestory.API.MathTools;   // Size2i, Vec2i, Vec2f, Vec4f, Vec3f
using Vintagestory.Client.NoObf;    // Shader

using static OpenTK.Graphics.OpenGL.GL;

namespace RenriLia.Programs
{
    internal partial class WaterComposeShaderProgram(RenriLiaModSystem mod) : UniformQueueShaderProgram("renrilia", mod.LogInterceptor)
    {
        #region Private Fields
        /// <summary>
        /// Backing fields for the properties below; Recompile sets most of them to -1 or null.
        /// </summary>
        private bool _skyboxReflectionsEnabled;
        private int _gBuffer;
        private int _cameraDepth;
        private int _mainColor;
        private int _glowColor;
        private int _skyCubeMap;
        private int _shadowMapFar;
        private float _reflectionStrength;
        private float _daylight;
        private Vec3f? _sunColor;
        private Vec3f? _sunPosition;
        private Vec4f? _waterMurkinessColor;
        private float _cameraUnderwater;
        private float _fieldOfView;
        private float _viewDistance;
        /// <summary>
        /// These stay null until first assigned. CalculatePixelProjMtx waits until both _mvpMatrix
        /// and _pixelMatrix are set.
        /// </summary>
        private float[]? _invModelViewMatrix = null;
        private float[]? _cstoshadowMatrix = null;
        private float[]? _pixelMVPMatrix = null;
        private float[]? _mvpMatrix = null;
        private float[]? _pixelMatrix = null;
        private Size2i? _screenSize;
        private Vec2f? _halfSizeNearPlane;
        #endregion

        #region Private Properties
        /// <summary>
        /// Kept in a field so the same delegate instance can be passed to RemoveWatcher in
        /// DisposeManaged.
        /// </summary>
        private OnSettingsChanged<int> _viewDistanceWatcher;

        /// <summary>
        /// _modEvents is read from mod once, at construction. The two settings properties read
        /// through mod on every access.
        /// </summary>
        private readonly Events _modEvents = mod.Events;
        private SettingsManager _modSettings => mod.ModSettings;
        private ISettings _gameSettings => mod.CApi.Settings;
        #endregion

        #region Virtual members
        protected override void SetPrefix()
        {
            // The underwater switch is a compile-time define. It is written as 1 or 0 into the
            // fragment prefix and only takes effect after a compile.
            FragmentShader.PrefixCode = $"#define CS_UNDERWATER_ENABLED {(_modSettings.UnderwaterSurfaceEnabled ? 1 : 0)}\n";
        }

        /// <summary>
        /// _fieldOfView is converted from degrees to radians (90 becomes about 1.5708) and written
        /// directly before ScreenSize is assigned. The ScreenSize setter calls OnScreenChanged,
        /// which reads FieldOfView to compute HalfSizeNearPlane.
        /// </summary>
        protected override void SetDefaults()
        {
            SkyboxReflectionsEnabled = _modSettings.SkyboxReflectionsEnabled;
            _fieldOfView = float.DegreesToRadians(_gameSettings.Int.Get("fieldOfView", 0));
            ScreenSize = RenriLiaModSystem.Instance.FetchScreenSize();
            ViewDistance = _gameSettings.Int.Get("viewDistance", 0);
            ReflectionStrength = _modSettings.reflectionStrength;

            // Fixed texture unit numbers 0 to 5 that the sampler uniforms read from.
            GBuffer = 0;
            CameraDepth = 1;
            MainColor = 2;
            GlowColor = 3;
            SkyCubeMap = 4;
            ShadowMapFar = 5;
        }

        /// <summary>
        /// Each subscription here has a matching removal in DisposeManaged.
        /// </summary>
        protected override void AddSettingsWatchers()
        {
            _viewDistanceWatcher = OnViewDistanceChanged;
            _gameSettings.Int.AddWatcher("viewDistance", _viewDistanceWatcher);

            _modEvents.OnRebuildFrameBuffers += OnRebuildFrameBuffers;
            _modSettings.OnSkyboxReflectionsEnabledChanged += OnSkyboxReflectionsEnabledChanged;
            _modSettings.OnUnderwaterSurfaceEnabledChanged += OnUnderwaterSurfaceEnabledChanged;
            _modSettings.OnreflectionStrengthChanged += OnreflectionStrengthChanged;
        }
        #endregion

        #region Class members
        /// <summary>
        /// Resets the backing fields to -1 or null. SetDefaults, and later assignments from
        /// outside, then register as changes and queue their uniforms again for the newly compiled
        /// program. _fieldOfView is not reset because SetDefaults writes it directly.
        /// </summary>
        public override bool Recompile()
        {
            _skyboxReflectionsEnabled = false;
            _gBuffer = -1;
            _cameraDepth = -1;
            _mainColor = -1;
            _glowColor = -1;
            _skyCubeMap = -1;
            _shadowMapFar = -1;
            _reflectionStrength = -1.0f;
            _daylight = -1.0f;
            _sunColor = null;
            _sunPosition = null;
            _waterMurkinessColor = null;
            _cameraUnderwater = -1.0f;
            _viewDistance = -1.0f;
            _screenSize = null;
            _halfSizeNearPlane = null;
            _invModelViewMatrix = null;
            _cstoshadowMatrix = null;
            _pixelMVPMatrix = null;
            _mvpMatrix = null;
            _pixelMatrix = null;

            bool result = Compile();
            SetDefaults();
            return result;
        }

        public bool SkyboxReflectionsEnabled
        {
            get => _skyboxReflectionsEnabled;
            set
            {
                if (_skyboxReflectionsEnabled != value)
                {
                    // Sent as a float: 1 for true, 0 for false.
                    QueueUniformFloat("skyboxReflectionsEnabled", value ? 1 : 0);
                    _skyboxReflectionsEnabled = value;
                }
            }
        }

        public int GBuffer
        {
            get => _gBuffer;
            set
            {
                if (_gBuffer != value)
                {
                    // These integer uniforms hold texture unit indices. The shader-side name for
                    // this one is gBufferIn.
                    QueueUniformInt("gBufferIn", value);
                    _gBuffer = value;
                }
            }
        }

        public int CameraDepth
        {
            get => _cameraDepth;
            set
            {
                if (_cameraDepth != value)
                {
                    QueueUniformInt("cameraDepth", value);
                    _cameraDepth = value;
                }
            }
        }

        public int MainColor
        {
            get => _mainColor;
            set
            {
                if (_mainColor != value)
                {
                    QueueUniformInt("mainColor", value);
                    _mainColor = value;
                }
            }
        }

        public int GlowColor
        {
            get => _glowColor;
            set
            {
                if (_glowColor != value)
                {
                    QueueUniformInt("glowColor", value);
                    _glowColor = value;
                }
            }
        }

        public int SkyCubeMap
        {
            get => _skyCubeMap;
            set
            {
                if (_skyCubeMap != value)
                {
                    QueueUniformInt("skyCubeMap", value);
                    _skyCubeMap = value;
                }
            }
        }

        public int ShadowMapFar
        {
            get => _shadowMapFar;
            set
            {
                if (_shadowMapFar != value)
                {
                    QueueUniformInt("shadowMapFar", value);
                    _shadowMapFar = value;
                }
            }
        }

        public float[] InvModelViewMatrix
        {
            get => _invModelViewMatrix;
            set
            {
                if (_invModelViewMatrix != value)
                {
                    // Queued first; the field then keeps its own copy of the array.
                    QueueUniformFloatArr("invModelViewMatrix", value);
                    _invModelViewMatrix = (float[])value.Clone();
                }
            }
        }

        public float[] CStoShadowMatrix
        {
            get => _cstoshadowMatrix;
            set
            {
                if (_cstoshadowMatrix != value)
                {
                    QueueUniformFloatArr("cstoshadowMatrix", value);
                    _cstoshadowMatrix = (float[])value.Clone();
                }
            }
        }

        public float[] MVPMatrix
        {
            get => _mvpMatrix;
            set
            {
                if (_mvpMatrix != value)
                {
                    // The MVP matrix is never queued on its own. Only its product with the pixel
                    // matrix reaches the shader, and it is recomputed on each change.
                    _mvpMatrix = (float[])value.Clone();
                    CalculatePixelProjMtx();
                }
            }  
        }

        public float[] PixelMatrix
        {
            get => _pixelMatrix;
            set
            {
                if (_pixelMatrix != value)
                {
                    _pixelMatrix = (float[])value.Clone();
                    CalculatePixelProjMtx();
                }
            }     
        }

        public float[] PixelMVPMatrix
        {
            get => _pixelMVPMatrix;
            set
            {
                if (_pixelMVPMatrix != value)
                {
                    // CalculatePixelProjMtx assigns this with a fresh array each time.
                    QueueUniformFloatArr("pixelMVPMatrix", value);
                    _pixelMVPMatrix = (float[])value.Clone();
                }
            }
        }

        public float ReflectionStrength
        {
            get => _reflectionStrength;
            set
            {
                if (_reflectionStrength != value)
                {
                    QueueUniformFloat("reflectionStrength", value);
                    _reflectionStrength = value;
                }
            }
        }

        public float Daylight
        {
            get => _daylight;
            set
            {
                if (_daylight != value)
                {
                    QueueUniformFloat("daylight", value);
                    _daylight = value;
                }
            }
        }

        public Vec3f? SunColor
        {
            get => _sunColor;
            set
            {
                if (_sunColor != value)
                {
                    QueueUniformVec3f("sunColor", value);
                    _sunColor = value.Clone();
                }
            }
        }

        public Vec3f? SunPosition
        {
            get => _sunPosition;
            set
            {
                if (_sunPosition != value)
                {
                    QueueUniformVec3f("sunPosition", value);
                    _sunPosition = value.Clone();
                }
            }
        }

        public Vec4f? WaterMurkinessColor
        {
            get => _waterMurkinessColor;
            set
            {
                if (_waterMurkinessColor != value)
                {
                    // Only the first three components go to the shader, as a vec3; the fourth is
                    // kept in the field only.
                    QueueUniformVec3f("waterMurkinessColor", value.XYZ);
                    _waterMurkinessColor = value.Clone();
                }
            }
        }

        public float CameraUnderwater
        {
            get => _cameraUnderwater;
            set
            {
                if (_cameraUnderwater != value)
                {
                    QueueUniformFloat("cameraUnderwater", value);
                    _cameraUnderwater = value;
                }
            }
        }

        public float ViewDistance
        {
            get => _viewDistance;
            set
            {
                if (_viewDistance != value)
                {
                    QueueUniformFloat("viewDistance", value);
                    _viewDistance = value;
                }
            }
        }

        public float FieldOfView
        {
            get => _fieldOfView;
            set
            {
                if (_fieldOfView != value)
                {
                    // Recomputes HalfSizeNearPlane through OnScreenChanged, since it depends on
                    // the field of view.
                    _fieldOfView = value;
                    OnScreenChanged();
                }
            }
        }

        public Size2i? ScreenSize
        {
            get => _screenSize;
            set
            {
                if (_screenSize != value)
                {
                    // value is read before any check, so assigning null here throws.
                    QueueUniformVec2i("screenSize", new Vec2i(value.Width, value.Height));
                    _screenSize = value.Clone();

                    // Builds a column-major matrix that scales and offsets by half the screen
                    // size, mapping x and y from -1..1 to 0..width and 0..height. At 1920 wide,
                    // halfWidth is 960: x = -1 maps to 0, and x = 1 maps to 1*960+960 = 1920.
                    float halfWidth = 0.5f * _screenSize.Width;
                    float halfHeight = 0.5f * _screenSize.Height;

                    var pixelMatrix = Mat4f.Create();
                    Mat4f.Identity(pixelMatrix);
                    pixelMatrix[0] = halfWidth;
                    pixelMatrix[5] = halfHeight;
                    pixelMatrix[12] = halfWidth;
                    pixelMatrix[13] = halfHeight;

                    // Assigning through the property also recomputes PixelMVPMatrix once an MVP
                    // matrix has been set.
                    PixelMatrix = pixelMatrix;

                    OnScreenChanged();
                }
            }
        }

        public Vec2f? HalfSizeNearPlane
        {
            get => _halfSizeNearPlane;
            set
            {
                if (_halfSizeNearPlane != value)
                {
                    _halfSizeNearPlane = value.Clone();
                    QueueUniformVec2f("halfSizeNearPlane", value);
                }
            }
        }
        #endregion

        #region Private members
        private void CalculatePixelProjMtx()
        {
            // Returns without queuing until both matrices have been assigned, so whichever setter
            // runs first produces nothing.
            if (_pixelMatrix == null || _mvpMatrix == null) return;

            // The result is the pixel matrix times the MVP matrix, so a transformed position
            // divided by its w lands in pixel coordinates.
            var mat = Matrixf.Create();
            mat.Set(_pixelMatrix);
            mat.Mul(_mvpMatrix);

            // Copies the values out of the Matrixf before assigning through the property, which
            // queues them.
            PixelMVPMatrix = (float[])mat.Values.Clone();
        }

        /// <summary>
        /// Re-reads the screen size after framebuffers are rebuilt. It goes through the ScreenSize
        /// setter, which also refreshes the pixel matrix and the near-plane size.
        /// </summary>
        private void OnRebuildFrameBuffers() => ScreenSize = RenriLiaModSystem.Instance.FetchScreenSize();

        private void OnScreenChanged()
        {
            // At 90 degrees, FieldOfView is about 1.5708, and tan of half that is 1.
            float tanHalfFov = (float)Math.Tan(FieldOfView / 2.0f);

            // tanHalfFov times Width is a float, so dividing by Height is float division. At
            // 1920x1080 with tanHalfFov 1, this gives (1.778, 1).
            HalfSizeNearPlane = new Vec2f(tanHalfFov * ScreenSize.Width / ScreenSize.Height, tanHalfFov);
        }

        private void OnViewDistanceChanged(int e) => ViewDistance = e;

        private void OnSkyboxReflectionsEnabledChanged(bool e) => SkyboxReflectionsEnabled = e;

        /// <summary>
        /// The setting is a define in the prefix, so SetPrefix rewrites it and Recompile rebuilds
        /// the program. Recompile also resets and refills the uniforms.
        /// </summary>
        private void OnUnderwaterSurfaceEnabledChanged(bool e)
        {
            SetPrefix();
            Recompile();
        }

        private void OnreflectionStrengthChanged(float e) => ReflectionStrength = e;
        #endregion

        #region Dispose
        /// <summary>
        /// Removes the watcher and the four handlers added in AddSettingsWatchers, using the stored
        /// delegate for the watcher.
        /// </summary>
        protected override void DisposeManaged()
        {
            _gameSettings.Int.RemoveWatcher("viewDistance", _viewDistanceWatcher);

            _modEvents.OnRebuildFrameBuffers -= OnRebuildFrameBuffers;
            _modSettings.OnSkyboxReflectionsEnabledChanged -= OnSkyboxReflectionsEnabledChanged;
            _modSettings.OnUnderwaterSurfaceEnabledChanged -= OnUnderwaterSurfaceEnabledChanged;
            _modSettings.OnreflectionStrengthChanged -= OnreflectionStrengthChanged;
        }
        #endregion
    }
}

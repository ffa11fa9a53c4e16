/*
 * Tracks the uniforms of a shadow-compose shader, chiefly the cloud shadow settings, and queues
 * each value on change through the base class's uniform queue. Mod settings reach the properties
 * through change events; Recompile resets the cached values and reapplies defaults so the new
 * program receives them again. Sun position, cloud-space origin and the cloud map and tile sizes
 * are stored but not queued as uniforms by this class.
 */
using RenriLia.RenriLia;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace RenriLia.Programs
{
	class ShadowComposeShaderProgram(RenriLiaModSystem mod) : UniformQueueShaderProgram("renrilia", mod.LogInterceptor)
	{
		private bool _uniformsReady;
		private bool _terrainShadowsEnabled;
		private bool _cloudShadowsEnabled;
		private float _cloudShadowMax;
		private int _cloudShadowmap;
		private int _sceneDepth;
		private Vec3f _sunPosition;
		private Vec3f _cloudspaceOrigin;

		private SettingsManager _modSettings => mod.ModSettings;
		private ISettings _gameSettings => mod.CApi.Settings;

		/// <summary>
		/// The define is fixed into the source, so a change to this setting takes effect only when
		/// the program is compiled again.
		/// </summary>
		protected override void SetPrefix() => FragmentShader.PrefixCode = $"#define CS_SHADOWS_ENABLED {_modSettings.ShadowEffectsEnabled}\n";
		protected override void SetDefaults()
		{
			CloudShadowsEnabled    = _modSettings.CloudShadowsEnabled;
			CloudShadowMax         = _modSettings.CloudShadowMax;
			// These two are plain properties with no uniform behind them; Recompile does not clear
			// them, but SetDefaults writes them again.
			CloudmapSize           = 81;
			CloudTileSize          = 50;
			CloudShadowmap         = 0;
			SceneDepth             = 1;
		}
		protected override void AddSettingsWatchers()
		{
			_modSettings.OnCloudShadowsEnabledChanged += OnCloudShadowsEnabledChanged;
			_modSettings.OnCloudShadowMaxChanged      += OnCloudShadowMaxChanged;
		}

		public override bool Recompile()
		{
			// Setting the cached values to sentinels makes the following setters see a change and
			// queue again; UniformsReady is cleared along with them.
			_uniformsReady       = false;
			_terrainShadowsEnabled = false;
			_cloudShadowsEnabled = false;
			_cloudShadowMax      = -1;
			_cloudShadowmap      = -1;
			_sceneDepth          = -1;
			_sunPosition         = null;
			_cloudspaceOrigin    = null;
		    bool recompileResult = base.Compile();
			SetDefaults();
			return recompileResult;
		}

		public bool UniformsReady { get => _uniformsReady; set => _uniformsReady = value; }
		public int CloudShadowmap
		{
			get => _cloudShadowmap;
			set
			{
				if (_cloudShadowmap == value) return;
				QueueUniformInt("cloudShadowmap", value);
				_cloudShadowmap = value;
			}
		}
		public int SceneDepth
		{
			get => _sceneDepth;
			set
			{
				if (_sceneDepth == value) return;
				QueueUniformInt("sceneDepth", value);
				_sceneDepth = value;
			}
		}
		public int CloudmapSize { get; set; }
		public int CloudTileSize { get; set; }
		/// <summary>
		/// Stored as a copy, so later changes to the caller's vector are not seen here.
		/// </summary>
		public Vec3f CloudspaceOrigin
		{
			get => _cloudspaceOrigin;
			set
			{
				if (_cloudspaceOrigin == value) return;

				_cloudspaceOrigin = value.Clone();
			}
		}
		public Vec3f SunPosition
		{
			get => _sunPosition;
			set
			{
				if (_sunPosition == value) return;
				_sunPosition = value.Clone();
			}
		}

		public bool TerrainShadowsEnabled
		{
			get => _terrainShadowsEnabled;
			set
			{
				if (_terrainShadowsEnabled == value) return;
				// The flag is sent as a float uniform, 1 or 0.
				QueueUniformFloat("terrainShadowsEnabled", value ? 1 : 0);
				_terrainShadowsEnabled = value;
			}
		}
		private void OnTerrainShadowsEnabledChanged(bool e) => TerrainShadowsEnabled = e;
		public bool CloudShadowsEnabled
		{
			get => _cloudShadowsEnabled;
			set
			{
				if (_cloudShadowsEnabled == value) return;
				QueueUniformFloat("cloudShadowsEnabled", value ? 1 : 0);
				_cloudShadowsEnabled = value;
			}
		}
		private void OnCloudShadowsEnabledChanged(bool e) => CloudShadowsEnabled = e;
		public float CloudShadowMax
		{
			get => _cloudShadowMax;
			set
			{
				if (_cloudShadowMax == value) return;
				QueueUniformFloat("cloudShadowMax", value);
				_cloudShadowMax = value;
			}
		}
		private void OnCloudShadowMaxChanged(float value) => CloudShadowMax = value;

		/// <summary>
		/// Detaches the two handlers attached in AddSettingsWatchers.
		/// </summary>
		protected override void DisposeManaged()
		{
			_modSettings.OnCloudShadowsEnabledChanged -= OnCloudShadowsEnabledChanged;
			_modSettings.OnCloudShadowMaxChanged      -= OnCloudShadowMaxChanged;
		}
	}
}

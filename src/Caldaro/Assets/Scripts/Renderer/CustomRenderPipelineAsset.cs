/*
 * Project-level render pipeline asset. Unity calls CreatePipeline to get the running pipeline,
 * which receives the post FX settings and the serialized RPData. RPData groups the inspector
 * settings: the scene-view switch, compute shaders, shadow settings, sky cubemaps, the HDR and SRP
 * batcher flags, and the UI blur option.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Renderer { 
	[CreateAssetMenu(menuName = "Rendering/Custom Render Pipeline")]
	public class CustomRenderPipelineAsset : RenderPipelineAsset
    {
		[SerializeField]
		private PostFXSettings postFXSettings;

		[System.Serializable]
		public class RPData
        {
			[Header("--- WARNING: AFFECTS PERFORMANCE ---")]
			[Tooltip("If enabled, the scene view will be rendered. WARNING: Will decrease performance. Only enable if really needed")]
			public bool renderSceneView;

			[Header("---------------")]
			// Virtual Texture system
			public ComputeShader vtComputeshader;

			// AO
			public ComputeShader sunShadowAndAO_CS;
            public ComputeShader smartBlur_CS;


			[System.Serializable]
			public class ShadowSettings
			{
                public Directional directional;

                /// <summary>
                /// The Min and Range attributes clamp each value on its own in the inspector;
                /// nothing here makes minDistance stay below maxDistance.
                /// </summary>
                [Min(1f)]
                public float maxDistance = 1400f;

                [Min(1f)]
                public float minDistance = 140f;

				[Range(0.001f, 1f)]
				public float distanceFade = 0.05f;

                [Range(0.001f, 1f)]
                public float cascadeFade = 0.05f;

                /// <summary>
                /// Enum values equal the pixel sizes, so casting to int gives the resolution
                /// directly, for example _2048 gives 2048.
                /// </summary>
                public enum TextureSize
                {
                    _256 = 256,
                    _512 = 512,
                    _1024 = 1024,
                    _2048 = 2048,
                    _4096 = 4096,
                    _8192 = 8192,
                }

                [System.Serializable]
                public class Directional
                {
                    public TextureSize atlasResolution = TextureSize._512;

                    [Range(1, 4)]
                    public int cascadeCount = 2;

                    [Range(0f, 1f)]
					public float cascadeRatio1 = 0.1f;

					[Range(0f, 1f)]
					public float cascadeRatio2 = 0.25f;

					[Range(0f, 1f)]
					public float cascadeRatio3 = 0.5f;

					/// <summary>
					/// Packs the three ratios into x, y and z; with the defaults that is (0.1,
					/// 0.25, 0.5).
					/// </summary>
					public Vector3 CascadeRatios
					{
						get
						{
							return new Vector3(cascadeRatio1, cascadeRatio2, cascadeRatio3);
						}
					}
				}
            }
            public ShadowSettings shadows = new ShadowSettings();

            [System.Serializable]
            public class Sky
            {
                public Cubemap skyboxDiffuse;
                public Cubemap skyboxSpecular;
            }
            public Sky sky = new Sky();

            public bool allowHDR = true;
            public bool enableSRPBatcher = true;

			[Tooltip("If set, creates a blurred version of the final scene and assigns it to _BlurredSceneTex in shaders.\r\n" +
				"If not set, creates a dummy texture and assigns it to _BlurredSceneTex")]
			public bool createBlurredBackgroundForUI = true;
			/// <summary>
			/// Readonly fields are not serialized, so this ID is worked out with
			/// Shader.PropertyToID whenever an RPData is constructed.
			/// </summary>
			[HideInInspector]
			public readonly int blurredSceneForUIID = Shader.PropertyToID("_BlurredSceneTex");
        }
		public RPData data = new RPData();

		/// <summary>
		/// Every call builds a new pipeline, and all of them share this asset's single RPData
		/// object.
		/// </summary>
		protected override RenderPipeline CreatePipeline()
		{
			return new CustomRenderPipeline(postFXSettings, data);
        }
	}
}

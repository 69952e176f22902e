/*
 * Turns the colour grading settings into global shader values on the shared command buffer.
 * Exposure, contrast, hue and saturation are packed into one vector, and the linear colour filter,
 * white balance coefficients, split toning colours, channel mixer rows, shadow/midtone/highlight
 * colours and ranges, and an optional lookup texture follow. Render records no draw and returns
 * sourceID, so the caller does not swap its read and write targets for this step. The values only
 * take effect in passes recorded after it. Setup must run first so that settings and commandBuffer
 * are set.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Renderer.PostProcessing
{
    public class ColorGrading : EffectBase<ColorGrading.ColorGradingSettings>
    {
        [System.Serializable]
        public class ColorGradingSettings
        {
            [System.Serializable]
            public struct WhiteBalanceSettings
            {
                [Range(-100f, 100f)]
                public float temperature;

                [Range(-100f, 100f)]
                public float tint;
            }

            [System.Serializable]
            public struct SplitToningSettings
            {
                [ColorUsage(false)]
                public Color highlights;

                [ColorUsage(false)]
                public Color shadows;

                [Range(-100f, 100f)]
                public float balance;
            }

            [System.Serializable]
            public struct ChannelMixerSettings
            {
                public Vector3 red;

                public Vector3 green;

                public Vector3 blue;
            }

            [System.Serializable]
            public struct ShadowsMidtonesHighlightsSettings
            {
                [ColorUsage(false, true)]
                public Color shadows;

                [ColorUsage(false, true)]
                public Color midtones;

                [ColorUsage(false, true)]
                public Color highlights;

                [Range(0f, 2f)]
                public float shadowsStart;

                [Range(0f, 2f)]
                public float shadowsEnd;

                [Range(0f, 2f)]
                public float highlightsStart;

                [Range(0f, 2f)]
                public float highLightsEnd;
            }

            [Tooltip("A lookup texture (lut) to do colorgrading. Create the lut in Photoshop. If a lut is set, ALL other settings below will be ignored!")]
            public Texture2D lut;
            
            /// <summary>
            /// Exposure in stops: sent as 2^postExposure, so 1 doubles and -1 halves.
            /// </summary>
            public float postExposure;
            
            /// <summary>
            /// Mapped to a 0..2 factor as contrast * 0.01 + 1; e.g. 50 gives 1.5 and -100 gives 0.
            /// </summary>
            [Range(-100f, 100f)]
            public float contrast;
            
            [ColorUsage(false, true)]
            public Color colorFilter;
            
            /// <summary>
            /// Sent as a fraction of a full turn, hueShift / 360, so the range becomes -0.5..0.5.
            /// </summary>
            [Range(-180f, 180f)]
            public float hueShift;
        
            [Range(-100f, 100f)]
            public float saturation;

            /// <summary>
            /// Returns a copy of the struct, so changes made through this getter don't reach the
            /// stored settings; edits go through the serialized field.
            /// </summary>
            public WhiteBalanceSettings WhiteBalance => whiteBalance;

            [SerializeField]
            WhiteBalanceSettings whiteBalance;

            public SplitToningSettings SplitToning => splitToning;

            [SerializeField]
            SplitToningSettings splitToning = new()
            {
                shadows = Color.gray,
                highlights = Color.gray
            };

            public ChannelMixerSettings ChannelMixer => channelMixer;

            [SerializeField]
            ChannelMixerSettings channelMixer = new()
            {
                red = Vector3.right,
                green = Vector3.up,
                blue = Vector3.forward
            };

            public ShadowsMidtonesHighlightsSettings ShadowsMidtonesHighlights => shadowsMidtonesHighlights;

            [SerializeField]
            ShadowsMidtonesHighlightsSettings shadowsMidtonesHighlights = new ()
            {
                shadows = Color.white,
                midtones = Color.white,
                highlights = Color.white,
                shadowsEnd = 0.3f,
                highlightsStart = 0.55f,
                highLightsEnd = 1f
            };
        }

		/// <summary>
		/// Property ids are static, so they are looked up once for the type and shared by all
		/// instances.
		/// </summary>
		static int colorAdjustmentsId = Shader.PropertyToID("_ColorGradingColorAdjustments");
        static int colorFilterId = Shader.PropertyToID("_ColorGradingColorFilter");
        static int whiteBalanceId = Shader.PropertyToID("_ColorGradingWhiteBalance");
		static int splitToningShadowsId = Shader.PropertyToID("_ColorGradingSplitToningShadows");
		static int splitToningHighlightsId = Shader.PropertyToID("_ColorGradingSplitToningHighlights");
        static int channelMixerRedId = Shader.PropertyToID("_ColorGradingChannelMixerRed");
        static int channelMixerGreenId = Shader.PropertyToID("_ColorGradingChannelMixerGreen");
        static int channelMixerBlueId = Shader.PropertyToID("_ColorGradingChannelMixerBlue");

        static int smhShadowsId = Shader.PropertyToID("_ColorGradingSMHShadows");
        static int smhMidtonesId = Shader.PropertyToID("_ColorGradingSMHMidtones");
        static int smhHighlightsId = Shader.PropertyToID("_ColorGradingSMHHighlights");
        static int smhRangeId = Shader.PropertyToID("_ColorGradingSMHRange");

        static int lutId = Shader.PropertyToID("_ColorGradingLUT");

        public override int Render(int sourceID, int targetID)
        {
	        // The LUT is assigned only when one is set; every other value below is sent either
	        // way.
	        if (settings.lut != null)
	        {
		        commandBuffer.SetGlobalTexture(lutId, settings.lut);
	        }
        
	        // x is 2^postExposure, y is contrast as a 0..2 factor, z is the hue shift as a
	        // fraction of 360 degrees, and w is saturation as a 0..2 factor, e.g. saturation -100
	        // gives 0.
	        commandBuffer.SetGlobalVector(colorAdjustmentsId, new Vector4(
                 Mathf.Pow(2f, settings.postExposure),
                 settings.contrast * .01f + 1f,
                 settings.hueShift / 360f,
                 settings.saturation * .01f + 1
            ));

		    // .linear converts the picked colour from gamma to linear space before sending.
		    commandBuffer.SetGlobalColor(colorFilterId, settings.colorFilter.linear);

            commandBuffer.SetGlobalVector(whiteBalanceId, ColorUtils.ColorBalanceToLMSCoeffs(
                settings.WhiteBalance.temperature,
                settings.WhiteBalance.tint
            ));

			// A copy of the shadows colour whose alpha carries the balance, scaled from -100..100
			// to -1..1; the stored setting is left unchanged.
			var splitToningShadows = settings.SplitToning.shadows;
			
			splitToningShadows.a = settings.SplitToning.balance * .01f;
			commandBuffer.SetGlobalColor(splitToningShadowsId, splitToningShadows);
			// Highlights keep their stored alpha and, like the shadows tone, are sent without
			// .linear conversion.
			commandBuffer.SetGlobalColor(splitToningHighlightsId, settings.SplitToning.highlights);

            commandBuffer.SetGlobalVector(channelMixerRedId, settings.ChannelMixer.red);
            commandBuffer.SetGlobalVector(channelMixerGreenId, settings.ChannelMixer.green);
            commandBuffer.SetGlobalVector(channelMixerBlueId, settings.ChannelMixer.blue);

            // SMH colours go through .linear, unlike the split toning colours.
            commandBuffer.SetGlobalColor(smhShadowsId, settings.ShadowsMidtonesHighlights.shadows.linear);
            commandBuffer.SetGlobalColor(smhMidtonesId, settings.ShadowsMidtonesHighlights.midtones.linear);
            commandBuffer.SetGlobalColor(smhHighlightsId, settings.ShadowsMidtonesHighlights.highlights.linear);
            // Packed as (shadowsStart, shadowsEnd, highlightsStart, highLightsEnd), which with the
            // defaults is (0, 0.3, 0.55, 1).
            commandBuffer.SetGlobalVector(smhRangeId, new Vector4(
                settings.ShadowsMidtonesHighlights.shadowsStart,
                settings.ShadowsMidtonesHighlights.shadowsEnd,
                settings.ShadowsMidtonesHighlights.highlightsStart,
                settings.ShadowsMidtonesHighlights.highLightsEnd
            ));

            // sourceID is returned rather than targetID because nothing was drawn.
            return sourceID;
        }
        
        protected override string ShaderLocation()
        {
            return "Hidden/PostProcessing/ColorGrading";
        }
    }
}

/*
 * Applies FXAA as a post-processing step by recording commands on the shared command buffer.
 * Render first selects the shader variant through two global keywords, then packs the tuning
 * values into one global vector, then draws the source into the target with pass 0 of the material
 * loaded from ShaderLocation. It returns the target id so the caller can feed it to the next
 * effect.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Renderer.PostProcessing {

    public class FXAA : EffectBase<FXAA.FXAASettings> {

        [Serializable]
        public class FXAASettings {

            public enum Quality {Low, Medium, High}

            [Range(0.0312f, 0.0833f)]
            [Tooltip("Trims the algorithm from processing darks.\r\n 0.0833 - upper limit (default, the start of visible unfiltered edges)\r\n 0.0625 - high quality (faster)\r\n 0.0312 - visible limit (slower)")]
            public float fixedThreshold;

            [Range(0.063f, 0.333f)] 
            [Tooltip("The minimum amount of local contrast required to apply algorithm.\r\n" +
                     "  0.333 - too little (faster)\r\n" +
                     "  0.250 - low quality\r\n" +
                     "  0.166 - default\r\n" +
                     "  0.125 - high quality \r\n" +
                     "  0.063 - overkill (slower)")]
            public float relativeThreshold;

            [Range(0f, 1f)]
            [Tooltip("Choose the amount of sub-pixel aliasing removal.\r\nThis can effect sharpness.")]
            public float subpixelBlending;

            [Tooltip("Overall quality of FXAA. Directly affects performance. Low/Medium is good enough in most cases.")]
            public Quality quality;

        }

        /// <summary>
        /// Cached once per instance so each frame avoids a string-to-id lookup.
        /// </summary>
        private int fxaaConfigId = Shader.PropertyToID("_FXAAConfig");
        const string fxaaQualityLowKeyword = "FXAA_QUALITY_LOW";
        const string fxaaQualityMediumKeyword = "FXAA_QUALITY_MEDIUM";

        public override int Render(int sourceID, int targetID) {
            // Every branch sets both keywords, so a choice recorded on an earlier frame cannot
            // linger. High, and any other value, turns both off.
            switch (settings.quality) {
                case FXAASettings.Quality.Low: {
                    commandBuffer.EnableShaderKeyword(fxaaQualityLowKeyword);
                    commandBuffer.DisableShaderKeyword(fxaaQualityMediumKeyword);
                }
                    break;
                case FXAASettings.Quality.Medium: {
                    commandBuffer.DisableShaderKeyword(fxaaQualityLowKeyword);
                    commandBuffer.EnableShaderKeyword(fxaaQualityMediumKeyword);
                }
                    break;
                default: {
                    commandBuffer.DisableShaderKeyword(fxaaQualityLowKeyword);
                    commandBuffer.DisableShaderKeyword(fxaaQualityMediumKeyword);
                }
                    break;
            }

            // 保存阈值设置信息并传递给shader
            commandBuffer.SetGlobalVector(fxaaConfigId, new Vector4(
                settings.fixedThreshold, settings.relativeThreshold, settings.subpixelBlending, 0f
            ));

            // The vector's fourth component is unused padding and is always zero.
            Blit(sourceID, targetID, Material, 0);
            return targetID;
        }

        /// <summary>
        /// The source is bound as a global texture under PostFX.postProMainTexID, so the shader
        /// must sample that name.
        /// </summary>
        void Blit (RenderTargetIdentifier from, RenderTargetIdentifier to, Material material, int pass = 0) {
            commandBuffer.SetGlobalTexture(PostFX.postProMainTexID, from);
            // DontCare skips loading the target's old contents, so the draw has to cover every
            // pixel.
            commandBuffer.SetRenderTarget(to, RenderBufferLoadAction.DontCare, RenderBufferStoreAction.Store);
            // No mesh is bound: the three vertex positions must be generated in the shader.
            commandBuffer.DrawProcedural(Matrix4x4.identity, material, pass, MeshTopology.Triangles, 3);
        }
        
        protected override string ShaderLocation () {
            return "Hidden/PostProcessing/FXAA";
        }
    }

}

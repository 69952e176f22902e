/*
 * Builds a bloom image by recording commands into a shared command buffer. A prefilter pass
 * thresholds the source into a half-size texture. A loop then halves the size at each level with
 * separate horizontal and vertical passes, an upsample chain combines each level with the next
 * larger one, and a final pass mixes that result with the source into the target. Camera, buffer,
 * HDR flag and settings must be set through Setup before Render. Render returns sourceID when it
 * skips work and targetID when it drew, and the caller uses that to decide whether to swap its
 * read and write targets.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Renderer.PostProcessing
{
    public class Bloom : EffectBase<Bloom.BloomSettings>
    {
        /// <summary>
        /// Values are cast to int and used as pass indices on Material, so their order must match
        /// the pass order of the bloom shader.
        /// </summary>
        public enum Pass
        {
            BloomPrefilter,
			BloomPrefilterAntiFlicker,
			BloomHorizontalDownsample,
			BloomVerticalDownsample,
			BloomCombineSamples,
			BloomCombineScatterSamples,
			BloomCombineScatterFinal
        }

        [System.Serializable]
        public class BloomSettings
        {
            public enum Mode
            {
	            Add,
                Scatter,
            }

            [Min(0f)]
            public float threshold;
            
            [Range(0f, 1f)]
            public float thresholdKnee;
            
            [Min(0.01f)]
            public float intensity;

            public Mode mode;
            
            /// <summary>
            /// In Scatter mode this value is sent as _BloomIntensity for every upsample combine;
            /// Add mode sends 1 there instead.
            /// </summary>
            [Range(0.05f, 0.95f)]
            public float scatter;
            
            [Tooltip("Anti Stroboscope/Fireflies. Enable if you get bright flashing pixels")]
            public bool antiBrightFlicker;
            
            /// <summary>
            /// Levels stop once either dimension drops below this value, and Render skips bloom
            /// entirely when the half-size image is under twice this value.
            /// </summary>
            [Min(1f)]
            [Tooltip("The downscale limit in pixels. Default is 2 pixels")]
			public int downscaleLimit;

            /// <summary>
            /// 0 turns bloom off. Each level takes two of the 32 pyramid ids, so 16 is the most the
            /// id table can hold.
            /// </summary>
            [Range(0, 16),
             Tooltip("Maximum amount of bloom iteration. 3-5 is enough in most cases.")]
            public int maxIterations;
        }

        const int maxBloomPyramidLevels = 16;

        int bloomPrefilterID = Shader.PropertyToID("_BloomPrefilter");
        int bloomThresholdID = Shader.PropertyToID("_BloomThreshold");
        int bloomIntensityID = Shader.PropertyToID("_BloomIntensity");

        /// <summary>
        /// Two ids per level: slot 2n holds level n's horizontal pass and slot 2n+1 holds its
        /// vertical result.
        /// </summary>
        int[] bloomPyramidID = new int[maxBloomPyramidLevels * 2];

        /// <summary>
        /// Fills ids _BloomPyramid0 through _BloomPyramid31 once per instance.
        /// </summary>
        public Bloom()
        {
            for (int i = 0; i < maxBloomPyramidLevels * 2; i++)
            {
                bloomPyramidID[i] = Shader.PropertyToID("_BloomPyramid" + i);
            }
        }
        
        /// <summary>
        /// Binds from as the global main texture the shader reads, makes to the render target
        /// without loading its old contents, and draws one procedural triangle (three vertices, no
        /// mesh) with the given pass.
        /// </summary>
        void Blit(RenderTargetIdentifier from, RenderTargetIdentifier to, Material material = null, int pass = 0)
        {
            commandBuffer.SetGlobalTexture(PostFX.postProMainTexID, from);
			commandBuffer.SetRenderTarget(to, RenderBufferLoadAction.DontCare, RenderBufferStoreAction.Store);
			commandBuffer.DrawProcedural(Matrix4x4.identity, material, pass, MeshTopology.Triangles, 3);
        }

        public override int Render(int sourceID, int targetID)
        {
            commandBuffer.BeginSample("Bloom");
            
            // Bloom starts at half the camera resolution, e.g. 1920x1080 gives 960x540.
            var width = camera.pixelWidth / 2;
            var height = camera.pixelHeight / 2;

            // Skipping returns sourceID unchanged and closes the profiler sample so begin and end
            // stay paired.
            if (settings.maxIterations == 0 || settings.intensity <= 0.0f || height < settings.downscaleLimit * 2 || width < settings.downscaleLimit * 2)
            {
	            commandBuffer.EndSample("Bloom");
	            return sourceID;
            }

            var threshold = new Vector4();
            
            // Knee curve parameters. With threshold 1 and knee 0.5: x = 1, y = 0.5, z = 1, w =
            // 0.25 / 0.50001 ≈ 0.5, then y becomes 0.5 - 1 = -0.5, giving (1, -0.5, 1, 0.5). The
            // small addend keeps w finite when the knee is 0.
            threshold.x = Mathf.GammaToLinearSpace(settings.threshold);
            threshold.y = threshold.x * settings.thresholdKnee;
            threshold.z = 2f * threshold.y;
            threshold.w = 0.25f / (threshold.y + 0.00001f);
            
            threshold.y -= threshold.x;
            commandBuffer.SetGlobalVector(bloomThresholdID, threshold);

            RenderTextureFormat format = useHDR? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default;
            
            int fromID = sourceID;
            int toID = bloomPyramidID[1];

            commandBuffer.GetTemporaryRT(bloomPrefilterID, width, height, 0, FilterMode.Bilinear, format);
            // The prefilter writes at half resolution. The sizes are halved again before the first
            // level, so level 0 is a quarter of the camera size.
            Blit(sourceID, bloomPrefilterID, Material, (int)(settings.antiBrightFlicker? Pass.BloomPrefilterAntiFlicker : Pass.BloomPrefilter));
            
            width /= 2;
			height /= 2;

            fromID = bloomPrefilterID;

            Pass combinePass;
            if (settings.mode == BloomSettings.Mode.Scatter)
            {
                commandBuffer.SetGlobalFloat(bloomIntensityID, settings.scatter);
                combinePass = Pass.BloomCombineScatterSamples;
            }
            else
            {
                commandBuffer.SetGlobalFloat(bloomIntensityID, 1.0f);
                combinePass = Pass.BloomCombineSamples;
            }
            
            commandBuffer.BeginSample("Downsample");
            int i = 0;
            // i ends as the number of levels actually built, which is fewer than maxIterations
            // when the size limit is hit first. After the early check passes with maxIterations of
            // at least 1, level 0 is always built, because halving a size of at least twice the
            // limit leaves at least the limit.
            for (i = 0; i < settings.maxIterations; i++)
            {
                if (height < settings.downscaleLimit || width < settings.downscaleLimit)
                {
                    break;
                }

                var midID = bloomPyramidID[i * 2];
                toID = bloomPyramidID[(i * 2) + 1];
                
                commandBuffer.GetTemporaryRT(midID, width, height, 0, FilterMode.Bilinear, format);
                commandBuffer.GetTemporaryRT(toID, width, height, 0, FilterMode.Bilinear, format);
                
                Blit(fromID, midID, Material, (int)Pass.BloomHorizontalDownsample);
                Blit(midID, toID, Material, (int)Pass.BloomVerticalDownsample);
                
                fromID = toID;
                width /= 2;
                height /= 2;
            }
            
            // Only level 0 reads the prefilter, so it is released once the downsample commands are
            // recorded.
            commandBuffer.ReleaseTemporaryRT(bloomPrefilterID);
            
            commandBuffer.EndSample("Downsample");

            commandBuffer.BeginSample("Upsample");
            
            // With one level there is nothing to combine, and toID still names level 0's vertical
            // result.
            if (i > 1)
            {
                // index = 2i - 1, the smallest level's vertical result. For i = 3, slot 5 is
                // combined with slot 3 into slot 2, then the loop combines slot 2 with slot 1 into
                // slot 0 and stops. Every chain ends by writing slot 0, a texture the size of
                // level 0. Each write goes into a level's spare horizontal slot, so no pass reads
                // the texture it writes.
                int index = i;
                index *= 2;
                index--;

                var fullResolutionID = bloomPyramidID[index];
                var lowResolutionID = bloomPyramidID[index - 2];
                toID = bloomPyramidID[index - 3];
                
                commandBuffer.SetGlobalTexture(PostFX.postProBufferTexID, lowResolutionID);
                Blit(fullResolutionID, toID, Material, (int)combinePass);

                index -= 3;
                index -= index % 2;
                // Each step reads the last combined result at index and the next larger level's
                // vertical result at index - 1, and writes into index - 2.
                for (; index >= 2; index -= 2)
                {
                    fullResolutionID = bloomPyramidID[index];
                    lowResolutionID = bloomPyramidID[index - 1];
                    toID = bloomPyramidID[index - 2];
                
                    commandBuffer.SetGlobalTexture(PostFX.postProBufferTexID, lowResolutionID);
                    Blit(fullResolutionID, toID, Material, (int)combinePass);
                }
                
            }
            
            commandBuffer.EndSample("Upsample");

            // The final pass uses the user intensity and reads the original source as the second
            // texture, writing the composite to targetID.
            commandBuffer.SetGlobalFloat(bloomIntensityID, settings.intensity);
            commandBuffer.SetGlobalTexture(PostFX.postProBufferTexID, sourceID);
            
            if (settings.mode == BloomSettings.Mode.Scatter)
            {
                combinePass = Pass.BloomCombineScatterFinal;
            }

            Blit(toID, targetID, Material, (int)combinePass);

            // 2i - 1 is the highest slot allocated, so releasing down to 0 frees both slots of
            // every level built.
            i = i * 2 - 1;

            for (; i >= 0; i--)
            {
                commandBuffer.ReleaseTemporaryRT(bloomPyramidID[i]);
            }
            
            commandBuffer.EndSample("Bloom");
            return targetID;
        }


        protected override string ShaderLocation()
        {
            return "Hidden/PostProcessing/Bloom";
        }
    }
}

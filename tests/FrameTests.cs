/*
 * Renders whole frames through the pipeline and checks the GPU log lines they produce. Each test
 * makes cameras, lights and settings through the PipelineTest helpers, renders one or more frames
 * with RenderFrame, and matches the returned lines. AssertInOrder only checks relative order and
 * lets other lines fall between them. The cases are the pass order of a game camera, the shorter
 * paths of a UI camera and a scene-view camera, a screen with no pixels, an external command
 * buffer, bound noise and sky textures, and buffers released on disposal.
 */
using System.Collections.Generic;
using System.Linq;
using Renderer;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Renderer.Tests
{
    public class FrameTests : PipelineTest
    {
        [Fact]
        public void GameCameraFrameRunsThePassesInOrder()
        {
            var camera = MakeCamera("Main Camera");
            MakeLight(LightType.Directional, Vector3.zero, LightShadows.Soft);

            var log = RenderFrame(new PostFXSettings(), camera);

            AssertInOrder(log,
                "SetupCameraProperties Main Camera",
                "DrawRenderers PrePass 0..2500",
                "DrawShadows 0",
                "DispatchCompute Shaders/Compute/SunShadowAndAO CSMain 160 90 1",
                "DispatchCompute Shaders/Compute/SmartBlur CSBlurX 160 90 1",
                "DispatchCompute Shaders/Compute/SmartBlur CSBlurY 160 90 1",
                "DispatchCompute Shaders/Compute/Tiles ComputeTiles 192 108 1",
                "DispatchCompute Shaders/Compute/Tiles ComputeZBins 1024 1 1",
                "DrawRenderers DecalMask 0..2500",
                "SetRenderTarget _MainPassTex _DepthBuffer",
                "DrawRenderers CustomLit,SRPDefaultUnlit 0..2500",
                "DrawSkybox",
                "DrawRenderers CustomTransparent,SRPDefaultUnlit 2501..5000",
                "SetRenderTarget CameraTarget",
                "DrawProcedural Hidden/PostProcessing/Base 0",
                "DrawProcedural Hidden/PostProcessing/Downsample 0",
                "Submit");
            // AssertInOrder lets other lines come after the ones it names, so this check is what
            // pins Submit as the last command of the frame.
            Assert.Equal("Submit", log.Last());

            // a width that is no multiple of 8: the thread groups reach its last pixels too
            Screen.width = 1366;
            log = RenderFrame(new PostFXSettings(), camera);
            // With groups 8 pixels wide, 1366 / 8 = 170.75 rounds up to 171, where truncation
            // would leave the last 6 columns out. The count of 4 is the three dispatches listed
            // above plus the virtual-texturing feedback analysis, which the GPU-driven tests show
            // at the same size.
            Assert.Equal(4, log.Count(line => line.StartsWith("DispatchCompute") && line.EndsWith(" 171 90 1")));
        }

        [Fact]
        public void UICameraClearsAndDrawsUnlitRenderersOnly()
        {
            var camera = MakeCamera("UI Camera", "Untagged");
            // This camera renders only layer 5, Unity's built-in UI layer.
            camera.cullingMask = 1 << 5;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0.5f, 0.2f, 0.1f, 1f);

            var log = RenderFrame(new PostFXSettings(), camera);

            AssertInOrder(log,
                "SetupCameraProperties UI Camera",
                "ClearRenderTarget True False " + camera.backgroundColor.linear,
                "DrawRenderers SRPDefaultUnlit 0..2500",
                "DrawRenderers SRPDefaultUnlit 2501..5000",
                "Submit");
            Assert.DoesNotContain(log, line => line.Contains("PostProcessing") || line.Contains("PrePass"));
        }

        [Fact]
        public void SceneViewCameraCopiesTheMainPassStraightToTheTarget()
        {
            var camera = MakeCamera("Scene Camera", "Untagged");
            camera.cameraType = CameraType.SceneView;

            var log = RenderFrame(new PostFXSettings { bloom = true }, camera);

            AssertInOrder(log,
                "SetGlobalTexture _SceneTex _MainPassTex",
                "SetRenderTarget CameraTarget",
                "DrawProcedural Hidden/PostProcessing/Base 0",
                "SetGlobalTexture _BlurredSceneTex Texture2D",
                "Submit");
            // Bloom is on, yet the scene view's only procedural draw is the base pass, and the
            // post-processing buffer is never touched.
            Assert.Single(log, line => line.StartsWith("DrawProcedural"));
            Assert.DoesNotContain(log, line => line.Contains("_PostProBuffer"));
        }

        [Fact]
        public void CameraWithNoPixelsIsSkipped()
        {
            Screen.width = 0;
            Screen.height = 0;

            // With a zero-sized screen, not even SetupCameraProperties or Submit is logged.
            Assert.Empty(RenderFrame(new PostFXSettings(), MakeCamera("Main Camera")));
        }

        [Fact]
        public void ExternalCommandsRunInTheMainCameraFrameOnce()
        {
            var camera = MakeCamera("Main Camera");
            var uiCamera = MakeCamera("UI Camera", "Untagged");
            uiCamera.cullingMask = 1 << 5;
            var pipeline = MakeAsset(new PostFXSettings()).EngineCreatePipeline();
            CameraRenderer.Instance.ExternalCommandBuffer.SetGlobalFloat(Shader.PropertyToID("_WindStrength"), 0.5f);

            // The UI camera renders first. Even so, the external command must appear once, after
            // the main camera's setup and before its Submit, and not in the next frame, so the
            // frame that runs it uses it up.
            var log = RenderFrame(pipeline, uiCamera, camera);

            AssertInOrder(log, "SetupCameraProperties Main Camera", "SetGlobalFloat _WindStrength 0.5", "Submit");
            Assert.Single(log, line => line == "SetGlobalFloat _WindStrength 0.5");
            Assert.DoesNotContain("SetGlobalFloat _WindStrength 0.5", RenderFrame(pipeline, camera));
        }

        [Fact]
        public void NoiseAndSkyTexturesAreBound()
        {
            var camera = MakeCamera("Main Camera");
            var asset = MakeAsset(new PostFXSettings());
            // Only the diffuse cubemap is replaced, so the specular one is expected at its
            // default.
            asset.data.sky.skyboxDiffuse = Resources.Load<Cubemap>("Sky/Diffuse");

            var log = RenderFrame(asset.EngineCreatePipeline(), camera);

            AssertInOrder(log,
                "SetGlobalTexture _NoiseValueTex Textures/noiseValue",
                "SetGlobalTexture _NoisePerlinTex Textures/noisePerlin",
                "SetGlobalTexture _NoiseCellularTex Textures/noiseCellular",
                "SetGlobalTexture _NoiseWindTex Textures/noiseWind",
                "SetGlobalTexture _EnvironmentTex Sky/Diffuse",
                "SetGlobalTexture _EnvironmentSpecularTex hdri/rainforest_trail_specular");
        }

        [Fact]
        public void DisposalReleasesTheBuffersOfCullingTilesAndDetails()
        {
            // Play mode is needed because the multi-draw culling dispatches run only in play, as
            // the GPU-driven tests show. Their buffers are among those counted.
            Application.isPlaying = true;
            var camera = MakeCamera("Main Camera");
            var pipeline = MakeAsset(new PostFXSettings()).EngineCreatePipeline();
            CameraRenderer.Instance.AddMultiDrawCommand(RocksRequest());
            SetupGrass();
            RenderFrame(pipeline, camera);

            var owned = new[] { "_CullingBuffer", "_InstanceToBatchLUT", "_InstancesPerBatch", "_BatchInstanceOffsetAndCount", "_Tiles", "_ZBins", "_VisibleLights",
                "_MultiDrawCommands", "_MultiDrawTranslationBuffer", "_MultiDrawIndexToInstance" };
            var buffers = new HashSet<GPUBuffer>();
            // Gathers every buffer passed as the last argument of a command that belongs to the
            // detail placement shader or names one of the owned properties. The set merges a
            // buffer that is bound in several commands into one entry.
            foreach (var entry in GPULog.entries.Where(entry => entry.args.Length > 0 && entry.args.Last() is GPUBuffer))
            {
                if (entry.args[0].ToString().Contains("DetailPlacement") || owned.Any(name => entry.args.Contains(name)))
                {
                    buffers.Add((GPUBuffer)entry.args.Last());
                }
            }
            Assert.Equal(4 + 3 + 6 + 3, buffers.Count);
            Assert.All(buffers, buffer => Assert.True(buffer.IsValid()));

            pipeline.Dispose();

            Assert.All(buffers, buffer => Assert.False(buffer.IsValid()));

            // as when the asset changes: a new pipeline, and the disposed one's renderer is called no more
            var log = RenderFrame(MakeAsset(new PostFXSettings()).EngineCreatePipeline(), camera);
            // The rock command and the grass were registered only with the disposed renderer, so
            // the new pipeline is expected to issue no indirect draw.
            Assert.DoesNotContain(log, line => line.StartsWith("RenderMeshIndirect"));
        }
    }
}

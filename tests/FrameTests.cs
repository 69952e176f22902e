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
            Assert.Equal("Submit", log.Last());
        }
    }
}

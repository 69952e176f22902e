using Renderer;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Renderer.Tests
{
    public class GPUDrivenTests : PipelineTest
    {
        [Fact]
        public void VirtualTexturingAnalysesFeedbackAndLoadsRequestedTextures()
        {
            var camera = MakeCamera("Main Camera");
            var pipeline = MakeAsset(new PostFXSettings()).EngineCreatePipeline();

            var log = RenderFrame(pipeline, camera);

            const string readback = "RequestAsyncReadback GraphicsBuffer(128x4)";
            AssertInOrder(log,
                "DrawRenderers PrePass 0..2500",
                "SetComputeBufferParam Shaders/Compute/VirtualTexturing AnalyzeFeedbackTexture _FeedbackBuffer GraphicsBuffer(128x4)",
                "SetComputeTextureParam Shaders/Compute/VirtualTexturing AnalyzeFeedbackTexture _FeedbackTexture _PrePassTex",
                "DispatchCompute Shaders/Compute/VirtualTexturing AnalyzeFeedbackTexture 160 90 1",
                readback);
            Assert.DoesNotContain(log, line => line.StartsWith("CopyTexture"));

            // as the shader would, the feedback asks for texture 5
            var feedback = new uint[128];
            feedback[5] = 1;
            ((GraphicsBuffer)Entry(readback).args[0]).SetData(feedback);
            log = RenderFrame(pipeline, camera);

            AssertInOrder(log,
                "DispatchCompute Shaders/Compute/VirtualTexturing AnalyzeFeedbackTexture 160 90 1",
                readback,
                "CopyTexture Textures/5 0 Texture2DArray 5");
        }
    }
}

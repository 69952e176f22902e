using System.Reflection;
using Renderer;
using Renderer.PostProcessing;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Renderer.Tests
{
    public class PostFXTests : PipelineTest
    {
        static PostFXSettings Only() => new PostFXSettings { applyRedFilter = false, sharpen = false, colorGrading = false };

        [Fact]
        public void FxaaOrColorGradingAloneRuns()
        {
            var camera = MakeCamera("Main Camera");
            var fxaaOnly = Only();
            fxaaOnly.fxaa = true;
            fxaaOnly.fxaaSettings.quality = FXAA.FXAASettings.Quality.Low;

            var log = RenderFrame(fxaaOnly, camera);

            AssertInOrder(log,
                "EnableShaderKeyword FXAA_QUALITY_LOW",
                "DisableShaderKeyword FXAA_QUALITY_MEDIUM",
                "SetGlobalVector _FXAAConfig (0.0333, 0.063, 1, 0)",
                "SetGlobalTexture _SceneTex _MainPassTex",
                "SetRenderTarget _PostProBuffer",
                "DrawProcedural Hidden/PostProcessing/FXAA 0",
                "SetGlobalTexture _SceneTex _PostProBuffer",
                "SetRenderTarget CameraTarget",
                "DrawProcedural Hidden/PostProcessing/Base 0");

            var gradingOnly = Only();
            gradingOnly.colorGrading = true;
            gradingOnly.colorGradingSettings.postExposure = 1f;
            gradingOnly.colorGradingSettings.contrast = 10f;
            gradingOnly.colorGradingSettings.lut = Resources.Load<Texture2D>("Textures/lut");
            // the white balance is a private serialized field, set as Unity's serializer sets it
            typeof(ColorGrading.ColorGradingSettings).GetField("whiteBalance", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(gradingOnly.colorGradingSettings, new ColorGrading.ColorGradingSettings.WhiteBalanceSettings { temperature = 50f });

            log = RenderFrame(gradingOnly, camera);

            AssertInOrder(log,
                "EnableShaderKeyword CUSTOM_ENABLE_COLOR_GRADING",
                "SetGlobalTexture _ColorGradingLUT Textures/lut",
                "SetGlobalVector _ColorGradingColorAdjustments (2, 1.1, 0, 1)",
                "DrawProcedural Hidden/PostProcessing/Base 0");
            var whiteBalance = (Vector4)Entry(log.Find(line => line.StartsWith("SetGlobalVector _ColorGradingWhiteBalance"))).args[1];
            Assert.True(whiteBalance.x > 1.01f || whiteBalance.x < 0.99f, "white balance " + whiteBalance);
        }
    }
}

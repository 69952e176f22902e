/*
 * Checks the post-processing chain by rendering one frame with chosen PostFXSettings and asserting
 * the order and arguments of keyword, texture, render-target and procedural-draw commands in the
 * log. Only() switches off the red filter, sharpen and colour grading so a test turns on just the
 * effects it examines. Effects alternate their source and target between _MainPassTex and
 * _PostProBuffer. Every expected chain ends by drawing Base pass 0 into the camera target from
 * whichever texture holds the latest result.
 */
using System.Linq;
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
        /// <summary>
        /// Settings not named here keep their PostFXSettings defaults.
        /// </summary>
        static PostFXSettings Only() => new PostFXSettings { applyRedFilter = false, sharpen = false, colorGrading = false };

        [Fact]
        public void FxaaOrColorGradingAloneRuns()
        {
            var camera = MakeCamera("Main Camera");
            var fxaaOnly = Only();
            fxaaOnly.fxaa = true;
            // Low quality is expected to enable FXAA_QUALITY_LOW and disable FXAA_QUALITY_MEDIUM.
            fxaaOnly.fxaaSettings.quality = FXAA.FXAASettings.Quality.Low;

            var log = RenderFrame(fxaaOnly, camera);

            // FXAA reads _MainPassTex and writes _PostProBuffer, which the final Base pass then
            // reads into the camera target.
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
            // In the expected adjustments, 2 equals 2 to the power of postExposure 1, and 1.1
            // equals 1 + 10/100.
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
            // Only a shift of x by more than 0.01 from 1 is required, not an exact white-balance
            // value.
            Assert.True(whiteBalance.x > 1.01f || whiteBalance.x < 0.99f, "white balance " + whiteBalance);
        }

        [Fact]
        public void BloomRunsItsPyramidWithTheModesCombinePass()
        {
            var camera = MakeCamera("Main Camera");
            var scatter = Only();
            // Bloom runs with its default settings here.
            scatter.bloom = true;

            var log = RenderFrame(scatter, camera);

            // At 1280×720 the prefilter target is half size, 640×360, and _BloomPyramid5 is 80×45,
            // one sixteenth. The default mode ends with combine pass 6 into _PostProBuffer.
            AssertInOrder(log,
                "GetTemporaryRT _BloomPrefilter 640 360 0 DefaultHDR",
                "DrawProcedural Hidden/PostProcessing/Bloom 1",
                "SetGlobalFloat _BloomIntensity 0.7",
                "GetTemporaryRT _BloomPyramid5 80 45 0 DefaultHDR",
                "DrawProcedural Hidden/PostProcessing/Bloom 5",
                "SetGlobalFloat _BloomIntensity 0.5",
                "SetGlobalTexture _PostProBuffer _MainPassTex",
                "SetGlobalTexture _SceneTex _BloomPyramid0",
                "SetRenderTarget _PostProBuffer",
                "DrawProcedural Hidden/PostProcessing/Bloom 6",
                "SetGlobalTexture _SceneTex _PostProBuffer",
                "DrawProcedural Hidden/PostProcessing/Base 0");
            // Passes 2, 3 and 5 are expected 3, 3 and 2 times.
            Assert.Equal(new[] { 3, 3, 2 }, new[] { 2, 3, 5 }.Select(pass => log.Count(line => line == "DrawProcedural Hidden/PostProcessing/Bloom " + pass)));

            // Add mode, no anti-flicker, and a downscale limit that stops the pyramid before maxIterations
            var add = Only();
            add.bloom = true;
            add.bloomSettings.mode = Bloom.BloomSettings.Mode.Add;
            add.bloomSettings.antiBrightFlicker = false;
            // maxIterations 16 is left unreached because the downscale limit of 40 ends the
            // pyramid first.
            add.bloomSettings.maxIterations = 16;
            add.bloomSettings.downscaleLimit = 40;

            log = RenderFrame(add, camera);

            AssertInOrder(log,
                "DrawProcedural Hidden/PostProcessing/Bloom 0",
                "SetGlobalFloat _BloomIntensity 1",
                "SetGlobalFloat _BloomIntensity 0.5",
                "DrawProcedural Hidden/PostProcessing/Bloom 4");
            Assert.Equal(3, log.Count(line => line == "DrawProcedural Hidden/PostProcessing/Bloom 2"));
            // Pass 4 is expected three times in Add mode.
            Assert.Equal(2 + 1, log.Count(line => line == "DrawProcedural Hidden/PostProcessing/Bloom 4"));
            // Add mode has no pass-6 combine.
            Assert.DoesNotContain(log, line => line == "DrawProcedural Hidden/PostProcessing/Bloom 6");

            // no bloom: no intensity, or an image too small for the downscale limit
            scatter.bloomSettings.intensity = 0f;
            Assert.DoesNotContain(RenderFrame(scatter, camera), line => line.Contains("Bloom "));
            scatter.bloomSettings.intensity = 0.5f;
            // A 6-pixel-high screen is below the default downscale limit, so no bloom command is
            // expected. The next test's constructor restores 720.
            Screen.height = 6;
            Assert.DoesNotContain(RenderFrame(scatter, camera), line => line.Contains("Bloom "));
        }

        [Fact]
        public void TonemappingDrawsThePassOfItsMode()
        {
            var camera = MakeCamera("Main Camera");
            // The modes are indexed by pass − 3, so Rheinhard maps to Base pass 3, Neutral to 4
            // and ACES to 5.
            var modes = new[] { PostFXSettings.Tonemapping.Rheinhard, PostFXSettings.Tonemapping.Neutral, PostFXSettings.Tonemapping.ACES };
            for (int pass = 3; pass <= 5; pass++)
            {
                var settings = Only();
                settings.tonemapping = modes[pass - 3];

                var log = RenderFrame(settings, camera);

                AssertInOrder(log,
                    "SetGlobalTexture _SceneTex _MainPassTex",
                    "SetRenderTarget _PostProBuffer",
                    "DrawProcedural Hidden/PostProcessing/Base " + pass,
                    "SetGlobalTexture _SceneTex _PostProBuffer",
                    "SetRenderTarget CameraTarget",
                    "DrawProcedural Hidden/PostProcessing/Base 0");
                // Exactly two Base draws: the mode's pass and the final pass 0.
                Assert.Equal(2, log.Count(line => line.StartsWith("DrawProcedural Hidden/PostProcessing/Base")));
            }
        }

        [Fact]
        public void RedFilterThenSharpenPingPong()
        {
            var settings = Only();
            settings.applyRedFilter = true;
            settings.sharpen = true;

            var log = RenderFrame(settings, MakeCamera("Main Camera"));

            // The red filter (Base 1) writes _PostProBuffer, sharpen (Base 2) writes back into
            // _MainPassTex, and the final pass reads _MainPassTex.
            AssertInOrder(log,
                "SetGlobalTexture _SceneTex _MainPassTex",
                "SetRenderTarget _PostProBuffer",
                "DrawProcedural Hidden/PostProcessing/Base 1",
                "SetGlobalTexture _SceneTex _PostProBuffer",
                "SetRenderTarget _MainPassTex",
                "DrawProcedural Hidden/PostProcessing/Base 2",
                "SetGlobalTexture _SceneTex _MainPassTex",
                "SetRenderTarget CameraTarget",
                "DrawProcedural Hidden/PostProcessing/Base 0");
        }
    }
}

/*
 * Checks how the pipeline fills the visible-light buffer and draws sun shadows, using the GPU
 * command log of rendered frames. Each test builds cameras and lights with the base-class helpers
 * and renders through a pipeline. It then finds logged commands by their exact text and reads back
 * the objects passed to them, such as the compute buffer or vector arrays, to compare their
 * contents with expected numbers.
 */
using System.Linq;
using Renderer;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Renderer.Tests
{
    public class LightsTests : PipelineTest
    {
        [Fact]
        public void VisibleLightsHoldTheSunFirstThenTheNearestLights()
        {
            // The camera stands at (0, 10, -10), so the spot light is 10 units away, the plain
            // point light 15 and the 800-lumen point light 50.
            var camera = MakeCamera("Main Camera");
            AddCustomLight(MakeLight(LightType.Point, new Vector3(0f, 10f, 40f)), CustomLight.LightType.Point, 800u);
            // The directional light has no CustomLight, yet the test expects it first in the
            // buffer and reported as the last directional index 0.
            MakeLight(LightType.Directional, Vector3.zero);
            AddCustomLight(MakeLight(LightType.Spot, new Vector3(0f, 10f, 0f)), CustomLight.LightType.Spot, 300u);
            // This point light gets no CustomLight, and the expected visible count of 3 leaves it
            // out even though it is nearer than the 800-lumen light.
            MakeLight(LightType.Point, new Vector3(0f, 10f, 5f));

            var log = RenderFrame(new PostFXSettings(), camera);

            // The buffer is logged as 1024 entries of 64 bytes, so the readback array has the same
            // 1024 length for GetData to fill.
            var lights = new ComputeTiles.LightData[1024];
            ((ComputeBuffer)Entry("SetGlobalBuffer _VisibleLights ComputeBuffer(1024x64)").args[1]).GetData(lights);
            // Four entries are checked, one more than the visible count of 3.
            Assert.Equal(new uint[] { 4, 2, 1, 15 }, lights.Take(4).Select(light => light.LightType));
            Assert.Equal(new uint[] { 300, 800 }, new[] { lights[1].Lumen, lights[2].Lumen });
            Assert.Equal(40f, lights[2].position.z);
            Assert.Contains("SetGlobalInt _VisibleLightCount 3", log);
            Assert.Contains("SetGlobalInt _LastDirectionalLightIndex 0", log);
        }

        [Fact]
        public void ShadowsAreDrawnForTheSunOnlyWhenItCastsThem()
        {
            var camera = MakeCamera("Main Camera");
            MakeLight(LightType.Point, new Vector3(0f, 10f, 5f));
            var sun = MakeLight(LightType.Directional, Vector3.zero, LightShadows.Soft);
            // The pipeline is built once so the second frame runs through the same instance after
            // the sun's shadow mode changes.
            var pipeline = MakeAsset(new PostFXSettings()).EngineCreatePipeline();

            var log = RenderFrame(pipeline, camera);

            // two cascades of the sun, visible light 1; the shadow distance is the far plane's
            Assert.Equal(2, log.Count(line => line == "DrawShadows 1"));
            Assert.Equal(2, log.Count(line => line.StartsWith("DrawShadows")));
            var spheres = (Vector4[])Entry("SetGlobalVectorArray _CascadeCullingSpheres Vector4[4]").args[1];
            // The culling spheres' w holds squared radii: 100 for the first cascade and 1000 for
            // the second.
            Assert.Equal(new[] { 100f * 100f, 1000f * 1000f }, new[] { spheres[0].w, spheres[1].w });
            var cascadeData = (Vector4[])Entry("SetGlobalVectorArray _CascadeData Vector4[4]").args[1];
            Assert.Equal(1f / (100f * 100f), cascadeData[0].x);
            // 2 · 100 / 256 ≈ 0.781, and times √2 ≈ 1.105, compared to four decimals.
            Assert.Equal(2f * 100f / 256f * 1.4142136f, cascadeData[0].y, 4);
            Assert.Contains("SetGlobalMatrixArray _DirectionalShadowMatrices Matrix4x4[4]", log);
            var fade = (Vector4)Entry(log.First(line => line.StartsWith("SetGlobalVector _ShadowDistanceFade"))).args[1];
            // The expected components are 1/1400, 1/0.05 = 20 and 1/(1 − 0.9025) ≈ 10.26.
            Assert.Equal(new Vector4(1f / 1400f, 1f / 0.05f, 1f / (1f - 0.95f * 0.95f)), fade);

            sun.shadows = LightShadows.None;
            log = RenderFrame(pipeline, camera);

            // With shadows off, neither shadow draws nor any SunShadowAndAO command may appear.
            Assert.DoesNotContain(log, line => line.StartsWith("DrawShadows") || line.Contains("SunShadowAndAO"));
        }
    }
}

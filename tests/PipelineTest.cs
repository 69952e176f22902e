/*
 * Shared base for the pipeline tests, with helpers that build cameras, lights, pipeline assets,
 * instanced-draw requests and grass details. A typical test makes its scene, calls RenderFrame to
 * run one frame and get its GPU commands as strings, then looks up single entries with Entry or
 * checks sequences with AssertInOrder. Test parallelization is switched off for the whole assembly
 * because the scene, the GPU log, Screen and Application are static state that every test resets
 * and reads.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Renderer;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Renderer.Tests
{
    // A new scene and an empty GPU log for every test; the pipeline made as Unity makes it
    public abstract class PipelineTest
    {
        /// <summary>
        /// xUnit creates a new test-class instance per test, so this reset runs before each test.
        /// It also undoes changes a test makes, such as a smaller Screen.height.
        /// </summary>
        protected PipelineTest()
        {
            GameObject.ClearScene();
            GPULog.Clear();
            Application.isPlaying = false;
            Screen.width = 1280;
            Screen.height = 720;
        }

        protected static Camera MakeCamera(string name, string tag = "MainCamera")
        {
            // Every camera is placed at (0, 10, -10), and is tagged MainCamera unless a tag is
            // given.
            var gameObject = new GameObject(name) { tag = tag };
            gameObject.transform.position = new Vector3(0f, 10f, -10f);
            return gameObject.AddComponent<Camera>();
        }

        protected static Light MakeLight(LightType type, Vector3 position, LightShadows shadows = LightShadows.None)
        {
            var light = new GameObject(type + " light").AddComponent<Light>();
            light.type = type;
            light.shadows = shadows;
            light.transform.position = position;
            // All lights get the same rotation; only type, shadow mode and position vary.
            light.transform.rotation = Quaternion.Euler(new Vector3(50f, -30f, 0f));
            return light;
        }

        protected static CustomLight AddCustomLight(Light light, CustomLight.LightType type, uint lumen)
        {
            // The CustomLight goes on the same GameObject as the Light, so the pipeline can find
            // both together.
            var customLight = light.gameObject.AddComponent<CustomLight>();
            customLight.lightType = type;
            customLight.lumen = lumen;
            return customLight;
        }

        protected static CustomRenderPipelineAsset MakeAsset(PostFXSettings settings)
        {
            var asset = new CustomRenderPipelineAsset();
            // as Unity's serializer sets them: the private field, and a serializable field that has no initializer
            typeof(CustomRenderPipelineAsset).GetField("postFXSettings", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(asset, settings);
            asset.data.shadows.directional = new CustomRenderPipelineAsset.RPData.ShadowSettings.Directional();
            // Resources.Load returns null when no asset exists at the path, so a missing shader
            // shows up only when the pipeline uses it.
            asset.data.vtComputeshader = Resources.Load<ComputeShader>("Shaders/Compute/VirtualTexturing");
            asset.data.sunShadowAndAO_CS = Resources.Load<ComputeShader>("Shaders/Compute/SunShadowAndAO");
            asset.data.smartBlur_CS = Resources.Load<ComputeShader>("Shaders/Compute/SmartBlur");
            return asset;
        }

        // Renders one frame of the cameras through a pipeline made from the asset, and gives the frame's GPU log
        protected static List<string> RenderFrame(PostFXSettings settings, params Camera[] cameras)
        {
            // Each call builds a new asset and pipeline, so no state carries over between frames
            // rendered through this overload.
            var pipeline = MakeAsset(settings).EngineCreatePipeline();
            return RenderFrame(pipeline, cameras);
        }

        /// <summary>
        /// Taking an existing pipeline lets one test render several frames through the same
        /// instance.
        /// </summary>
        protected static List<string> RenderFrame(RenderPipeline pipeline, params Camera[] cameras)
        {
            // Clearing first makes the returned list hold only this frame's commands.
            GPULog.Clear();
            pipeline.EngineRender(cameras);
            // Entries become the same strings that Entry matches against, so a line from this list
            // can be passed straight to Entry.
            return GPULog.entries.Select(entry => entry.ToString()).ToList();
        }

        protected static MultiDrawCommandRequest.DrawData.MultiDrawData SubMesh(uint startVertex, uint startIndex, uint indexCount, uint instanceCount = 0)
        {
            // An instance count of 0 is the default, as used for the grass sub-meshes.
            return new MultiDrawCommandRequest.DrawData.MultiDrawData { startVertex = startVertex, startIndex = startIndex, indexCount = indexCount, instanceCount = instanceCount };
        }

        // Rocks: two draw data, of two sub-meshes and of one, with six instances
        protected static MultiDrawCommandRequest RocksRequest()
        {
            // Six translations at x = 0…5, z = 10, with no rotation and scale 1. The first draw
            // data's sub-meshes ask for 2 + 1 instances and the second's for 3.
            var translations = Enumerable.Range(0, 6).Select(i => TranslationMatrix.Create(new Vector3(i, 0f, 10f), Vector3.zero, 1f)).ToArray();
            return new MultiDrawCommandRequest(translations, new[]
            {
                new MultiDrawCommandRequest.DrawData(new[] { SubMesh(0, 0, 36, 2), SubMesh(24, 36, 60, 1) }, new Mesh(), new Material(Shader.Find("Custom/Rocks")), 0, 3),
                new MultiDrawCommandRequest.DrawData(new[] { SubMesh(64, 96, 12, 3) }, new Mesh(), new Material(Shader.Find("Custom/Stones")), 3, 3)
            });
        }

        // Grass: two detail sub-meshes drawn with one material
        protected static void SetupGrass()
        {
            // A 16×16 RGBA32 linear texture without mipmaps is reused for all three texture
            // arguments.
            var terrain = new Texture2D(16, 16, TextureFormat.RGBA32, false, true) { name = "Terrain" };
            // The two sub-meshes are listed with indices 0 and 1 in the last array.
            CameraRenderer.Instance.SetupDetail(new Mesh(), new[] { new DetailPlacement.MultiDrawMaterial(new Material(Shader.Find("Custom/Grass")), 0, 2) },
                terrain, terrain, terrain, 100f, new Vector2(500f, 500f), new[] { SubMesh(0, 0, 6), SubMesh(4, 6, 12) }, new[] { 0, 1 });
        }

        protected static GPUCommand Entry(string line)
        {
            // LINQ First throws when no entry matches and returns the earliest one when several
            // do.
            return GPULog.entries.First(entry => entry.ToString() == line);
        }

        // Each line stands in the log after the one before it
        protected static void AssertInOrder(List<string> log, params string[] lines)
        {
            // Starting at −1 makes the first search begin at index 0. A FindIndex miss returns −1,
            // which is never greater than the last position, so the assertion fails.
            int at = -1;
            foreach (var line in lines)
            {
                // Each search starts just past the previous match, so one log line can't satisfy
                // two expected lines, while unrelated lines may sit in between.
                int found = log.FindIndex(at + 1, l => l == line);
                Assert.True(found > at, "not found in order: " + line);
                at = found;
            }
        }
    }
}

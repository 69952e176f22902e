using System;
using System.Reflection;
using Renderer;
using UnityEngine;
using UnityEngine.Rendering;

namespace Renderer.Example
{
    // Plays Unity's part (scene, pipeline asset, frames) and a game script's calls,
    // then prints what reached the GPU in the last frame
    public static class Program
    {
        public static void Main()
        {
            Application.isPlaying = true;
            // The stub Camera takes its pixel size from Screen, and TryGetCullingParameters
            // returns false while either side is 0. At 1280x720 the projection's m00 is the focal
            // factor times 720 / 1280 = 0.5625.
            Screen.width = 1280;
            Screen.height = 720;

            // The scene, as a user sets it up
            var mainCamera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            mainCamera.transform.position = new Vector3(0f, 60f, -20f);
            var uiCamera = new GameObject("UI Camera").AddComponent<Camera>();
            // NameToLayer("UI") is 5 in the stub's layer table, so the mask is 1 << 5 = 32. The
            // main camera keeps the default of -1, which covers every layer.
            uiCamera.cullingMask = 1 << LayerMask.NameToLayer("UI");

            var sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.shadows = LightShadows.Soft;
            sun.transform.rotation = Quaternion.Euler(new Vector3(50f, -30f, 0f));
            AddLight("Lamp", LightType.Point, CustomLight.LightType.Point, new Vector3(0f, 55f, 40f));
            AddLight("Spot", LightType.Spot, CustomLight.LightType.Spot, new Vector3(5f, 58f, 5f));

            // The pipeline asset, as Unity's serializer and inspector set it, and the pipeline the engine creates from it
            var postFXSettings = new PostFXSettings { bloom = true, tonemapping = PostFXSettings.Tonemapping.ACES };
            var asset = new CustomRenderPipelineAsset();
            // The private field is looked up by name; if it is renamed, GetField returns null and
            // SetValue throws a NullReferenceException.
            typeof(CustomRenderPipelineAsset).GetField("postFXSettings", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(asset, postFXSettings);
            asset.data.shadows.directional = new CustomRenderPipelineAsset.RPData.ShadowSettings.Directional();
            // The stub's Resources.Load makes a ComputeShader named after the path for any path,
            // and returns the same object for the same path.
            asset.data.vtComputeshader = Resources.Load<ComputeShader>("Shaders/Compute/VirtualTexturing");
            asset.data.sunShadowAndAO_CS = Resources.Load<ComputeShader>("Shaders/Compute/SunShadowAndAO");
            asset.data.smartBlur_CS = Resources.Load<ComputeShader>("Shaders/Compute/SmartBlur");
            RenderPipeline pipeline = asset.EngineCreatePipeline();

            // A game script: rocks drawn with GPU culling, and terrain details
            var rocks = new MultiDrawCommandRequest.DrawData(new[]
                {
                    new MultiDrawCommandRequest.DrawData.MultiDrawData { startVertex = 0, startIndex = 0, indexCount = 36, instanceCount = 2 },
                    new MultiDrawCommandRequest.DrawData.MultiDrawData { startVertex = 24, startIndex = 36, indexCount = 60, instanceCount = 1 }
                },
                new Mesh { name = "Rocks" }, new Material(Shader.Find("Custom/Rocks")), 0, 3);
            // The instance counts of the rock draws add up to 2 + 1 = 3, the same as the number of
            // translations passed with them.
            var translations = new[]
            {
                TranslationMatrix.Create(new Vector3(0f, 50f, 10f), new Vector3(0f, 45f, 0f), 1f),
                TranslationMatrix.Create(new Vector3(4f, 50f, 12f), new Vector3(0f, 90f, 0f), 1.5f),
                TranslationMatrix.Create(new Vector3(-6f, 50f, 20f), Quaternion.identity, 2f)
            };
            CameraRenderer.Instance.AddMultiDrawCommand(new MultiDrawCommandRequest(translations, new[] { rocks }));

            var grass = new[]
            {
                new MultiDrawCommandRequest.DrawData.MultiDrawData { startVertex = 0, startIndex = 0, indexCount = 6 },
                new MultiDrawCommandRequest.DrawData.MultiDrawData { startVertex = 4, startIndex = 6, indexCount = 12 }
            };
            CameraRenderer.Instance.SetupDetail(new Mesh { name = "Grass" },
                new[] { new DetailPlacement.MultiDrawMaterial(new Material(Shader.Find("Custom/Grass")), 0, 2) },
                TerrainTexture("Heightmap"), TerrainTexture("Normalmap"), TerrainTexture("Maskmap"), 100f, new Vector2(1000f, 1000f),
                grass, new[] { 0, 1 });
            CameraRenderer.Instance.SetCameraDistanceToGround(60f);

            Camera[] cameras = { mainCamera, uiCamera };
            pipeline.EngineRender(cameras);
            GPULog.Clear();

            // Between the frames: an external command, a particle effect and a render texture loaded from raw data
            CameraRenderer.Instance.ExternalCommandBuffer.SetGlobalFloat(Shader.PropertyToID("_WindStrength"), 0.5f);

            var fire = new GameObject("Fire").AddComponent<MeshParticleEffect>();
            fire.Setup(new Material(Shader.Find("Custom/MeshParticle")));
            fire.SetData(new MeshParticleEffect.ShaderData(new Vector4(1f, 0.5f, 0.1f, 1f), new Vector4(1f, 1f, 0.2f, 0f), new Vector4(2f, 2f, 0.5f, 0f),
                new[] { new Vector4(1f, 0.8f, 0.2f, 0f), new Vector4(0.8f, 0.1f, 0f, 1f) }, new Vector4(0f, 1f, 0f, 0f), new Vector4(1f, 0f, 0f, 0f), 2f, 1.2f),
                new MeshParticleEffect.Textures(0, 1, 2, 3));

            var video = new RenderTexture(20, 12, 0, RenderTextureFormat.R8) { name = "Video" };
            // The raw data is 20 x 12 = 240 bytes, one byte per pixel for the R8 format.
            new RenderTextureLoader().Load(video, new byte[20 * 12]);

            pipeline.EngineRender(cameras);

            Console.WriteLine("GPU log of the last frame (" + GPULog.entries.Count + " entries):");
            foreach (var entry in GPULog.entries)
            {
                Console.WriteLine(entry);
            }
            pipeline.Dispose();
        }

        static void AddLight(string name, LightType type, CustomLight.LightType customType, Vector3 position)
        {
            var light = new GameObject(name).AddComponent<Light>();
            light.type = type;
            light.transform.position = position;
            // Unity's LightType and CustomLight.LightType share a name but are separate enums, so
            // the caller passes both, and the CustomLight is added to the same GameObject as the
            // Light.
            light.gameObject.AddComponent<CustomLight>().lightType = customType;
        }

        static Texture2D TerrainTexture(string name)
        {
            return new Texture2D(64, 64, TextureFormat.RGBA32, false, true) { name = name };
        }
    }
}

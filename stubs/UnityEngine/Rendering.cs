// Stand-in for Unity (UnityEngine.Rendering): the render pipeline and its context, culling, command buffers and the GPU log.
// Nothing is drawn: every command that reaches the GPU is written to GPULog.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Unity.Collections;
using UnityEngine;

namespace UnityEngine.Rendering
{
    // One command that reached the GPU: its name and its arguments, property ids given by their names
    public class GPUCommand
    {
        public readonly string name;
        public readonly object[] args;
        internal Action onExecute;

        internal GPUCommand(string name, object[] args)
        {
            this.name = name;
            this.args = args;
        }

        public override string ToString() => string.Join(" ", args.Select(Format).Prepend(name));

        static string Format(object arg)
        {
            switch (arg)
            {
                case null: return "null";
                case Array array: return array.GetType().GetElementType().Name + "[" + array.Length + "]";
                default: return Convert.ToString(arg, CultureInfo.InvariantCulture);
            }
        }
    }

    // For the host and the tests: every command that reached the GPU, in order
    public static class GPULog
    {
        public static readonly List<GPUCommand> entries = new List<GPUCommand>();

        public static void Clear() => entries.Clear();

        internal static void Add(string name, params object[] args) => entries.Add(new GPUCommand(name, args));
    }

    public enum BuiltinRenderTextureType
    {
        CameraTarget
    }

    public enum RenderBufferLoadAction
    {
        Load,
        DontCare
    }

    public enum RenderBufferStoreAction
    {
        Store
    }

    public enum ReflectionProbeUsage
    {
        Off
    }

    public enum LightProbeUsage
    {
        Off
    }

    public enum ShadowCastingMode
    {
        On
    }

    public struct RenderTargetIdentifier
    {
        readonly string name;

        RenderTargetIdentifier(string name)
        {
            this.name = name;
        }

        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(Shader.NameOf(nameID));
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type.ToString());
        public static implicit operator RenderTargetIdentifier(Texture texture) => new RenderTargetIdentifier(Convert.ToString(texture));

        public override string ToString() => name;
    }

    public struct AsyncGPUReadbackRequest
    {
        readonly GPUBuffer buffer;

        internal AsyncGPUReadbackRequest(GPUBuffer buffer)
        {
            this.buffer = buffer;
        }

        /// <summary>
        /// Both values are fixed here, so a request counts as finished and error-free at once. In
        /// Unity, done turns true only after the GPU has written the data.
        /// </summary>
        public bool done => true;
        public bool hasError => false;

        public NativeArray<T> GetData<T>() where T : unmanaged
        {
            var data = new T[buffer.count * buffer.stride / System.Runtime.InteropServices.Marshal.SizeOf<T>()];
            buffer.GetData(data);
            return new NativeArray<T>(data);
        }
    }

    // Keeps its commands until Clear; a context that executes it writes them to the GPU log
    public class CommandBuffer
    {
        public string name;
        public readonly List<GPUCommand> entries = new List<GPUCommand>();

        void Add(string command, params object[] args) => entries.Add(new GPUCommand(command, args));

        public void Clear() => entries.Clear();

        // Unity frees the buffer's native memory; the stand-in holds none
        public void Release()
        {
        }

        public void BeginSample(string name) => Add("BeginSample", name);
        public void EndSample(string name) => Add("EndSample", name);
        public void EnableShaderKeyword(string keyword) => Add("EnableShaderKeyword", keyword);
        public void DisableShaderKeyword(string keyword) => Add("DisableShaderKeyword", keyword);

        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default, int antiAliasing = 1, bool enableRandomWrite = false)
        {
            // This stub only records the call and leaves the filter, read/write mode, antialiasing
            // and random-write flag out of the record. Unity allocates a temporary texture with
            // them.
            Add("GetTemporaryRT", Shader.NameOf(nameID), width, height, depthBuffer, format);
        }

        public void ReleaseTemporaryRT(int nameID) => Add("ReleaseTemporaryRT", Shader.NameOf(nameID));

        public void SetRenderTarget(RenderTargetIdentifier rt, RenderBufferLoadAction loadAction, RenderBufferStoreAction storeAction)
        {
            // The load and store actions are ignored here, while Unity passes them on to the
            // graphics API.
            Add("SetRenderTarget", rt);
        }

        public void SetRenderTarget(RenderTargetIdentifier color, RenderBufferLoadAction colorLoadAction, RenderBufferStoreAction colorStoreAction,
            RenderTargetIdentifier depth, RenderBufferLoadAction depthLoadAction, RenderBufferStoreAction depthStoreAction)
        {
            Add("SetRenderTarget", color, depth);
        }

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => Add("ClearRenderTarget", clearDepth, clearColor, backgroundColor);

        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount)
        {
            // The matrix, topology and vertex count are not recorded, so draws that differ only in
            // them look the same in the log. Unity draws vertexCount vertices.
            Add("DrawProcedural", material, shaderPass);
        }

        public void SetGlobalTexture(string name, RenderTargetIdentifier value) => Add("SetGlobalTexture", name, value);
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => SetGlobalTexture(Shader.NameOf(nameID), value);
        public void SetGlobalVector(int nameID, Vector4 value) => Add("SetGlobalVector", Shader.NameOf(nameID), value);
        public void SetGlobalColor(int nameID, Color value) => Add("SetGlobalColor", Shader.NameOf(nameID), value);
        public void SetGlobalFloat(int nameID, float value) => Add("SetGlobalFloat", Shader.NameOf(nameID), value);
        public void SetGlobalInt(int nameID, int value) => Add("SetGlobalInt", Shader.NameOf(nameID), value);
        public void SetGlobalMatrix(string name, Matrix4x4 value) => Add("SetGlobalMatrix", name, value);
        public void SetGlobalVectorArray(int nameID, Vector4[] values) => Add("SetGlobalVectorArray", Shader.NameOf(nameID), values.Clone());
        public void SetGlobalMatrixArray(int nameID, Matrix4x4[] values) => Add("SetGlobalMatrixArray", Shader.NameOf(nameID), values.Clone());
        public void SetGlobalBuffer(int nameID, GPUBuffer value) => Add("SetGlobalBuffer", Shader.NameOf(nameID), value);

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) => Add("SetViewProjectionMatrices", view, proj);
        public void SetViewport(Rect pixelRect) => Add("SetViewport", pixelRect.x, pixelRect.y, pixelRect.width, pixelRect.height);

        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, string name, GPUBuffer buffer)
        {
            Add("SetComputeBufferParam", computeShader, computeShader.KernelName(kernelIndex), name, buffer);
        }

        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, GPUBuffer buffer)
        {
            SetComputeBufferParam(computeShader, kernelIndex, Shader.NameOf(nameID), buffer);
        }

        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, string name, RenderTargetIdentifier rt)
        {
            Add("SetComputeTextureParam", computeShader, computeShader.KernelName(kernelIndex), name, rt);
        }

        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, int nameID, RenderTargetIdentifier rt)
        {
            SetComputeTextureParam(computeShader, kernelIndex, Shader.NameOf(nameID), rt);
        }

        public void SetComputeIntParam(ComputeShader computeShader, int nameID, int val) => Add("SetComputeIntParam", computeShader, Shader.NameOf(nameID), val);
        public void SetComputeFloatParam(ComputeShader computeShader, int nameID, float val) => Add("SetComputeFloatParam", computeShader, Shader.NameOf(nameID), val);

        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
            Add("DispatchCompute", computeShader, computeShader.KernelName(kernelIndex), threadGroupsX, threadGroupsY, threadGroupsZ);
        }

        // The callback is called, done, when the command is executed
        public void RequestAsyncReadback(GraphicsBuffer src, Action<AsyncGPUReadbackRequest> callback)
        {
            // Unity calls back only once the GPU has finished, often frames later. Here the
            // callback runs inside ExecuteCommandBuffer, before Submit.
            entries.Add(new GPUCommand("RequestAsyncReadback", new object[] { src }) { onExecute = () => callback(new AsyncGPUReadbackRequest(src)) });
        }
    }

    public struct ShaderTagId
    {
        readonly string name;

        public ShaderTagId(string name)
        {
            this.name = name;
        }

        public override string ToString() => name;
    }

    public enum SortingCriteria
    {
        CommonOpaque,
        CommonTransparent
    }

    public struct SortingSettings
    {
        public SortingCriteria criteria;

        public SortingSettings(Camera camera)
        {
            // The camera is ignored here, while Unity takes the sort origin and distance metric
            // from it.
            criteria = default;
        }
    }

    public struct DrawingSettings
    {
        readonly ShaderTagId[] passNames;
        public SortingSettings sortingSettings;

        public DrawingSettings(ShaderTagId shaderPassName, SortingSettings sortingSettings)
        {
            passNames = new ShaderTagId[16];
            passNames[0] = shaderPassName;
            this.sortingSettings = sortingSettings;
        }

        public void SetShaderPassName(int index, ShaderTagId shaderPassName)
        {
            passNames[index] = shaderPassName;
        }

        public override string ToString() => string.Join(",", passNames.Select(p => p.ToString()).Where(n => n != null));
    }

    public struct RenderQueueRange
    {
        public int lowerBound;
        public int upperBound;

        public static RenderQueueRange opaque => new RenderQueueRange { lowerBound = 0, upperBound = 2500 };
        public static RenderQueueRange transparent => new RenderQueueRange { lowerBound = 2501, upperBound = 5000 };

        public override string ToString() => lowerBound + ".." + upperBound;
    }

    public struct FilteringSettings
    {
        public RenderQueueRange renderQueueRange;

        public FilteringSettings(RenderQueueRange renderQueueRange)
        {
            this.renderQueueRange = renderQueueRange;
        }
    }

    public struct ScriptableCullingParameters
    {
        public float shadowDistance;
        internal Camera camera;
    }

    public struct VisibleLight
    {
        public LightType lightType;
        public Color finalColor;
        public Matrix4x4 localToWorldMatrix;
        public Light light;
    }

    public struct ShadowSplitData
    {
        public Vector4 cullingSphere;
        public float shadowCascadeBlendCullingFactor;
    }

    public enum BatchCullingProjectionType
    {
        Orthographic
    }

    public struct ShadowDrawingSettings
    {
        public int lightIndex;
        public ShadowSplitData splitData;

        public ShadowDrawingSettings(CullingResults cullingResults, int lightIndex, BatchCullingProjectionType projectionType)
        {
            this.lightIndex = lightIndex;
            splitData = default;
        }
    }

    public struct CullingResults
    {
        public NativeArray<VisibleLight> visibleLights;
        internal Camera camera;
        internal float shadowDistance;

        public bool GetShadowCasterBounds(int lightIndex, out Bounds outBounds)
        {
            // The bounds stay empty, and the result only says whether the light casts shadows.
            // Unity returns false when no shadow caster lies within reach, and fills the bounds.
            outBounds = default;
            return visibleLights[lightIndex].light.shadows != LightShadows.None;
        }

        // A culling sphere around the camera as far as the cascade reaches, seen by the light in an orthographic projection
        public bool ComputeDirectionalShadowMatricesAndCullingPrimitives(int activeLightIndex, int splitIndex, int splitCount, Vector3 splitRatio,
            int shadowResolution, float shadowNearPlaneOffset, out Matrix4x4 viewMatrix, out Matrix4x4 projMatrix, out ShadowSplitData shadowSplitData)
        {
            // Only the last split reaches the full shadow distance: with a distance of 100 and an
            // x ratio of 0.25, split 0 of 4 gets a radius of 25. Resolution and near-plane offset
            // are ignored and the blend factor stays 0, unlike Unity, which fits each split to the
            // camera frustum.
            float ratio = splitIndex == splitCount - 1 ? 1f : splitIndex == 0 ? splitRatio.x : splitIndex == 1 ? splitRatio.y : splitRatio.z;
            float radius = shadowDistance * ratio;
            Vector3 center = camera.transform.position;
            Transform light = visibleLights[activeLightIndex].light.transform;
            Vector3 eye = center - (Vector3)light.localToWorldMatrix.GetColumn(2) * radius;

            viewMatrix = Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(eye, light.rotation, Vector3.one).inverse;
            projMatrix = new Matrix4x4 { m00 = 1f / radius, m11 = 1f / radius, m22 = -1f / radius, m23 = -1f, m33 = 1f };
            shadowSplitData = new ShadowSplitData { cullingSphere = new Vector4(center.x, center.y, center.z, radius) };
            return true;
        }
    }

    public struct ScriptableRenderContext
    {
        public void SetupCameraProperties(Camera camera) => GPULog.Add("SetupCameraProperties", camera.gameObject.name);

        public void ExecuteCommandBuffer(CommandBuffer commandBuffer)
        {
            // Commands reach the log at once, each callback right after its command, whereas Unity
            // only schedules them until Submit. The copy keeps the loop valid if a callback
            // records into this buffer.
            foreach (var command in commandBuffer.entries.ToArray())
            {
                GPULog.entries.Add(command);
                command.onExecute?.Invoke();
            }
        }

        // Every light of the scene is visible, in the order the lights were made
        public CullingResults Cull(ref ScriptableCullingParameters parameters)
        {
            var lights = new List<VisibleLight>();
            foreach (var component in GameObject.components)
            {
                if (component is Light light)
                {
                    lights.Add(new VisibleLight
                    {
                        lightType = light.type,
                        finalColor = light.color.linear * light.intensity,
                        localToWorldMatrix = light.transform.localToWorldMatrix,
                        light = light
                    });
                }
            }
            return new CullingResults
            {
                visibleLights = new NativeArray<VisibleLight>(lights.ToArray()),
                camera = parameters.camera,
                shadowDistance = parameters.shadowDistance
            };
        }

        public void DrawRenderers(CullingResults cullingResults, ref DrawingSettings drawingSettings, ref FilteringSettings filteringSettings)
        {
            GPULog.Add("DrawRenderers", drawingSettings.ToString(), filteringSettings.renderQueueRange);
        }

        public void DrawShadows(ref ShadowDrawingSettings settings) => GPULog.Add("DrawShadows", settings.lightIndex);
        public void DrawSkybox(Camera camera) => GPULog.Add("DrawSkybox");
        public void Submit() => GPULog.Add("Submit");
    }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
        protected abstract RenderPipeline CreatePipeline();

        // For the host: the engine creates the pipeline from the asset
        public RenderPipeline EngineCreatePipeline() => CreatePipeline();
    }

    public abstract class RenderPipeline
    {
        protected abstract void Render(ScriptableRenderContext context, Camera[] cameras);

        // For the host: the engine renders a frame of these cameras
        public void EngineRender(Camera[] cameras) => Render(new ScriptableRenderContext(), cameras);

        /// <summary>
        /// This method, EndFrameRendering and EndCameraRendering do nothing here, while Unity
        /// raises the matching RenderPipelineManager event. In this stub only BeginCameraRendering
        /// raises one.
        /// </summary>
        protected static void BeginFrameRendering(ScriptableRenderContext context, Camera[] cameras)
        {
        }

        protected static void EndFrameRendering(ScriptableRenderContext context, Camera[] cameras)
        {
        }

        protected static void BeginCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            RenderPipelineManager.beginCameraRendering?.Invoke(context, camera);
        }

        protected static void EndCameraRendering(ScriptableRenderContext context, Camera camera)
        {
        }

        public void Dispose() => Dispose(true);

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public static class RenderPipelineManager
    {
        public static Action<ScriptableRenderContext, Camera> beginCameraRendering;
    }

    public static class GraphicsSettings
    {
        public static bool useScriptableRenderPipelineBatching;
    }
}

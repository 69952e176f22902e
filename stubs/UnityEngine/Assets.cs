// Stand-in for Unity (UnityEngine): shaders, materials, compute shaders, textures, meshes, Resources and Graphics.
// Nothing is drawn: a shader or compute shader is known by its name only, and a texture is blank.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> names = new List<string>();

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id))
            {
                id = names.Count;
                ids[name] = id;
                names.Add(name);
            }
            return id;
        }

        internal static string NameOf(int nameID) => nameID >= 0 && nameID < names.Count ? names[nameID] : nameID.ToString();

        public static Shader Find(string name) => Resources.Load<Shader>(name);

        public static void SetGlobalTexture(int nameID, Texture value)
        {
            GPULog.Add("SetGlobalTexture", NameOf(nameID), value);
        }
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            name = shader.name;
        }

        /// <summary>
        /// The buffer is ignored here, whereas Unity binds it to the material under that property
        /// ID.
        /// </summary>
        public void SetBuffer(int nameID, GraphicsBuffer value)
        {
        }
    }

    public class MaterialPropertyBlock
    {
        // For the tests: what was set, by name
        public readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetVectorArray(string name, Vector4[] values) => this.values[name] = values.Clone();
    }

    public class ComputeShader : Object
    {
        // Kernels are numbered in the order they are first asked for
        readonly List<string> kernels = new List<string>();

        public int FindKernel(string name)
        {
            int index = kernels.IndexOf(name);
            if (index < 0)
            {
                index = kernels.Count;
                kernels.Add(name);
            }
            return index;
        }

        internal string KernelName(int kernelIndex) => kernels[kernelIndex];

        public void SetInt(string name, int val) => GPULog.Add("SetInt", this, name, val);
        public void SetTexture(int kernelIndex, string name, Texture texture) => GPULog.Add("SetTexture", this, kernels[kernelIndex], name, texture);
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
            GPULog.Add("Dispatch", this, kernels[kernelIndex], threadGroupsX, threadGroupsY, threadGroupsZ);
        }
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public enum TextureFormat
    {
        ARGB32,
        RGBA32,
        RGBA64,
        RGBAFloat,
        RGBAHalf,
        R8,
        R16,
        RFloat,
        RHalf,
        BC7
    }

    public enum RenderTextureFormat
    {
        ARGB32,
        Depth,
        ARGBHalf,
        Shadowmap,
        Default,
        ARGB64,
        ARGBFloat,
        R8,
        R16,
        RFloat,
        RHalf,
        DefaultHDR
    }

    public enum RenderTextureReadWrite
    {
        Default,
        Linear
    }

    public class Texture : Object
    {
        public int width;
        public int height;
    }

    public class Texture2D : Texture
    {
        internal Texture2D()
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Like LoadRawTextureData and Apply below, this stores nothing here, whereas in Unity it
        /// sets the texture's pixels, which Apply then uploads to the GPU.
        /// </summary>
        public void SetPixels32(Color32[] colors)
        {
        }

        public void LoadRawTextureData(byte[] data)
        {
        }

        public void Apply()
        {
        }
    }

    public class Texture2DArray : Texture
    {
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class Cubemap : Texture
    {
    }

    public class RenderTexture : Texture
    {
        public RenderTextureFormat format;
        public bool sRGB;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.format = format;
        }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices;
        public int[] triangles;
        public Vector2[] uv;

        /// <summary>
        /// This is empty here, whereas Unity computes the mesh's normals from its vertices and
        /// triangles.
        /// </summary>
        public void RecalculateNormals()
        {
        }
    }

    public enum MeshTopology
    {
        Triangles
    }

    public enum MotionVectorGenerationMode
    {
        ForceNoMotion
    }

    // An asset is named by its path; the same path gives the same object
    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        /// <summary>
        /// Any path yields an object here, made through T's constructor, whereas Unity returns null
        /// when no asset of that type exists at the path.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            if (!assets.TryGetValue(path, out Object asset))
            {
                asset = (Object)Activator.CreateInstance(typeof(T), true);
                asset.name = path;
                assets[path] = asset;
            }
            return (T)asset;
        }

        public static void UnloadAsset(Object assetToUnload)
        {
        }
    }

    public struct RenderParams
    {
        public Material material;
        public Bounds worldBounds;
        public bool receiveShadows;
        public ReflectionProbeUsage reflectionProbeUsage;
        public LightProbeUsage lightProbeUsage;
        public MotionVectorGenerationMode motionVectorMode;
        public ShadowCastingMode shadowCastingMode;
        public int rendererPriority;

        public RenderParams(Material mat)
        {
            this = default;
            material = mat;
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// The mesh argument is ignored here, whereas Unity draws that mesh with the arguments read
        /// from commandBuffer.
        /// </summary>
        public static void RenderMeshIndirect(in RenderParams rparams, Mesh mesh, GraphicsBuffer commandBuffer, int commandCount = 1, int startCommand = 0)
        {
            GPULog.Add("RenderMeshIndirect", rparams.material, commandBuffer, commandCount, startCommand);
        }

        public static void CopyTexture(Texture src, int srcElement, Texture dst, int dstElement)
        {
            GPULog.Add("CopyTexture", src, srcElement, dst, dstElement);
        }
    }
}

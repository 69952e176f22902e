// Stand-in for Unity (UnityEngine): objects, game objects with their components, camera, light, layers, application and screen.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        public HideFlags hideFlags;

        /// <summary>
        /// This is empty here, so the object stays, and a component stays in GameObject.components.
        /// Unity destroys it: Destroy does so after the current update and DestroyImmediate does so
        /// at once.
        /// </summary>
        public static void Destroy(Object obj)
        {
        }

        public static void DestroyImmediate(Object obj)
        {
        }

        public override string ToString() => name ?? GetType().Name;
    }

    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class ScriptableObject : Object
    {
    }

    public class GameObject : Object
    {
        // The live scene: every component, in the order it was added
        internal static readonly List<Component> components = new List<Component>();

        private readonly List<Component> own = new List<Component>();

        public string tag = "Untagged";
        public readonly Transform transform = new Transform();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            own.Add(component);
            components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var component in own)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return default;
        }

        // There is no hierarchy: the children are the object itself
        public T[] GetComponentsInChildren<T>()
        {
            var found = new List<T>();
            foreach (var component in own)
            {
                if (component is T t)
                {
                    found.Add(t);
                }
            }
            return found.ToArray();
        }

        // For the host and the tests: a new, empty scene
        public static void ClearScene()
        {
            components.Clear();
            RenderPipelineManager.beginCameraRendering = null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;

        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, Vector3.one);
    }

    public enum CameraType
    {
        Game = 1,
        SceneView = 2
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2
    }

    public class Camera : Component
    {
        public CameraType cameraType = CameraType.Game;
        public int cullingMask = -1;
        public bool allowHDR = true;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;

        public static Camera main
        {
            get
            {
                foreach (var component in GameObject.components)
                {
                    if (component is Camera camera && camera.gameObject.tag == "MainCamera")
                    {
                        return camera;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// This is always the screen size here, whereas Unity takes the camera's viewport rect and
        /// its target texture into account.
        /// </summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        // Camera space looks down -Z
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.localToWorldMatrix.inverse;

        public Matrix4x4 projectionMatrix
        {
            get
            {
                float f = 1f / System.MathF.Tan(fieldOfView * System.MathF.PI / 360f);
                return new Matrix4x4
                {
                    m00 = f * pixelHeight / pixelWidth,
                    m11 = f,
                    m22 = -(farClipPlane + nearClipPlane) / (farClipPlane - nearClipPlane),
                    m23 = -2f * farClipPlane * nearClipPlane / (farClipPlane - nearClipPlane),
                    m32 = -1f
                };
            }
        }

        // An empty viewport cannot be culled
        public bool TryGetCullingParameters(out ScriptableCullingParameters cullingParameters)
        {
            cullingParameters = new ScriptableCullingParameters { camera = this };
            return pixelWidth > 0 && pixelHeight > 0;
        }
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point
    }

    public enum LightShadows
    {
        None,
        Hard,
        Soft
    }

    public class Light : Component
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public LightShadows shadows = LightShadows.None;
        public float shadowStrength = 1f;
        public float shadowBias = 0.05f;
        public float shadowNormalBias = 0.4f;
        public float shadowNearPlane = 0.2f;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class MeshRenderer : Component
    {
        public Material material;
        private MaterialPropertyBlock properties;

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            this.properties = properties;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            foreach (var value in properties.values)
            {
                dest.values[value.Key] = value.Value;
            }
        }
    }

    public static class LayerMask
    {
        static readonly string[] builtinLayers = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

        /// <summary>
        /// Only the built-in layers listed are known here, so a user-defined layer name gives -1,
        /// whereas Unity also finds layers named in the project's settings.
        /// </summary>
        public static int NameToLayer(string layerName) => System.Array.IndexOf(builtinLayers, layerName);
    }

    public static class Application
    {
        public static bool isPlaying;
    }

    public static class Screen
    {
        public static int width;
        public static int height;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// This is fixed to true here, whereas in Unity it depends on the graphics API and is false
        /// on OpenGL.
        /// </summary>
        public static readonly bool usesReversedZBuffer = true;
    }
}

/*
 * Gives each post effect a lazily loaded shader and material. The generic layer adds the camera,
 * command buffer, HDR flag and settings it renders with, and Setup must be called before Render
 * reads them.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Renderer.PostProcessing
{
    public abstract class EffectBase
    {
        Material material;
        Shader shader;
        
        protected abstract string ShaderLocation();
        public abstract int Render(int sourceID, int targetID);

        protected Shader Shader
        {
            get
            {
                // The shader is found by the subclass's path on first use. A failed lookup stays
                // null and is retried on the next access.
                if (shader == null)
                {
                    shader = Shader.Find(ShaderLocation());
                }
                return shader;
            }
        }
        
        protected Material Material
        {
            get
            {
                // Created once, and only after the shader is found, so Material returns null while
                // the shader is missing. HideAndDontSave keeps it out of the hierarchy and out of
                // saved scenes.
                if (material == null && Shader != null)
                {
                    material = new Material(Shader);
                    material.hideFlags = HideFlags.HideAndDontSave;
                }
                return material;
            }
        }
    }
    
    public abstract class EffectBase<T> : EffectBase
    {
        protected Camera camera;
        protected CommandBuffer commandBuffer;
        protected bool useHDR;
        protected T settings;

        public virtual void Setup(Camera camera, CommandBuffer cBuffer, bool useHDR, T settings)
        {
            this.camera = camera;
            this.commandBuffer = cBuffer;
            this.useHDR = useHDR;
            this.settings = settings;
        }
    }
}

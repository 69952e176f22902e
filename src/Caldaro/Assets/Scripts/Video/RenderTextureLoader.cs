/*
 * Loads raw pixel bytes into an existing RenderTexture. Load wraps the bytes in a temporary
 * Texture2D of the same size and a matching format, then dispatches a compute kernel that takes
 * the Texture2D as input and the RenderTexture as result, picking the single-channel or the
 * four-channel kernel by format. The constructor fetches the compute shader and both kernel
 * indices once.
 */
using UnityEngine;

namespace Renderer
{
    public class RenderTextureLoader
    {
        private ComputeShader cs;

        private int loadRKernel;
        private int loadRGBAKernel;
        public RenderTextureLoader()
        {
            // If the resource is missing, Load returns null and FindKernel throws, so construction
            // fails.
            cs = Resources.Load<ComputeShader>("Shaders/Compute/RenderTextureLoader");
            loadRKernel = cs.FindKernel("CSLoadR");
            loadRGBAKernel = cs.FindKernel("CSLoadRGBA");
        }

        /// <summary>
        /// Maps each of the eight supported RenderTexture formats to the Texture2D format with the
        /// same channels, for example ARGB64 to RGBA64; any other format throws.
        /// </summary>
        private TextureFormat ConvertTextureFormat(RenderTextureFormat format)
        {
            switch (format)
            {
                case RenderTextureFormat.ARGB32:
                    {
                        return TextureFormat.ARGB32;
                    }
                case RenderTextureFormat.ARGB64:
                    {
                        return TextureFormat.RGBA64;
                    }
                case RenderTextureFormat.ARGBFloat:
                    {
                        return TextureFormat.RGBAFloat;
                    }
                case RenderTextureFormat.ARGBHalf:
                    {
                        return TextureFormat.RGBAHalf;
                    }
                case RenderTextureFormat.R8:
                    {
                        return TextureFormat.R8;
                    }
                case RenderTextureFormat.R16:
                    {
                        return TextureFormat.R16;
                    }
                case RenderTextureFormat.RFloat:
                    {
                        return TextureFormat.RFloat;
                    }
                case RenderTextureFormat.RHalf:
                    {
                        return TextureFormat.RHalf;
                    }
                default:
                    {
                        throw new System.Exception("RenderTextureLoader.ConvertTextureFormat: Format not supported. (Ask Caldaro)");
                    }
            }
        }

        public void Load(RenderTexture targetRT, byte[] data)
        {
            TextureFormat targetFormat = ConvertTextureFormat(targetRT.format);
            // The linear flag is the inverse of the target's sRGB setting, so colour space
            // matches, and no mip chain is made. The bytes must therefore cover exactly one level,
            // for example a 256 × 256 R8 texture needs 65536 bytes; too few bytes makes
            // LoadRawTextureData throw.
            Texture2D tex = new Texture2D(targetRT.width, targetRT.height, targetFormat, false, targetRT.sRGB == false);
            try
            {
                tex.LoadRawTextureData(data);
            }
            catch
            {
                // The temporary texture is destroyed before the exception is rethrown, so a failed
                // load leaves no texture behind; the bare throw keeps the original stack trace.
                Object.Destroy(tex);
                throw;
            }
            // Apply uploads the pixel data to the GPU, which the compute kernel needs before it
            // can read it.
            tex.Apply();

            RenderTextureFormat format = targetRT.format;
            // These two format groups match the formats ConvertTextureFormat accepts, and any
            // other format has already thrown above.
            if (format == RenderTextureFormat.R16 ||
                format == RenderTextureFormat.R8 ||
                format == RenderTextureFormat.RFloat ||
                format == RenderTextureFormat.RHalf)
            {
                LoadR(tex, targetRT, targetRT.width, targetRT.height);
            }
            else if (format == RenderTextureFormat.ARGB32 ||
                     format == RenderTextureFormat.ARGB64 ||
                     format == RenderTextureFormat.ARGBFloat ||
                     format == RenderTextureFormat.ARGBHalf)
            {
                LoadRGBA(tex, targetRT, targetRT.width, targetRT.height);
            }
            else
            {
                throw new System.Exception("RenderTextureLoader: Texture format " + format.ToString() + "not supported. (Ask Caldaro)");
            }

            // Object.Destroy is deferred, and the dispatch has already been issued by this point.
            Object.Destroy(tex);
        }

        private void LoadR(Texture2D tex, RenderTexture rt, int width, int height)
        {
            // Uses 8 × 8 thread groups rounded up, so a width of 100 gives 13 groups, or 104
            // threads; _Width and _Height carry the real size.
            int threadGroupsX = (width + 7) / 8;
            int threadGroupsY = (height + 7) / 8;

            // SetInt sets a value for the whole shader, not for one kernel, so both kernels see
            // the latest width and height; Dispatch runs at once rather than through a command
            // buffer.
            cs.SetInt("_Width", width);
            cs.SetInt("_Height", height);
            cs.SetTexture(loadRKernel, "_InputR", tex);
            cs.SetTexture(loadRKernel, "_ResultR", rt);
            cs.Dispatch(loadRKernel, threadGroupsX, threadGroupsY, 1);
        }

        /// <summary>
        /// Same as LoadR, but binds the RGBA input and result textures to the four-channel kernel.
        /// </summary>
        private void LoadRGBA(Texture2D tex, RenderTexture rt, int width, int height)
        {
            int threadGroupsX = (width + 7) / 8;
            int threadGroupsY = (height + 7) / 8;

            cs.SetInt("_Width", width);
            cs.SetInt("_Height", height);
            cs.SetTexture(loadRGBAKernel, "_InputRGBA", tex);
            cs.SetTexture(loadRGBAKernel, "_ResultRGBA", rt);
            cs.Dispatch(loadRGBAKernel, threadGroupsX, threadGroupsY, 1);
        }
    }
}

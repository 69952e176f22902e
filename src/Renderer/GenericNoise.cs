/*
 * Loads four noise textures from Resources on first use and binds them as global shader textures
 * each time Update records into a command buffer.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Renderer
{
    public class GenericNoise
    {
        Texture2D noiseValue;
        Texture2D noisePerlin;
        Texture2D noiseCellular;
        Texture2D noiseWind;

        /// <summary>
        /// Loading is retried on each call while a texture is still null; once a texture is loaded,
        /// that same texture is bound on every call.
        /// </summary>
        public void Update(CommandBuffer cBuffer)
        {
            if (noiseValue == null)
            {
                noiseValue = Resources.Load<Texture2D>("Textures/noiseValue");
            }

            if (noisePerlin == null)
            {
                noisePerlin = Resources.Load<Texture2D>("Textures/noisePerlin");
            }

            if (noiseCellular == null)
            {
                noiseCellular = Resources.Load<Texture2D>("Textures/noiseCellular");
            }

            if (noiseWind == null)
            {
                noiseWind = Resources.Load<Texture2D>("Textures/noiseWind");
            }

            cBuffer.SetGlobalTexture("_NoiseValueTex", noiseValue);
            cBuffer.SetGlobalTexture("_NoisePerlinTex", noisePerlin);
            cBuffer.SetGlobalTexture("_NoiseCellularTex", noiseCellular);
            cBuffer.SetGlobalTexture("_NoiseWindTex", noiseWind);
        }
    }
}

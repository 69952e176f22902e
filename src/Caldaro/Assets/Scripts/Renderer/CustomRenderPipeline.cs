/*
 * Pipeline instance made by the asset. The constructor sets up one CameraRenderer with the asset
 * data. Each Render call draws the cameras one after another through that renderer, wrapped in the
 * begin and end frame and camera callbacks so that code hooked to those events runs around each
 * camera.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Renderer
{
    public class CustomRenderPipeline : RenderPipeline
    {
        private CameraRenderer renderer = new CameraRenderer();

        private PostFXSettings postFXSettings;

        public CustomRenderPipeline(PostFXSettings postFXSettings, CustomRenderPipelineAsset.RPData data)
        {
            renderer.Setup(data);
            this.postFXSettings = postFXSettings;
        }

        protected override void Render(ScriptableRenderContext context, Camera[] cameras)
        {
            BeginFrameRendering(context, cameras);
            foreach (Camera camera in cameras)
            {
                BeginCameraRendering(context, camera); // needed for shadowcascadeblend
                renderer.Render(context, camera, postFXSettings); // actual rendering
                EndCameraRendering(context, camera);
            }
            EndFrameRendering(context, cameras);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The CameraRenderer is disposed only on explicit disposal, not when called from
            // finalization.
            if (disposing)
                renderer.Dispose();
        }
    }
}

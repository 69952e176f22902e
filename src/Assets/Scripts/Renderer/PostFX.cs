/*
 * Records the post-processing chain for one camera into a reused command buffer and submits it to
 * the render context. Setup stores the frame's context, camera, settings and HDR flag. Draw then
 * ping-pongs between the main pass render target and one temporary buffer: each enabled pass reads
 * fromID and writes toID, and then the two ids swap. The last result is drawn into the camera
 * target with pass 0 of the base material. When effects are inactive, Draw copies the main pass
 * target straight to the camera target.
 */
using Renderer.PostProcessing;
using UnityEngine;
using UnityEngine.Rendering;

namespace Renderer
{
    public class PostFX
    {
        ScriptableRenderContext context;
        Camera camera;
        PostFXSettings settings;

        CustomRenderPipelineAsset.RPData rpData;
        
        bool useHDR;

        const string bufferName = "Post FX";
        /// <summary>
        /// True only for game cameras with settings assigned; recomputed on every Setup.
        /// </summary>
        public bool IsActive { get; private set; }

        Bloom bloom = new Bloom();
        ColorGrading colorGrading = new ColorGrading();
        FXAA fxaa = new FXAA();
        Material postProMaterial;

        /// <summary>
        /// The global texture that each pass reads as its input.
        /// </summary>
        public static int postProMainTexID = Shader.PropertyToID("_SceneTex");
        /// <summary>
        /// Serves both as the id of the temporary read/write buffer and as the second input texture
        /// that bloom combine passes read.
        /// </summary>
        public static int postProBufferTexID = Shader.PropertyToID("_PostProBuffer");

        /// <summary>
        /// One buffer is reused across frames, and ExecuteCommandBuffer clears it after each
        /// submit.
        /// </summary>
        CommandBuffer commandBuffer = new CommandBuffer
        {
            name = bufferName
        };
        
        public void Setup(
            ScriptableRenderContext context, Camera camera,
            PostFXSettings settings, CustomRenderPipelineAsset.RPData rpData, bool useHDR)
        {
            this.context = context;
            this.camera = camera;
            this.settings = settings;
            this.rpData = rpData;
            this.useHDR = useHDR;

            // The base material is created once and kept across Setup calls.
            if (postProMaterial == null)
            {
                postProMaterial = new Material(Shader.Find("Hidden/PostProcessing/Base"));
            }
            ApplySceneViewState();
        }

        void ApplySceneViewState()
        {
            IsActive = false;
            if (settings != null && camera.cameraType == CameraType.Game)    
            {
                IsActive = true;
            }
        }

        public void Draw(int mainPassRenderTargetID)
        {
            // Steps run in a fixed order: bloom, colour grading values, tonemapping, FXAA, red
            // filter, sharpen, then the final copy.
            if (IsActive && settings.HasActiveEffects())
            {
                // The main pass target is reused as a write target. After one pass writes the
                // buffer, the next pass writes back into the main pass target and overwrites it.
                int fromID = mainPassRenderTargetID;
                int toID = postProBufferTexID;
                
                // Render into an intermediary read / write target
                if (useHDR)
                {
                    commandBuffer.GetTemporaryRT(
                        postProBufferTexID, camera.pixelWidth, camera.pixelHeight, 32,
                        FilterMode.Bilinear, RenderTextureFormat.DefaultHDR, RenderTextureReadWrite.Linear
                    );
                }
                else
                {
                    commandBuffer.GetTemporaryRT(
                        postProBufferTexID, camera.pixelWidth, camera.pixelHeight, 32,
                        FilterMode.Bilinear, RenderTextureFormat.Default
                    );
                }
                
                if (settings.bloom)
                {
                    int intermediaryID = toID;
                    
                    bloom.Setup(camera, commandBuffer, useHDR, settings.bloomSettings);
                    // Bloom returns sourceID when it skips, in which case nothing was written and
                    // the ids must not swap.
                    if (bloom.Render(fromID, toID) == toID)
                    {
                        toID = fromID;
                        fromID = intermediaryID;
                    }
                }
                
                if (settings.colorGrading)
                {
                    // The keyword is set or cleared on every Draw, so state left from an earlier
                    // frame doesn't carry over.
                    commandBuffer.EnableShaderKeyword("CUSTOM_ENABLE_COLOR_GRADING");
                    
                    colorGrading.Setup(camera, commandBuffer, useHDR, settings.colorGradingSettings);
                    // Only sets globals; no swap follows because nothing was written.
                    colorGrading.Render(fromID, toID);
                }
                else
                {
                    commandBuffer.DisableShaderKeyword("CUSTOM_ENABLE_COLOR_GRADING");
                }
                
                if (settings.tonemapping != PostFXSettings.Tonemapping.None)
                {
                    // assign as final readable texture
                    commandBuffer.SetGlobalTexture(postProMainTexID, fromID);
                    
                    commandBuffer.SetRenderTarget(toID, RenderBufferLoadAction.DontCare, RenderBufferStoreAction.Store);
                    
                    // Rheinhard, Neutral and ACES use base material passes 3, 4 and 5.
                    switch (settings.tonemapping)
                    {
                        case PostFXSettings.Tonemapping.Rheinhard:
                            commandBuffer.DrawProcedural(Matrix4x4.identity, postProMaterial, 3, MeshTopology.Triangles, 3);
                            break;
                        
                        case PostFXSettings.Tonemapping.Neutral:
                            commandBuffer.DrawProcedural(Matrix4x4.identity, postProMaterial, 4, MeshTopology.Triangles, 3);
                            break;
                        
                        case PostFXSettings.Tonemapping.ACES:
                            commandBuffer.DrawProcedural(Matrix4x4.identity, postProMaterial, 5, MeshTopology.Triangles, 3);
                            break;
                    }
                    
                    // swaps read and write every time a pass is completed
                    int intermediaryID = toID;
                    toID = fromID;
                    fromID = intermediaryID;
                }
                
                if (settings.fxaa)
                {
                    int intermediaryID = toID;
                    
                    fxaa.Setup(camera, commandBuffer, useHDR, settings.fxaaSettings);
                    // The ids swap after FXAA whatever Render returns.
                    fxaa.Render(fromID, toID);

                    toID = fromID;
                    fromID = intermediaryID;
                }
                
                if (settings.applyRedFilter)
                {
                    // assign as final readable texture
                    commandBuffer.SetGlobalTexture(postProMainTexID, fromID);
                    
                    commandBuffer.SetRenderTarget(toID, RenderBufferLoadAction.DontCare, RenderBufferStoreAction.Store);
                    
                    // Pass 1 of the base material draws the red filter step, and pass 2 below
                    // draws the sharpen step.
                    commandBuffer.DrawProcedural(Matrix4x4.identity, postProMaterial, 1, MeshTopology.Triangles, 3);
                    
                    // swaps read and write every time a pass is completed
                    int intermediaryID = toID;
                    toID = fromID;
                    fromID = intermediaryID;
                }
                
                if (settings.sharpen)
                {

                    // assign as final readable texture
                    commandBuffer.SetGlobalTexture(postProMainTexID, fromID);
                    
                    commandBuffer.SetRenderTarget(toID, RenderBufferLoadAction.DontCare, RenderBufferStoreAction.Store);
                    
                    commandBuffer.DrawProcedural(Matrix4x4.identity, postProMaterial, 2, MeshTopology.Triangles, 3);
                    
                    // swaps read and write every time a pass is completed
                    int intermediaryID = toID;
                    toID = fromID;
                    fromID = intermediaryID;
                }
                    
                // assign as final readable texture
                commandBuffer.SetGlobalTexture(postProMainTexID, fromID);
                
                // Whatever fromID holds after the last swap is the finished image, and pass 0
                // copies it to the camera target.
                commandBuffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget, RenderBufferLoadAction.DontCare, RenderBufferStoreAction.Store);
                
        
                commandBuffer.DrawProcedural(Matrix4x4.identity, postProMaterial, 0, MeshTopology.Triangles, 3);
                // The temporary buffer is released only after the final draw that may read it.
                commandBuffer.ReleaseTemporaryRT(postProBufferTexID);
                
                // Returns here so the passthrough commands below are not also recorded.
                ExecuteCommandBuffer();
                return;
            }
            
            // assign as final readable texture
            commandBuffer.SetGlobalTexture(postProMainTexID, mainPassRenderTargetID);
                
            // Without effects, the main pass target is copied directly with pass 0 and no
            // temporary buffer is allocated.
            commandBuffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget, RenderBufferLoadAction.DontCare, RenderBufferStoreAction.Store);
                
            commandBuffer.DrawProcedural(Matrix4x4.identity, postProMaterial, 0, MeshTopology.Triangles, 3);
            ExecuteCommandBuffer();
        }

        void ExecuteCommandBuffer()
        {
            // Clears after submitting so the next Draw starts with an empty buffer; otherwise
            // commands would pile up across frames.
            context.ExecuteCommandBuffer(commandBuffer);
            commandBuffer.Clear();
        }
    }
}

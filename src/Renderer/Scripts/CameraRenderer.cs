/*
 * Draws each camera for a scriptable render pipeline by recording work into one shared command
 * buffer and executing it against the render context in a fixed order. Render culls first, then
 * takes either a UI-only path or the full scene path. The scene path runs a depth prepass, virtual
 * texturing feedback, a cascaded directional shadow atlas, a compute sun-shadow and AO pass,
 * decals, the lit main pass, skybox, transparents, post effects and an optional downsampled
 * blurred copy for UI. Temporary render targets are named by shader property IDs; one step
 * allocates each target and a later cleanup step in the same frame releases it, so passes read
 * each other's results through those IDs. Indirect multi-draw batches added through
 * AddMultiDrawCommand are GPU-culled on the scene path and issued from the begin-camera-rendering
 * handler registered in Setup.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Renderer
{
	/// <summary>
	/// Holds GPU buffers, textures, materials and command buffers across frames, so Dispose must
	/// run when the pipeline is torn down to release them and remove the event handler.
	/// </summary>
	public class CameraRenderer : IDisposable
	{
		/// <summary>
		/// Both are assigned at the start of every Render and read by every pass method, so they
		/// only describe the camera currently being drawn.
		/// </summary>
		private ScriptableRenderContext context;
		private Camera camera;

        /// <summary>
        /// The profiler sample is opened in SetupFrame or RenderUI and closed in SubmitFrame; both
        /// ends use this name so the sample pairs up.
        /// </summary>
        private const string SampleName = "CommandBuffer";
        private const string ExternalCommandBufferSampleName = "ExternalCommandBuffer";
        /// <summary>
        /// Commands other code records here run once, for the main camera only, in RenderScene
        /// after frame setup and before GPU culling, and the buffer is then cleared. Commands
        /// recorded while other cameras render wait for the next main-camera frame.
        /// </summary>
        public CommandBuffer ExternalCommandBuffer { get { return externalCommandBuffer; } }
        /// <summary>
        /// Every pass appends to this buffer and calls ExecuteCommandBuffer, which executes and
        /// then clears it, so the order of those calls is the order in which work reaches the
        /// context.
        /// </summary>
        private CommandBuffer commandBuffer = new CommandBuffer();
        private CommandBuffer externalCommandBuffer = new CommandBuffer();
        /// <summary>
        /// Cull fills this each frame; lights, shadow casters and every DrawRenderers call read
        /// from it.
        /// </summary>
        private CullingResults cullingResults;
        /// <summary>
        /// Transparent black, used to clear the colour of the prepass and decal targets.
        /// </summary>
        private Color zeroColor = new Color(0, 0, 0, 0);
        private static Material errorMaterial;

        /// <summary>
        /// Pipeline settings handed over in Setup; nearly every pass reads them, so Setup has to
        /// run before Render or SetCameraDistanceToGround.
        /// </summary>
        private CustomRenderPipelineAsset.RPData rpData;
        private PostFX postFx = new PostFX();
        private GPUCulling gpuCulling = new GPUCulling();
        private DetailPlacement detailPlacement = new DetailPlacement();
        private ComputeTiles computeTiles = new ComputeTiles();
        private GenericNoise genericNoise = new GenericNoise();

        /// <summary>
        /// Light mode tags choose which shader passes each DrawRenderers call picks up.
        /// SRPDefaultUnlit is added as a second pass name for lit and transparent draws, and it is
        /// the only pass used for UI cameras.
        /// </summary>
        private static ShaderTagId prePassShaderTagID = new ShaderTagId("PrePass");
        private static ShaderTagId unlitShaderTagId = new ShaderTagId("SRPDefaultUnlit");
        private static ShaderTagId customLitShaderTagId = new ShaderTagId("CustomLit");
        private static ShaderTagId customTransparentShaderTagId = new ShaderTagId("CustomTransparent");

        /// <summary>
        /// The three decal tags are drawn one after another into the decal target, each as a
        /// separate DrawRenderers call over the opaque queue range.
        /// </summary>
        private static ShaderTagId decalMaskShaderTagId = new ShaderTagId("DecalMask");
        private static ShaderTagId decalShaderTagId = new ShaderTagId("Decal");
        private static ShaderTagId decalTerrainShaderTagId = new ShaderTagId("DecalTerrain");

        private static ShaderTagId[] legacyShaderTagIds =
		{
			new ShaderTagId("Always"),
			new ShaderTagId("ForwardBase"),
			new ShaderTagId("PrepassBase"),
			new ShaderTagId("Vertex"),
			new ShaderTagId("VertexLMRGBM"),
			new ShaderTagId("VertexLM")
		};

        /// <summary>
        /// Full-resolution ARGB64 linear target. DrawDecalPass allocates it and CleanupDecalPass
        /// releases it after the lit draws.
        /// </summary>
        private static int decalPassRenderTargetID = Shader.PropertyToID("_DecalPassTex");

        /// <summary>
        /// True only when both the asset and the camera allow HDR; it selects the main pass target
        /// format.
        /// </summary>
        private bool useHDR;

        /// <summary>
        /// Set by Setup, so the last instance that called Setup is the one returned.
        /// </summary>
        private static CameraRenderer _instance;
        public static CameraRenderer Instance { get { return _instance; } }
        /// <summary>
        /// True only when the culling mask is exactly the UI layer bit. A mask holding UI plus any
        /// other layer goes down the scene path.
        /// </summary>
        private bool isUICamera;
        /// <summary>
        /// Recomputed in each Render as the smaller of bestShadowDistance and the asset's maximum
        /// distance; it is also the divisor for the shadow distance fade.
        /// </summary>
        private float currentShadowDistance;
        /// <summary>
        /// Holds 2000 until SetCameraDistanceToGround first runs. Render still caps it by the
        /// asset's maximum shadow distance.
        /// </summary>
        private float bestShadowDistance = 2000f;
        
        /// <summary>
        /// Lazily created 8x8 texture whose Color32 pixels stay zero-initialised, so it reads as
        /// transparent black. It is bound to the blurred-scene ID whenever no real blur is
        /// produced, which gives shaders a texture to sample every frame.
        /// </summary>
        private Texture2D blurredSceneTexDummy;
        private void CreateBlurredSceneDummyTex()
        {
            if (blurredSceneTexDummy == null)
            {
                blurredSceneTexDummy = new Texture2D(8, 8, TextureFormat.RGBA32, false, false);
                var data = new Color32[blurredSceneTexDummy.width * blurredSceneTexDummy.height];
                blurredSceneTexDummy.SetPixels32(data);
                blurredSceneTexDummy.Apply();
            }
        }

        /// <summary>
        /// Created on first use from hidden shaders when the UI blur runs, and destroyed in
        /// Dispose.
        /// </summary>
        private Material downsampleMat;
        private Material blurMat;
        
        /// <summary>
        /// View and projection matrices from the previous main-camera frame. They are published as
        /// globals before drawing and overwritten at the end of DrawVisibleGeometry. Until the
        /// first main-camera frame finishes they stay all zeros, the default for Matrix4x4.
        /// </summary>
        private Matrix4x4 matViewLast;
        private Matrix4x4 matViewInvLast;
        private Matrix4x4 matProjLast;
        private Matrix4x4 matProjInvLast;
        private Matrix4x4 matViewProjLast;
        private Matrix4x4 matViewProjInvLast;
        
        private Material mainPassMaterial;
        private Texture2DArray mainPassTextures0;

        /// <summary>
        /// Property IDs under which each batch's buffers are bound on its material before the
        /// indirect draw.
        /// </summary>
        public static int multiDrawTranslationBufferID = Shader.PropertyToID("_MultiDrawTranslationBuffer");
        public static int multiDrawIndexToInstanceBufferID = Shader.PropertyToID("_MultiDrawIndexToInstance");
        public static int multiDrawCommandBufferID = Shader.PropertyToID("_MultiDrawCommands");
        /// <summary>
        /// One batch from AddMultiDrawCommand. It holds a flat array of indexed indirect arguments
        /// shared by all of its draw entries, the GPU copy of that array, per-instance
        /// translations, and an index-to-instance buffer handed to GPU culling.
        /// </summary>
        private class MultiDrawCommand
        {
            /// <summary>
            /// One mesh and material pair; offset and count pick out its slice of the batch's
            /// shared argument buffer.
            /// </summary>
            public struct DrawData
            {
                public Mesh mergedMesh;
                public Material material;
                public int offset;
                public int count;
                public RenderParams renderParams;
            }
            public DrawData[] drawData;
            
            /// <summary>
            /// The CPU copy is kept so GPU culling receives the original arguments alongside the
            /// GPU buffer.
            /// </summary>
            public GraphicsBuffer.IndirectDrawIndexedArgs[] multiDrawCommandsCPU;
            public GraphicsBuffer multiDrawCommandsBuffer;
            public GraphicsBuffer multiDrawTranslationBuffer;
            /// <summary>
            /// Sized at one 4-byte entry per translation. It is passed by reference to
            /// GPUCulling.Cull, so the batch may hold a different buffer afterwards.
            /// </summary>
            public GraphicsBuffer multiDrawIndexToInstanceBuffer;
        }
        List<MultiDrawCommand> drawCommands = new List<MultiDrawCommand>();

        /// <summary>
        /// The directional light arrays are sized from this count; at 1, only the first visible
        /// directional light is uploaded.
        /// </summary>
        static int maxDirLightCount = 1;
        static int dirLightCountId = Shader.PropertyToID("_DirectionalLightCount");
        static int dirLightColorsId = Shader.PropertyToID("_DirectionalLightColors");
        static int dirLightDirectionsId = Shader.PropertyToID("_DirectionalLightDirections");
        static int dirLightShadowDataId = Shader.PropertyToID("_DirectionalLightShadowData");
        /// <summary>
        /// Static and shared by all instances. Entries past the current light count keep older
        /// values, so shaders rely on the uploaded count.
        /// </summary>
        static Vector4[] dirLightColors = new Vector4[maxDirLightCount];
        static Vector4[] dirLightDirections = new Vector4[maxDirLightCount];
        static Vector4[] dirLightShadowData = new Vector4[maxDirLightCount];

        
        private static int environmentDiffuseID = Shader.PropertyToID("_EnvironmentTex");
        private static int environmentSpecularID = Shader.PropertyToID("_EnvironmentSpecularTex");
        /// <summary>
        /// Reassigned on every main pass, from the sky settings or a Resources fallback.
        /// </summary>
        private static Texture environmentDiffuse;
        private static Texture environmentSpecular;
        
        /// <summary>
        /// DrawMainPass allocates this target, postFx.Draw reads it, and CleanupMainPass releases
        /// it at the end of RenderScene.
        /// </summary>
        private static int mainPassRenderTargetID = Shader.PropertyToID("_MainPassTex");

        private Material prePassMaterial;
        /// <summary>
        /// DrawPrePass allocates the prepass colour target. Virtual texturing feedback reads it,
        /// and CleanupPrePass releases it.
        /// </summary>
        private static int prePassRenderTargetID = Shader.PropertyToID("_PrePassTex");
		/// <summary>
		/// The 24-bit prepass depth is loaded by the decal and main passes and read by the
		/// sun-shadow and blur kernels; it is released in CleanupPrePass.
		/// </summary>
		private static int prePassDepthBufferID = Shader.PropertyToID("_DepthBuffer");

        /// <summary>
        /// The shadow matrix array is sized lights times cascades, which is 1 × 4 = 4 tiles here.
        /// </summary>
        private const int MaxShadowedDirectionalLightCount = 1, MaxCascades = 4;
        /// <summary>
        /// ShadowPass_ReserveDirectionalShadows records this for each shadowed light, and
        /// ShadowPass_RenderDirectionalShadows reads the visible-light index and near-plane offset
        /// back from it.
        /// </summary>
        private struct ShadowedDirectionalLight
        {
            public int visibleLightIndex;
            public float slopeScaleBias, nearPlaneOffset;
        }
        private static int shadowmapPassRenderTargetID = Shader.PropertyToID("_DirectionalShadowmapAtlas");
        /// <summary>
        /// SetupShadowPass resets this each frame. It gates atlas allocation, the sun-shadow
        /// compute pass and shadow cleanup.
        /// </summary>
        private int shadowedDirectionalLightCount = 0;
        private ShadowedDirectionalLight[] shadowedDirectionalLights = new ShadowedDirectionalLight[MaxShadowedDirectionalLightCount];
        private static int dirShadowMatricesId = Shader.PropertyToID("_DirectionalShadowMatrices");
        /// <summary>
        /// One atlas-space matrix per tile, indexed as lightIndex × cascadeCount + cascade.
        /// </summary>
        private static Matrix4x4[] dirShadowMatrices = new Matrix4x4[MaxShadowedDirectionalLightCount * MaxCascades];
        private static int cascadeCountId = Shader.PropertyToID("_CascadeCount");
        private static int cascadeCullingSpheresId = Shader.PropertyToID("_CascadeCullingSpheres");
        /// <summary>
        /// Culling spheres with the radius squared in w. Only the first shadowed light fills them.
        /// </summary>
        private static Vector4[] cascadeCullingSpheres = new Vector4[MaxCascades];
        private static int shadowDistanceFadeId = Shader.PropertyToID("_ShadowDistanceFade");
        private static int cascadeDataId = Shader.PropertyToID("_CascadeData");
        /// <summary>
        /// Per cascade: x = 1 / radius², y = texel size × √2.
        /// </summary>
        private Vector4[] cascadeData = new Vector4[MaxCascades];

        /// <summary>
        /// Full-resolution target with random write enabled. DrawSunShadowsAndAO fills it and
        /// CleanupShadowPass releases it; the temp target is released right after the blur.
        /// </summary>
        private static int sunShadowAndAORenderTargetID = Shader.PropertyToID("_SunShadowsAndAO");
        private static int sunShadowAndAOTempRenderTargetID = Shader.PropertyToID("_SunShadowsAndAOTemp");
        /// <summary>
        /// The compute shaders and kernel indices are static and cached on first use, so every
        /// instance shares the ones taken from the first settings that reached the pass.
        /// </summary>
        private static ComputeShader sunShadowAndAOCS;
        private static ComputeShader smartBlurCS;
        private static int sunShadowAndAOCSIndex = -1;
        private static int smartBlurCSIndex = -1, smartBlurXCSIndex = -1, smartBlurYCSIndex = -1;


        /// <summary>
        /// The array holds 128 slices, each 1024 × 1024.
        /// </summary>
        const int vtTextureCountMax = 128;
        const int vtTextureSize = 1024;
        private GraphicsBuffer virtualTexturingFeedbackBuffer;
        /// <summary>
        /// Set when a readback is requested and cleared in OnNewVTFeedback. This keeps at most one
        /// feedback readback in flight; frames in between skip the feedback dispatch.
        /// </summary>
        private bool requestingVTFeedback = false;
        private Texture2DArray vtTextureArray;
        private ComputeShader vtFeedbackCS;
        private int vtAnalyzeFeedbackCSIndex = -1;
        /// <summary>
        /// Each slice is loaded at most once, because these flags are never cleared.
        /// </summary>
        private bool[] vtTextureLoaded = new bool[vtTextureCountMax];

        /// <summary>
        /// Layout read back from the feedback buffer: one uint per slice. Size returns 4 to match
        /// the buffer stride.
        /// </summary>
        struct VirtualTexturingFeedbackData
        {
            public uint count;
            public static int Size() { return 4; }
        }
        
        /// <summary>
        /// Stores the settings and makes this the static Instance. Removing the handler before
        /// adding it leaves exactly one subscription even when Setup runs more than once.
        /// </summary>
        public void Setup(CustomRenderPipelineAsset.RPData data)
        {
            rpData = data;
	        _instance = this;
            RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
            RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
		}
        public bool AllowedToRenderSceneView()
        {
            return rpData.renderSceneView;
        }
        /// <summary>
        /// Forwards terrain and detail mesh data unchanged to DetailPlacement, which the main
        /// camera later computes and draws in play mode.
        /// </summary>
        public void SetupDetail(Mesh mergedDetailMesh, DetailPlacement.MultiDrawMaterial[] multiDrawMaterial, Texture2D terrainHeightmap, Texture2D terrainNormalmap, Texture2D terrainMaskmap, float maxTerrainheight, Vector2 terrainSize, MultiDrawCommandRequest.DrawData.MultiDrawData[] multiDrawData, int[] idToDrawID)
        {
            detailPlacement.PassData(mergedDetailMesh, multiDrawMaterial, terrainHeightmap, terrainNormalmap, terrainMaskmap, maxTerrainheight, terrainSize, multiDrawData, idToDrawID);
        }
        /// <summary>
        /// Also passes the distance to DetailPlacement, then picks a shadow distance between the
        /// asset's minimum and maximum based on camera height.
        /// </summary>
        public void SetCameraDistanceToGround(float dist)
        {
            detailPlacement.SetCameraDistanceToGround(dist);
            
            // Heights up to 40 give 0 and heights of 330 or more give 1. For example, 185 → (185 −
            // 40) / 290 = 0.5, which lands halfway between the minimum and maximum distance.
            float easeVal = Mathf.Clamp01(Mathf.Max(0.0f, dist - 40.0f) / 290.0f);
            bestShadowDistance = Mathf.Lerp(rpData.shadows.minDistance, rpData.shadows.maxDistance, easeVal);
        }
        void OnEndCameraRendering(ScriptableRenderContext context, Camera camera)
        {
        }
        /// <summary>
        /// Runs for every camera that raises the event. For each entry of each batch, it binds the
        /// batch's translation and index-to-instance buffers on the material and queues an indirect
        /// draw. Entries with a null material or a missing buffer are skipped. Detail placement
        /// draws only for the main camera in play mode.
        /// </summary>
        void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            for (int i = 0; i < drawCommands.Count; i++)
            {
                MultiDrawCommand multiDrawCmd = drawCommands[i];
                for (int j = 0; j < multiDrawCmd.drawData.Length; j++)
                {
                    MultiDrawCommand.DrawData drawData = multiDrawCmd.drawData[j];
                    if (drawData.material != null && multiDrawCmd.multiDrawTranslationBuffer != null && multiDrawCmd.multiDrawIndexToInstanceBuffer != null)
                    {
                        drawData.material.SetBuffer(multiDrawTranslationBufferID, multiDrawCmd.multiDrawTranslationBuffer);
                        drawData.material.SetBuffer(multiDrawIndexToInstanceBufferID, multiDrawCmd.multiDrawIndexToInstanceBuffer);
                        // Draws `count` indirect commands from the batch's argument buffer,
                        // starting at this entry's offset.
                        Graphics.RenderMeshIndirect(drawData.renderParams, drawData.mergedMesh, multiDrawCmd.multiDrawCommandsBuffer, drawData.count, drawData.offset);
                    }
                }
            }
            
            if (Application.isPlaying)
            {
                if (camera == Camera.main)
                {
                    detailPlacement.Draw();
                }
            }
        }
        void EndFrameRendering(ScriptableRenderContext context, Camera[] camera)
        {
        }

        /// <summary>
        /// Sets per-camera state, culls, then records either the UI path or the scene path; both
        /// end in SubmitFrame, which closes the sample the path opened and submits the context.
        /// </summary>
        public void Render(ScriptableRenderContext context, Camera camera, PostFXSettings postFXSettings)
        {
	        this.context = context;
            this.camera = camera;

            useHDR = rpData.allowHDR && camera.allowHDR;
            currentShadowDistance = Mathf.Min(bestShadowDistance, rpData.shadows.maxDistance);
            // For example, if the UI layer is 5, only a mask equal to 32 counts as a UI camera.
            isUICamera = camera.cullingMask == (1 << LayerMask.NameToLayer("UI"));

            // Applied globally each frame from the asset, so it affects every camera drawn
            // afterwards.
            GraphicsSettings.useScriptableRenderPipelineBatching = rpData.enableSRPBatcher;
            
            // When culling parameters are unavailable, this returns before any sample is opened or
            // any buffer executed, so nothing is submitted for this camera.
            if (!Cull())
            {
                return;
            }

            // Recorded before either path and executed with that path's first
            // ExecuteCommandBuffer.
            genericNoise.Update(commandBuffer);
            if (isUICamera)
            {
                RenderUI(true);
            }
            else
            {
                RenderScene(postFXSettings);
            }
            
            SubmitFrame();
        }

        /// <summary>
        /// The order matters. Post effects are set up before they draw, the shadow count is reset
        /// before lights reserve shadow slots, geometry is drawn before shadow cleanup, and post
        /// effects read the main target before CleanupMainPass releases it.
        /// </summary>
        private void RenderScene(PostFXSettings postFXSettings)
        {
            postFx.Setup(context, camera, postFXSettings, rpData, useHDR);
            
            SetupFrame();
            
            // Must precede the per-batch GPUCulling.Cull calls below, which record into the same
            // command buffer.
            gpuCulling.Setup(context, camera, commandBuffer);
            SetupDecalPass();
            
            // external command buffer
            if (camera == Camera.main)
            {
                context.ExecuteCommandBuffer(externalCommandBuffer);
                externalCommandBuffer.Clear();
            }
            
            // Only the main camera in play mode culls the batches. Each batch's index-to-instance
            // buffer goes by reference, so the batch keeps whatever buffer Cull leaves there.
            if (camera == Camera.main && Application.isPlaying)
            {
                for (int i = 0; i < drawCommands.Count; i++)
                {
                    MultiDrawCommand multiDrawCmd = drawCommands[i];
                    gpuCulling.Cull(multiDrawCmd.multiDrawCommandsBuffer, multiDrawCmd.multiDrawCommandsCPU, multiDrawCmd.multiDrawTranslationBuffer,
                        ref multiDrawCmd.multiDrawIndexToInstanceBuffer);
                }
            }
            
            if (Application.isPlaying)
            {
                if (camera == Camera.main)
                {
                    detailPlacement.Compute(commandBuffer);
                }
            }
            
            // SetupShadowPass must come before SetupLights, because SetupLights reserves shadow
            // slots against the count reset here.
            SetupShadowPass();
            SetupLights();
            // Receives the current culling results by reference before DrawVisibleGeometry runs
            // its compute step.
            computeTiles.Setup(ref cullingResults, camera, commandBuffer);
            
            DrawVisibleGeometry();
            
            // Releases the atlas and sun-shadow targets once all geometry that samples them has
            // drawn.
            CleanupShadowPass();
            
            // Reads the main pass target, which is still allocated until CleanupMainPass at the
            // end of this method.
            postFx.Draw(mainPassRenderTargetID);

            if (camera == Camera.main)
            {
                // Both targets are one-eighth of camera resolution; a 1920 × 1080 camera gives 240
                // × 135.
                if (rpData.createBlurredBackgroundForUI)
                {
                    int size = 8;
                    commandBuffer.GetTemporaryRT(rpData.blurredSceneForUIID, camera.pixelWidth / size, camera.pixelHeight / size, 0,
                        FilterMode.Bilinear, RenderTextureFormat.ARGB32);
                    int tempRT = Shader.PropertyToID("_TempRT523452");
                    commandBuffer.GetTemporaryRT(tempRT, camera.pixelWidth / size, camera.pixelHeight / size, 0,
                        FilterMode.Bilinear, RenderTextureFormat.ARGB32);
                    
                    if (downsampleMat == null)
                    {
                        downsampleMat = new Material(Shader.Find("Hidden/PostProcessing/Downsample"));
                    }
                    if (blurMat == null)
                    {
                        blurMat = new Material(Shader.Find("Hidden/PostProcessing/Blur"));
                    }
                    
                    // DrawProcedural with three vertices draws a single full-screen triangle into
                    // the low-resolution target.
                    commandBuffer.SetRenderTarget(rpData.blurredSceneForUIID, RenderBufferLoadAction.DontCare, RenderBufferStoreAction.Store);
                    commandBuffer.DrawProcedural(Matrix4x4.identity, downsampleMat, 0, MeshTopology.Triangles, 3);
                    
                    // Two rounds of ping-pong follow. Pass 0 reads the blurred target and writes
                    // temp, then pass 1 reads temp and writes back, so the final result ends in
                    // blurredSceneForUIID.
                    commandBuffer.SetGlobalTexture(PostFX.postProMainTexID, rpData.blurredSceneForUIID);
                    commandBuffer.SetRenderTarget(tempRT, RenderBufferLoadAction.DontCare, RenderBufferStoreAction.Store);
                    commandBuffer.DrawProcedural(Matrix4x4.identity, blurMat, 0, MeshTopology.Triangles, 3);

                    commandBuffer.SetGlobalTexture(PostFX.postProMainTexID, tempRT);
                    commandBuffer.SetRenderTarget(rpData.blurredSceneForUIID, RenderBufferLoadAction.DontCare, RenderBufferStoreAction.Store);
                    commandBuffer.DrawProcedural(Matrix4x4.identity, blurMat, 1, MeshTopology.Triangles, 3); 
                    
                    commandBuffer.SetGlobalTexture(PostFX.postProMainTexID, rpData.blurredSceneForUIID);
                    commandBuffer.SetRenderTarget(tempRT, RenderBufferLoadAction.DontCare, RenderBufferStoreAction.Store);
                    commandBuffer.DrawProcedural(Matrix4x4.identity, blurMat, 0, MeshTopology.Triangles, 3);
                    
                    commandBuffer.SetGlobalTexture(PostFX.postProMainTexID, tempRT);
                    commandBuffer.SetRenderTarget(rpData.blurredSceneForUIID, RenderBufferLoadAction.DontCare, RenderBufferStoreAction.Store);
                    commandBuffer.DrawProcedural(Matrix4x4.identity, blurMat, 1, MeshTopology.Triangles, 3);
                    
                    // Only the temp is released here. The blurred target stays allocated for the
                    // UI path, which releases it in DrawVisibleUI when the camera drawing is the
                    // main camera.
                    commandBuffer.ReleaseTemporaryRT(tempRT);

                    // Rebinds the camera target so later commands no longer draw into the blur
                    // targets.
                    commandBuffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget, RenderBufferLoadAction.DontCare, RenderBufferStoreAction.Store);
                }
                else
                { 
                    // Non-main cameras, and main cameras with the blur turned off, still bind a
                    // texture under the same ID.
                    CreateBlurredSceneDummyTex();
                    commandBuffer.SetGlobalTexture(rpData.blurredSceneForUIID, blurredSceneTexDummy);
                }
            }
            else
            { 
                CreateBlurredSceneDummyTex();
                commandBuffer.SetGlobalTexture(rpData.blurredSceneForUIID, blurredSceneTexDummy);
            }

            CleanupPrePass();
            CleanupMainPass();
        }

        /// <summary>
        /// setupCamera chooses whether camera properties are applied and the profiler sample
        /// opened; Render always passes true.
        /// </summary>
        private void RenderUI(bool setupCamera)
        {
            if (setupCamera)
            {
                context.SetupCameraProperties(camera);
                commandBuffer.BeginSample(SampleName);
                ExecuteCommandBuffer();
            }
            
            DrawVisibleUI();
        }

        /// <summary>
        /// Camera properties must be set before any draw is recorded. The sample opened here is
        /// closed in SubmitFrame.
        /// </summary>
        private void SetupFrame()
		{
			context.SetupCameraProperties(camera);

            commandBuffer.BeginSample(SampleName);
            ExecuteCommandBuffer();
        }

        /// <summary>
        /// The shadow distance is limited to the far plane; for example, a current distance of 500
        /// with a far plane at 300 culls shadows to 300. Returns false when the camera gives no
        /// culling parameters.
        /// </summary>
        private bool Cull()
        {
            if (camera.TryGetCullingParameters(out var p))
            {
                p.shadowDistance = Mathf.Min(currentShadowDistance, camera.farClipPlane);
                cullingResults = context.Cull(ref p);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Pass order: prepass, VT feedback, shadow atlas, sun shadows and AO, tile compute,
        /// decals, lit main pass, skybox, transparents. Later passes read the prepass depth and the
        /// shadow targets, so this order cannot be rearranged freely.
        /// </summary>
        private void DrawVisibleGeometry()
        {
            // Publishes the previous frame's matrices before any draw, so shaders can compare the
            // current frame against last frame.
            commandBuffer.SetGlobalMatrix("_matViewLast", matViewLast);
            commandBuffer.SetGlobalMatrix("_matViewInvLast", matViewInvLast);
            commandBuffer.SetGlobalMatrix("_matProjLast", matProjLast);
            commandBuffer.SetGlobalMatrix("_matProjInvLast", matProjInvLast);
            commandBuffer.SetGlobalMatrix("_matViewProjLast", matViewProjLast);
            commandBuffer.SetGlobalMatrix("_matViewProjInvLast", matViewProjInvLast);
            
            var sortingSettings = new SortingSettings(camera) { criteria = SortingCriteria.CommonOpaque };
            var drawSettings = new DrawingSettings(prePassShaderTagID, sortingSettings);
            var filterSettings = new FilteringSettings(RenderQueueRange.opaque);
            
            // Binds and clears the prepass colour and depth targets; the DrawRenderers call that
            // follows draws the PrePass tag into them.
            DrawPrePass();
            context.DrawRenderers(cullingResults, ref drawSettings, ref filterSettings);
            // Must come after the prepass draw, because its compute kernel reads the prepass
            // colour target.
            UpdateVirtualTexturing();
            
            // The shadow atlas must exist before the sun-shadow compute, which also reads the
            // prepass depth.
            DrawShadowmap();
            DrawSunShadowsAndAO();
            
            computeTiles.Compute(commandBuffer);
            
            // Binds the decal colour target over the prepass depth, so the three decal draws below
            // depth-test against the prepass.
            DrawDecalPass();
            
            // decal mask
            drawSettings = new DrawingSettings(decalMaskShaderTagId, sortingSettings);
            context.DrawRenderers(cullingResults, ref drawSettings, ref filterSettings);
			
            // decal
            drawSettings = new DrawingSettings(decalShaderTagId, sortingSettings);
            context.DrawRenderers(cullingResults, ref drawSettings, ref filterSettings);
			
            // decal terrain
            drawSettings = new DrawingSettings(decalTerrainShaderTagId, sortingSettings);
            context.DrawRenderers(cullingResults, ref drawSettings, ref filterSettings);
			
            // Rebinds the render target to the main pass colour target over the loaded prepass
            // depth; the lit and transparent draws land there.
            DrawMainPass();
            
            // Custom Lit
            drawSettings = new DrawingSettings(customLitShaderTagId, sortingSettings);
            // Index 1 adds SRPDefaultUnlit, so materials without a CustomLit pass still draw.
            drawSettings.SetShaderPassName(1, unlitShaderTagId);
            
            context.DrawRenderers(cullingResults, ref drawSettings, ref filterSettings);
            
            // Released only after the lit draws, which can read the decal texture.
            CleanupDecalPass();
            
            // Drawn after the opaques, so pixels already covered fail the depth test.
            context.DrawSkybox(camera);
            
            // Custom Transparent
            sortingSettings = new SortingSettings(camera) { criteria = SortingCriteria.CommonTransparent };
            drawSettings = new DrawingSettings(customTransparentShaderTagId, sortingSettings);
            drawSettings.SetShaderPassName(1, unlitShaderTagId);
            filterSettings = new FilteringSettings(RenderQueueRange.transparent);
            context.DrawRenderers(cullingResults, ref drawSettings, ref filterSettings);

            // Stores the current main-camera matrices for the next frame's "Last" globals; other
            // cameras leave them untouched.
            if (camera == Camera.main)
            {
                // worldToCameraMatrix looks down −Z; scaling z by −1 gives a view space where
                // forward is +Z.
                var matViewMat = Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * camera.worldToCameraMatrix;
                var matViewInvMat = matViewMat.inverse;
                matViewLast = matViewMat;
                matViewInvLast = matViewInvMat;
            
                matProjLast = camera.projectionMatrix;
                matProjInvLast = matProjLast.inverse;

                // Projection times view, matching the order used for the shadow matrices.
                matViewProjLast = matProjLast * matViewLast;
                matViewProjInvLast = matViewProjLast.inverse;
            }
        }

        /// <summary>
        /// Clears depth, then draws unlit opaques and transparents with the usual sorting for each
        /// queue.
        /// </summary>
        private void DrawVisibleUI()
        {
	        var sortingSettings = new SortingSettings(camera) { criteria = SortingCriteria.CommonOpaque };
            var drawSettings = new DrawingSettings(unlitShaderTagId, sortingSettings);
            var filterSettings = new FilteringSettings(RenderQueueRange.opaque);
            
            DrawUIPass();
			context.DrawRenderers(cullingResults, ref drawSettings, ref filterSettings);
            
            // Transparent
            sortingSettings.criteria = SortingCriteria.CommonTransparent;
            drawSettings.sortingSettings = sortingSettings;
            filterSettings.renderQueueRange = RenderQueueRange.transparent;
            context.DrawRenderers(cullingResults, ref drawSettings, ref filterSettings);

            // Releases the blurred-scene target that RenderScene left allocated for the main
            // camera.
            if (camera == Camera.main)
            {
                commandBuffer.ReleaseTemporaryRT(rpData.blurredSceneForUIID);
            }
            
            ExecuteCommandBuffer();
        }

        /// <summary>
        /// Closes the sample opened in SetupFrame or RenderUI, flushes any pending commands, and
        /// submits all queued context work.
        /// </summary>
        private void SubmitFrame()
        {
            commandBuffer.EndSample(SampleName);
			ExecuteCommandBuffer();
            context.Submit();
        }
        
        /// <summary>
        /// Execution copies the recorded commands into the context, so clearing right after lets
        /// the next pass start with an empty buffer.
        /// </summary>
        private void ExecuteCommandBuffer()
		{
			context.ExecuteCommandBuffer(commandBuffer);
			commandBuffer.Clear();
		}

        /// <summary>
        /// Removes the event handler first so no draw runs while resources are being freed, then
        /// releases sub-systems, batch buffers, command buffers and lazily created objects.
        /// </summary>
        public void Dispose()
        {
            RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
            DisposeMainPass();
            DisposeVirtualTexturing();
            DisposeDecalPass();
            
            if (gpuCulling != null)
            {
                gpuCulling.Dispose();
                gpuCulling = null;
            }

            if (computeTiles != null)
            {
                computeTiles.Dispose();
                computeTiles = null;
            }
            if (detailPlacement != null)
            {
                detailPlacement.Dispose();
            }
            if (computeTiles != null)
            {
                computeTiles.Dispose();
            }
            // Each batch owns three GPU buffers that must be released explicitly.
            for (int i = 0; i < drawCommands.Count; i++)
            {
                drawCommands[i].multiDrawCommandsBuffer.Dispose();
                drawCommands[i].multiDrawTranslationBuffer.Dispose();
                drawCommands[i].multiDrawIndexToInstanceBuffer.Dispose();
            }
            drawCommands.Clear();

            commandBuffer.Release();
            externalCommandBuffer.Release();
            // Destroy is deferred and only allowed in play mode, so edit mode uses
            // DestroyImmediate.
            foreach (UnityEngine.Object created in new UnityEngine.Object[] { downsampleMat, blurMat, blurredSceneTexDummy })
            {
                if (created != null)
                {
                    if (Application.isPlaying)
                    {
                        UnityEngine.Object.Destroy(created);
                    }
                    else
                    {
                        UnityEngine.Object.DestroyImmediate(created);
                    }
                }
            }
        }

        void SetupDecalPass()
        {
            
        }
        /// <summary>
        /// Allocates the decal target, binds it with the prepass depth loaded, and clears colour
        /// only, so the prepass depth survives for the decal draws.
        /// </summary>
        void DrawDecalPass()
        {
            commandBuffer.GetTemporaryRT(decalPassRenderTargetID, camera.pixelWidth, camera.pixelHeight, 0, FilterMode.Point, RenderTextureFormat.ARGB64, RenderTextureReadWrite.Linear);
            
            commandBuffer.SetRenderTarget(decalPassRenderTargetID, RenderBufferLoadAction.DontCare, RenderBufferStoreAction.Store,
				prePassDepthBufferID, RenderBufferLoadAction.Load, RenderBufferStoreAction.Store);
			
            commandBuffer.ClearRenderTarget(false, true, zeroColor);
            
            ExecuteCommandBuffer();
        }
        void CleanupDecalPass()
        {
            commandBuffer.ReleaseTemporaryRT(decalPassRenderTargetID);
            ExecuteCommandBuffer();
        }
        void DisposeDecalPass()
        {
        }
        /// <summary>
        /// Flattens every entry's sub-draws into one argument array. For example, entries with 3
        /// and 2 sub-draws give an array of 5: the first entry gets offset 0 and count 3, the
        /// second offset 3 and count 2.
        /// </summary>
        public void AddMultiDrawCommand(MultiDrawCommandRequest drawCmdRequest)
        {
            MultiDrawCommand multiDrawCmd = new MultiDrawCommand();
            
            // The total across all entries sizes the shared argument array.
            int multiDrawDataSize = 0;
            for (int i = 0; i < drawCmdRequest.drawData.Length; i++)
            {
                multiDrawDataSize += drawCmdRequest.drawData[i].multiDrawData.Length;
            }
            
            multiDrawCmd.multiDrawCommandsCPU = new GraphicsBuffer.IndirectDrawIndexedArgs[multiDrawDataSize];
            multiDrawCmd.drawData = new MultiDrawCommand.DrawData[drawCmdRequest.drawData.Length];
            
            int offset = 0;
            for (int i = 0; i < drawCmdRequest.drawData.Length; i++)
            {
                MultiDrawCommand.DrawData drawData = new MultiDrawCommand.DrawData();
                MultiDrawCommandRequest.DrawData request = drawCmdRequest.drawData[i];

                drawData.mergedMesh = request.mergedMesh;
                drawData.material = request.material;
                
                // The running offset at the start of this entry marks where its slice begins.
                drawData.offset = offset;
                
                for (int j = 0; j < request.multiDrawData.Length; j++)
                {
                    var multiDrawData = new GraphicsBuffer.IndirectDrawIndexedArgs();
                    
                    multiDrawData.baseVertexIndex = request.multiDrawData[j].startVertex;
                    multiDrawData.indexCountPerInstance = request.multiDrawData[j].indexCount;
                    multiDrawData.startIndex = request.multiDrawData[j].startIndex;
                    multiDrawData.instanceCount = request.multiDrawData[j].instanceCount;

                    multiDrawCmd.multiDrawCommandsCPU[offset] = multiDrawData;
                    offset++;
                }

                // The number of sub-draws appended for this entry.
                drawData.count = offset - drawData.offset;

                drawData.renderParams = new RenderParams(request.material);
				// A box 10000 units on each side, centred on the origin, is used as the culling
				// bounds for every indirect draw of the entry.
				drawData.renderParams.worldBounds = new Bounds(Vector3.zero, 10000 * Vector3.one);
				// Batched draws cast shadows but receive none and use no probes or motion vectors.
				drawData.renderParams.receiveShadows = false;
				drawData.renderParams.reflectionProbeUsage = ReflectionProbeUsage.Off;
				drawData.renderParams.lightProbeUsage = LightProbeUsage.Off;
				drawData.renderParams.motionVectorMode = MotionVectorGenerationMode.ForceNoMotion;
				drawData.renderParams.shadowCastingMode = ShadowCastingMode.On;
				drawData.renderParams.rendererPriority = 100;
				
                multiDrawCmd.drawData[i] = drawData;
            }
            
            // One IndirectDrawIndexedArgs element per sub-draw, uploaded from the CPU array.
            multiDrawCmd.multiDrawCommandsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, multiDrawCmd.multiDrawCommandsCPU.Length,
                GraphicsBuffer.IndirectDrawIndexedArgs.size);
            multiDrawCmd.multiDrawCommandsBuffer.SetData(multiDrawCmd.multiDrawCommandsCPU);
            // One translation per instance, with a stride of TranslationMatrix.Size().
            multiDrawCmd.multiDrawTranslationBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, drawCmdRequest.translations.Length,
                TranslationMatrix.Size());
            multiDrawCmd.multiDrawTranslationBuffer.SetData(drawCmdRequest.translations);
            // One 4-byte entry per translation; it is left unfilled here and handed to GPU
            // culling.
            multiDrawCmd.multiDrawIndexToInstanceBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, drawCmdRequest.translations.Length, 4);
            
            drawCommands.Add(multiDrawCmd);
        }

        /// <summary>
        /// Walks the visible lights, uploads data for directional lights only, and stops once
        /// maxDirLightCount have been taken. With none found, the count uploaded is 0.
        /// </summary>
        void SetupLights()
		{
            NativeArray<VisibleLight> visibleLights = cullingResults.visibleLights;
            int dirLightCount = 0;
            for (int i = 0; i < visibleLights.Length; i++)
            {
                VisibleLight visibleLight = visibleLights[i];
                if (visibleLight.lightType == LightType.Directional)
                {
                    Lights_SetupDirectionalLight(dirLightCount++, i, ref visibleLight);

                    if (dirLightCount >= maxDirLightCount)
                    {
                        break;
                    }
                }
            }
            commandBuffer.SetGlobalInt(dirLightCountId, dirLightCount);
            commandBuffer.SetGlobalVectorArray(dirLightColorsId, dirLightColors);
            commandBuffer.SetGlobalVectorArray(dirLightDirectionsId, dirLightDirections);
            commandBuffer.SetGlobalVectorArray(dirLightShadowDataId, dirLightShadowData);
        }

        /// <summary>
        /// Fills slot `index` of the light arrays and reserves a shadow slot for the light at the
        /// same time.
        /// </summary>
        void Lights_SetupDirectionalLight(int index, int visibleLightIndex, ref VisibleLight visibleLight)
        {
            dirLightColors[index] = visibleLight.finalColor;
            // Column 2 is the light's forward axis; negating it gives a vector pointing toward the
            // light.
            dirLightDirections[index] = -visibleLight.localToWorldMatrix.GetColumn(2);
            // x is shadow strength and y is the first atlas tile; both are zero when the light
            // gets no shadows.
            dirLightShadowData[index] = ShadowPass_ReserveDirectionalShadows(visibleLight.light, visibleLightIndex);
        }
		
        /// <summary>
        /// Chooses environment textures, then allocates and binds the main pass colour target over
        /// the prepass depth.
        /// </summary>
        private void DrawMainPass()
        {
            environmentDiffuse = rpData.sky.skyboxDiffuse;
            environmentSpecular = rpData.sky.skyboxSpecular;
            // When the sky settings leave a texture null, a fallback is loaded from Resources on
            // every main pass.
            if (environmentDiffuse == null)
            {
                environmentDiffuse = Resources.Load<Texture>("hdri/rainforest_trail_diffuse");
            }
            if (environmentSpecular == null)
            {
                environmentSpecular = Resources.Load<Texture>("hdri/rainforest_trail_specular");
            }
            
            // Shader.SetGlobalTexture takes effect immediately and does not go through the command
            // buffer.
            Shader.SetGlobalTexture(environmentDiffuseID, environmentDiffuse);
            Shader.SetGlobalTexture(environmentSpecularID, environmentSpecular);
            // HDR uses the DefaultHDR format in linear space; otherwise the default format and
            // colour space are used.
            if (useHDR == true)
            {
                commandBuffer.GetTemporaryRT(mainPassRenderTargetID, camera.pixelWidth, camera.pixelHeight, 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR, RenderTextureReadWrite.Linear);
            }
            else
            {
                commandBuffer.GetTemporaryRT(mainPassRenderTargetID, camera.pixelWidth, camera.pixelHeight, 0, FilterMode.Bilinear, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
            }

            // Depth is loaded from the prepass, so the lit pass depth-tests against it instead of
            // writing depth from scratch.
            commandBuffer.SetRenderTarget(mainPassRenderTargetID, RenderBufferLoadAction.DontCare, RenderBufferStoreAction.Store,
                prePassDepthBufferID, RenderBufferLoadAction.Load, RenderBufferStoreAction.Store);
            
            ExecuteCommandBuffer();
        }

        void CleanupMainPass()
        {
            commandBuffer.ReleaseTemporaryRT(mainPassRenderTargetID);
            ExecuteCommandBuffer();
        }
        /// <summary>
        /// Destroys mainPassTextures0 if it exists, using the method allowed in the current mode,
        /// and nulls it.
        /// </summary>
        void DisposeMainPass()
        {
            if (mainPassTextures0 != null)
            {
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(mainPassTextures0);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(mainPassTextures0);
                }

                mainPassTextures0 = null;
            }
        }

        /// <summary>
        /// Allocates full-resolution colour and 24-bit depth targets for the prepass and binds them
        /// together.
        /// </summary>
        private void DrawPrePass()
        {
            commandBuffer.GetTemporaryRT(prePassRenderTargetID, camera.pixelWidth, camera.pixelHeight, 0, FilterMode.Point, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
			commandBuffer.GetTemporaryRT(prePassDepthBufferID, camera.pixelWidth, camera.pixelHeight, 24, FilterMode.Point, RenderTextureFormat.Depth);

			commandBuffer.SetRenderTarget(prePassRenderTargetID, RenderBufferLoadAction.DontCare, RenderBufferStoreAction.Store,
				prePassDepthBufferID, RenderBufferLoadAction.DontCare, RenderBufferStoreAction.Store);

            // Clears both depth and colour, since neither target is loaded.
            commandBuffer.ClearRenderTarget(true, true, zeroColor);
            
            ExecuteCommandBuffer();
        }
        void CleanupPrePass()
        {
            commandBuffer.ReleaseTemporaryRT(prePassRenderTargetID);
            commandBuffer.ReleaseTemporaryRT(prePassDepthBufferID);
            ExecuteCommandBuffer();
        }
        
        /// <summary>
        /// Called once per scene frame before SetupLights, so shadow slots start empty.
        /// </summary>
        void SetupShadowPass()
		{
			shadowedDirectionalLightCount = 0;
		}
        
        /// <summary>
        /// Grants a slot only when one is free, the light casts shadows with strength above zero,
        /// and culling found shadow casters in its bounds. On success it returns (strength, first
        /// tile index).
        /// </summary>
        Vector2 ShadowPass_ReserveDirectionalShadows(Light light, int visibleLightIndex)
		{
			if (shadowedDirectionalLightCount < MaxShadowedDirectionalLightCount &&
				light.shadows != LightShadows.None && light.shadowStrength > 0f &&
				cullingResults.GetShadowCasterBounds(visibleLightIndex, out Bounds b))
			{
                shadowedDirectionalLights[shadowedDirectionalLightCount] = new ShadowedDirectionalLight
                {
                    visibleLightIndex = visibleLightIndex,
                    slopeScaleBias = light.shadowBias,
                    nearPlaneOffset = light.shadowNearPlane
                };

                
				// y = cascadeCount × slot; with 4 cascades, a second light would start at tile 4.
				// With one slot allowed it is always 0.
				Vector2 result = new Vector2(
                    light.shadowStrength, rpData.shadows.directional.cascadeCount * shadowedDirectionalLightCount
				);
                
                shadowedDirectionalLightCount++;
                return result;
			}
			return Vector2.zero;
		}
        
        /// <summary>
        /// Runs only when a light reserved shadows. It allocates a square atlas, clears its depth,
        /// renders every cascade into its own tile, and uploads cascade and matrix globals.
        /// </summary>
        void DrawShadowmap()
		{
            if (shadowedDirectionalLightCount > 0)
            {
                int atlasSize = (int)rpData.shadows.directional.atlasResolution;
                commandBuffer.GetTemporaryRT(shadowmapPassRenderTargetID, atlasSize, atlasSize, 32, FilterMode.Bilinear, RenderTextureFormat.Shadowmap, RenderTextureReadWrite.Linear);
                commandBuffer.SetRenderTarget(shadowmapPassRenderTargetID, RenderBufferLoadAction.DontCare, RenderBufferStoreAction.Store);
                commandBuffer.ClearRenderTarget(true, false, Color.clear);
                
                ExecuteCommandBuffer();

                int tiles = shadowedDirectionalLightCount * rpData.shadows.directional.cascadeCount;
                // For example, 1 light with 4 cascades gives 4 tiles → split 2, so a 2048 atlas
                // has 1024 tiles. More than 4 tiles → split 4.
                int split = tiles <= 1 ? 1 : tiles <= 4 ? 2 : 4;
                int tileSize = atlasSize / split;
                
                for (int i = 0; i < shadowedDirectionalLightCount; i++)
                {
                    ShadowPass_RenderDirectionalShadows(i, split, tileSize);
                }

                commandBuffer.SetGlobalInt(cascadeCountId, rpData.shadows.directional.cascadeCount);
                commandBuffer.SetGlobalVectorArray(cascadeCullingSpheresId, cascadeCullingSpheres);
                commandBuffer.SetGlobalMatrixArray(dirShadowMatricesId, dirShadowMatrices);

                // With cascadeFade 0.1, f = 0.9 and z = 1 / (1 − 0.81) ≈ 5.26. x and y are the
                // reciprocals of the shadow distance and the distance fade.
                float f = 1f - rpData.shadows.cascadeFade;
                commandBuffer.SetGlobalVector(shadowDistanceFadeId, new Vector4(1f / currentShadowDistance, 1f / rpData.shadows.distanceFade, 1f / (1f - f * f)));
                commandBuffer.SetGlobalVectorArray(cascadeDataId, cascadeData);
                
                // Reset View-Projection to be safe
                commandBuffer.SetViewProjectionMatrices(camera.worldToCameraMatrix, camera.projectionMatrix); 

                ExecuteCommandBuffer();
            }
		}

        /// <summary>
        /// Computes sun shadows and AO into a full-resolution target, then blurs it horizontally
        /// into a temp and vertically back, passing prepass depth to each kernel.
        /// </summary>
        void DrawSunShadowsAndAO()
		{
            if (shadowedDirectionalLightCount > 0)
            {
                if (sunShadowAndAOCS == null)
                {
                    sunShadowAndAOCS = rpData.sunShadowAndAO_CS;
                    sunShadowAndAOCSIndex = sunShadowAndAOCS.FindKernel("CSMain");
                }
                if (smartBlurCS == null)
                {
                    smartBlurCS = rpData.smartBlur_CS;
                    smartBlurCSIndex = smartBlurCS.FindKernel("CSMain");
                    smartBlurXCSIndex = smartBlurCS.FindKernel("CSBlurX");
                    smartBlurYCSIndex = smartBlurCS.FindKernel("CSBlurY");
                }
                
                // Dividing by 1 keeps full camera resolution.
                int resWidth = camera.pixelWidth / 1;
                int resHeight = camera.pixelHeight / 1;
                // The final true enables random write, which compute kernels need to write the
                // target.
                commandBuffer.GetTemporaryRT(sunShadowAndAORenderTargetID, resWidth, resHeight, 0, FilterMode.Bilinear, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear, 1, true);
                commandBuffer.SetComputeTextureParam(sunShadowAndAOCS, sunShadowAndAOCSIndex, "_SunShadowsAndAO_RW", sunShadowAndAORenderTargetID);
                commandBuffer.SetComputeTextureParam(sunShadowAndAOCS, sunShadowAndAOCSIndex, "_DepthBuffer", prePassDepthBufferID);
                // Rounds up to 8 × 8 groups; for example, 1920 → 240 and 1081 → 136.
                commandBuffer.DispatchCompute(sunShadowAndAOCS, sunShadowAndAOCSIndex, (resWidth + 7) / 8, (resHeight + 7) / 8, 1);
                
                commandBuffer.GetTemporaryRT(sunShadowAndAOTempRenderTargetID, resWidth, resHeight, 0, FilterMode.Bilinear, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear, 1, true);
                // The X blur reads the sun-shadow target and writes the temp; the Y blur reads the
                // temp and writes back, so the result ends in the original target.
                commandBuffer.SetComputeTextureParam(smartBlurCS, smartBlurXCSIndex, "_InputTex", sunShadowAndAORenderTargetID);
                commandBuffer.SetComputeTextureParam(smartBlurCS, smartBlurXCSIndex, "_OutputTex", sunShadowAndAOTempRenderTargetID);
                commandBuffer.SetComputeTextureParam(smartBlurCS, smartBlurXCSIndex, "_DepthBuffer", prePassDepthBufferID);
                commandBuffer.DispatchCompute(smartBlurCS, smartBlurXCSIndex, (resWidth + 7) / 8, (resHeight + 7) / 8, 1);
                
                commandBuffer.SetComputeTextureParam(smartBlurCS, smartBlurYCSIndex, "_InputTex", sunShadowAndAOTempRenderTargetID);
                commandBuffer.SetComputeTextureParam(smartBlurCS, smartBlurYCSIndex, "_OutputTex", sunShadowAndAORenderTargetID);
                commandBuffer.SetComputeTextureParam(smartBlurCS, smartBlurYCSIndex, "_DepthBuffer", prePassDepthBufferID);
                commandBuffer.DispatchCompute(smartBlurCS, smartBlurYCSIndex, (resWidth + 7) / 8, (resHeight + 7) / 8, 1);
                commandBuffer.ReleaseTemporaryRT(sunShadowAndAOTempRenderTargetID);
                
                ExecuteCommandBuffer();
            }
		}
        
        /// <summary>
        /// For each cascade, gets the light's view and projection plus split data from culling,
        /// writes the cascade globals, stores the tile's atlas matrix, sets the viewport, and draws
        /// shadow casters.
        /// </summary>
        void ShadowPass_RenderDirectionalShadows(int index, int split, int tileSize)
        {
            ShadowedDirectionalLight dirShadow = shadowedDirectionalLights[index];
            var drawingSettings = new ShadowDrawingSettings(cullingResults, dirShadow.visibleLightIndex, BatchCullingProjectionType.Orthographic);
            
            int cascadeCount = rpData.shadows.directional.cascadeCount;
            int tileOffset = index * cascadeCount;
            Vector3 ratios = rpData.shadows.directional.CascadeRatios;
            // For example, cascadeFade 0.1 gives 0.7; a fade of 0.8 or more gives 0.
            float cullingFactor = Mathf.Max(0f, 0.8f - rpData.shadows.cascadeFade);
            
            for (int i = 0; i < cascadeCount; i++)
            {
                cullingResults.ComputeDirectionalShadowMatricesAndCullingPrimitives(dirShadow.visibleLightIndex, i, cascadeCount, ratios, tileSize, dirShadow.nearPlaneOffset, out var viewMatrix, out Matrix4x4 projMatrix, out var splitData);
                
                splitData.shadowCascadeBlendCullingFactor = cullingFactor;
                drawingSettings.splitData = splitData;
                // Cascade spheres and data are shared arrays, so only the first light writes them.
                if (index == 0)
                {
                    ShadowPass_SetCascadeData(i, splitData.cullingSphere, tileSize);
                }

                int tileIndex = tileOffset + i;
                // The tile index selects both the viewport and the matrix slot; the returned
                // offset places the matrix inside that tile.
                dirShadowMatrices[tileIndex] = ShadowPass_ConvertToAtlasMatrix(projMatrix * viewMatrix, ShadowPass_SetTileViewport(tileIndex, split, tileSize), split);

                commandBuffer.SetViewProjectionMatrices(viewMatrix, projMatrix);
                // Executes before DrawShadows so the viewport and matrices apply to those shadow
                // draws.
                ExecuteCommandBuffer();
                context.DrawShadows(ref drawingSettings);
            }
        }

        /// <summary>
        /// Example: radius 50 on a 1024 tile gives a texel size of 100 / 1024 ≈ 0.098; w becomes
        /// 2500, data.x = 1 / 2500 and data.y ≈ 0.138.
        /// </summary>
        void ShadowPass_SetCascadeData(int index, Vector4 cullingSphere, float tileSize)
        {
            float texelSize = 2f * cullingSphere.w / tileSize;
            cullingSphere.w *= cullingSphere.w;
            cascadeCullingSpheres[index] = cullingSphere;
            cascadeData[index] = new Vector4(1f / cullingSphere.w, texelSize * 1.4142136f);
        }
        /// <summary>
        /// Tiles fill row by row. Index 2 with split 2 gives offset (0, 1), so the viewport starts
        /// at (0, tileSize).
        /// </summary>
        Vector2 ShadowPass_SetTileViewport(int index, int split, float tileSize)
        {
            Vector2 offset = new Vector2(index % split, index / split);
            commandBuffer.SetViewport(new Rect(offset.x * tileSize, offset.y * tileSize, tileSize, tileSize));
            return offset;
        }
        /// <summary>
        /// Maps clip space from −1..1 to 0..1 on every axis, then scales x and y by 1 / split and
        /// shifts them by the tile offset, so a shadow lookup lands inside that tile.
        /// </summary>
        Matrix4x4 ShadowPass_ConvertToAtlasMatrix(Matrix4x4 m, Vector2 offset, int split)
        {
            // With a reversed depth buffer, the z row is negated first so depth still increases
            // away from the light.
            if (SystemInfo.usesReversedZBuffer)
            {
                m.m20 = -m.m20;
                m.m21 = -m.m21;
                m.m22 = -m.m22;
                m.m23 = -m.m23;
            }
            // For example, split 2 with offset (1, 0) maps x into the 0.5..1 half of the atlas.
            float scale = 1f / split;
            m.m00 = (0.5f * (m.m00 + m.m30) + offset.x * m.m30) * scale;
            m.m01 = (0.5f * (m.m01 + m.m31) + offset.x * m.m31) * scale;
            m.m02 = (0.5f * (m.m02 + m.m32) + offset.x * m.m32) * scale;
            m.m03 = (0.5f * (m.m03 + m.m33) + offset.x * m.m33) * scale;
            m.m10 = (0.5f * (m.m10 + m.m30) + offset.y * m.m30) * scale;
            m.m11 = (0.5f * (m.m11 + m.m31) + offset.y * m.m31) * scale;
            m.m12 = (0.5f * (m.m12 + m.m32) + offset.y * m.m32) * scale;
            m.m13 = (0.5f * (m.m13 + m.m33) + offset.y * m.m33) * scale;
            m.m20 = 0.5f * (m.m20 + m.m30);
            m.m21 = 0.5f * (m.m21 + m.m31);
            m.m22 = 0.5f * (m.m22 + m.m32);
            m.m23 = 0.5f * (m.m23 + m.m33);
            return m;
        }
		
		/// <summary>
		/// Releases the same targets that DrawShadowmap and DrawSunShadowsAndAO allocated, under
		/// the same condition.
		/// </summary>
		void CleanupShadowPass()
        {
            if (shadowedDirectionalLightCount > 0)
            {
                commandBuffer.ReleaseTemporaryRT(sunShadowAndAORenderTargetID);
                commandBuffer.ReleaseTemporaryRT(shadowmapPassRenderTargetID);
                ExecuteCommandBuffer();
            }
        }
        
        /// <summary>
        /// Clears depth only; colour is not cleared, so UI draws over what the target already
        /// holds.
        /// </summary>
        void DrawUIPass()
		{
            CameraClearFlags flags = camera.clearFlags;
              
              commandBuffer.ClearRenderTarget(true, false,
                  flags == CameraClearFlags.SolidColor ? camera.backgroundColor.linear : Color.clear);
              
              ExecuteCommandBuffer();
		}
        
        /// <summary>
        /// Sets up buffers and the texture array on first use, then analyses the prepass colour
        /// target on the GPU and asks for an async readback of per-slice counts.
        /// </summary>
        void UpdateVirtualTexturing()
        {
            if (requestingVTFeedback == true)
            {
                return;
            }
            
            if (virtualTexturingFeedbackBuffer == null)
            {
                // One 4-byte counter per slice, zeroed once at creation.
                virtualTexturingFeedbackBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, vtTextureCountMax, VirtualTexturingFeedbackData.Size());
                VirtualTexturingFeedbackData[] feedbackData = new VirtualTexturingFeedbackData[vtTextureCountMax];
                for (int i = 0; i < feedbackData.Length; i++)
                {
                    feedbackData[i].count = 0;
                }
                virtualTexturingFeedbackBuffer.SetData(feedbackData);
            }

            if (vtTextureArray == null)
            {
                // All slices are 1024 × 1024 BC7 with mips, so textures copied in must be
                // compatible in size and format.
                vtTextureArray = new Texture2DArray(vtTextureSize, vtTextureSize, vtTextureCountMax, TextureFormat.BC7, true, false);
            }

            if (vtFeedbackCS == null)
            {
                vtFeedbackCS = rpData.vtComputeshader;
                vtAnalyzeFeedbackCSIndex = vtFeedbackCS.FindKernel("AnalyzeFeedbackTexture");
            }
            
            commandBuffer.SetComputeBufferParam(vtFeedbackCS, vtAnalyzeFeedbackCSIndex, "_FeedbackBuffer", virtualTexturingFeedbackBuffer);
            commandBuffer.SetComputeTextureParam(vtFeedbackCS, vtAnalyzeFeedbackCSIndex, "_FeedbackTexture", prePassRenderTargetID);
            commandBuffer.DispatchCompute(vtFeedbackCS, vtAnalyzeFeedbackCSIndex, (camera.pixelWidth + 7) / 8, (camera.pixelHeight + 7) / 8, 1);
            // OnNewVTFeedback receives the counts later; requestingVTFeedback blocks new
            // dispatches until it arrives.
            commandBuffer.RequestAsyncReadback(virtualTexturingFeedbackBuffer, OnNewVTFeedback);
            
            requestingVTFeedback = true;
        }
        /// <summary>
        /// Loads a texture for each slice with a non-zero count that has not been loaded yet. The
        /// in-flight flag is cleared on both success and error.
        /// </summary>
        private void OnNewVTFeedback(AsyncGPUReadbackRequest request)
        {
            if (request.done || request.hasError)
            {
                if (request.done && !request.hasError && vtTextureArray != null)
                {
                    var data = request.GetData<VirtualTexturingFeedbackData>();
                    for (int i = 0; i < data.Length; i++)
                    {
                        if (data[i].count > 0 && vtTextureLoaded[i] == false)
                        {
                            // Slice i takes the resource named after its index, copied with all of
                            // its mips.
                            Texture2D tex = Resources.Load<Texture2D>("Textures/" + i.ToString());
                            Graphics.CopyTexture(tex, 0, vtTextureArray, i);
                            // The copy lives in the array, so the loaded asset can be unloaded
                            // straight away.
                            Resources.UnloadAsset(tex);
                            vtTextureLoaded[i] = true;
                        }
                    }
                }

                requestingVTFeedback = false;
            }
        }
        /// <summary>
        /// Releases the feedback buffer and destroys the texture array, using the method allowed in
        /// the current mode.
        /// </summary>
        private void DisposeVirtualTexturing()
        {
            if (virtualTexturingFeedbackBuffer != null)
            {
                virtualTexturingFeedbackBuffer.Dispose();
            }
            if (vtTextureArray != null)
            {
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(vtTextureArray);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(vtTextureArray);
                }

                vtTextureArray = null;
            }
        }
    }
}

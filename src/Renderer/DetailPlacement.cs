/*
 * Places terrain detail instances on the GPU and draws them with indirect multi-draw, one command
 * per sub-mesh of a merged mesh. PassData takes the mesh, materials, terrain maps and draw ranges.
 * Compute builds any missing shader, kernels and buffers in Setup, then records four dispatches.
 * These reset per-batch counts, place instances from the terrain maps and noise, fill batch data
 * and map draw indices to instances. Draw then issues one RenderMeshIndirect per material over its
 * slice of the shared argument buffer, and Cleanup or Dispose frees the GPU buffers.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Renderer
{
    public class DetailPlacement : IDisposable
    {

        //GFX
        private Mesh mergedMesh;

        /// <summary>
        /// Each entry selects meshCount consecutive indirect commands in multidrawCommandBuffer,
        /// starting at meshOffset.
        /// </summary>
        private MultiDrawMaterial[] multiDrawMaterials;

        /// <summary>
        /// One entry per indirect draw command; its length sets the size of the argument buffer and
        /// of the per-batch count buffer.
        /// </summary>
        private MultiDrawCommandRequest.DrawData.MultiDrawData[] multiDrawData;

        private Texture2D terrainHeightmap;
        private Texture2D terrainNormalmap;
        private Texture2D terrainMaskmap;
        private float terrainMaxHeight;
        private Vector2 terrainSize;

        /// <summary>
        /// Uploaded to idToDrawIDBuffer only when that buffer is created.
        /// </summary>
        int[] idToDrawID;



        public struct MultiDrawMaterial
        {
            public Material material;
            public int meshOffset;
            public int meshCount;
            public MultiDrawMaterial(Material material, int meshOffset, int meshCount)
            {
                this.material = material;
                this.meshOffset = meshOffset;
                this.meshCount = meshCount;
            }
        }

        /// <summary>
        /// Indirect indexed-draw arguments, one per multiDrawData entry, shared by the kernels and
        /// Draw.
        /// </summary>
        GraphicsBuffer multidrawCommandBuffer;
        GraphicsBuffer translationBuffer;
        GraphicsBuffer multiDrawIndexToInstanceBuffer;
        GraphicsBuffer idToDrawIDBuffer;
        GraphicsBuffer instanceToBatchBuffer;
        GraphicsBuffer instanceCountPerBatchBuffer;


        /// <summary>
        /// Fixed capacity of the translation and instance lookup buffers, created once whatever the
        /// data.
        /// </summary>
        private const int detailCount = 65536;
        ComputeShader detailPlacementCS;
        int resetInstanceCountKernel;
        int detailPlacementKernel;
        int indexToInstanceKernel;
        int setupBatchDataKernel;
        static int heightmapID = Shader.PropertyToID("_Heightmap");
        static int normalmapID = Shader.PropertyToID("_Normalmap");
        static int maskmapID = Shader.PropertyToID("_Maskmap");
        static int maxHeightID = Shader.PropertyToID("_MaxHeight");
        static int maxBatchesID = Shader.PropertyToID("_MAX_BATCHES");
        static int instanceCountPerBatchBufferID = Shader.PropertyToID("_InstanceCountPerBatch");
        static int instanceToBatchBufferID = Shader.PropertyToID("_InstanceToBatchBuffer");
        static int distanceBetweenObjectsID = Shader.PropertyToID("_DistanceBetweenObjects");
        static int genericNoiseID = Shader.PropertyToID("_Noisemap");
        static int idToDrawID_ID = Shader.PropertyToID("_idToDrawID");
        Texture2D genericNoise;


        /// <summary>
        /// Stores references only. Setting the command length to -1 makes the next Setup rebuild
        /// the argument buffer and drop the size-dependent buffers, and keeps Draw idle until
        /// Compute has run.
        /// </summary>
        public void PassData(Mesh mergedDetailMesh,
                             MultiDrawMaterial[] multiDrawMaterials,
                             Texture2D terrainHeightmap,
                             Texture2D terrainNormalmap,
                             Texture2D terrainMaskmap,
                             float maxTerrainheight,
                             Vector2 terrainSize,
                             MultiDrawCommandRequest.DrawData.MultiDrawData[] multiDrawData,
                             int[] idToDrawID
                             )
        {
            mergedMesh = mergedDetailMesh;
            this.multiDrawMaterials = multiDrawMaterials;
            this.terrainHeightmap = terrainHeightmap;
            this.terrainNormalmap = terrainNormalmap;
            this.terrainMaskmap = terrainMaskmap;
            this.terrainMaxHeight = maxTerrainheight;
            this.multiDrawData = multiDrawData;
            this.terrainSize = terrainSize;
            this.idToDrawID = idToDrawID;
            multiDrawCommandLength = -1;
        }

        int multiDrawCommandLength = -1;
        /// <summary>
        /// The default of 100 gives a spacing of 4 until SetCameraDistanceToGround is called.
        /// </summary>
        private float cameraDistanceToGround = 100;

         
        /// <summary>
        /// Creates only what is missing, so it does little after the first frame; without draw data
        /// it returns early, after loading the noise texture.
        /// </summary>
        private void Setup()
        {
            if (genericNoise == null)
            {
                genericNoise = Resources.Load<Texture2D>("Textures/DetailPlacementNoise");
            }

            if (multiDrawData == null) { return; }

            if (detailPlacementCS == null)
            {
                detailPlacementCS = Resources.Load<ComputeShader>("Shaders/Compute/DetailPlacement/DetailPlacement");
                detailPlacementKernel = detailPlacementCS.FindKernel("PlaceDetails");
                resetInstanceCountKernel = detailPlacementCS.FindKernel("ResetInstancesPerBatch");
                indexToInstanceKernel = detailPlacementCS.FindKernel("IndexToInstance");
                setupBatchDataKernel = detailPlacementCS.FindKernel("SetupBatchData");
            }

            // Rebuilt when the draw count changes, e.g. after PassData. The old buffer is released
            // and one indexed-args entry is written per draw, with instanceCount and startInstance
            // left at 0.
            if (multidrawCommandBuffer == null || multiDrawCommandLength!= multiDrawData.Length )
            {
                multiDrawCommandLength = multiDrawData.Length;
                if (multidrawCommandBuffer != null)
                {
                    multidrawCommandBuffer.Release();
                    multidrawCommandBuffer.Dispose();
                }
                multidrawCommandBuffer = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments,
                                                                              multiDrawData.Length,
                                                                              GraphicsBuffer.IndirectDrawIndexedArgs.size);
                var indirectData = new GraphicsBuffer.IndirectDrawIndexedArgs[multiDrawData.Length];
                for (int i = 0; i < multiDrawData.Length; i++)
                {
                    indirectData[i] = new GraphicsBuffer.IndirectDrawIndexedArgs()
                    {
                        baseVertexIndex = multiDrawData[i].startVertex,
                        indexCountPerInstance = multiDrawData[i].indexCount,
                        startIndex = multiDrawData[i].startIndex,

                    };
                }
                multidrawCommandBuffer.SetData(indirectData);
                // Both are sized from the old draw data, so they are released here and recreated
                // below with the new sizes and ids.
                if (instanceCountPerBatchBuffer != null) { instanceCountPerBatchBuffer.Release(); instanceCountPerBatchBuffer.Dispose(); instanceCountPerBatchBuffer = null; }
                if (idToDrawIDBuffer != null) { idToDrawIDBuffer.Release(); idToDrawIDBuffer.Dispose(); idToDrawIDBuffer = null; }

            }

            if (translationBuffer == null)
            {
                // Created once with detailCount elements and never resized by PassData.
                translationBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, detailCount, TranslationMatrix.Size());

            }

            if (multiDrawIndexToInstanceBuffer == null)
            {
                multiDrawIndexToInstanceBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured,
                                                               detailCount,
                                                               sizeof(uint));
            }
            if (instanceToBatchBuffer == null)
            {
                instanceToBatchBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured,
                                                               detailCount,
                                                               sizeof(uint));
            }

            if (instanceCountPerBatchBuffer == null)
            {
                instanceCountPerBatchBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured,
                                                                 multiDrawData.Length, //max batches
                                                                 sizeof(uint));
            }


            if (idToDrawIDBuffer == null)
            {
                idToDrawIDBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured,
                                                                 idToDrawID.Length, //entity id to draw id reference
                                                                 sizeof(uint));
                idToDrawIDBuffer.SetData(idToDrawID);
            }
        }


        /// <summary>
        /// Records the detail pipeline into cBuffer; each kernel gets its own bindings because
        /// compute bindings are per kernel.
        /// </summary>
        public void Compute(CommandBuffer cBuffer)
        {
            if (multiDrawData == null) { return; }
            Setup();


            cBuffer.SetComputeBufferParam(detailPlacementCS, resetInstanceCountKernel, CameraRenderer.multiDrawCommandBufferID, multidrawCommandBuffer);
            cBuffer.SetComputeIntParam(detailPlacementCS, maxBatchesID, multiDrawData.Length);
            // One 64-thread group per batch, rounded up: 100 batches give (100 + 63) / 64 = 2
            // groups.
            cBuffer.DispatchCompute(detailPlacementCS, resetInstanceCountKernel, (multiDrawData.Length + 64 - 1) / 64, 1, 1);


            cBuffer.SetComputeBufferParam(detailPlacementCS, detailPlacementKernel, CameraRenderer.multiDrawTranslationBufferID, translationBuffer);
            cBuffer.SetComputeBufferParam(detailPlacementCS, detailPlacementKernel, CameraRenderer.multiDrawCommandBufferID, multidrawCommandBuffer);
            cBuffer.SetComputeBufferParam(detailPlacementCS, detailPlacementKernel, instanceToBatchBufferID, instanceToBatchBuffer);
            cBuffer.SetComputeBufferParam(detailPlacementCS, detailPlacementKernel, idToDrawID_ID, idToDrawIDBuffer);

            cBuffer.SetComputeTextureParam(detailPlacementCS, detailPlacementKernel, heightmapID, terrainHeightmap);
            cBuffer.SetComputeTextureParam(detailPlacementCS, detailPlacementKernel, normalmapID, terrainNormalmap);
            cBuffer.SetComputeTextureParam(detailPlacementCS, detailPlacementKernel, maskmapID, terrainMaskmap);
            cBuffer.SetComputeTextureParam(detailPlacementCS, detailPlacementKernel, genericNoiseID, genericNoise);

            cBuffer.SetComputeFloatParam(detailPlacementCS, maxHeightID, terrainMaxHeight);

            // Spacing passed to the shader: 2 below 70 units from the ground, 4 below 120,
            // otherwise 8; e.g. 100 gives 4.
            int distanceBetweenObjects = 8;
            if (cameraDistanceToGround<70)
            {
                distanceBetweenObjects = 2;
            }
            else if (cameraDistanceToGround < 120)
            {
                distanceBetweenObjects = 4;
            }
            cBuffer.SetComputeIntParam(detailPlacementCS, distanceBetweenObjectsID, distanceBetweenObjects);
            

            // A fixed 1024 thread groups, independent of detailCount and of the batch count.
            cBuffer.DispatchCompute(detailPlacementCS, detailPlacementKernel, 1024, 1, 1);


            cBuffer.SetComputeBufferParam(detailPlacementCS, setupBatchDataKernel, instanceCountPerBatchBufferID, instanceCountPerBatchBuffer);
            cBuffer.SetComputeBufferParam(detailPlacementCS, setupBatchDataKernel, CameraRenderer.multiDrawCommandBufferID, multidrawCommandBuffer);
     
            cBuffer.SetComputeIntParam(detailPlacementCS, maxBatchesID, multiDrawData.Length);
            // Uses the same rounding as the reset dispatch.
            cBuffer.DispatchCompute(detailPlacementCS, setupBatchDataKernel, (multiDrawData.Length + 64 - 1) / 64, 1, 1);


            cBuffer.SetComputeBufferParam(detailPlacementCS, indexToInstanceKernel, instanceCountPerBatchBufferID, instanceCountPerBatchBuffer);
            cBuffer.SetComputeBufferParam(detailPlacementCS, indexToInstanceKernel, instanceToBatchBufferID, instanceToBatchBuffer);
            cBuffer.SetComputeBufferParam(detailPlacementCS, indexToInstanceKernel, CameraRenderer.multiDrawCommandBufferID, multidrawCommandBuffer);
            cBuffer.SetComputeBufferParam(detailPlacementCS, indexToInstanceKernel, CameraRenderer.multiDrawIndexToInstanceBufferID, multiDrawIndexToInstanceBuffer);
            cBuffer.DispatchCompute(detailPlacementCS, indexToInstanceKernel, 1024, 1, 1);
        }
        

        /// <summary>
        /// Draws nothing until Compute has built buffers for the current draw data; the length
        /// check rejects the -1 left by PassData.
        /// </summary>
        public void Draw()
        {
            if (translationBuffer != null && multiDrawMaterials!=null && multiDrawCommandLength == multiDrawData.Length)
            {
                for (int i = 0; i < multiDrawMaterials.Length; i++)
                {
                    var m = multiDrawMaterials[i];
                    var rp = new RenderParams(m.material);
                    // Bounds takes a size, so this box spans 5000 units each way from the origin.
                    rp.worldBounds = new Bounds(Vector3.zero, 10000 * Vector3.one);
                    rp.receiveShadows = false;
                    rp.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                    rp.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                    rp.motionVectorMode = MotionVectorGenerationMode.ForceNoMotion;
                    rp.shadowCastingMode = ShadowCastingMode.On;
                    rp.rendererPriority = 100;
                    m.material.SetBuffer(CameraRenderer.multiDrawTranslationBufferID, translationBuffer);
                    m.material.SetBuffer(CameraRenderer.multiDrawIndexToInstanceBufferID, multiDrawIndexToInstanceBuffer);
                    // Issues meshCount indirect commands, starting at entry meshOffset of the
                    // shared argument buffer.
                    Graphics.RenderMeshIndirect(rp, mergedMesh, multidrawCommandBuffer, m.meshCount, m.meshOffset);
                }
            }
        }

        public void SetCameraDistanceToGround(float dist)
        {
            cameraDistanceToGround = dist;
        }

        /// <summary>
        /// Frees only the GPU buffers. The loaded shader, noise texture and passed data stay, so
        /// the next Compute recreates the buffers.
        /// </summary>
        public void Cleanup() {
            if (multidrawCommandBuffer != null) {  multidrawCommandBuffer.Release(); multidrawCommandBuffer.Dispose(); multidrawCommandBuffer = null; }
            if (translationBuffer != null) { translationBuffer.Release(); translationBuffer.Dispose(); translationBuffer = null; }
            if (idToDrawIDBuffer != null) { idToDrawIDBuffer.Release(); idToDrawIDBuffer.Dispose(); idToDrawIDBuffer = null; }
            if (multiDrawIndexToInstanceBuffer != null) { multiDrawIndexToInstanceBuffer.Release(); multiDrawIndexToInstanceBuffer.Dispose(); multiDrawIndexToInstanceBuffer = null; }
            if (instanceToBatchBuffer != null) { instanceToBatchBuffer.Release(); instanceToBatchBuffer.Dispose(); instanceToBatchBuffer = null; }
            if (instanceCountPerBatchBuffer != null) { instanceCountPerBatchBuffer.Release(); instanceCountPerBatchBuffer.Dispose(); instanceCountPerBatchBuffer = null; }
        }

        public void Dispose()
        {
            Cleanup();
        }
    }
}

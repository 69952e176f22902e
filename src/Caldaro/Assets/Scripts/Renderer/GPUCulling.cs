/*
 * Culls instances of a set of indexed indirect draw commands on the GPU and builds the index
 * tables that those draws read afterwards. Setup stores the render context and command buffer, and
 * on the first call also loads the compute shader and caches its kernel and property IDs; Cull
 * must come after it. Cull resizes its persistent buffers to the current instance and batch counts
 * and fills an instance-to-batch table on the CPU. It then records four dispatches in a fixed
 * order (reset per-batch counts, cull, compute per-batch offsets, write the draw-index-to-instance
 * table) and runs the command buffer right away. Dispose frees only the buffers this class owns.
 */
using System;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using static UnityEngine.GraphicsBuffer;

namespace Renderer
{
    public class GPUCulling : IDisposable
    {
        private Camera camera;
        private ScriptableRenderContext context;
        private Vector4[] frustumPlanesCS = new Vector4[6];
        private Plane[] frustumPlanes;

        /// <summary>
        /// Supplied by the caller; ExecuteCommandBuffer runs and clears it, so any commands the
        /// caller had already recorded into it run at the end of Cull as well.
        /// </summary>
        private CommandBuffer commandBuffer;

        /// <summary>
        /// Buffer for storing culling results.
        /// 1 if visible, 0 if culled.
        /// </summary>
        private GraphicsBuffer cullingBuffer;
        private int cullingBufferID;
        /// <summary>
        /// Buffer for mapping an instance index to its corresponding mesh batch.
        /// </summary>
        private GraphicsBuffer instanceToBatchLUTBuffer;
        private int instanceToBatchLUTBufferID;
        /// <summary>
        /// Buffer for storing the number of instances per batch.
        /// </summary>
        private GraphicsBuffer instancesPerBatchBuffer;
        private int instancesPerBatchBufferID;
        /// <summary>
        /// Buffer for storing the instance offset and the number of instances for each batch.
        /// </summary>
        private GraphicsBuffer batchInstanceOffsetAndCountBuffer;
        private int batchInstanceOffsetAndCountBufferID;
        /// <summary>
        /// Buffer for mapping draw indices to instance indices.
        /// </summary>
        private int multiDrawIndexToInstanceBufferID;

        private ComputeShader cullingCS;
        private int cullingKernel;
        private int resetInstancesPerBatchKernel;
        private int calculateOffsetsKernel;
        private int createMultiDrawIndicesKernel;

        private int cullingCSMaxInstancesID;
        private int cullingCSMaxBatchesID;

        private int multiDrawCommandsBufferID;
        private int translationBufferID;

        /// <summary>
        /// The context and command buffer are replaced on every call, while the shader and IDs are
        /// loaded only on the first call for this object.
        /// </summary>
        public void Setup(ScriptableRenderContext context, Camera camera, CommandBuffer cBuffer)
        {
            this.context = context;
            this.camera = camera;
            commandBuffer = cBuffer;

            if (cullingCS == null)
            {
                // If the asset is missing, Load returns null and the FindKernel call below throws.
                cullingCS = Resources.Load<ComputeShader>("Shaders/Compute/Culling/Culling");

                cullingKernel = cullingCS.FindKernel("CSCulling");
                resetInstancesPerBatchKernel = cullingCS.FindKernel("CSResetInstancesPerBatch");
                calculateOffsetsKernel = cullingCS.FindKernel("CSCalculateOffsets");
                createMultiDrawIndicesKernel = cullingCS.FindKernel("CSCreateMultiDrawIndices");

                cullingCSMaxInstancesID = Shader.PropertyToID("_MAX_INSTANCES");
                cullingCSMaxBatchesID = Shader.PropertyToID("_MAX_BATCHES");

                cullingBufferID = Shader.PropertyToID("_CullingBuffer");
                multiDrawCommandsBufferID = Shader.PropertyToID("_MultiDrawCommands");

                instanceToBatchLUTBufferID = Shader.PropertyToID("_InstanceToBatchLUT");
                instancesPerBatchBufferID = Shader.PropertyToID("_InstancesPerBatch");
                translationBufferID = Shader.PropertyToID("_MultiDrawTranslationBuffer");
                batchInstanceOffsetAndCountBufferID = Shader.PropertyToID("_BatchInstanceOffsetAndCount");
                multiDrawIndexToInstanceBufferID = Shader.PropertyToID("_MultiDrawIndexToInstance");
            }
        }

        /// <summary>
        /// The multiDrawCommands array gives the CPU-side instance counts, and
        /// multiDrawCommandsBuffer is the GPU copy that the kernels use. indexToInstanceBuffer is
        /// passed by ref because Cull may replace it with a larger buffer that the caller then
        /// keeps.
        /// </summary>
        public void Cull(GraphicsBuffer multiDrawCommandsBuffer, IndirectDrawIndexedArgs[] multiDrawCommands,
                         GraphicsBuffer translationBuffer, ref GraphicsBuffer indexToInstanceBuffer)
        {
            int len = multiDrawCommands.Length;
            int numInstances = 0;

            // initialize stuff
            for (int i = 0; i < len; ++i)
            {
                // Total instances over all commands; for instance counts 3, 0 and 2 this gives 5.
                numInstances += (int)multiDrawCommands[i].instanceCount;
            }
            // Buffers only grow and are never shrunk, so their count can be larger than the
            // current need; the real sizes go to the shader separately.
            if (cullingBuffer == null || cullingBuffer.count < numInstances)
            {
                // cullingBuffer was uninitialized or is of insufficient size
                if (cullingBuffer != null)
                {
                    cullingBuffer.Release();
                    cullingBuffer.Dispose();
                }

                // allocate new buffer
                cullingBuffer = new GraphicsBuffer(Target.Structured, numInstances, sizeof(int));
            }

            // This buffer needs the LockBufferForWrite usage flag because it is filled from the
            // CPU below.
            if (instanceToBatchLUTBuffer == null || instanceToBatchLUTBuffer.count < numInstances)
            {
                // instanceToBatchLUTBuffer was uninitialized or is of insufficient size
                if (instanceToBatchLUTBuffer != null)
                {
                    instanceToBatchLUTBuffer.Release();
                    instanceToBatchLUTBuffer.Dispose();
                }

                // allocate new buffer
                instanceToBatchLUTBuffer = new GraphicsBuffer(Target.Structured, GraphicsBuffer.UsageFlags.LockBufferForWrite, numInstances, sizeof(int));
            }

            // fill the instance to batch table for these commands
            NativeArray<int> data = instanceToBatchLUTBuffer.LockBufferForWrite<int>(0, numInstances);
            // Writes each instance's command index; counts 3, 0, 2 give the table [0, 0, 0, 2, 2],
            // and a command with zero instances adds no entries.
            int currentIndex = 0;
            for (int i = 0; i < len; ++i)
            {
                int count = (int)multiDrawCommands[i].instanceCount;
                for (int j = 0; j < count; ++j)
                {
                    data[currentIndex] = i;
                    ++currentIndex;
                }
            }
            // The unlock count matches the locked range, and the NativeArray must not be used
            // after this.
            instanceToBatchLUTBuffer.UnlockBufferAfterWrite<int>(numInstances);

            // The two per-batch buffers below are sized by the number of commands, not by
            // instances.
            if (instancesPerBatchBuffer == null || instancesPerBatchBuffer.count < len)
            {
                // instancesPerBatchBuffer was uninitialized or is of insufficient size
                if (instancesPerBatchBuffer != null)
                {
                    instancesPerBatchBuffer.Release();
                    instancesPerBatchBuffer.Dispose();
                    instancesPerBatchBuffer = null;
                }

                // allocate new buffer
                instancesPerBatchBuffer = new GraphicsBuffer(Target.Structured, len, sizeof(int));
            }

            if (batchInstanceOffsetAndCountBuffer == null || batchInstanceOffsetAndCountBuffer.count < len)
            {
                // batchInstanceOffsetAndCountBuffer was uninitialized or is of insufficient size
                if (batchInstanceOffsetAndCountBuffer != null)
                {
                    batchInstanceOffsetAndCountBuffer.Release();
                    batchInstanceOffsetAndCountBuffer.Dispose();
                    batchInstanceOffsetAndCountBuffer = null;
                }

                // allocate new buffer
                batchInstanceOffsetAndCountBuffer = new GraphicsBuffer(Target.Structured, len, 2 * sizeof(int));
            }

            // This buffer belongs to the caller, and Dispose never releases it; any new allocation
            // reaches the caller through the ref parameter.
            if (indexToInstanceBuffer == null || indexToInstanceBuffer.count < numInstances)
            {
                // indexToInstanceBuffer was uninitialized or is of insufficient size
                if (indexToInstanceBuffer != null)
                {
                    indexToInstanceBuffer.Release();
                    indexToInstanceBuffer.Dispose();
                    indexToInstanceBuffer = null;
                }

                // allocate new buffer
                indexToInstanceBuffer = new GraphicsBuffer(Target.Structured, numInstances, sizeof(int));
            }

            // Groups of 64 threads rounded up: 130 instances give (130 + 63) / 64 = 3 groups, or
            // 192 threads, so some threads fall past the last item. The real counts are passed in
            // _MAX_INSTANCES and _MAX_BATCHES.
            int numGroupsCulling = (numInstances + 63) / 64;
            int numGroupsBatch = (len + 63) / 64;

            // set global variables
            commandBuffer.SetComputeIntParam(cullingCS, cullingCSMaxInstancesID, numInstances);
            commandBuffer.SetComputeIntParam(cullingCS, cullingCSMaxBatchesID, len);

            // reset instancesPerBatchBuffer
            commandBuffer.SetComputeBufferParam(cullingCS, resetInstancesPerBatchKernel, instancesPerBatchBufferID, instancesPerBatchBuffer);
            // Runs one thread per batch and must come before culling, which uses the same
            // per-batch buffer; dispatches in one command buffer run in the order they are
            // recorded.
            commandBuffer.SetComputeBufferParam(cullingCS, resetInstancesPerBatchKernel, multiDrawCommandsBufferID, multiDrawCommandsBuffer);
            commandBuffer.DispatchCompute(cullingCS, resetInstancesPerBatchKernel, numGroupsBatch, 1, 1);

            // culling
            commandBuffer.SetComputeBufferParam(cullingCS, cullingKernel, cullingBufferID, cullingBuffer);
            // Runs one thread per instance and uses the lookup table to find each instance's
            // batch.
            commandBuffer.SetComputeBufferParam(cullingCS, cullingKernel, multiDrawCommandsBufferID, multiDrawCommandsBuffer);
            commandBuffer.SetComputeBufferParam(cullingCS, cullingKernel, instanceToBatchLUTBufferID, instanceToBatchLUTBuffer);
            commandBuffer.SetComputeBufferParam(cullingCS, cullingKernel, instancesPerBatchBufferID, instancesPerBatchBuffer);
            commandBuffer.SetComputeBufferParam(cullingCS, cullingKernel, translationBufferID, translationBuffer);
            commandBuffer.DispatchCompute(cullingCS, cullingKernel, numGroupsCulling, 1, 1);

            // calculate offsets
            commandBuffer.SetComputeBufferParam(cullingCS, calculateOffsetsKernel, multiDrawCommandsBufferID, multiDrawCommandsBuffer);
            // Runs one thread per batch, turning the per-batch counts into the offset and count
            // pairs that the last kernel reads.
            commandBuffer.SetComputeBufferParam(cullingCS, calculateOffsetsKernel, batchInstanceOffsetAndCountBufferID, batchInstanceOffsetAndCountBuffer);
            commandBuffer.SetComputeBufferParam(cullingCS, calculateOffsetsKernel, instancesPerBatchBufferID, instancesPerBatchBuffer);
            commandBuffer.DispatchCompute(cullingCS, calculateOffsetsKernel, numGroupsBatch, 1, 1);

            // create multi draw indices
            commandBuffer.SetComputeBufferParam(cullingCS, createMultiDrawIndicesKernel, cullingBufferID, cullingBuffer);
            // Runs one thread per instance and combines the culling results, batch lookup and
            // offsets into the caller's index-to-instance buffer.
            commandBuffer.SetComputeBufferParam(cullingCS, createMultiDrawIndicesKernel, multiDrawIndexToInstanceBufferID, indexToInstanceBuffer);
            commandBuffer.SetComputeBufferParam(cullingCS, createMultiDrawIndicesKernel, instanceToBatchLUTBufferID, instanceToBatchLUTBuffer);
            commandBuffer.SetComputeBufferParam(cullingCS, createMultiDrawIndicesKernel, batchInstanceOffsetAndCountBufferID, batchInstanceOffsetAndCountBuffer);
            commandBuffer.DispatchCompute(cullingCS, createMultiDrawIndicesKernel, numGroupsCulling, 1, 1);

            // Submits right away, so the culling work is queued before anything the caller records
            // later.
            ExecuteCommandBuffer();
        }

        private void ExecuteCommandBuffer()
        {
            context.ExecuteCommandBuffer(commandBuffer);
            // Clearing lets the same command buffer be reused for the next recording.
            commandBuffer.Clear();
        }

        /// <summary>
        /// Frees the four owned buffers and sets them to null, so a later Cull allocates them
        /// again; the caller's index buffer and the loaded shader are left as they are.
        /// </summary>
        public void Dispose()
        {
            if (cullingBuffer != null)
            {
                cullingBuffer.Release();
                cullingBuffer.Dispose();
                cullingBuffer = null;
            }

            if (instanceToBatchLUTBuffer != null)
            {
                instanceToBatchLUTBuffer.Release();
                instanceToBatchLUTBuffer.Dispose();
                instanceToBatchLUTBuffer = null;
            }

            if (instancesPerBatchBuffer != null)
            {
                instancesPerBatchBuffer.Release();
                instancesPerBatchBuffer.Dispose();
                instancesPerBatchBuffer = null;
            }

            if (batchInstanceOffsetAndCountBuffer != null)
            {
                batchInstanceOffsetAndCountBuffer.Release();
                batchInstanceOffsetAndCountBuffer.Dispose();
                batchInstanceOffsetAndCountBuffer = null;
            }
        }
    }
}

/*
 * Checks the GPU-driven paths through the GPU log and through the contents of buffers carried by
 * logged commands. Tests pick a logged command with Entry and either read its buffer with GetData
 * or fill it with SetData where a shader would have written, since the stub's dispatches compute
 * nothing. The cases are virtual-texture feedback leading to a texture copy, multi-draw commands
 * culled only in play mode and drawn per draw data, a separate instance-to-batch table per
 * command, and detail placement that follows the camera's height above ground and a changed detail
 * setup.
 */
using System;
using System.Linq;
using Renderer;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Renderer.Tests
{
    public class GPUDrivenTests : PipelineTest
    {
        [Fact]
        public void VirtualTexturingAnalysesFeedbackAndLoadsRequestedTextures()
        {
            var camera = MakeCamera("Main Camera");
            var pipeline = MakeAsset(new PostFXSettings()).EngineCreatePipeline();

            var log = RenderFrame(pipeline, camera);

            // Buffers print as count x stride. Here that is 128 entries of 4 bytes, the size of
            // the uint[128] written below. Likewise, 3x20 further on is three sets of five-uint
            // indirect arguments.
            const string readback = "RequestAsyncReadback GraphicsBuffer(128x4)";
            AssertInOrder(log,
                "DrawRenderers PrePass 0..2500",
                "SetComputeBufferParam Shaders/Compute/VirtualTexturing AnalyzeFeedbackTexture _FeedbackBuffer GraphicsBuffer(128x4)",
                "SetComputeTextureParam Shaders/Compute/VirtualTexturing AnalyzeFeedbackTexture _FeedbackTexture _PrePassTex",
                "DispatchCompute Shaders/Compute/VirtualTexturing AnalyzeFeedbackTexture 160 90 1",
                readback);
            // Nothing has been requested yet, so the first frame copies no texture.
            Assert.DoesNotContain(log, line => line.StartsWith("CopyTexture"));

            // as the shader would, the feedback asks for texture 5
            var feedback = new uint[128];
            feedback[5] = 1;
            ((GraphicsBuffer)Entry(readback).args[0]).SetData(feedback);
            // The values written above stand in for the shader, and the next frame's readback
            // returns them. The copy is expected right after it: element 0 of Textures/5 into
            // element 5 of the array, in the argument order of Unity's CopyTexture.
            log = RenderFrame(pipeline, camera);

            AssertInOrder(log,
                "DispatchCompute Shaders/Compute/VirtualTexturing AnalyzeFeedbackTexture 160 90 1",
                readback,
                "CopyTexture Textures/5 0 Texture2DArray 5");
        }

        [Fact]
        public void MultiDrawCommandsAreCulledInPlayAndDrawnPerDrawData()
        {
            Application.isPlaying = true;
            var camera = MakeCamera("Main Camera");
            var pipeline = MakeAsset(new PostFXSettings()).EngineCreatePipeline();
            var request = RocksRequest();
            CameraRenderer.Instance.AddMultiDrawCommand(request);

            var log = RenderFrame(pipeline, camera);

            // The last two numbers are the command count and the first command. The rocks draw
            // args 0 and 1 and the stones draw arg 2, which covers the three args in the buffer.
            const string rocks = "RenderMeshIndirect Custom/Rocks GraphicsBuffer(3x20) 2 0";
            AssertInOrder(log, rocks, "RenderMeshIndirect Custom/Stones GraphicsBuffer(3x20) 1 2", "SetupCameraProperties Main Camera");
            var args = new GraphicsBuffer.IndirectDrawIndexedArgs[3];
            ((GraphicsBuffer)Entry(rocks).args[1]).GetData(args);
            // The args follow the sub-meshes. Start indices are running sums of the index counts
            // (0, then 0 + 36 = 36, then 36 + 60 = 96), and the instance counts 2 + 1 + 3 match
            // the six translations.
            Assert.Equal(new uint[] { 36, 60, 12 }, args.Select(arg => arg.indexCountPerInstance));
            Assert.Equal(new uint[] { 0, 36, 96 }, args.Select(arg => arg.startIndex));
            Assert.Equal(new uint[] { 0, 24, 64 }, args.Select(arg => arg.baseVertexIndex));
            Assert.Equal(new uint[] { 2, 1, 3 }, args.Select(arg => arg.instanceCount));

            const string culling = "Shaders/Compute/Culling/Culling";
            var translations = new TranslationMatrix[6];
            ((GraphicsBuffer)Entry($"SetComputeBufferParam {culling} CSCulling _MultiDrawTranslationBuffer GraphicsBuffer(6x48)").args[3]).GetData(translations);
            Assert.Equal(request.translations, translations);
            var batches = new int[6];
            ((GraphicsBuffer)Entry($"SetComputeBufferParam {culling} CSCulling _InstanceToBatchLUT GraphicsBuffer(6x4)").args[3]).GetData(batches);
            // Instances are laid out batch after batch. With 2, 1 and 3 instances, the first two
            // map to batch 0, the third to batch 1 and the last three to batch 2.
            Assert.Equal(new[] { 0, 0, 1, 2, 2, 2 }, batches);
            // The filtered log must be exactly these four kernels in this order, one thread group
            // each, so no other culling dispatch may appear.
            Assert.Equal(new[]
                {
                    $"DispatchCompute {culling} CSResetInstancesPerBatch 1 1 1",
                    $"DispatchCompute {culling} CSCulling 1 1 1",
                    $"DispatchCompute {culling} CSCalculateOffsets 1 1 1",
                    $"DispatchCompute {culling} CSCreateMultiDrawIndices 1 1 1"
                },
                log.Where(line => line.StartsWith("DispatchCompute " + culling)));

            Application.isPlaying = false;
            log = RenderFrame(pipeline, camera);

            // Outside play mode no culling runs, yet rocks and stones are still drawn, with one
            // indirect draw each.
            Assert.DoesNotContain(log, line => line.Contains(culling));
            Assert.Equal(2, log.Count(line => line.StartsWith("RenderMeshIndirect")));
        }

        [Fact]
        public void EachMultiDrawCommandIsCulledWithItsOwnInstanceToBatchTable()
        {
            Application.isPlaying = true;
            var camera = MakeCamera("Main Camera");
            var pipeline = MakeAsset(new PostFXSettings()).EngineCreatePipeline();
            CameraRenderer.Instance.AddMultiDrawCommand(RocksRequest());
            // as many instances as the rocks, in other batches: one, then five
            CameraRenderer.Instance.AddMultiDrawCommand(new MultiDrawCommandRequest(RocksRequest().translations, new[]
            {
                new MultiDrawCommandRequest.DrawData(new[] { SubMesh(0, 0, 36, 1), SubMesh(24, 36, 60, 5) }, new Mesh(), new Material(Shader.Find("Custom/Trees")), 0, 6)
            }));

            // The sub-mesh arguments line up with the rock args checked in the previous test: base
            // vertex, start index, index count and instance count. The trees therefore give 1 + 5
            // = 6 instances for the six translations.
            var log = RenderFrame(pipeline, camera);

            const string lut = "SetComputeBufferParam Shaders/Compute/Culling/Culling CSCulling _InstanceToBatchLUT GraphicsBuffer(6x4)";
            Assert.Equal(2, log.Count(line => line == lut));
            var batches = new int[6];
            ((GraphicsBuffer)Entry(lut).args[3]).GetData(batches);
            // One table is bound per command. The one read must be the trees' table (batch 0, then
            // five in batch 1), not the rocks' 0, 0, 1, 2, 2, 2.
            Assert.Equal(new[] { 0, 1, 1, 1, 1, 1 }, batches);
        }

        [Fact]
        public void DetailsArePlacedByDistanceToGroundAndDrawnPerMaterial()
        {
            Application.isPlaying = true;
            var camera = MakeCamera("Main Camera");
            MakeLight(LightType.Directional, Vector3.zero, LightShadows.Soft);
            var pipeline = MakeAsset(new PostFXSettings()).EngineCreatePipeline();
            SetupGrass();

            const string placement = "Shaders/Compute/DetailPlacement/DetailPlacement";
            foreach (var (distance, spacing) in new[] { (50f, 2), (100f, 4), (200f, 8) })
            {
                CameraRenderer.Instance.SetCameraDistanceToGround(distance);

                var log = RenderFrame(pipeline, camera);

                AssertInOrder(log,
                    $"DispatchCompute {placement} ResetInstancesPerBatch 1 1 1",
                    $"SetComputeIntParam {placement} _DistanceBetweenObjects {spacing}",
                    $"DispatchCompute {placement} PlaceDetails 1024 1 1",
                    $"DispatchCompute {placement} SetupBatchData 1 1 1",
                    $"DispatchCompute {placement} IndexToInstance 1024 1 1");
                // The shadow distance rises linearly from 140 at a height of 40 to 1400 at 330 and
                // is clamped outside that range. At 100 it is 140 + 1260 × 60 / 290 ≈ 400.7, so
                // fade.x ≈ 0.002496.
                float shadowDistance = 140f + (1400f - 140f) * Math.Clamp((distance - 40f) / 290f, 0f, 1f);
                var fade = (Vector4)Entry(log.First(line => line.StartsWith("SetGlobalVector _ShadowDistanceFade"))).args[1];
                Assert.Equal(1f / shadowDistance, fade.x, 6);
                // drawn once the first placement has made its buffers
                Assert.Equal(distance > 50f, log.Contains("RenderMeshIndirect Custom/Grass GraphicsBuffer(2x20) 2 0"));
            }

            // passed again with three sub-meshes: every buffer sized by them is made anew before the details are drawn from it
            var terrain = new Texture2D(16, 16, TextureFormat.RGBA32, false, true);
            // The same 16 by 16 texture is passed for all three texture arguments. The sub-mesh
            // count rises from the grass setup's to three.
            CameraRenderer.Instance.SetupDetail(new Mesh(), new[] { new DetailPlacement.MultiDrawMaterial(new Material(Shader.Find("Custom/Grass")), 0, 3) },
                terrain, terrain, terrain, 100f, new Vector2(500f, 500f), new[] { SubMesh(0, 0, 6), SubMesh(4, 6, 12), SubMesh(12, 18, 24) }, new[] { 0, 1, 2 });

            var again = RenderFrame(pipeline, camera);

            // The frame right after the new setup must no longer draw from the old two-arg buffer,
            // and placement binds new three-entry int buffers.
            Assert.DoesNotContain(again, line => line.StartsWith("RenderMeshIndirect Custom/Grass GraphicsBuffer(2x20)"));
            AssertInOrder(again,
                $"SetComputeBufferParam {placement} PlaceDetails _idToDrawID GraphicsBuffer(3x4)",
                $"SetComputeBufferParam {placement} SetupBatchData _InstanceCountPerBatch GraphicsBuffer(3x4)");
            // Only a later frame draws with three args, as in the loop above, where the draw came
            // one frame after the frame that made the buffers.
            Assert.Contains("RenderMeshIndirect Custom/Grass GraphicsBuffer(3x20) 3 0", RenderFrame(pipeline, camera));

            // passed again with as many sub-meshes and another id-to-draw mapping: placement reads the new one
            CameraRenderer.Instance.SetupDetail(new Mesh(), new[] { new DetailPlacement.MultiDrawMaterial(new Material(Shader.Find("Custom/Grass")), 0, 3) },
                terrain, terrain, terrain, 100f, new Vector2(500f, 500f), new[] { SubMesh(0, 0, 6), SubMesh(4, 6, 12), SubMesh(12, 18, 24) }, new[] { 2, 0, 1 });
            RenderFrame(pipeline, camera);
            // The mapping buffer keeps its size of three, so this checks that its contents are
            // written again: 2, 0, 1 rather than 0, 1, 2.
            var idToDrawID = new int[3];
            ((GraphicsBuffer)Entry($"SetComputeBufferParam {placement} PlaceDetails _idToDrawID GraphicsBuffer(3x4)").args[3]).GetData(idToDrawID);
            Assert.Equal(new[] { 2, 0, 1 }, idToDrawID);
        }
    }
}

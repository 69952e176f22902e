/*
 * Tests three helpers outside the per-camera render path, each by its visible result. The raw
 * float layout of a TranslationMatrix is compared with a known TRS. A MeshParticleEffect is
 * checked for its generated mesh, renderer and property-block values. The compute commands
 * RenderTextureLoader records for each texture format are checked in order.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Renderer;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Renderer.Tests
{
    public class UtilityTests : PipelineTest
    {
        [Fact]
        public void TranslationMatrixHoldsTheFirstThreeRowsOfTheTRS()
        {
            // A position of (1, 2, 3), a 90° turn about Y and a scale of 2. The turn maps x to −z
            // and z to x, scaled by 2, with the translation in the fourth column.
            var matrix = TranslationMatrix.Create(new Vector3(1f, 2f, 3f), new Vector3(0f, 90f, 0f), 2f);

            // MemoryMarshal.Cast reinterprets the struct's bytes as floats, so the expected 12
            // floats mean the struct stores three rows of four and no bottom row.
            var rows = MemoryMarshal.Cast<TranslationMatrix, float>(new[] { matrix }).ToArray();

            float[] expected = { 0f, 0f, 2f, 1f, 0f, 2f, 0f, 2f, -2f, 0f, 0f, 3f };
            Assert.Equal(expected.Length, rows.Length);
            for (int i = 0; i < expected.Length; i++)
            {
                // Five decimals absorb the rounding of sin and cos at 90°.
                Assert.Equal(expected[i], rows[i], 5);
            }
        }

        [Fact]
        public void MeshParticleEffectSetsUpItsMeshMaterialAndShaderData()
        {
            var effect = new GameObject("Fire").AddComponent<MeshParticleEffect>();
            var material = new Material(Shader.Find("Custom/MeshParticle"));
            effect.Setup(material);
            // The test expects a second Setup to add no renderer and leave the first material in
            // place.
            effect.Setup(new Material(Shader.Find("Custom/Smoke")));
            var colors = new[] { new Vector4(1f, 0.8f, 0.2f, 0f), new Vector4(0.8f, 0.1f, 0f, 1f) };

            effect.SetData(new MeshParticleEffect.ShaderData(new Vector4(1f, 0.5f, 0.1f, 1f), new Vector4(1f, 1f, 0.2f, 0f), new Vector4(2f, 2f, 0.5f, 0f),
                colors, new Vector4(0f, 1f, 0f, 0f), new Vector4(1f, 0f, 0f, 0f), 2f, 1.5f), new MeshParticleEffect.Textures(1, 2, 3, 4));

            var mesh = effect.GetComponent<MeshFilter>().sharedMesh;
            // 24 vertices and 36 indices: six four-vertex faces, each drawn as two triangles.
            Assert.Equal(24, mesh.vertices.Length);
            Assert.Equal(36, mesh.triangles.Length);
            var renderer = Assert.Single(effect.gameObject.GetComponentsInChildren<MeshRenderer>());
            Assert.Same(material, renderer.material);
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            Assert.Equal(new Vector4(1f, 0.5f, 0.1f, 1f), block.values["_Color"]);
            Assert.Equal(new Vector4(1f, 1f, 0.2f, 0f), block.values["_Noise1Data"]);
            // The four texture IDs are packed into one vector.
            Assert.Equal(new Vector4(1f, 2f, 3f, 4f), block.values["_TextureIDs"]);
            Assert.Equal(colors, (Vector4[])block.values["_ColorData"]);
            Assert.Equal(2f, block.values["_InvSoftness"]);
            Assert.Equal(1.5f, block.values["_Contrast"]);
        }

        [Fact]
        public void RenderTextureLoaderDispatchesTheKernelOfTheFormat()
        {
            var loader = new RenderTextureLoader();

            // The data holds one byte per pixel for R8 and four for ARGB32.
            loader.Load(new RenderTexture(20, 12, 0, RenderTextureFormat.R8) { name = "Mask" }, new byte[20 * 12]);
            loader.Load(new RenderTexture(9, 8, 0, RenderTextureFormat.ARGB32) { name = "Video" }, new byte[9 * 8 * 4]);

            const string loaderCS = "Shaders/Compute/RenderTextureLoader";
            // The dispatch sizes equal width and height divided by 8, rounded up: 20×12 gives 3×2
            // and 9×8 gives 2×1. The second load's _Height line is skipped, which AssertInOrder
            // allows.
            AssertInOrder(GPULog.entries.Select(entry => entry.ToString()).ToList(),
                $"SetInt {loaderCS} _Width 20",
                $"SetInt {loaderCS} _Height 12",
                $"SetTexture {loaderCS} CSLoadR _ResultR Mask",
                $"Dispatch {loaderCS} CSLoadR 3 2 1",
                $"SetInt {loaderCS} _Width 9",
                $"SetTexture {loaderCS} CSLoadRGBA _ResultRGBA Video",
                $"Dispatch {loaderCS} CSLoadRGBA 2 1 1");
            // A depth-format texture is expected to throw.
            Assert.ThrowsAny<Exception>(() => loader.Load(new RenderTexture(8, 8, 24, RenderTextureFormat.Depth), new byte[64]));
        }
    }
}

/*
 * Builds one shared mesh of three crossed vertical quads, each with a front and a back face, and
 * feeds per-object shader values to it. Setup adds a MeshFilter and MeshRenderer holding that mesh
 * and the given material, collects every MeshRenderer on this object and its children, and creates
 * the MaterialPropertyBlock. SetData writes the struct values into that block and pushes it to
 * every collected renderer, so it must come after Setup, which is the only place that sets those
 * two fields. The mesh is built lazily on first use and then shared by all instances through a
 * static field.
 */
using UnityEngine;

namespace Renderer
{
    public class MeshParticleEffect : MonoBehaviour
    {
        /// <summary>
        /// Static cache shared by every instance; it stays null until MeshPrefabs is first read.
        /// </summary>
        private static Mesh[] _meshPrefabs;
        /// <summary>
        /// Builds the mesh on the first read and returns the same one-element array afterwards;
        /// Setup only uses index 0.
        /// </summary>
        private static Mesh[] MeshPrefabs
        {
            get
            {
                // Each quad is 1 wide and 1 tall, stands on y = 0 and is centred on the y axis.
                // The tilted quads end at (±0.25, ±0.4330127), which is 0.5·cos60 and 0.5·sin60,
                // so they also span a width of 1 and sit at +60° and -60° to the first quad. Seen
                // from above, the three quads form a six-pointed star. The back faces reuse the
                // same positions in reversed winding order, so the mesh shows from both sides.
                if (_meshPrefabs == null)
                {
                    // planes
                    Vector3[] vertices = new Vector3[]
                    {
                        // plane facing -z
                        new Vector3(-0.5f, 0f, 0f),
                        new Vector3(-0.5f, 1f, 0f),
                        new Vector3(0.5f, 1f, 0f),
                        new Vector3(0.5f, 0f, 0f),
                        // 60° right
                        new Vector3(-0.25f, 0f, 0.4330127f),
                        new Vector3(-0.25f, 1f, 0.4330127f),
                        new Vector3(0.25f, 1f, -0.4330127f),
                        new Vector3(0.25f, 0f, -0.4330127f),
                        // 60° left
                        new Vector3(0.25f, 0f, 0.4330127f),
                        new Vector3(0.25f, 1f, 0.4330127f),
                        new Vector3(-0.25f, 1f, -0.4330127f),
                        new Vector3(-0.25f, 0f, -0.4330127f),

                        // duplicate for the back side
                        // plane facing -z
                        new Vector3(-0.5f, 0f, 0f),
                        new Vector3(0.5f, 0f, 0f),
                        new Vector3(0.5f, 1f, 0f),
                        new Vector3(-0.5f, 1f, 0f),
                        // 60° right
                        new Vector3(-0.25f, 0f, 0.4330127f),
                        new Vector3(0.25f, 0f, -0.4330127f),
                        new Vector3(0.25f, 1f, -0.4330127f),
                        new Vector3(-0.25f, 1f, 0.4330127f),
                        // 60° left
                        new Vector3(0.25f, 0f, 0.4330127f),
                        new Vector3(-0.25f, 0f, -0.4330127f),
                        new Vector3(-0.25f, 1f, -0.4330127f),
                        new Vector3(0.25f, 1f, 0.4330127f),
                    };

                    // There are two triangles per quad, six quads and 36 indices in total; each
                    // group of six only refers to its own block of four vertices, so the offsets
                    // step by 4.
                    int[] triangles = new int[]
                    {
                        // plane facing -z
                        0, 1, 2, 0, 2, 3,
                        // 60° right
                        4, 5, 6, 4, 6, 7,
                        // 60° left
                        8, 9, 10, 8, 10, 11,
                        // plane facing -z
                        12, 13, 14, 12, 14, 15,
                        // 60° right
                        16, 17, 18, 16, 18, 19,
                        // 60° left
                        20, 21, 22, 20, 22, 23,
                    };

                    // One UV per vertex, in the same order as the vertices. On the back quads U
                    // runs against x (x = -0.5 gets U = 1), so the texture does not look mirrored
                    // when seen from behind.
                    Vector2[] uv = new Vector2[]
                    {
                        // plane facing -z
                        new Vector2(0f, 0f),
                        new Vector2(0f, 1f),
                        new Vector2(1f, 1f),
                        new Vector2(1f, 0f),
                        // 60° right
                        new Vector2(0f, 0f),
                        new Vector2(0f, 1f),
                        new Vector2(1f, 1f),
                        new Vector2(1f, 0f),
                        // 60° left
                        new Vector2(0f, 0f),
                        new Vector2(0f, 1f),
                        new Vector2(1f, 1f),
                        new Vector2(1f, 0f),

                        // plane facing -z
                        new Vector2(1f, 0f),
                        new Vector2(0f, 0f),
                        new Vector2(0f, 1f),
                        new Vector2(1f, 1f),
                        // 60° right
                        new Vector2(1f, 0f),
                        new Vector2(0f, 0f),
                        new Vector2(0f, 1f),
                        new Vector2(1f, 1f),
                        // 60° left
                        new Vector2(1f, 0f),
                        new Vector2(0f, 0f),
                        new Vector2(0f, 1f),
                        new Vector2(1f, 1f),
                    };

                    Mesh mesh = new Mesh();
                    mesh.vertices = vertices;
                    mesh.triangles = triangles;
                    mesh.uv = uv;
                    // Because front and back faces use separate vertices, the recalculated normals
                    // are not averaged across the two sides, and each face keeps its own facing
                    // normal.
                    mesh.RecalculateNormals();

                    _meshPrefabs = new Mesh[] { mesh };
                }
                return _meshPrefabs; 
            }
        }

        public void Setup(Material effectMaterial)
        {
            // Only the first call does any work; later calls, even with a different material,
            // change nothing.
            if (renderers == null) // only setup once
            {
                gameObject.AddComponent<MeshFilter>().sharedMesh = MeshPrefabs[0];
                gameObject.AddComponent<MeshRenderer>().material = effectMaterial;

                // The result also includes the renderer just added on this object, so the loop
                // below sets its material a second time along with the children's.
                renderers = gameObject.GetComponentsInChildren<MeshRenderer>();

                // assign material to this gameobject and its children
                foreach (MeshRenderer renderer in renderers)
                {
                    renderer.material = effectMaterial;
                }

                // SetData writes into this block, so calling SetData before Setup fails on a null
                // block.
                materialPropertyBlock = new MaterialPropertyBlock();
            }
        }

        private MeshRenderer[] renderers;
        private MaterialPropertyBlock materialPropertyBlock;

        /// <summary>
        /// SetData writes each field into the property block under the shader property of the same
        /// name; _ColorData goes in as a vector array.
        /// </summary>
        [System.Serializable]
        public struct ShaderData
        {
            public Vector4 _Color;
            public Vector4 _Noise1Data;
            public Vector4 _Noise2Data;
            public Vector4[] _ColorData;
            public Vector4 _AlphaData1;
            public Vector4 _AlphaData2;
            public float _InvSoftness;
            public float _Contrast;

            public ShaderData(Vector4 color, Vector4 noise1Data, Vector4 noise2Data, Vector4[] colorData, 
                              Vector4 alphaData1, Vector4 alphaData2, float invSoftness, float contrast)
            {
                _Color = color;
                _Noise1Data = noise1Data;
                _Noise2Data = noise2Data;
                _ColorData = colorData;
                _AlphaData1 = alphaData1;
                _AlphaData2 = alphaData2;
                _InvSoftness = invSoftness;
                _Contrast = contrast;
            }
        }
        /// <summary>
        /// Holds the last values passed to SetData.
        /// </summary>
        private ShaderData shaderData;

        /// <summary>
        /// SetData packs these four ids into the single Vector4 _TextureIDs in the order albedo,
        /// albedo2, albedo3, noise, so they reach the shader as floats.
        /// </summary>
        [System.Serializable]
        public struct Textures
        {
            public int albedoTexID;
            public int albedo2TexID;
            public int albedo3TexID;
            public int noiseTexID;

            public Textures(int albedoTexID, int albedo2TexID, int albedo3TexID, int noiseTexID)
            {
                this.albedoTexID = albedoTexID;
                this.albedo2TexID = albedo2TexID;
                this.albedo3TexID = albedo3TexID;
                this.noiseTexID = noiseTexID;
            }
        }
        private Textures textures;

        /// <summary>
        /// Stores the inputs, fills the shared block, then applies it to every renderer found in
        /// Setup, so all children get the same values.
        /// </summary>
        public void SetData(ShaderData shaderData, Textures textures)
        {
            this.shaderData = shaderData;
            this.textures = textures;

            materialPropertyBlock.SetVector("_Color", shaderData._Color);
            materialPropertyBlock.SetFloat("_Contrast", shaderData._Contrast);
            materialPropertyBlock.SetVector("_Noise1Data", shaderData._Noise1Data);
            materialPropertyBlock.SetVector("_Noise2Data", shaderData._Noise2Data);
            materialPropertyBlock.SetVectorArray("_ColorData", shaderData._ColorData);
            materialPropertyBlock.SetVector("_AlphaData1", shaderData._AlphaData1);
            materialPropertyBlock.SetVector("_AlphaData2", shaderData._AlphaData2);
            materialPropertyBlock.SetFloat("_InvSoftness", shaderData._InvSoftness);

            // For example, ids 3, 5, 7 and 2 become _TextureIDs = (3, 5, 7, 2).
            materialPropertyBlock.SetVector("_TextureIDs", new Vector4(textures.albedoTexID,
                                                                       textures.albedo2TexID,
                                                                       textures.albedo3TexID,
                                                                       textures.noiseTexID));

            foreach (MeshRenderer renderer in renderers)
            {
                // Each renderer gets per-renderer overrides through the property block, without
                // the material asset itself being edited.
                renderer.SetPropertyBlock(materialPropertyBlock);
            }
        }
    }
}

/*
 * Plain data types for a batched draw request: one array of TranslationMatrix values shared by a
 * list of DrawData entries. Each entry has a merged mesh, a material, an integer offset and count,
 * and per-draw start vertex, start index, index count and instance count. The types hold values
 * only and have no behaviour.
 */
using UnityEngine;

namespace Renderer
{
    public struct MultiDrawCommandRequest
    {
        public TranslationMatrix[] translations;
        public DrawData[] drawData;

        /// <summary>
        /// Stores the array references as passed, so the arrays are shared rather than copied.
        /// </summary>
        public MultiDrawCommandRequest(TranslationMatrix[] translations, DrawData[] drawData)
        {
            this.drawData = drawData;
            this.translations = translations;
        }
        
        public struct DrawData
        {
            public MultiDrawData[] multiDrawData;
            public Mesh mergedMesh;
            public Material material;
            public int translationOffset;
            public int translationCount;

            public DrawData(MultiDrawData[] multiDrawData, Mesh mergedMesh, Material material, int translationOffset, int translationCount)
            {
                this.multiDrawData = multiDrawData;
                this.mergedMesh = mergedMesh;
                this.material = material;
                this.translationOffset = translationOffset;
                this.translationCount = translationCount;
            }

            /// <summary>
            /// Four 32-bit unsigned fields, 16 bytes in sequential layout.
            /// </summary>
            public struct MultiDrawData
            {
                public uint startVertex;
                public uint startIndex;
                public uint indexCount;

                public uint instanceCount;
            }
        }
    }
}

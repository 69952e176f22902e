/*
 * Keeps the top three rows of a 4x4 transform as three Vector4 values and drops the last row,
 * which a TRS matrix always has as (0, 0, 0, 1). The Create overloads build a TRS matrix with
 * uniform scale, from Euler angles or from a quaternion, and convert it.
 */
using UnityEngine;

namespace Renderer
{
    public struct TranslationMatrix
    {
        private Vector4 r0;
        private Vector4 r1;
        private Vector4 r2;

        public static int Size()
        {
            // Byte size: three rows of four 4-byte floats, 48 bytes.
            return (0 + 4 + 4 + 4) * 4;
        }

        /// <summary>
        /// Writes rows 0 to 2 into an existing value; the other overload wraps it to return a new
        /// one.
        /// </summary>
        public static void Convert4x4ToTranslationMatrix(ref Matrix4x4 m, ref TranslationMatrix m43)
        {
            m43.r0 = m.GetRow(0);
            m43.r1 = m.GetRow(1);
            m43.r2 = m.GetRow(2);
        }

        public static TranslationMatrix Convert4x4ToTranslationMatrix(ref Matrix4x4 m)
        {
            TranslationMatrix m43 = new TranslationMatrix();
            Convert4x4ToTranslationMatrix(ref m, ref m43);
            return m43;
        }

        public static TranslationMatrix Create(Vector3 position, Vector3 euler, float scale)
        {
            // Quaternion.Euler takes its angles in degrees.
            var m = Matrix4x4.TRS(position, Quaternion.Euler(euler), new Vector3(scale, scale, scale));
            return Convert4x4ToTranslationMatrix(ref m);
        }

        public static TranslationMatrix Create(Vector3 position, Quaternion rotation, float scale)
        {
            var m = Matrix4x4.TRS(position, rotation, new Vector3(scale, scale, scale));
            return Convert4x4ToTranslationMatrix(ref m);
        }
    }
}

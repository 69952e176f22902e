// Replacement for ColorUtils of Unity's Core RP Library (UnityEngine.Rendering): white balance from colour science.
using UnityEngine;

namespace UnityEngine.Rendering
{
    public static class ColorUtils
    {
        // D65, the reference white, in CIE xy
        const float whiteX = 0.31271f;
        /// <summary>
        /// Unity bends the shift along the daylight locus, while here it is linear.
        /// </summary>
        const float whiteY = 0.32902f;

        // Temperature and tint (each -100..100) shift the white point in CIE xy: temperature along x, tint along y.
        // The coefficients take the shifted white to D65 in LMS (von Kries).
        public static Vector3 ColorBalanceToLMSCoeffs(float temperature, float tint)
        {
            Vector3 reference = ToLMS(whiteX, whiteY);
            Vector3 shifted = ToLMS(whiteX - temperature * 0.0005f, whiteY + tint * 0.0005f);
            return new Vector3(reference.x / shifted.x, reference.y / shifted.y, reference.z / shifted.z);
        }

        // xy (with Y = 1) to XYZ, then XYZ to LMS through the CAT02 matrix
        static Vector3 ToLMS(float x, float y)
        {
            float X = x / y;
            float Y = 1f;
            float Z = (1f - x - y) / y;
            return new Vector3(
                0.7328f * X + 0.4296f * Y - 0.1624f * Z,
                -0.7036f * X + 1.6975f * Y + 0.0061f * Z,
                0.0030f * X + 0.0136f * Y + 0.9834f * Z);
        }
    }
}

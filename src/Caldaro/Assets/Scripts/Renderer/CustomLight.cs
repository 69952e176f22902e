/*
 * Inspector component, required next to a Unity Light, that stores a light's type, colour, lumen,
 * range and spot angles as plain fields; nothing here reads or checks them.
 */
using UnityEngine;

namespace Renderer
{
    [RequireComponent(typeof(Light))]
	public class CustomLight : MonoBehaviour
	{
		[Tooltip("The type of the light")]
		public LightType lightType;
		
		[Header("Generic data")]
		[Tooltip("The light's color. Alpha is ignored")]
		public Color color = Color.white;

		[Tooltip("The light's \"strength\" in lumen")]
		public uint lumen = 1000u;

		[Tooltip("The light's range")]
		public float range = 10f;


		[Header("Spotlight data")]
		[Tooltip("The spotlight's outer angle. Must be larger than the inner angle")]
		public float outerSpotAngle = 45f;

		[Tooltip("The spotlight's inner angle. Must be smaller than the outer angle")]
		public float innerSpotAngle = 10f;


		/// <summary>
		/// Nested enum that hides UnityEngine.LightType inside this class, so the lightType field
		/// uses this one.
		/// </summary>
		public enum LightType
		{
			Point, // 1 = (coords)
			Spot, // 6 = (coords, angles)
			Directional, // 2 = (angles)
		};
	}
}

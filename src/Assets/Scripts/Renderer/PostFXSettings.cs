/*
 * Serialized asset, created from the Rendering menu, that holds the post-processing toggles, the
 * tonemapper choice and the settings for bloom, colour grading and FXAA; PostFX reads it on each
 * Draw.
 */
using Renderer.PostProcessing;
using UnityEngine;

namespace Renderer
{
[System.Serializable]
[CreateAssetMenu(
	menuName = "Rendering/Custom Post FX Settings"
)]
public class PostFXSettings : ScriptableObject
{
	public enum Tonemapping
    {
		None,
		Rheinhard,
        Neutral,
		ACES        
    }
	
	public bool bloom;
	public bool applyRedFilter = true;
	public bool sharpen = true;
	public bool fxaa;

	public bool colorGrading = true;
	public ColorGrading.ColorGradingSettings colorGradingSettings = new()
	{
		colorFilter = Color.white
	};
	/// <summary>
	/// Defaults to scatter bloom with three levels and a two-pixel downscale limit.
	/// </summary>
	public Bloom.BloomSettings bloomSettings = new()
	{
		mode = Bloom.BloomSettings.Mode.Scatter,
		maxIterations = 3,
		downscaleLimit = 2,
		threshold = 1f,
		thresholdKnee = 0.5f,
		intensity = 0.5f,
		antiBrightFlicker = true,
		scatter = 0.7f
	};
	public FXAA.FXAASettings fxaaSettings = new()
	{
		fixedThreshold = 0.0333f,
		relativeThreshold = 0.063f,
		subpixelBlending = 1f,
		quality = FXAA.FXAASettings.Quality.Medium
	};
	
	public Tonemapping tonemapping;
	public bool groundFog;

	public bool HasActiveEffects()
	{
		// True when any toggle is on or a tonemapper is chosen. When false, PostFX skips the
		// temporary buffer and draws a plain copy.
		return sharpen || applyRedFilter || tonemapping != Tonemapping.None || bloom || groundFog || fxaa || colorGrading;
	}
}
}

// Stand-in for the game's sun-shaft image effect on the main camera, UnityStandardAssets.ImageEffects.SunShafts (game not available here)
using System.Runtime.CompilerServices;
using UnityEngine;

namespace UnityStandardAssets.ImageEffects;

public class SunShafts : MonoBehaviour
{
    public float sunShaftIntensity = 1.15f;
    public float maxRadius = 0.75f;
    public float sunShaftBlurRadius = 2.5f;
    public Color sunColor = Color.white;
    public Color sunThreshold = new Color(0.87f, 0.74f, 0.65f, 1f);
    public Transform sunTransform;
    public bool useDepthTexture = true;
    public Shader sunShaftsShader;
    // The frame and strength the effect last rendered with (the host's state line shows them).
    internal int lastFrame = -1;
    internal float lastIntensity;

    // Draws nothing here: it records the strength its radial blur would use this frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        lastFrame = Time.frameCount;
        lastIntensity = sunTransform ? sunShaftIntensity : 0f;
    }
}

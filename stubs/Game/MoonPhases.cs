// Stand-in for the optional moon plug-in "com.codex.valheim.moonphases" 1.0.1 that the sky can take its Moon from (not available here)
using BepInEx;
using UnityEngine;

[BepInPlugin("com.codex.valheim.moonphases", "Moon phases", "1.0.1")]
public sealed class MoonPhases : BaseUnityPlugin
{
    public struct LunarState
    {
        public double UmbralCoverage01;
    }

    public struct Geometry
    {
        public bool Valid;
        public Vector3 MoonDir;
        public float MoonRadiusDisplayDeg;
        public float Moonlight01;
        public double VisualSolarObscuration01;
        public LunarState State;
    }

    // The Moon the host sets with its "moon x y z [radiusDeg]" line.
    internal Vector3 moonDir = new Vector3(0f, 0.6f, 0.8f);
    internal float radiusDeg = 0.75f;

    public bool Active => isActiveAndEnabled;

    public Geometry GetSnapshot(bool refresh)
    {
        Vector3 dir = moonDir.normalized;
        return new Geometry { Valid = true, MoonDir = dir, MoonRadiusDisplayDeg = radiusDeg, Moonlight01 = Mathf.Clamp01(dir.y * 5f) };
    }
}

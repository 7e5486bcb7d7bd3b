/*
 * In the deep-north biome, Begin overrides the game's native aurora shader globals for one camera.
 * It either zeroes the strength when aurora is disabled or swaps both gradient textures for tinted
 * copies, and it can also apply a design to the materials. It returns a Frame holding the previous
 * and applied values, and Frame.Restore undoes each one only if the global still holds what was
 * applied. Tinted textures are cached per camera and slot and rebuilt only when the source or a
 * setting changes. Any failure logs a single warning and keeps the native values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AstralSkies {
internal sealed class NativeAurora : IDisposable {
    private const string Strength = "_AuroraStrength";
    private const string Current = "_AuroraGradientCurrent";
    private const string Next = "_AuroraGradientNext";
    private readonly Settings config;
    private readonly GameApi api;
    private readonly Action<string> log;
    /// <summary>
    /// Only the first warning is ever logged.
    /// </summary>
    private bool warned;
    private readonly Dictionary<Camera, Palette> palettes = new Dictionary<Camera, Palette>();
    private readonly AuroraDesign design = new AuroraDesign(null);
    /// <summary>
    /// Diagnostic keys are deduplicated and capped at 16 lines, so repeated frames don't flood the
    /// log.
    /// </summary>
    private readonly HashSet<string> diagnosticSeen = new HashSet<string>();

    internal sealed class Frame {
        public bool strength;
        public float previous, applied;
        public Texture basisCurrent, basisNext, current, next;
        public Texture2D currentApplied, nextApplied;
        public void Restore() {
            // Each check compares before writing, so a value changed by other code after Begin is
            // not overwritten. Strength is restored only when this frame set it.
            if (strength && Shader.GetGlobalFloat(Strength) == applied) Shader.SetGlobalFloat(Strength, previous);
            if (currentApplied && Shader.GetGlobalTexture(Current) == currentApplied) Shader.SetGlobalTexture(Current, current);
            if (nextApplied && Shader.GetGlobalTexture(Next) == nextApplied) Shader.SetGlobalTexture(Next, next);
        }
    }

    private sealed class Palette {
        /// <summary>
        /// Every array is indexed by slot: 0 for the current gradient and 1 for the next. The
        /// arrays after textures record the inputs of the last build for the cache check in Tint.
        /// </summary>
        public readonly Texture2D[] textures = new Texture2D[2];
        public readonly Texture2D[] sources = new Texture2D[2];
        public readonly uint[] updates = new uint[2];
        public readonly float[] hue = new float[2];
        public readonly float[] saturation = new float[2];
        public readonly float[] intensity = new float[2];
        public readonly float[] brightness = new float[2];
        public readonly string[] designs = new string[2];
        public readonly int[] colors = new int[2];
        public readonly string[] color1 = new string[2];
        public readonly string[] color2 = new string[2];
        public readonly string[] color3 = new string[2];
    }

    public NativeAurora(Settings c, GameApi a, Action<string> l) { config = c; api = a; log = l; }

    public Frame Begin(Camera camera, Material native, Frame parent = null, Material target = null) {
        bool deep;
        try {
            // If the biome lookup fails, Begin returns null without touching any global.
            deep = api.IsDeepNorth;
        } catch (Exception e) {
            Warn("Biome adapter preserved native aurora: " + e.GetBaseException().Message);
            return null;
        }
        if (config.EnvironmentDiagnostics.Value && native && native.shader) {
            string key = native.shader.name + " deepNorth=" + deep + " preset=" + config.AuroraPreset.Value + " allowed=" + config.AuroraEnabled.Value.ToString();
            if (diagnosticSeen.Count < 16 && diagnosticSeen.Add(key))
                log("Aurora adapter: " + key + " current native strength=" + Shader.GetGlobalFloat(Strength));
        }
        // Returns null, changing nothing, outside deep north or when aurora is enabled with the
        // Vanilla preset.
        if (!deep || (config.AuroraEnabled.Value && config.AuroraPreset.Value == "Vanilla")) return null;
        // Only the procedural skybox shader with an _AuroraA property is recognised.
        if (!native || !native.shader || native.shader.name != "Custom/SkyboxProcedural" || !native.HasProperty("_AuroraA")) {
            Warn("Unknown aurora shader; native appearance preserved."); return null;
        }
        Frame frame = new Frame();
        try {
            bool fullDesign = config.AuroraEnabled.Value && AuroraDesign.Supported(config.AuroraPreset.Value);
            // The throw reaches the catch below. Restore has nothing to undo there, since nothing
            // has been applied yet.
            if (fullDesign && !design.CanApply(native, target)) throw new NotSupportedException("Native aurora structure slots unavailable");
            frame.previous = Shader.GetGlobalFloat(Strength);
            // A non-finite strength abandons the frame without any change.
            if (float.IsNaN(frame.previous) || float.IsInfinity(frame.previous)) return null;
            // The applied strength is the previous one when enabled, or 0 when aurora is disabled.
            frame.applied = config.AuroraEnabled.Value ? frame.previous : 0f;
            // Untouched defaults preserve Sky Master's original gradients and strength.
            if (config.AuroraEnabled.Value && (fullDesign || config.AuroraColorCount.Value > 0 || config.AuroraIntensity.Value != 1f || config.AuroraBrightness.Value != 1f || config.AuroraHue.Value != 0f || config.AuroraSaturation.Value != 1f)) {
                frame.current = Shader.GetGlobalTexture(Current);
                frame.next = Shader.GetGlobalTexture(Next);
                Palette state;
                // Palettes are created lazily, one per camera.
                if (!palettes.TryGetValue(camera, out state)) { state = new Palette(); palettes.Add(camera, state); }
                // When a parent frame has already swapped in its own tinted texture, tinting
                // starts from the parent's untinted basis, so tints are never stacked.
                frame.basisCurrent = parent != null && frame.current == parent.currentApplied ? parent.basisCurrent : frame.current;
                frame.basisNext = parent != null && frame.next == parent.nextApplied ? parent.basisNext : frame.next;
                // With no next gradient and a blend of 0, the current one is reused. Otherwise a
                // missing next gradient makes Tint throw.
                if (!frame.basisNext && Shader.GetGlobalFloat("_AuroraGradientBlend") == 0f) frame.basisNext = frame.basisCurrent;
                // Both textures are tinted before any global is written, so if either tint fails,
                // Restore finds the globals unchanged and leaves them be.
                frame.currentApplied = Tint(frame.basisCurrent, state, 0); frame.nextApplied = Tint(frame.basisNext, state, 1);
                if (fullDesign) design.Apply(config.AuroraPreset.Value, native, target, config.AuroraWidth.Value, config.AuroraHeight.Value, config.AuroraDensity.Value);
                Shader.SetGlobalTexture(Current, frame.currentApplied); Shader.SetGlobalTexture(Next, frame.nextApplied);
            }
            frame.strength = !config.AuroraEnabled.Value;
            // Strength is written only when aurora is disabled; in that case applied is 0.
            if (frame.strength) Shader.SetGlobalFloat(Strength, frame.applied);
            return frame;
        } catch (Exception e) {
            frame.Restore();
            Warn("Aurora adapter preserved native values: " + e.GetBaseException().Message); return null;
        }
    }

    private Texture2D Tint(Texture native, Palette palette, int slot) {
        Texture2D source = native as Texture2D;
        // Gradients above 4096 pixels (for example, 256×16 is the largest square-ish fit) or
        // unreadable ones throw, and Begin catches the error.
        if (!source || !source.isReadable || source.width * source.height > 4096) throw new NotSupportedException("Native gradient unavailable or not readable");
        Texture2D cached = palette.textures[slot];
        // A cache hit needs the same source object, the same updateCount, which reveals pixel
        // edits, and every setting unchanged.
        if (cached && palette.sources[slot] == source && palette.updates[slot] == source.updateCount && palette.hue[slot] == config.AuroraHue.Value && palette.saturation[slot] == config.AuroraSaturation.Value && palette.intensity[slot] == config.AuroraIntensity.Value && palette.brightness[slot] == config.AuroraBrightness.Value && palette.designs[slot] == config.AuroraPreset.Value && palette.colors[slot] == config.AuroraColorCount.Value && palette.color1[slot] == config.AuroraColor1.Value && palette.color2[slot] == config.AuroraColor2.Value && palette.color3[slot] == config.AuroraColor3.Value) {
            cached.wrapMode = source.wrapMode; cached.filterMode = source.filterMode; return cached;
        }
        Color[] colours = source.GetPixels();
        AuroraPalette.Gradient stops = config.AuroraColorCount.Value > 0
            ? AuroraPalette.Create(config.AuroraColorCount.Value, config.AuroraColor1.Value, config.AuroraColor2.Value, config.AuroraColor3.Value)
            : new AuroraPalette.Gradient();
        for (int i = 0; i < colours.Length; i++) {
            Color c = colours[i];
            // In linear colour space, sRGB data is converted to linear, because the output texture
            // is created as linear (its last constructor argument is true).
            if (source.isDataSRGB && QualitySettings.activeColorSpace == ColorSpace.Linear) c = c.linear;
            if (config.AuroraColorCount.Value > 0 || AuroraDesign.Supported(config.AuroraPreset.Value)) {
                // u is the column's position from 0 to 1 across the width. A width of 1 divides by
                // 1, so u is 0.
                double u = (double)(i % source.width) / Math.Max(1, source.width - 1);
                Color target = config.AuroraColorCount.Value > 0 ? stops.Evaluate(u) : AuroraDesign.Radiance(config.AuroraPreset.Value, u);
                float luma = .2126f * c.r + .7152f * c.g + .0722f * c.b, targetLuma = .2126f * target.r + .7152f * target.g + .0722f * target.b;
                // Recolouring keeps the pixel's luminance. Example: pixel luma .2 and target luma
                // .5 scale the target by .4. A black target gives 0.
                float preserve = targetLuma > 1e-6f ? luma / targetLuma : 0f;
                c.r = target.r * preserve; c.g = target.g * preserve; c.b = target.b * preserve;
            }
            // Hue and saturation, then intensity, then brightness apply to every pixel, whether or
            // not it was recoloured.
            EnvironmentMath.AuroraColor(c.r, c.g, c.b, config.AuroraHue.Value, config.AuroraSaturation.Value, out c.r, out c.g, out c.b);
            c.r *= config.AuroraIntensity.Value; c.g *= config.AuroraIntensity.Value; c.b *= config.AuroraIntensity.Value;
            EnvironmentMath.AuroraBrightness(config.AuroraBrightness.Value, ref c.r, ref c.g, ref c.b);
            colours[i] = c;
        }
        Texture2D output = palette.textures[slot];
        // The texture is reallocated only when the size changes. RGBAFloat keeps values above 1
        // produced by intensity.
        if (!output || output.width != source.width || output.height != source.height) {
            if (output) UnityEngine.Object.Destroy(output);
            output = new Texture2D(source.width, source.height, TextureFormat.RGBAFloat, false, true) { name = "AstralSkies scoped native aurora gradient", hideFlags = HideFlags.HideAndDontSave };
            palette.textures[slot] = output;
        }
        output.wrapMode = source.wrapMode; output.filterMode = source.filterMode;
        // Uploads without generating mipmaps and keeps the pixels readable.
        output.SetPixels(colours); output.Apply(false, false);
        // Records every input so the next call can take the cached texture.
        palette.sources[slot] = source; palette.updates[slot] = source.updateCount; palette.hue[slot] = config.AuroraHue.Value; palette.saturation[slot] = config.AuroraSaturation.Value; palette.intensity[slot] = config.AuroraIntensity.Value; palette.brightness[slot] = config.AuroraBrightness.Value;
        palette.designs[slot] = config.AuroraPreset.Value; palette.colors[slot] = config.AuroraColorCount.Value; palette.color1[slot] = config.AuroraColor1.Value; palette.color2[slot] = config.AuroraColor2.Value; palette.color3[slot] = config.AuroraColor3.Value;
        return output;
    }

    private void Warn(string text) { if (warned) return; warned = true; log(text); }
    public void Prune() {
        List<Camera> stale = new List<Camera>();
        // A destroyed camera compares false in Unity. Stale keys are gathered first because the
        // dictionary can't change during enumeration.
        foreach (Camera camera in palettes.Keys) if (!camera) stale.Add(camera);
        foreach (Camera camera in stale) { Destroy(palettes[camera]); palettes.Remove(camera); }
    }
    private static void Destroy(Palette p) { foreach (Texture2D texture in p.textures) if (texture) UnityEngine.Object.Destroy(texture); }
    /// <summary>
    /// Frees every cached gradient and the design's resources.
    /// </summary>
    public void Dispose() { foreach (Palette p in palettes.Values) Destroy(p); palettes.Clear(); design.Dispose(); }
}
}

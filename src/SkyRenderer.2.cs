/*
 * Swaps the game's procedural skybox for a per-camera modified copy during each render. Update
 * runs with the latest SkyState to advance the blood-moon blend, compute the celestial frame,
 * refresh moon and meteor textures and drive the optional GPU star field. BeforeCamera
 * (Camera.onPreCull) clones the current skybox material for that camera and edits its stars, moon,
 * sun and day tint. It fills a per-camera command buffer, run after the skybox pass, with the GPU
 * sky and coherent discs, then installs the clone as RenderSettings.skybox. AfterCamera
 * (onPostRender) pops that frame and puts the earlier skybox back; frames form a stack so nested
 * cameras restore in reverse order. An exception in the camera path sets cameraFailed for good and
 * restores everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace AstralSkies
{
    internal sealed class SkyRenderer : IDisposable
    {
        private readonly Settings config;
        private readonly GameApi api;
        private readonly Action<string> log;
        private readonly SunShaftsPatch sunShafts;
        private readonly NativeAurora aurora;
        private SkyTextures textures;
        private GpuSky gpu;
        /// <summary>
        /// Limits GpuSky construction to one attempt per texture set; SetTextures clears it so the
        /// next Update tries again.
        /// </summary>
        private bool gpuAttempted;
        private SkyState state;
        private CelestialDiscs discs;
        private bool warnedDiscs;
        /// <summary>
        /// Nothing here ever clears it. Once set, BeforeCamera does nothing, Update stops before
        /// drawing, and GpuActive and CoherentActive report false.
        /// </summary>
        private bool cameraFailed;
        /// <summary>
        /// One material clone per camera. It is replaced when destroyed or when the source shader
        /// changes, and removed every 5 s in Update once its camera is destroyed.
        /// </summary>
        private readonly Dictionary<Camera, Material> materials = new Dictionary<Camera, Material>();
        /// <summary>
        /// BeforeCameraCore pushes and AfterCamera pops, so the top always belongs to the camera
        /// currently rendering.
        /// </summary>
        private readonly Stack<Frame> frames = new Stack<Frame>();
        /// <summary>
        /// Each buffer is attached to its camera at AfterSkybox once, then cleared and refilled
        /// every frame.
        /// </summary>
        private readonly Dictionary<Camera, CommandBuffer> buffers = new Dictionary<Camera, CommandBuffer>();
        /// <summary>
        /// A lazily created 1×1 black cubemap that blanks the native star field.
        /// </summary>
        private Cubemap darkSky;
        private float starVisibility;
        private EclipseMath.Frame celestial;
        /// <summary>
        /// Ignored while no GPU sky exists.
        /// </summary>
        public void SetGuideFocus(int index, float strength) { if (gpu != null) gpu.SetGuideFocus(index, strength); }
        private bool warned;
        private bool warnedDayControls;
        /// <summary>
        /// Unscaled time at which the next 5-second prune of dead cameras and aurora data is due.
        /// </summary>
        private float pruneAt;
        public bool GpuActive { get { return gpu != null && !cameraFailed; } }
        public bool CoherentActive { get { return !cameraFailed && discs.Ready && config.CoherentCycle.Value && config.Moon.Value && textures != null && textures.Moon; } }
        public bool CameraFailed { get { return cameraFailed; } }
        /// <summary>
        /// Falls back to a default frame unless coherent discs are in use.
        /// </summary>
        public EclipseMath.Frame Eclipse { get { return CoherentActive ? celestial : new EclipseMath.Frame(); } }
        public Matrix4x4 FieldRotation { get { return gpu == null ? Matrix4x4.identity : gpu.Rotation; } }
        /// <summary>
        /// Moves gradually between 0 and 1 in Update rather than jumping with the blood flag.
        /// </summary>
        public float BloodBlend { get; private set; }

        public SkyRenderer(Settings c, GameApi a, Action<string> l)
        {
            config = c; api = a; log = l;
            aurora = new NativeAurora(c, a, l);
            discs = new CelestialDiscs(c);
            sunShafts = new SunShaftsPatch(new Func<Camera, float>(BloodShaftBlend), l);
            // The static camera callbacks stay subscribed until Dispose removes them.
            Camera.onPreCull += BeforeCamera; Camera.onPostRender += AfterCamera;
        }

        private float BloodShaftBlend(Camera camera)
        {
            // Returns 0 whenever the custom sky would not be drawn, including for cameras that are
            // not game cameras. The skybox check below likewise requires both properties the
            // renderer writes.
            if (cameraFailed || !config.Enabled.Value || (!config.Moon.Value && !config.Stars.Value) || state == null || textures == null || !textures.Ready || !textures.Moon ||
                !api.InWorld || !api.HasPlayer || !camera || camera.cameraType != CameraType.Game) return 0f;
            Material current = RenderSettings.skybox;
            if (!current || !current.HasProperty("_StarFieldTex") || !current.HasProperty("_MoonTex")) return 0f;
            double dayFraction;
            // An unknown day fraction is passed as NaN rather than 0.
            return (float)SkyMath.NightShaftSuppression(api.TryDayFraction(out dayFraction) ? dayFraction : double.NaN, BloodBlend, celestial.Dimming);
        }

        public void SetTextures(SkyTextures t)
        {
            // Handing over the same instance keeps the current GPU sky.
            if (ReferenceEquals(textures, t)) return;
            // Clears recorded passes and rebuilds the GPU sky on the next Update, since
            // gpuAttempted is reset.
            ClearPasses(); if (gpu != null) gpu.Dispose(); gpu = null; gpuAttempted = false; textures = t;
        }

        public void Update(SkyState s)
        {
            // Restores any frame left open by a missed AfterCamera and clears the buffers, so
            // stale draws are not replayed.
            RestoreFrames(); ClearPasses();
            if (s == null) aurora.Dispose();
            state = s; starVisibility = s == null ? 0f : api.StarVisibility(config.TwilightLength.Value);
            // The materials[c] check also covers clones destroyed elsewhere; Unity's overloaded
            // bool treats destroyed objects as false.
            if (Time.unscaledTime >= pruneAt) { pruneAt = Time.unscaledTime + 5f; aurora.Prune(); foreach (var c in materials.Keys.Where(c => !c).ToArray()) { if (materials[c]) UnityEngine.Object.Destroy(materials[c]); materials.Remove(c); } }
            // The blend target is 1 only when SkyMath.LocalBloodMoon accepts the state's blood and
            // night flags with local blood enabled.
            float targetBlood = s == null ? 0.0f : (SkyMath.LocalBloodMoon(s.blood, s.night, config.LocalBloodEnabled.Value) ? 1.0f : 0.0f);
            // Each call steps by delta/fade with fade floored at 0.5. With fade 4 and a 0.02 s
            // frame the step is 0.005, so a full change takes 4 s. A null state resets it to 0.
            BloodBlend = s == null ? 0.0f : Mathf.MoveTowards(BloodBlend, targetBlood, Time.unscaledDeltaTime / Mathf.Max(0.5f, s.fade));
            // The blend is updated before this return, so it stays current even while drawing is
            // off.
            if (cameraFailed || textures == null || !textures.Ready || s == null) return;
            double phase = s.Phase;
            double dayFraction; bool hasDayFraction = api.TryDayFraction(out dayFraction);
            // Uses day fraction 0 when the game cannot report it.
            celestial = config.CelestialFrame(s, hasDayFraction ? dayFraction : 0.0, BloodBlend, CoherentActive);
            // Maps solar coverage 0.98..1.0 onto 0..1 (0.99 gives 0.5) before Smooth. This raises
            // the star floor to at most 0.55 near total solar coverage.
            starVisibility = Mathf.Max(starVisibility, 0.55f * (float)SolarLunar.Smooth((celestial.SolarCoverage - 0.98) / 0.02));
            if (textures.Moon) textures.UpdateMoon(phase, BloodBlend, celestial);
            if (config.Gpu.Value && !gpuAttempted)
            {
                gpuAttempted = true;
                // A constructor failure leaves gpu null and logs the fallback; gpuAttempted
                // prevents retrying every tick.
                try { gpu = new GpuSky(config, config.ActiveQuality); log("Direct spherical sky initialized: " + config.ActiveQuality + "; Moon " + SolarLunar.MoonPixels(config.ActiveQuality) + " px; no intermediate cubemap."); }
                catch (Exception x) { log("Direct sky initialization failed: " + x.GetBaseException().Message); }
                if (gpu == null) log("GPU sky unavailable; static catalogue fallback active.");
            }
            if (gpu != null && config.Stars.Value)
            {
                // A runtime failure disposes the GPU sky and falls back to the static catalogue
                // for the rest of this texture set.
                try { gpu.Update(s, BloodBlend, starVisibility); }
                catch (Exception x) { gpu.Dispose(); gpu = null; log("GPU sky failed; static catalogue fallback: " + x.GetBaseException().Message); }
            }
            // Meteors come from the texture path only while no GPU sky exists.
            if (gpu == null) textures.UpdateMeteor(s.worldSeconds, CelestialDetail.MeteorRate(s.rate, config.MeteorDensity.Value),
                config.Meteors.Value && config.Stars.Value && s.night && starVisibility > 0.0f, starVisibility, config.SkyGain.Value);
        }

        private void BeforeCamera(Camera camera)
        {
            if (cameraFailed) return;
            // The diagnostic label is saved and restored, so an outer operation's label survives
            // this callback.
            string oldOp = RotationDiagnostics.Operation;
            RotationDiagnostics.Operation = "Prepare celestial camera pass";
            try { BeforeCameraCore(camera); }
            catch (Exception x)
            {
                // A single failure disables the camera path permanently and undoes every open
                // frame.
                cameraFailed = true;
                RestoreFrames(); ClearPasses();
                log.Invoke("AstralSkies camera rendering disabled after an error; original sky restored. Restart after checking LogOutput.log: " + x.GetBaseException()?.ToString());
            }
            finally { RotationDiagnostics.Operation = oldOp; }
        }

        private void BeforeCameraCore(Camera camera)
        {
            if (!config.Enabled.Value || textures == null || !textures.Ready || state == null || !api.HasPlayer || !camera) return;
            // Scene-view and preview cameras keep the original sky.
            if (camera.cameraType != CameraType.Game && camera.cameraType != CameraType.Reflection) return;
            Material current = RenderSettings.skybox; if (!current) return;
            // When a nested camera sees an outer frame's clone as the skybox, it uses that frame's
            // source. This keeps it from cloning an already modified material.
            Material source = frames.Count > 0 && current == frames.Peek().applied ? frames.Peek().source : current;
            // Warns once, then leaves every unsupported sky untouched.
            if (!source.shader || source.shader.name != "Custom/SkyboxProcedural" || !source.HasProperty("_StarFieldTex") || !source.HasProperty("_MoonTex"))
            {
                if (!warned) { warned = true; log("Unsupported sky shader " + source.shader.name + ". Original sky preserved; check other sky replacement mods."); }
                return;
            }
            Material material; if (!materials.TryGetValue(camera, out material) || !material || material.shader != source.shader)
            {
                if (material) UnityEngine.Object.Destroy(material);
                material = new Material(source) { name = "AstralSkies camera sky", hideFlags = HideFlags.HideAndDontSave };
                materials[camera] = material;
            }
            // Copies every frame so changes to the source material carry over before the edits
            // below.
            material.CopyPropertiesFromMaterial(source);
            if (config.Stars.Value)
            {
                if (!darkSky) { darkSky = new Cubemap(1, TextureFormat.RGBA32, false) { name = "AstralSkies daylight blackout", hideFlags = HideFlags.HideAndDontSave }; for (int f = 0; f < 6; ++f) darkSky.SetPixel((CubemapFace)f, 0, 0, Color.black); darkSky.Apply(false, true); }
                // The native star field is blanked when the GPU sky draws the stars or when stars
                // are invisible.
                material.SetTexture("_StarFieldTex", starVisibility <= 0.0f || gpu != null ? darkSky : textures.Stars); material.SetVector("_StarFieldTex_HDR", new Vector4(1, 1, 0, 0));
                if (material.HasProperty("_StarExposure")) material.SetFloat("_StarExposure", source.GetFloat("_StarExposure") * config.StarBrightness.Value);
            }
            if (config.Moon.Value && textures.Moon)
            {
                material.SetTexture("_MoonTex", textures.Moon);
                if (material.HasProperty("_MoonColor")) { Color baseColor = source.GetColor("_MoonColor") * config.MoonBrightness.Value * config.MoonGain.Value;
                    // Red keeps full red and scales green by 0.28 and blue by 0.095. With
                    // BloodBlend 1 and RedStrength 0.5, the moon colour lands halfway there.
                    Color red = new Color(baseColor.r, baseColor.g * 0.28f, baseColor.b * 0.095f, baseColor.a);
                    material.SetColor("_MoonColor", Color.Lerp(baseColor, red, BloodBlend * config.RedStrength.Value)); }
                if (material.HasProperty("_MoonSize")) material.SetFloat("_MoonSize", source.GetFloat("_MoonSize") * config.MoonDiameterAt(BloodBlend));
            }
            AtmosphereFrame atmosphere = new AtmosphereFrame();
            NativeAurora.Frame previousAurora = frames.Count > 0 ? frames.Peek().aurora : null;
            // The frame is pushed before aurora.Begin, so a throw there still leaves a frame for
            // RestoreFrames to undo.
            Frame frame = new Frame { camera = camera, previous = current, source = source, applied = material, atmosphere = atmosphere }; frames.Push(frame);
            // The outer frame's aurora state is passed in so nested cameras chain onto it.
            frame.aurora = aurora.Begin(camera, source, previousAurora, material);
            float copper = config.CopperAtmosphere.Value ? BloodBlend * config.CopperStrength.Value : 0.0f;
            double dayFraction; bool hasDayFraction = api.TryDayFraction(out dayFraction);
            bool coherentDiscs = false; Vector3? discDirection = null;
            CommandBuffer buffer;
            if (!buffers.TryGetValue(camera, out buffer))
            {
                buffer = new CommandBuffer { name = "AstralSkies spherical sky and discs" };
                buffers[camera] = buffer;
                // Created and attached only the first time a camera is seen.
                camera.AddCommandBuffer(CameraEvent.AfterSkybox, buffer);
            }
            buffer.Clear();
            Matrix4x4 proj = camera.projectionMatrix;
            // Copies the w row into z, so depth after the divide is a constant 1 and sky draws sit
            // at the far plane.
            Matrix4x4 skyProjection = proj; skyProjection.SetRow(2, proj.GetRow(3));
            // Dropping translation keeps the sky fixed as the camera moves.
            Matrix4x4 clear = camera.worldToCameraMatrix; clear.SetColumn(3, new Vector4(0, 0, 0, 1));
            buffer.SetViewProjectionMatrices(clear, skyProjection);
            if (config.Stars.Value) { if (gpu != null) gpu.Draw(buffer, camera); }
            if (hasDayFraction && config.CoherentCycle.Value && config.Moon.Value)
            {
                // When the discs draw, the native moon is cleared and the native sun hidden so
                // they are not drawn twice.
                if (discs.Draw(buffer, camera, textures, state, BloodBlend, dayFraction, celestial))
                {
                    coherentDiscs = true;
                    material.SetColor("_MoonColor", Color.clear);
                    // Shaders with _AuroraA keep their own disk keyword but shrink the sun to
                    // almost nothing. Others switch the disk off through _SUNDISK_NONE.
                    if (source.shader.name == "Custom/SkyboxProcedural" && source.HasProperty("_AuroraA"))
                    { material.SetFloat("_SunSize", 0.000001f); material.DisableKeyword("_SUNDISK_NONE"); if (source.IsKeywordEnabled("_SUNDISK_NONE")) material.EnableKeyword("_SUNDISK_NONE"); else if (!material.IsKeywordEnabled("_SUNDISK_HIGH_QUALITY")) material.EnableKeyword("_SUNDISK_SIMPLE"); }
                    else { material.SetFloat("_SunDisk", 0f); material.DisableKeyword("_SUNDISK_SIMPLE"); material.DisableKeyword("_SUNDISK_HIGH_QUALITY"); material.EnableKeyword("_SUNDISK_NONE"); }
                    if (state.night) SolarLunar.BloodPhase(state.Phase, BloodBlend);
                    Vector3 v = CelestialDiscs.Calibrated(state.night ? celestial.Moon : celestial.Sun, config.NorthYaw.Value);
                    // Only a disc above the horizon is handed to the atmosphere pass.
                    if (v.y > 0.0f) discDirection = v;
                }
                else if (!warnedDiscs)
                { warnedDiscs = true; log("Coherent discs unavailable; native Sun/Moon retained."); }
            }
            // Later commands in this buffer use the camera's normal matrices again.
            buffer.SetViewProjectionMatrices(camera.worldToCameraMatrix, proj);
            if (hasDayFraction && config.DaySky.Value)
            {
                if (!warnedDayControls && (!material.HasProperty("_Exposure") || !material.HasProperty("_SkyTint"))) { warnedDayControls = true; log("Day sky controls limited by shader " + source.shader.name + ": exposure=" + material.HasProperty("_Exposure") + ", tint=" + material.HasProperty("_SkyTint") + ". Other sky rendering remains active."); }
                float elevation = CelestialDiscs.Direction(dayFraction, 0.0, state.latitude, config.NorthYaw.Value).y;
                // Maps sun elevation -0.12 to 0 and about 0.21 to 1. For example, 0.05 gives 0.51.
                float dayStrength = Mathf.Clamp01((elevation + 0.12f) * 3.0f);
                if (material.HasProperty("_SkyTint"))
                {
                    Color c0 = source.GetColor("_SkyTint");
                    // Nudges the tint toward blue, then scales saturation around Rec. 709
                    // luminance; negative channels are clamped to 0.
                    Color target = new Color(c0.r * 0.88f, c0.g * 0.98f, c0.b * 1.08f, c0.a);
                    Color enriched = Color.Lerp(c0, target, dayStrength * config.DayRichness.Value);
                    float luminance = 0.2126f * enriched.r + 0.7152f * enriched.g + 0.0722f * enriched.b;
                    float saturation = Mathf.Lerp(1.0f, config.DaySaturation.Value, dayStrength);
                    material.SetColor("_SkyTint", new Color(Mathf.Max(0,luminance+(enriched.r-luminance)*saturation), Mathf.Max(0,luminance+(enriched.g-luminance)*saturation), Mathf.Max(0,luminance+(enriched.b-luminance)*saturation), enriched.a));
                }
                if (material.HasProperty("_Exposure")) material.SetFloat("_Exposure", source.GetFloat("_Exposure") * Mathf.Lerp(1.0f, config.DayBrightness.Value, dayStrength));
                if (material.HasProperty("_AtmosphereThickness")) material.SetFloat("_AtmosphereThickness", source.GetFloat("_AtmosphereThickness") * (1.0f + 0.10f * config.DayRichness.Value * dayStrength));
                // Sun size stays untouched when the discs have already hidden it.
                if (!coherentDiscs && material.HasProperty("_SunSize")) material.SetFloat("_SunSize", source.GetFloat("_SunSize") * config.SunSize.Value);
            }
            // Works on the already edited colours, so copper layers over the day tint.
            if (copper > 0.0f) foreach (string p in new[] { "_SkyTint", "_GroundColor" }) if (material.HasProperty(p)) material.SetColor(p, AtmosphereFrame.CopperTint(material.GetColor(p), copper));
            float dim = coherentDiscs ? (float)celestial.Dimming : 0f;
            // Full eclipse dimming multiplies exposure by 0.035.
            if (dim > 0.0f && material.HasProperty("_Exposure")) material.SetFloat("_Exposure", material.GetFloat("_Exposure") * Mathf.Lerp(1.0f, 0.035f, dim));
            float raidDim = BloodBlend * config.BloodDarkening.Value;
            // Both dimming factors multiply onto the exposure already set above.
            if (raidDim > 0f && material.HasProperty("_Exposure")) material.SetFloat("_Exposure", material.GetFloat("_Exposure") * (float)SkyMath.RaidLightFactor(1.0, raidDim, 0.45));
            atmosphere.Apply(copper, discDirection, dim, raidDim);
            // The swap comes last, so a throw earlier leaves the skybox unchanged.
            RenderSettings.skybox = material;
        }

        private void AfterCamera(Camera camera)
        {
            // A callback for a camera other than the top frame's is ignored; Update's
            // RestoreFrames later undoes any frame left behind.
            if (frames.Count == 0 || frames.Peek().camera != camera) return;
            Frame frame = frames.Pop();
            if (frame.aurora != null) frame.aurora.Restore();
            if (frame.atmosphere != null) frame.atmosphere.Restore();
            // Restores only if nothing replaced the skybox in the meantime.
            if (RenderSettings.skybox == frame.applied) RenderSettings.skybox = frame.previous;
        }

        private void RestoreFrames()
        {
            // Unwinds newest-first, so the outermost frame's original skybox is restored last.
            while (frames.Count > 0)
            {
                Frame frame = frames.Pop();
                if (frame.aurora != null) frame.aurora.Restore();
                if (frame.atmosphere != null) frame.atmosphere.Restore();
                if (RenderSettings.skybox == frame.applied) RenderSettings.skybox = frame.previous;
            }
        }

        private void ClearPasses()
        {
            foreach (var entry in buffers) entry.Value.Clear();
            // Unity's overloaded bool finds cameras that have been destroyed, and their buffers
            // are released.
            foreach (Camera dead in buffers.Keys.Where(c => !c).ToArray()) { buffers[dead].Release(); buffers.Remove(dead); }
        }

        public void Dispose()
        {
            sunShafts.Dispose();
            // Unsubscribes before restoring, so no new frame is pushed during teardown.
            Camera.onPreCull -= BeforeCamera; Camera.onPostRender -= AfterCamera; RestoreFrames();
            foreach (var m in materials.Values) if (m) UnityEngine.Object.Destroy(m);
            foreach (var entry in buffers) { if (entry.Key) entry.Key.RemoveCommandBuffer(CameraEvent.AfterSkybox, entry.Value); entry.Value.Release(); }
            buffers.Clear(); materials.Clear(); aurora.Dispose(); if (discs != null) discs.Dispose();
            if (darkSky) UnityEngine.Object.Destroy(darkSky); darkSky = null; if (gpu != null) gpu.Dispose(); gpu = null; textures = null; state = null;
        }

        /// <summary>
        /// previous is the skybox before the swap, source the material the clone was built from,
        /// and applied the clone installed for this camera.
        /// </summary>
        private sealed class Frame
        {
            public Camera camera;
            public Material previous;
            public Material source;
            public Material applied;
            public AtmosphereFrame atmosphere;
            public NativeAurora.Frame aurora;
        }
    }
}

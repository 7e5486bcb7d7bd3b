/*
 * Replaces the game's procedural skybox, camera by camera, with a cloned material tuned for stars,
 * moon, day sky, blood-moon and eclipse effects, then puts the prior skybox back after that camera
 * renders. Update runs once per frame: it refreshes the state, moves the blood blend, builds the
 * celestial frame, and drives either the GPU sky or the static star and meteor textures.
 * BeforeCamera, hooked to Camera.onPreCull, clones the skybox, pushes a Frame onto a stack and
 * fills a per-camera command buffer that runs after the skybox. AfterCamera pops that Frame and
 * undoes its changes in stack order, so nested cameras unwind correctly. ShaftPolicy feeds the
 * sun-shaft patch with solar or lunar shaft settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace AstralSkies
{
     /// <summary>
     /// Owns the per-camera material clones and command buffers, the GPU sky and the helper
     /// renderers; Dispose unhooks the camera callbacks and releases them. Once a camera error sets
     /// cameraFailed, camera work stays off for the rest of the instance's life.
     /// </summary>
     internal sealed class SkyRenderer : IDisposable
    {
        /// <summary>
        /// Last parsed colour strings; each tint is parsed again only when its setting text
        /// changes, not on every camera.
        /// </summary>
        private string shaftColorText, solarRayText;
        private Color shaftTint, solarRayTint;
        /// <summary>
        /// Created on first use in DrawLunarAtmosphere and released in Dispose.
        /// </summary>
        private LunarAtmosphere lunarAtmosphere;
        /// <summary>
        /// Takes the moon from the external provider when that is enabled and yields a frame;
        /// otherwise it uses the coherent celestial frame rotated by the north yaw. Both outputs
        /// are zeroed before any false return.
        /// </summary>
        private bool TryVisibleMoon(out Vector3 direction, out float radius)
        {
            if (config.ExternalMoon && externalMoon.TryMoon(out direction, out radius)) return true;
            direction = Vector3.zero; radius = 0f;
            // A detected external provider without a valid frame extinguishes every dependent celestial light
            // rather than falling back to the native moon.
            if (config.ExternalMoon && config.ExternalMoonDetected) return false;
            if (!CoherentActive) return false;
            direction = CelestialDiscs.Calibrated(celestial.Moon, config.NorthYaw.Value);
            radius = (float)celestial.MoonRadius;
            // A coherent result counts only when it is close to unit length (squared length above
            // 0.9) and has a positive radius, so a zero vector from an unset frame fails.
            return direction.sqrMagnitude > 0.9f && radius > 0f;
        }
        /// <summary>
        /// Tells the GPU sky where the moon disc is, so day particles, day stars or day planets can
        /// be masked behind it. When none of those options needs it, the mask is switched off and
        /// DayParticlesSupported reads false. Called from Update just before gpu.Update.
        /// </summary>
        private void SetParticleMoonMask()
        {
            bool needsMoon = (config.DayParticles.Value && config.GalaxyParticles.Value) ||
                config.DayStars.Value || (config.DayPlanets.Value && config.Planets.Value);
            if (!needsMoon) { config.DayParticlesSupported = false; gpu?.SetMoonMask(Vector3.zero, 0f, false); return; }
            // DayParticlesSupported also serves as the mask's enable flag, so a moon that cannot
            // be found turns the mask off instead of keeping an old position.
            config.DayParticlesSupported = TryVisibleMoon(out var direction, out var radius);
            gpu?.SetMoonMask(direction, radius, config.DayParticlesSupported);
        }
        /// <summary>
        /// One cloned sky material per camera; entries for destroyed cameras are swept every five
        /// seconds in Update.
        /// </summary>
        private readonly Dictionary<Camera, Material> materials = new Dictionary<Camera, Material>();
        /// <summary>
        /// BeforeCamera pushes a frame and AfterCamera pops it only when the top frame belongs to
        /// the same camera, which lets nested renders such as reflections unwind in order.
        /// </summary>
        private readonly Stack<Frame> frames = new Stack<Frame>();
        /// <summary>
        /// One command buffer per camera, attached once at AfterSkybox and cleared every frame;
        /// buffers of destroyed cameras are released in ClearPasses.
        /// </summary>
        private readonly Dictionary<Camera, CommandBuffer> buffers = new Dictionary<Camera, CommandBuffer>();
        public void SetGuideFocus(int index, float strength) => gpu?.SetGuideFocus(index, strength);
        /// <summary>
        /// Adds the moon glow or ring only at night, outside any blood moon or blood blend, with
        /// the moon above the horizon and not eclipsed. Its strength is the moon's lit fraction
        /// times the current star visibility, so the effect fades in with the stars.
        /// </summary>
        private void DrawLunarAtmosphere(CommandBuffer pass, Camera camera)
        {
            if (!config.LunarGlow.Value && !config.LunarRing.Value) return;
            if (state == null || !state.night || state.blood || BloodBlend > 0.001f) return;
            if (!TryVisibleMoon(out var direction, out var angularRadius) || direction.y <= 0f) return;
            // The external moon uses its own eclipse flag; the native moon is skipped once lunar
            // coverage exceeds 0.001.
            if (config.ExternalMoon && externalMoon.Eclipsed ||
                !config.ExternalMoon && celestial.LunarCoverage > 0.001) return;
            float visible = config.ExternalMoon ? externalMoon.LightFactor
                : (float)SkyMath.Illumination(state.Phase);
            if (visible <= 0f) return;
            lunarAtmosphere ??= new LunarAtmosphere(config);
            lunarAtmosphere.Draw(pass, direction, angularRadius,
                Mathf.Clamp01(visible) * starVisibility);
        }
        /// <summary>
        /// The sun-shaft patch calls this for each camera. The default policy carries only the
        /// blood-moon suppression. By day it may align shafts to the coherent sun and apply the
        /// solar mode. At night it targets the moon only after every guard below passes.
        /// </summary>
        private SunRayPolicy ShaftPolicy(Camera camera)
        {
            float bloodSuppression = BloodShaftBlend(camera);
            var policy = new SunRayPolicy { Suppression = bloodSuppression };
            // A failed or disabled renderer, a missing state and non-game cameras all get the
            // suppression-only policy.
            if (cameraFailed || !config.Enabled.Value || state == null || !camera || camera.cameraType != CameraType.Game) return policy;
            if (!state.night)
            {
                if (CoherentActive) { policy.Align = true; policy.Direction = CelestialDiscs.Calibrated(celestial.Sun, config.NorthYaw.Value); }
                // Off suppresses shafts completely, Custom replaces strength, length and tint, and
                // any other mode leaves the native values in place.
                if (config.SolarShaftMode.Value == "Off") policy.Suppression = 1f;
                else if (config.SolarShaftMode.Value == "Custom")
                {
                    if (solarRayText != config.SolarShaftColor.Value)
                    { solarRayText = config.SolarShaftColor.Value; solarRayTint = VisualColor.Parse(solarRayText, Color.white); }
                    policy.TuneSolar = true; policy.Strength = config.SolarShaftIntensity.Value; policy.Length = config.SolarShaftLength.Value; policy.Tint = solarRayTint;
                }
                return policy;
            }
            if (!config.LunarShafts.Value || state.blood) return policy;
            if (!config.ExternalMoon && !CoherentActive) return policy;
            // An external moon must report its ready status before lunar shafts are allowed.
            if (config.ExternalMoon && config.ExternalMoonStatus != "as_061_external_ready") return policy;
            if (!config.ExternalMoon && (BloodBlend > 0.001f || celestial.LunarCoverage > 0.001 || celestial.SolarCoverage > 0.0)) return policy;
            if (!TryVisibleMoon(out var moon, out var radius) || moon.y <= 0.02f) return policy;
            if (config.ExternalMoon && externalMoon.Eclipsed) return policy;
            // Converts the moon's angular radius into a fraction of screen height: tan(radius)
            // over the frustum height at unit distance, divided by an aspect above 1, scaled by
            // 0.92 and clamped to 0.00005..0.18. At a 60° field of view, aspect 1.78 and radius
            // 0.0045, this gives 0.0045 / 1.155 / 1.78 * 0.92 ≈ 0.002.
            float fovRadians = camera.fieldOfView * Mathf.Deg2Rad;
            float localRadius = Mathf.Clamp(
                Mathf.Tan(radius) / Mathf.Max(0.1f, 2.0f * Mathf.Tan(fovRadians * 0.5f)) /
                Mathf.Max(1f, camera.aspect) * 0.92f, 0.00005f, 0.18f);
            // Drops discs under about 0.75 pixel tall; 0.002 on a 1080-pixel view is about 2.2
            // pixels, so it passes.
            if (localRadius * camera.pixelHeight < 0.75f) return policy;
            float lunarLight = config.ExternalMoon ? externalMoon.LightFactor : (float)SkyMath.Illumination(state.Phase);
            policy.TargetMoon = policy.Align = true; policy.Direction = moon; policy.Radius = localRadius;
            policy.Length = config.LunarShaftLength.Value;
            // Strength scales with the moon's illumination and with a horizon factor from its
            // height, so a thin or low moon gives weaker shafts.
            policy.Strength = config.LunarShaftIntensity.Value * lunarLight * (float)SolarLunar.Horizon(moon.y);
            // An external moon counts as radiance 1; the native moon uses brightness times gain.
            policy.SourceRadiance = config.ExternalMoon ? 1f : config.MoonBrightness.Value * config.MoonGain.Value;
            if (shaftColorText != config.LunarShaftColor.Value) { shaftColorText = config.LunarShaftColor.Value; shaftTint = VisualColor.Parse(shaftColorText, new Color(0.72f, 0.86f, 1f)); }
            policy.Tint = shaftTint;
            return policy;
        }
        public bool GpuActive => gpu != null && !cameraFailed;
        public bool BackgroundPreparation => gpu != null && gpu.BackgroundPreparation;
        public bool VertexFadeActive => gpu != null && gpu.VertexFadeActive;
        /// <summary>
        /// These preparation readings return zero when no GPU sky exists.
        /// </summary>
        public long PreparationSequence => gpu?.PreparationSequence ?? 0L;
        public long PreparationBytes => gpu?.PreparationBytes ?? 0L;
        public double PreparationWorkerMs => gpu?.PreparationWorkerMs ?? 0d;
        public double PreparationPublishMs => gpu?.PreparationPublishMs ?? 0d;
        /// <summary>
        /// True only on the native-moon path with no camera failure, a supported direction frame,
        /// ready discs, the coherent cycle and moon both on, and a moon texture present; many
        /// branches below switch on it.
        /// </summary>
        public bool CoherentActive => !config.ExternalMoon && !cameraFailed && SkyDirectionFrame.Supported &&
            discs.Ready && config.CoherentCycle.Value && config.Moon.Value && textures != null && textures.Moon;
        public bool CameraFailed => cameraFailed;
        /// <summary>
        /// Callers get a default frame whenever coherent rendering is inactive.
        /// </summary>
        public EclipseMath.Frame Eclipse => CoherentActive ? celestial : default(EclipseMath.Frame);
        public Matrix4x4 FieldRotation => gpu?.Rotation ?? Matrix4x4.identity;
        /// <summary>
        /// Runs from 0 to 1 toward a local blood moon; moved only in Update.
        /// </summary>
        public float BloodBlend { get; private set; }
        /// <summary>
        /// Builds the helper renderers and registers the camera callbacks, giving ShaftPolicy to
        /// the shaft patch as its callback; Dispose removes the callbacks again.
        /// </summary>
        public SkyRenderer(Settings c, GameApi a, Action<string> l, SkyDiagnostics diagnostic = null)
        {
            diagnostics = diagnostic; config = c; api = a; log = l;
            aurora = new NativeAurora(c, a, l);
            externalMoon = new ExternalMoon(c);
            discs = new CelestialDiscs(c);
            sunShafts = new SunShaftsPatch(ShaftPolicy, l);
            config.LunarShaftAvailable = sunShafts.Supported;
            Camera.onPreCull += BeforeCamera; Camera.onPostRender += AfterCamera;
        }

        private readonly Settings config; private readonly GameApi api; private readonly Action<string> log;
        private readonly SkyDiagnostics diagnostics;
        private readonly SunShaftsPatch sunShafts;
        private readonly NativeAurora aurora;
        private readonly ExternalMoon externalMoon;
        /// <summary>
        /// gpuAttempted limits GPU sky creation to one attempt per texture set; SetTextures resets
        /// it.
        /// </summary>
        private SkyTextures textures; private GpuSky gpu; private bool gpuAttempted;
        private SkyState state; private CelestialDiscs discs; private bool warnedDiscs; private bool cameraFailed; private Cubemap darkSky;
        private float starVisibility;
        private EclipseMath.Frame celestial;
        private NativeHorizon nativeHorizon;
        private Camera referenceCamera;
        /// <summary>
        /// pruneAt is the unscaled time of the next sweep for destroyed cameras.
        /// </summary>
        private bool warned; private bool warnedDayControls; private float pruneAt;
        /// <summary>
        /// Returns shaft suppression for night and blood-moon states, or 0 when any prerequisite is
        /// missing or the skybox lacks the star and moon properties. When the hour is unknown, NaN
        /// is passed as the day fraction.
        /// </summary>
        private float BloodShaftBlend(Camera camera)
        {
            if (cameraFailed || !config.Enabled.Value || (!config.Moon.Value && !config.Stars.Value) || state == null || textures == null || !textures.Ready || !textures.Moon ||
                !api.InWorld || !api.HasPlayer || !camera || camera.cameraType != CameraType.Game) return 0f;
            Material material = RenderSettings.skybox;
            if (!material || !material.HasProperty("_StarFieldTex") || !material.HasProperty("_MoonTex")) return 0f;
            return (float)SkyMath.NightShaftSuppression(api.TryDayFraction(out double fraction) ? fraction : double.NaN,
                BloodBlend, celestial.Dimming);
        }
        /// <summary>
        /// A new texture set clears the command buffers, drops the GPU sky and resets gpuAttempted,
        /// so the next Update rebuilds the GPU sky for the new textures; passing the same instance
        /// does nothing.
        /// </summary>
        public void SetTextures(SkyTextures t) { if (ReferenceEquals(textures, t)) return; ClearPasses(); gpu?.Dispose(); gpu = null; gpuAttempted = false; textures = t; }
        /// <summary>
        /// Runs once per frame and sets the fields the camera callbacks read later: horizon shift,
        /// blood blend, star visibility and the celestial frame. Leftover frames are restored and
        /// buffers cleared before the GPU or fallback star path runs.
        /// </summary>
        public void Update(SkyState s)
        {
            // Altitude is observer dependent; the shift stays zero outside Altitude mode or without a reference camera.
            config.HorizonShift = 0f; config.HorizonNativeSupported = false;
            if (s != null && config.HorizonMode.Value == "Altitude")
            {
                // Falls back to Camera.main whenever the cached reference camera is gone or
                // inactive.
                if (!referenceCamera || !referenceCamera.isActiveAndEnabled) referenceCamera = Camera.main;
                if (referenceCamera && api.TryWaterLevel(out float waterY)) config.HorizonShift = (float)HorizonPresentation.Shift(
                    "Altitude", referenceCamera.transform.position.y, waterY,
                    config.HorizonMaxDip.Value, config.HorizonResponseHeight.Value);
            }
            config.ObservedMoonAltitude = float.NaN;
            // Frames not popped by AfterCamera are unwound here, so a clone left as the skybox is
            // put back before new work starts.
            RestoreFrames(); ClearPasses();
            externalMoon.Tick();
            config.LunarShaftAvailable = sunShafts.MoonSupported;
            if (s == null) aurora.Dispose();
            else if (!config.ExternalMoon && discs.Ready && config.CoherentCycle.Value) discs.UpdateSurface();
            state = s; starVisibility = s == null ? 0f : api.StarVisibility(config.EffectiveTwilight);
            // Every 5 seconds of unscaled time, aurora data is pruned and materials of destroyed
            // cameras are destroyed; ToArray takes the keys first so the dictionary is not changed
            // while it is being enumerated.
            if (Time.unscaledTime >= pruneAt) { pruneAt = Time.unscaledTime + 5f; aurora.Prune(); foreach (Camera c in materials.Keys.Where(c => !c).ToArray()) { if (materials[c]) UnityEngine.Object.Destroy(materials[c]); materials.Remove(c); } }
            // The target is 1 only for a local blood moon on the native-moon path.
            float target = config.ExternalMoon || s == null || !SkyMath.LocalBloodMoon(s.blood, s.night, config.LocalBloodEnabled.Value) ? 0f : 1f;
            // Moves at 1/fade per second with fade at least 0.5 s; with fade 2 and a 0.016 s frame
            // it moves 0.008, reaching full strength after 2 s. A null state sets it straight to
            // 0.
            BloodBlend = s == null ? 0f : Mathf.MoveTowards(BloodBlend, target, Time.unscaledDeltaTime / Mathf.Max(0.5f, s.fade));
            if (cameraFailed || textures == null || !textures.Ready || s == null) return;
            double phase = s.Phase;
            // An unknown hour builds the frame with day fraction 0 and skips the observed moon
            // altitude.
            bool hourKnown = api.TryDayFraction(out double dayFraction);
            celestial = config.CelestialFrame(s, hourKnown ? dayFraction : 0, BloodBlend, CoherentActive);
            if (CoherentActive && hourKnown)
                config.ObservedMoonAltitude = (float)(Math.Asin(SkyMath.Clamp(celestial.Moon.y, -1, 1)) / SkyMath.Deg);
            // An eclipse can raise star visibility above the twilight value but never lower it.
            starVisibility = Mathf.Max(starVisibility, (float)EclipseMath.StarReveal(celestial.SolarCoverage, config.EclipseSkyFloor.Value));
            if (!config.ExternalMoon && textures.Moon) textures.UpdateMoon(phase, BloodBlend, celestial, config.MoonStyle.Value, config.MoonDetail.Value);
            // GPU sky creation is tried once; a failure is logged and leaves gpu null, which
            // selects the static catalogue path below.
            if (config.Gpu.Value && !gpuAttempted) { gpuAttempted = true;
                try { gpu = new GpuSky(config, config.ActiveQuality, log); log($"Direct spherical sky initialized: {config.ActiveQuality}; Moon {config.AppliedGraphics.Moon} px; no intermediate cubemap."); }
                catch (Exception ex) { log($"Direct sky initialization failed: {ex.GetBaseException().Message}"); }
                if (gpu == null) log("GPU sky unavailable; static catalogue fallback active."); }
            // Any exception during the GPU update disposes the GPU sky for good, until SetTextures
            // resets the attempt.
            if (gpu != null && config.Stars.Value) try
            { SetParticleMoonMask(); gpu.Update(s, BloodBlend, starVisibility); }
            catch (Exception ex) { gpu.Dispose(); gpu = null; log($"GPU sky failed; static catalogue fallback: {ex.GetBaseException().Message}"); }
            // Without a GPU sky, meteors run through the static textures and show only at night,
            // with stars and meteors on and stars visible.
            if (gpu == null)
                textures.UpdateMeteor(s.worldSeconds, CelestialDetail.MeteorRate(s.rate, config.MeteorDensity.Value),
                    config.Meteors.Value && config.Stars.Value && s.night && starVisibility > 0f, starVisibility, config.SkyGain.Value);
        }
        /// <summary>
        /// Wraps the real work so that any exception switches camera rendering off for good,
        /// unwinds frames, clears buffers and logs. The diagnostics operation label is put back in
        /// finally, so an outer caller sees its own value again.
        /// </summary>
        private void BeforeCamera(Camera camera)
        {
            if (cameraFailed) return;
            long frameTicks = diagnostics?.BeginCamera() ?? 0L;
            string priorOperation = RotationDiagnostics.Operation;
            RotationDiagnostics.Operation = "Prepare celestial camera pass";
            try { BeforeCameraCore(camera); }
            catch (Exception ex) { cameraFailed = true; RestoreFrames(); ClearPasses(); log("AstralSkies camera rendering disabled after an error; original sky restored. Restart after checking LogOutput.log: " + ex.GetBaseException()); }
            finally { RotationDiagnostics.Operation = priorOperation; diagnostics?.EndCamera(frameTicks); }
        }
        private void BeforeCameraCore(Camera camera)
        {
            // Only game and reflection cameras, with a player present, get the replacement sky.
            if (!config.Enabled.Value || textures == null || !textures.Ready || state == null || !api.HasPlayer || !camera) return;
            if (camera.cameraType != CameraType.Game && camera.cameraType != CameraType.Reflection) return;
            Material source = RenderSettings.skybox; if (!source) return;
            // Nested surfaces can expose our temporary applied material; never recursively clone a clone.
            Material original = frames.Count > 0 && ReferenceEquals(source, frames.Peek().applied) ? frames.Peek().source : source;
            // Only the procedural sky shader with both the star and moon properties is handled;
            // anything else logs one warning and leaves the sky untouched.
            if (!original.shader || original.shader.name != "Custom/SkyboxProcedural" || !original.HasProperty("_StarFieldTex") || !original.HasProperty("_MoonTex"))
            { if (!warned) { warned = true; log($"Unsupported sky shader {(original.shader ? original.shader.name : "none")}. Original sky preserved; check other sky replacement mods."); } return; }
            // The clone is rebuilt when it is missing, destroyed, or made from a different shader.
            if (!materials.TryGetValue(camera, out Material material) || !material || material.shader != original.shader)
            {
                if (material) UnityEngine.Object.Destroy(material);
                material = new Material(original) { name = "AstralSkies camera sky", hideFlags = HideFlags.HideAndDontSave };
                materials[camera] = material;
            }
            // Rebase each frame on the original material.
            material.CopyPropertiesFromMaterial(original);
            if (config.Stars.Value)
            {
                // Black out the static star cubemap when stars are invisible or the GPU sky draws them.
                if (!darkSky) { darkSky = new Cubemap(1, TextureFormat.RGBA32, false) { name = "AstralSkies daylight blackout", hideFlags = HideFlags.HideAndDontSave }; for (int f = 0; f < 6; f++) darkSky.SetPixel((CubemapFace)f, 0, 0, Color.black); darkSky.Apply(false, true); }
                material.SetTexture("_StarFieldTex", starVisibility > 0f && gpu == null ? textures.Stars : darkSky);
                material.SetVector("_StarFieldTex_HDR", new Vector4(1f, 1f, 0f, 0f));
                // Exposure is scaled from the original on every frame, so the multiplier never
                // compounds.
                if (material.HasProperty("_StarExposure")) material.SetFloat("_StarExposure", original.GetFloat("_StarExposure") * config.StarBrightness.Value);
            }
            // Redden and resize the native moon during a local blood moon.
            if (!config.ExternalMoon && config.Moon.Value && !CoherentActive && BloodBlend > 0f)
            {
                // Green and blue drop to 28% and 9.5% of the original, and the colour lerps toward
                // that by blend times red strength; at blend 1 and strength 0.5, green ends at 64%
                // of the original.
                if (material.HasProperty("_MoonColor")) { Color moonColor = original.GetColor("_MoonColor"); Color red = new Color(moonColor.r, moonColor.g * 0.28f, moonColor.b * 0.095f, moonColor.a); material.SetColor("_MoonColor", Color.Lerp(moonColor, red, BloodBlend * config.RedStrength.Value)); }
                if (material.HasProperty("_MoonSize")) material.SetFloat("_MoonSize", original.GetFloat("_MoonSize") * (float)NativeMoonMath.RaidScale(config.EffectiveMoonDiameter, config.LocalBloodSize.Value, BloodBlend));
            }
            AtmosphereFrame atmosphere = new AtmosphereFrame();
            // The replacement source is original + local settings, not original + upstream downstream mutation.
            NativeAurora.Frame priorAurora = frames.Count > 0 ? frames.Peek().aurora : null;
            NativeHorizon.Frame priorHorizon = frames.Count > 0 ? frames.Peek().horizon : null;
            // previous holds the skybox that was current, possibly an outer camera's clone, so
            // AfterCamera restores exactly that; source is the unwrapped original.
            var frame = new Frame { camera = camera, previous = source, source = original, applied = material, atmosphere = atmosphere };
            frames.Push(frame);
            // Aurora changes start after the push and chain onto the outer frame's aurora state.
            frame.aurora = aurora.Begin(camera, original, priorAurora, material);
            float copper = config.CopperAtmosphere.Value ? BloodBlend * config.CopperStrength.Value : 0f;
            bool hourKnown = api.TryDayFraction(out double dayFraction);
            bool coherentDiscRendered = false;
            Vector3? discDirection = null;
            // The buffer is attached to the camera only on first use and reused afterwards.
            if (!buffers.TryGetValue(camera, out CommandBuffer pass)) { pass = new CommandBuffer { name = "AstralSkies spherical sky and discs" }; buffers[camera] = pass; camera.AddCommandBuffer(CameraEvent.AfterSkybox, pass); }
            pass.Clear();
            // Discs and stars share one non-translational pass at infinite depth.
            Matrix4x4 projection = camera.projectionMatrix;
            // Copying the w row into the z row makes clip z equal w, so every vertex lands on the
            // far plane after the divide.
            Matrix4x4 planarProjection = projection; planarProjection.SetRow(2, projection.GetRow(3));
            // Zeroing the translation keeps the camera at the origin, so discs and stars hold
            // their sky positions however the camera moves.
            Matrix4x4 planarView = camera.worldToCameraMatrix; planarView.SetColumn(3, new Vector4(0, 0, 0, 1));
            pass.SetViewProjectionMatrices(planarView, planarProjection);
            // Horizon shifting needs coherent rendering and shader support; an invalid horizon
            // frame clears the support flag for this frame.
            config.HorizonNativeSupported = CoherentActive && NativeHorizon.Supported(material);
            if (config.HorizonShift > 0f && config.HorizonNativeSupported)
            {
                nativeHorizon ??= new NativeHorizon();
                frame.horizon = new NativeHorizon.Frame(priorHorizon);
                if (frame.horizon.valid) nativeHorizon.Draw(pass, material, config.HorizonShift, frame.horizon);
                else config.HorizonNativeSupported = false;
            }
            if (config.Stars.Value) gpu?.Draw(pass, camera);
            DrawLunarAtmosphere(pass, camera);
            // Coherent discs are drawn only when the hour is known; on success the native moon
            // colour is cleared and the native sun disc is hidden.
            if (hourKnown && CoherentActive)
            {
                if (discs.Draw(pass, camera, textures, state, BloodBlend, dayFraction, celestial))
                {
                    coherentDiscRendered = true;
                    material.SetColor("_MoonColor", Color.clear);
                    // Hide the native sun disk behind the coherent discs.
                    if (original.shader.name == "Custom/SkyboxProcedural" && original.HasProperty("_AuroraA"))
                    {
                        // The sun is shrunk almost to nothing instead of removed, and the
                        // original's no-disc keyword is kept when it had one; otherwise the simple
                        // disc is used unless high quality is already on.
                        material.SetFloat("_SunSize", 0.000001f); material.DisableKeyword("_SUNDISK_NONE");
                        if (original.IsKeywordEnabled("_SUNDISK_NONE")) material.EnableKeyword("_SUNDISK_NONE");
                        else if (!material.IsKeywordEnabled("_SUNDISK_HIGH_QUALITY")) material.EnableKeyword("_SUNDISK_SIMPLE");
                    }
                    else { material.SetFloat("_SunDisk", 0f); material.DisableKeyword("_SUNDISK_SIMPLE"); material.DisableKeyword("_SUNDISK_HIGH_QUALITY"); material.EnableKeyword("_SUNDISK_NONE"); }
                    if (state.night) SolarLunar.BloodPhase(state.Phase, BloodBlend);
                    // Uses the moon at night and the sun by day, and keeps the direction only when
                    // it is above the horizon, for the atmosphere pass.
                    Vector3 sky = CelestialDiscs.Calibrated(state.night ? celestial.Moon : celestial.Sun, config.NorthYaw.Value);
                    if (sky.y > 0f) discDirection = sky;
                    // AfterCamera restores the directions together with the other parts of the
                    // frame.
                    frame.directions = new SkyDirectionFrame(
                        CelestialDiscs.Calibrated(celestial.Sun, config.NorthYaw.Value), discDirection);
                }
                else if (!warnedDiscs) { warnedDiscs = true; log("Coherent discs unavailable; native Sun/Moon retained."); }
            }
            // Later effects use the camera's own view matrix again.
            pass.SetViewProjectionMatrices(camera.worldToCameraMatrix, projection);
            if (hourKnown && config.DaySky.Value)
            {
                if (!warnedDayControls && (!material.HasProperty("_Exposure") || !material.HasProperty("_SkyTint")))
                { warnedDayControls = true; log($"Day sky controls limited by shader {original.shader.name}: exposure={material.HasProperty("_Exposure")}, tint={material.HasProperty("_SkyTint")}. Other sky rendering remains active."); }
                // Sun height from the hour alone; day01 maps heights -0.12..0.213 onto 0..1, so a
                // height of 0 gives 0.36.
                float sun = CelestialDiscs.Direction(dayFraction, 0, state.latitude, config.NorthYaw.Value).y;
                float day01 = Mathf.Clamp01((sun + 0.12f) * 3f);
                // The tint shifts toward cooler channels as day richness rises. Saturation is then
                // scaled around Rec. 709 luminance, and negative channels are clamped to 0.
                if (material.HasProperty("_SkyTint")) { Color skyTint = original.GetColor("_SkyTint"); Color tuned = new Color(skyTint.r * 0.88f, skyTint.g * 0.98f, skyTint.b * 1.08f, skyTint.a); Color color = Color.Lerp(skyTint, tuned, day01 * config.DayRichness.Value); float gray = 0.2126f * color.r + 0.7152f * color.g + 0.0722f * color.b; float saturation = Mathf.Lerp(1f, config.DaySaturation.Value, day01); material.SetColor("_SkyTint", new Color(Mathf.Max(0, gray+(color.r-gray)*saturation), Mathf.Max(0, gray+(color.g-gray)*saturation), Mathf.Max(0, gray+(color.b-gray)*saturation), color.a)); }
                if (material.HasProperty("_Exposure")) material.SetFloat("_Exposure", original.GetFloat("_Exposure") * Mathf.Lerp(1f, config.DayBrightness.Value, day01));
                if (material.HasProperty("_AtmosphereThickness")) material.SetFloat("_AtmosphereThickness", original.GetFloat("_AtmosphereThickness") * (1f + 0.10f * config.DayRichness.Value * day01));
                // The sun size setting applies only to the native sun disc, not when coherent
                // discs have replaced it.
                if (!config.ExternalMoon && !coherentDiscRendered && material.HasProperty("_SunSize")) material.SetFloat("_SunSize", original.GetFloat("_SunSize") * config.SunSize.Value);
            }
            // The copper tint stacks on the sky and ground colours as already adjusted above.
            if (copper > 0)
                foreach (string property in new[] { "_SkyTint", "_GroundColor" })
                    if (material.HasProperty(property))
                        material.SetColor(property, AtmosphereFrame.CopperTint(material.GetColor(property), copper));
            // Eclipse dimming and then raid dimming multiply the current exposure, so both
            // compound with the day brightness factor.
            float eclipseDim = coherentDiscRendered ? (float)celestial.Dimming : 0;
            if (eclipseDim > 0 && material.HasProperty("_Exposure")) material.SetFloat("_Exposure",
                material.GetFloat("_Exposure") * Mathf.Lerp(1f, config.EclipseSkyFloor.Value, eclipseDim));
            float raidDim = BloodBlend * config.BloodDarkening.Value;
            if (raidDim > 0 && material.HasProperty("_Exposure")) material.SetFloat("_Exposure",
                material.GetFloat("_Exposure") * (float)SkyMath.RaidLightFactor(1, raidDim, SkyMath.RaidSkyFloor));
            // Atmosphere changes are held in the frame's AtmosphereFrame so that AfterCamera can
            // undo them.
            atmosphere.Apply(copper, discDirection, eclipseDim, raidDim, config.EclipseSkyFloor.Value);
            // The clone becomes the global skybox only after every change, and stays until
            // AfterCamera or RestoreFrames.
            RenderSettings.skybox = material;
        }
        /// <summary>
        /// Pops the top frame only if it belongs to this camera and undoes horizon, aurora,
        /// atmosphere and directions. The prior skybox is put back only if the clone is still
        /// assigned.
        /// </summary>
        private void AfterCamera(Camera camera)
        {
            long frameTicks = diagnostics?.BeginCamera() ?? 0L;
            try {
            if (frames.Count == 0 || frames.Peek().camera != camera) return;
            Frame frame = frames.Pop();
            frame.horizon?.Restore();
            frame.aurora?.Restore();
            frame.atmosphere?.Restore(); frame.directions?.Restore();
            if (RenderSettings.skybox == frame.applied) RenderSettings.skybox = frame.previous;
            } finally { diagnostics?.EndCamera(frameTicks); }
        }
        /// <summary>
        /// Unwinds every outstanding frame in stack order with the same steps as AfterCamera; used
        /// on errors, in each Update and in Dispose.
        /// </summary>
        private void RestoreFrames()
        {
            while (frames.Count > 0) { Frame frame = frames.Pop(); frame.horizon?.Restore(); frame.aurora?.Restore(); frame.atmosphere?.Restore(); frame.directions?.Restore(); if (RenderSettings.skybox == frame.applied) RenderSettings.skybox = frame.previous; }
        }
        /// <summary>
        /// Empties every buffer so no stale draw runs, then releases the buffers of destroyed
        /// cameras.
        /// </summary>
        private void ClearPasses() {
            foreach (KeyValuePair<Camera, CommandBuffer> entry in buffers) entry.Value.Clear();
            foreach (Camera camera in buffers.Keys.Where(c => !c).ToArray()) { buffers[camera].Release(); buffers.Remove(camera); }
        }
        /// <summary>
        /// Unhooks the callbacks before unwinding frames, so no new frame is pushed during
        /// teardown. It then destroys the clones, detaches buffers from live cameras and disposes
        /// the helpers.
        /// </summary>
        public void Dispose()
        {
            sunShafts.Dispose();
            Camera.onPreCull -= BeforeCamera;
            Camera.onPostRender -= AfterCamera;
            RestoreFrames();
            foreach (Material material in materials.Values) if (material) UnityEngine.Object.Destroy(material);
            foreach (KeyValuePair<Camera, CommandBuffer> entry in buffers) { if (entry.Key) entry.Key.RemoveCommandBuffer(CameraEvent.AfterSkybox, entry.Value); entry.Value.Release(); }
            buffers.Clear(); materials.Clear(); aurora.Dispose();
            nativeHorizon?.Dispose();
            discs?.Dispose(); lunarAtmosphere?.Dispose();
            if (darkSky) UnityEngine.Object.Destroy(darkSky); darkSky = null;
            gpu?.Dispose(); gpu = null; textures = null; state = null;
        }

        /// <summary>
        /// Holds what is needed to undo one camera's changes: previous is the skybox to restore,
        /// and applied is the clone to compare against.
        /// </summary>
        private sealed class Frame {
            public Camera camera; public Material previous, source, applied; public AtmosphereFrame atmosphere; public NativeAurora.Frame aurora; public NativeHorizon.Frame horizon; public SkyDirectionFrame? directions;
        }
    }
    /// <summary>
    /// Parses and checks "#" plus six-hex-digit colour strings from settings.
    /// </summary>
    internal static class VisualColor
    {
        internal static bool Valid(string text) =>
            text != null && text.Length == 7 && text[0] == '#' &&
            uint.TryParse(text.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _);
        internal static Color Parse(string text, Color fallback)
        {
            if (text == null || text.Length != 7 || text[0] != '#' ||
                !uint.TryParse(text.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgb))
                return fallback;
            // "#FF8000" gives (1, 0.502, 0); in linear colour space, that sRGB value is converted
            // to linear before it is returned.
            Color color = new Color(((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f);
            return QualitySettings.activeColorSpace == ColorSpace.Linear ? color.linear : color;
        }
    }
}

/*
 * Hosts the sky mod's per-frame driver plus small helpers for presets, reticle hit radii and
 * rotation checks. Awake builds settings, server sync, global control and storm wind on every
 * machine, and builds the renderer, visibility, menu, options and observer only when a graphics
 * device exists. Update advances input, sync and the console. LateUpdate turns the synced or
 * previewed SkyState into textures and renderer input, and tracks eclipse and blood-moon
 * transitions for logs and banners. OnGUI then reads the displayState that LateUpdate stored. The
 * Enable, Disable and Destroy callbacks tear down and rebuild the same objects in matching order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace AstralSkies
{
    /// <summary>
    /// The execution order of -10000 makes Unity run this component's callbacks ahead of components
    /// with a higher order value. That way sync and input are advanced before most other scripts
    /// read them in a frame.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [DefaultExecutionOrder(-10000)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.ellavex.astralskies";
        public const string Name = "Astral Skies";
        public const string Version = "0.5.9";

        private GameApi api;
        private Settings settings;
        private SkySync sync;
        private SkyRenderer renderer;
        private SkyTextures textures;
        /// <summary>
        /// Handle of the running texture-generation coroutine, or null when none is running, so
        /// ReleaseTextures can stop it before disposing the textures.
        /// </summary>
        private Coroutine generation;
        private SkyVisibility visibility;
        private MenuInput menuInput;
        private SkyOptionsUI options;
        private readonly SkyPreview preview = new SkyPreview();
        /// <summary>
        /// State chosen by the last LateUpdate and read by OnGUI for banners and the menu. It is
        /// null whenever nothing is drawn.
        /// </summary>
        private SkyState displayState;
        /// <summary>
        /// True when the graphics device type is Null. Every client-only field then stays null, and
        /// LateUpdate and OnGUI return at once.
        /// </summary>
        private bool headless;
        /// <summary>
        /// Key of the loaded textures. A change in quality revision, seed or latitude discards them
        /// and starts a new generation.
        /// </summary>
        private int activeQualityRevision;
        private int activeSeed;
        private float activeLatitude;
        /// <summary>
        /// blood is the last logged global blood signal. reported becomes true once the ready
        /// message is logged for the current texture set and is cleared by ReleaseTextures.
        /// </summary>
        private bool blood, reported;
        /// <summary>
        /// localBlood is the last result of LocalBloodMoon. raidNoticePending holds the raid banner
        /// back until textures are ready.
        /// </summary>
        private bool localBlood, raidNoticePending;
        private string lastRaid;
        /// <summary>
        /// Values as of the last raid status log line. Any difference triggers a new line.
        /// </summary>
        private bool lastNight, lastSynced, lastLocalBlood;
        private bool raidStatusLogged;
        /// <summary>
        /// Deadlines in unscaled seconds for the raid banner, the next error log and the eclipse
        /// banner.
        /// </summary>
        private float noticeUntil, errorAfter, eclipseNoticeUntil;
        /// <summary>
        /// Eclipse kind is 0 for none, 1 for solar and 2 for lunar. eclipseNoticeKind keeps the
        /// kind that started the current banner.
        /// </summary>
        private int eclipseKind, eclipseNoticeKind;
        /// <summary>
        /// Solar coverage band from 0 to 3, logged only when it changes.
        /// </summary>
        private int solarStage;
        private bool generationFailed;
        private GUIStyle noticeStyle;
        private SkyObserver observer;
        private RotationDiagnostics rotationDiagnostics;
        private StormSea stormSea;
        private SkyConsole skyConsole;
        private SkyGlobalControl globalControl;

        void Awake()
        {
            MenuFonts.Warn = delegate(string s) { Logger.LogWarning(s); };
            Translations.Refresh();
            settings = new Settings(Config);
            api = new GameApi();
            sync = new SkySync(api, settings, delegate(string s) { Logger.LogInfo(s); });
            globalControl = new SkyGlobalControl(api, sync, delegate(string s) { Logger.LogInfo(s); });
            stormSea = new StormSea(api, delegate(string s) { Logger.LogWarning(s); });
            // A Null graphics device means no rendering happens. Everything visual is skipped and
            // only sync, global control and storm wind run.
            headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            if (!headless) CreateConsole();
            // Validate returns an empty string when every check passes. Any other text is logged
            // once as a warning.
            string compatibility = api.Validate();
            if (compatibility.Length > 0) Logger.LogWarning("Game API compatibility check: " + compatibility + ". Affected features fail closed.");
            if (!headless)
            {
                rotationDiagnostics = new RotationDiagnostics(delegate(string s) { Logger.LogWarning(s); });
                renderer = new SkyRenderer(settings, api, delegate(string s) { Logger.LogWarning(s); });
                visibility = new SkyVisibility(settings, api, delegate(string s) { Logger.LogInfo(s); });
            }
            // Menu, options and observer are created only here, so OnEnable never rebuilds them
            // after OnDisable.
            if (!headless)
            {
                menuInput = new MenuInput(api, delegate(string s) { Logger.LogInfo(s); });
                options = new SkyOptionsUI(settings, api);
                observer = new SkyObserver(settings, api);
            }
            Logger.LogInfo(Name + " " + Version + " loaded. " + (headless ? "Headless server: synchronization and optional native storm wind." : "Client: native sky shader with BSC5P stars and NASA lunar assets."));
        }

        /// <summary>
        /// Runs every frame, including headless. Any exception resets menu input and goes through
        /// the throttled Report, so one failing frame does not stop later frames.
        /// </summary>
        void Update()
        {
            try
            {
                if (!headless)
                {
                    Translations.Refresh();
                    if (menuInput != null) menuInput.Tick();
                    // While the menu is closed, option interactions are stopped every frame. A
                    // drag or repeat cannot then continue behind a closed menu.
                    if (menuInput == null || !menuInput.Open) { if (options != null) options.StopInteractions(); }
                }
                sync.Update();
                if (globalControl != null) globalControl.Update();
                // sync.Current() can be null, since LateUpdate falls back on it with ??. StormSea
                // receives that value as is.
                if (stormSea != null) stormSea.Tick(sync.Current());
                if (skyConsole != null) skyConsole.Tick();
                // An active preview ends as soon as the console is absent or no longer permits it.
                if (preview.Kind != 0 && (skyConsole == null || !skyConsole.Permitted)) preview.Stop();
            }
            catch (Exception e) { if (menuInput != null) menuInput.Reset(); Report(e); }
        }

        /// <summary>
        /// Runs after every Update of the frame, so sync.Current() already holds this frame's
        /// state. KeepCursor sits outside the try, so the cursor is still handled when the sky code
        /// throws.
        /// </summary>
        void LateUpdate()
        {
            if (headless) return;
            if (menuInput != null) menuInput.KeepCursor();
            try
            {
                visibility.Update();
                // Leaving the world, losing the player or turning the mod off resets every
                // per-session flag and deadline and frees the textures. Re-entering then starts
                // with a fresh generation and fresh notices.
                if (!settings.Enabled.Value || !api.InWorld || !api.HasPlayer)
                {
                    preview.Stop();
                    displayState = null;
                    if (observer != null) observer.Reset();
                    renderer.Update(null);
                    ReleaseTextures();
                    blood = false;
                    localBlood = false;
                    raidNoticePending = false;
                    raidStatusLogged = false;
                    noticeUntil = 0f;
                    eclipseKind = 0;
                    solarStage = 0;
                    eclipseNoticeUntil = 0f;
                    return;
                }
                // Interactive eclipses need console permission, the Moon and the coherent cycle.
                // For preview kind 3 the local blood setting decides; for all other kinds the
                // Eclipses setting decides.
                bool interactiveEclipses = skyConsole != null && skyConsole.Permitted && settings.Moon.Value
                    && settings.CoherentCycle.Value && (preview.Kind == 3 ? settings.LocalBloodEnabled.Value : settings.Eclipses.Value);
                // The preview overlays the synced state; a null result means nothing is drawn this
                // frame. The banner and raid flags are cleared, but the textures are kept.
                SkyState state = preview.Apply(sync.Current(), Time.unscaledTime, api.Instance("ZNet"), interactiveEclipses);
                displayState = state;
                if (state == null)
                {
                    if (observer != null) observer.Reset();
                    renderer.Update(null);
                    localBlood = false; raidNoticePending = false; noticeUntil = 0f;
                    return;
                }
                // Latitude is compared exactly as a float, so any change, however small, rebuilds
                // the textures. For example, a new QualityRevision with the same seed still
                // regenerates everything.
                if (textures == null || activeSeed != state.seed || activeLatitude != state.latitude ||
                    activeQualityRevision != settings.QualityRevision)
                {
                    ReleaseTextures();
                    activeSeed = state.seed;
                    activeLatitude = state.latitude;
                    activeQualityRevision = settings.QualityRevision;
                    // QualityLoading stays true until the ready message below clears it, after
                    // textures.Ready turns true.
                    settings.ActiveQuality = settings.Quality.Value;
                    settings.QualityLoading = true;
                    // Resolution is capped at 1024, so an effective resolution of 2048 builds
                    // 1024-pixel textures.
                    textures = new SkyTextures(Math.Min(1024, settings.EffectiveResolution), activeSeed, activeLatitude, settings.EffectiveMoon);
                    renderer.SetTextures(textures);
                    // The coroutine spreads generation over frames, and renderer.Update keeps
                    // running on the partly built textures in the meantime.
                    generation = StartCoroutine(GenerateTextures());
                }
                renderer.Update(state);
                EclipseMath.Frame eclipse = renderer.Eclipse;
                // Coverage bands: 0.999 or more gives 3, 0.9 or more gives 2, above 0.01 gives 1,
                // otherwise 0. For example, 0.95 gives stage 2, and exactly 0.01 gives 0.
                int stage = eclipse.SolarCoverage >= 0.999 ? 3 : eclipse.SolarCoverage >= 0.9 ? 2 :
                    eclipse.SolarCoverage > 0.01 ? 1 : 0;
                if (stage != solarStage)
                {
                    solarStage = stage;
                    // Altitudes come from asin of each direction's y component, clamped to [-1, 1]
                    // against rounding. Dividing by pi/180 turns radians into degrees, and
                    // diameters are twice the radii.
                    Logger.LogInfo(string.Format(CultureInfo.InvariantCulture,
                        "Solar eclipse geometry: stage={0}; coverage={1:F3}%; phase={2:F5}; Sun altitude={3:F2} deg; Moon altitude={4:F2} deg; angular diameters={5:F3}/{6:F3} deg.",
                        stage, 100.0 * eclipse.SolarCoverage, state.Phase, Math.Asin(SkyMath.Clamp(eclipse.Sun.y, -1.0, 1.0)) / 0.017453292519943295,
                        Math.Asin(SkyMath.Clamp(eclipse.Moon.y, -1.0, 1.0)) / 0.017453292519943295, 2.0 * eclipse.SunRadius / 0.017453292519943295, 2.0 * eclipse.MoonRadius / 0.017453292519943295));
                }
                // Solar coverage takes precedence, so a frame with both solar and lunar coverage
                // counts as solar.
                int kind = eclipse.SolarCoverage > 0.01 ? 1 : eclipse.LunarCoverage > 0.01 ? 2 : 0;
                // The banner starts on any change to a nonzero kind, including a direct switch
                // from solar to lunar. A return to 0 lets the current banner run out.
                if (kind != eclipseKind)
                {
                    eclipseKind = kind;
                    if (kind > 0)
                    {
                        eclipseNoticeKind = kind;
                        eclipseNoticeUntil = Time.unscaledTime + 6f;
                        Logger.LogInfo(kind == 1 ? "Visible solar eclipse started." : "Visible lunar eclipse started.");
                    }
                }
                if (observer != null) observer.Tick(state, renderer.GpuActive, menuInput != null && menuInput.Open, renderer.CoherentActive, renderer.BloodBlend, renderer.FieldRotation);
                renderer.SetGuideFocus(observer == null ? -1 : observer.FocusedGuide, observer == null ? 0f : observer.GuideFocus);
                // Raid logic reads the synced state when there is one, so a preview does not fake
                // or hide the server's blood signal.
                SkyState remote = sync.Current() ?? state;
                bool localState = SkyMath.LocalBloodMoon(remote.blood, remote.night, settings.LocalBloodEnabled.Value);
                // Entering local blood marks the banner pending rather than showing it. Leaving
                // local blood hides it at once.
                if (localState != localBlood)
                {
                    localBlood = localState;
                    raidNoticePending = localState;
                    if (!localState) noticeUntil = 0f;
                }
                // textures is not null here, because the rebuild above runs whenever it is
                // missing. The seven-second banner starts only once the sky can draw.
                if (raidNoticePending && textures.Ready)
                {
                    noticeUntil = Time.unscaledTime + 7f;
                    raidNoticePending = false;
                }
                // The blood comparison uses the previous value, because blood is updated only
                // after this block. A change in the blood signal therefore logs the status line
                // and then the ON/OFF line.
                if (!raidStatusLogged || lastRaid != remote.eventName || lastNight != remote.night || lastSynced != sync.Synced || lastLocalBlood != settings.LocalBloodEnabled.Value || blood != remote.blood)
                {
                    Logger.LogInfo("Raid sky status: event=" + (string.IsNullOrEmpty(remote.eventName) ? "none" : remote.eventName) +
                        "; night=" + remote.night + "; synchronized=" + sync.Synced +
                        "; bloodSignal=" + remote.blood +
                        "; localVisuals=" + settings.LocalBloodEnabled.Value +
                        "; copper=" + settings.CopperAtmosphere.Value + "; copperStrength=" + settings.CopperStrength.Value + "; darkening=" + settings.BloodDarkening.Value + ".");
                    raidStatusLogged = true;
                    lastRaid = remote.eventName; lastNight = remote.night; lastSynced = sync.Synced; lastLocalBlood = settings.LocalBloodEnabled.Value;
                }
                if (remote.blood != blood)
                {
                    blood = remote.blood;
                    // forcedKind 3 is reported as a forced blood moon; any other blood signal is
                    // reported as a raid with its event name.
                    Logger.LogInfo(blood ? (remote.forcedKind == 3 ? "Forced global blood moon ON." : "Global nocturnal raid: blood moon ON (" + remote.eventName + ").") : "Global blood moon OFF.");
                }
                // Logged once per texture set, because ReleaseTextures clears reported.
                if (!reported && textures.Ready)
                {
                    settings.QualityLoading = false;
                    reported = true;
                    Logger.LogInfo("Astronomical sky ready: " + (renderer.GpuActive ? "direct sphere / " + settings.ActiveQuality + " / Moon " + SolarLunar.MoonPixels(settings.ActiveQuality) + " px" : "static CPU fallback") + ". Server sync=" + sync.Synced + ".");
                }
            }
            catch (Exception e) { Report(e); }
        }

        /// <summary>
        /// Steps the generator by hand because C# forbids yield return inside a try block with a
        /// catch clause. Only the MoveNext call sits in the try, so a failure sets generationFailed
        /// for RenderStatus and ends the coroutine.
        /// </summary>
        IEnumerator GenerateTextures()
        {
            // The galaxy gain passed in is the larger of MilkyWay and GalacticGlow.
            IEnumerator g = textures.Generate(Mathf.Max(settings.MilkyWay.Value, settings.GalacticGlow.Value), settings.StarSize.Value, settings.MeteorGain.Value);
            while (true)
            {
                bool next;
                try { next = g.MoveNext(); }
                catch (Exception e) { generationFailed = true; Report(e); yield break; }
                if (!next) break;
                yield return g.Current;
            }
            // A Moon error is not fatal: stars keep running and the game's own Moon stays.
            if (textures != null && textures.MoonError != null)
                Logger.LogWarning("Astronomical stars continue with native Moon: " + textures.MoonError);
            generation = null;
        }

        /// <summary>
        /// At most one error is logged per 30 unscaled seconds, and the rest are dropped. For
        /// example, errors at 10 s and 25 s log only the first, and one at 41 s logs again.
        /// GetBaseException logs the innermost cause.
        /// </summary>
        void Report(Exception e)
        {
            if (Time.unscaledTime < errorAfter) return;
            errorAfter = Time.unscaledTime + 30f;
            Logger.LogError(e.GetBaseException().ToString());
        }

        void OnGUI()
        {
            // OnGUI runs several times per frame. Headless instances and scenes without a player
            // draw nothing.
            if (headless || settings == null || !api.HasPlayer) return;
            if (options != null) options.ReleasePendingRepeat();
            if (menuInput != null && menuInput.Open)
            {
                // ExitGUIException is rethrown because Unity uses it to abort a GUI pass. Any
                // other failure resets menu input and ends this pass with ExitGUI, so layout is
                // not left half drawn.
                try { options.Draw(displayState, delegate { menuInput.Close(); }, RenderStatus(), sync.Synced); }
                catch (ExitGUIException) { throw; }
                catch (Exception e) { menuInput.Reset(); Report(e); GUIUtility.ExitGUI(); }
            }
            if (menuInput == null || !menuInput.Open) { if (observer != null) observer.Draw(); }
            // The raid banner needs no forced state, local blood visuals on, an active local blood
            // moon, the notice setting on and an unexpired deadline.
            bool raid = (displayState == null || displayState.forcedKind == 0) && settings.LocalBloodEnabled.Value && localBlood && settings.Notice.Value && Time.unscaledTime < noticeUntil;
            // Eclipse banners are suppressed during a local blood moon, so the two never compete.
            bool eclipse = settings.Eclipses.Value && settings.EclipseNotice.Value && !localBlood && Time.unscaledTime < eclipseNoticeUntil;
            bool previewing = displayState != null && displayState.previewKind != 0;
            bool forced = displayState != null && displayState.forcedKind != 0;
            if (!settings.Enabled.Value || (!previewing && !forced && !raid && !eclipse)) return;
            // The style is created on first use inside OnGUI, because GUI.skin is only available
            // during GUI calls.
            if (noticeStyle == null) noticeStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = true };
            MenuFonts.Apply(noticeStyle);
            // Font size is 1/54 of the screen height, clamped to 16–30. For example, 1080 px gives
            // 20 and 2160 px gives 40, clamped to 30.
            noticeStyle.fontSize = Mathf.Clamp(Mathf.RoundToInt(Screen.height / 54f), 16, 30);
            Color old = GUI.color;
            // Alpha is the remaining time clamped to 0–1, so each banner fades out over its last
            // second.
            GUI.color = new Color(1f, 0.36f, 0.22f, Mathf.Clamp01((raid ? noticeUntil : eclipseNoticeUntil) - Time.unscaledTime));
            if (!raid) GUI.color = new Color(0.73f, 0.82f, 1f, Mathf.Clamp01(eclipseNoticeUntil - Time.unscaledTime));
            string solarEclipseMessage = eclipseNoticeKind == 1 ? Translations.Get("as_ui_solar_eclipse_the_sun_is_darkening") : Translations.Get("as_ui_lunar_eclipse_the_moon_enters_shadow");
            string text = !raid
                ? solarEclipseMessage
                : (settings.NordicNotice.Value ? Translations.Get("as_ui_hatis_shadow_a_nocturnal_raid_is_in_progress") : Translations.Get("as_ui_blood_moon_a_nocturnal_raid_is_in_progress"));
            // Later assignments win: forced text and colour override preview text and colour,
            // which override raid or eclipse text.
            if (previewing)
            {
                text = Translations.Format("as_preview_banner", new object[] { Translations.Get(SkyPreview.NameKey(displayState.previewKind)), preview.Remaining(Time.unscaledTime) });
                GUI.color = new Color(0.80f, 0.90f, 1f, 1f);
            }
            if (forced)
            {
                // Remaining seconds are rounded up, so 4.2 s shows as 5.
                text = Translations.Format("as_global_banner", new object[] { Translations.Get(SkyPreview.NameKey(displayState.forcedKind)), (int)Math.Ceiling(displayState.forcedSeconds) });
                GUI.color = new Color(0.95f, 0.75f, 0.40f, 1f);
            }
            float width = Screen.width * 0.7f;
            // A box 70 % of the screen wide, centred horizontally at 13 % of the height, tall
            // enough for the wrapped text.
            Rect r = new Rect(Screen.width * 0.15f, Screen.height * 0.13f, width, noticeStyle.CalcHeight(new GUIContent(text), width));
            GUI.Label(r, text, noticeStyle);
            GUI.color = old;
        }

        /// <summary>
        /// The first matching condition wins, so the checks are ordered by priority. For example, a
        /// failed load is reported even when the renderer also has a camera error.
        /// </summary>
        private string RenderStatus()
        {
            if (!settings.Enabled.Value) return Translations.Get("as_ui_local_rendering_disabled");
            if (generationFailed) return Translations.Get("as_ui_loading_failed_see_logoutput_log");
            if (renderer != null && renderer.CameraFailed) return Translations.Get("as_ui_render_error_native_sky_restored_check_logoutput_log");
            if (textures == null || !textures.Ready) return Translations.Get("as_ui_preparing_the_astronomical_sky");
            if (!settings.Stars.Value) return Translations.Get("as_ui_star_field_disabled_planets_and_guides_hidden");
            if (renderer == null || !renderer.GpuActive) return Translations.Get("as_ui_fallback_static_stars_no_planets_or_guides");
            if (textures.MoonError != null) return Translations.Get("as_ui_gpu_sky_active_native_moon_asset_unavailable");
            return Translations.Get("as_ui_direct_spherical_sky") + Translations.Value("quality", settings.ActiveQuality) +
                (renderer.CoherentActive ? Translations.Get("as_ui_coherent_sun_moon") : Translations.Get("as_ui_native_discs"));
        }

        /// <summary>
        /// The coroutine is stopped and the renderer detached before Dispose, so neither touches
        /// freed textures. Clearing reported and generationFailed lets the next set log and report
        /// afresh. A repeated call with nothing loaded only resets the flags.
        /// </summary>
        void ReleaseTextures()
        {
            if (generation != null) { StopCoroutine(generation); generation = null; }
            renderer?.SetTextures(null);
            textures?.Dispose();
            textures = null;
            reported = false;
            generationFailed = false;
        }

        void CreateConsole()
        {
            // Delegates make the console read live values. The renderer check allows for the
            // renderer being null between OnDisable and OnEnable.
            skyConsole = new SkyConsole(api, settings, preview, delegate { return sync.Current(); },
                delegate { return renderer != null && renderer.CoherentActive; },
                delegate(string s) { Logger.LogInfo(s); },
                delegate(string[] words, Action<string> say) { if (globalControl != null) globalControl.Execute(words, say); });
        }

        /// <summary>
        /// Tears down the client objects and global state but keeps settings, api and sync, which
        /// OnEnable needs to rebuild. Menu input is only reset, and options are disposed without
        /// being cleared.
        /// </summary>
        void OnDisable()
        {
            if (skyConsole != null) { skyConsole.Dispose(); skyConsole = null; }
            preview.Stop();
            if (globalControl != null) { globalControl.Dispose(); globalControl = null; }
            sync?.ResetGlobal();
            if (stormSea != null) { stormSea.Dispose(); stormSea = null; }
            if (rotationDiagnostics != null) { rotationDiagnostics.Dispose(); rotationDiagnostics = null; }
            if (visibility != null) { visibility.Dispose(); visibility = null; }
            if (renderer != null) { renderer.Dispose(); renderer = null; }
            ReleaseTextures();
            displayState = null;
            if (observer != null) observer.Reset();
            noticeUntil = 0f;
            if (menuInput != null) menuInput.Reset();
            if (options != null) options.Dispose();
        }

        /// <summary>
        /// On the first enable after Awake everything already exists, so nothing is created. After
        /// OnDisable it recreates global control and storm wind everywhere, and the console,
        /// diagnostics, renderer and visibility on clients.
        /// </summary>
        void OnEnable()
        {
            if (settings != null && globalControl == null)
                globalControl = new SkyGlobalControl(api, sync, delegate(string s) { Logger.LogInfo(s); });
            if (settings != null && stormSea == null)
                stormSea = new StormSea(api, delegate(string s) { Logger.LogWarning(s); });
            if (settings == null || headless || renderer != null) return;
            if (skyConsole == null) CreateConsole();
            rotationDiagnostics = new RotationDiagnostics(delegate(string s) { Logger.LogWarning(s); });
            renderer = new SkyRenderer(settings, api, delegate(string s) { Logger.LogWarning(s); });
            visibility = new SkyVisibility(settings, api, delegate(string s) { Logger.LogInfo(s); });
        }

        /// <summary>
        /// Losing window focus stops option interactions and resets menu input, so nothing keeps
        /// acting on input the window no longer receives.
        /// </summary>
        void OnApplicationFocus(bool focused)
        {
            if (!focused)
            {
                if (options != null) options.StopInteractions();
                if (menuInput != null) menuInput.Reset();
            }
        }
        /// <summary>
        /// Full shutdown: it also saves the configuration, frees the shared fonts and disposes
        /// sync, which OnDisable keeps.
        /// </summary>
        void OnDestroy()
        {
            if (skyConsole != null) { skyConsole.Dispose(); skyConsole = null; }
            preview.Stop();
            if (globalControl != null) { globalControl.Dispose(); globalControl = null; }
            sync?.ResetGlobal();
            if (stormSea != null) { stormSea.Dispose(); stormSea = null; }
            MenuFonts.Dispose();
            if (rotationDiagnostics != null) { rotationDiagnostics.Dispose(); rotationDiagnostics = null; }
            settings?.Save();
            if (menuInput != null) menuInput.Dispose();
            if (options != null) options.Dispose();
            if (visibility != null) visibility.Dispose();
            if (renderer != null) renderer.Dispose();
            ReleaseTextures();
            sync?.Dispose();
        }
    }

    /// <summary>
    /// Fixed table of configuration entries and the values this preset assigns, plus their encoded
    /// form.
    /// </summary>
    internal static class RealisticPreset
    {
        /// <summary>
        /// Each row holds a "section/key" path and its value as text.
        /// </summary>
        internal static readonly string[][] Values = new string[][]
        {
            new[] { "10 - Visual detail/DeepSky", "true" }, new[] { "10 - Visual detail/DeepSkyGain", "1" },
            new[] { "10 - Visual detail/GalacticGlow", "1.3" }, new[] { "10 - Visual detail/GuideGain", "0.4" },
            new[] { "10 - Visual detail/MeteorDensity", "6" }, new[] { "10 - Visual detail/MeteorGain", "2" },
            new[] { "10 - Visual detail/MilkyWayPalette", "Amethyst" }, new[] { "10 - Visual detail/MoonGain", "2" },
            new[] { "10 - Visual detail/PlanetColorStrength", "1.5" }, new[] { "10 - Visual detail/PlanetGain", "3" },
            new[] { "10 - Visual detail/PlanetSize", "1" }, new[] { "10 - Visual detail/SkyGain", "2.4" },
            new[] { "10 - Visual detail/StarSize", "1" }, new[] { "10 - Visual detail/TwilightLength", "1.8" },
            new[] { "11 - Experience/CoherentSunMoon", "true" }, new[] { "11 - Experience/CopperAtmosphere", "true" }, new[] { "11 - Experience/CopperStrength", "0.3" },
            new[] { "11 - Experience/DayRichness", "0.45" }, new[] { "11 - Experience/DaySky", "true" },
            new[] { "11 - Experience/GuideAnchorsOnly", "false" }, new[] { "11 - Experience/GuideHighlight", "true" },
            new[] { "11 - Experience/GuideIdleOpacity", "0.25" }, new[] { "11 - Experience/GuideNames", "true" },
            new[] { "11 - Experience/IdentifyAtReticle", "true" }, new[] { "11 - Experience/SummerTriangle", "true" },
            new[] { "11 - Experience/TwilightWarmth", "1" }, new[] { "12 - Discs/BloodMoonDiameter", "30" },
            new[] { "12 - Discs/LinkMoonToSun", "false" }, new[] { "12 - Discs/MoonDiameter", "15" },
            new[] { "12 - Discs/MoonSunRatio", "1.1" }, new[] { "12 - Discs/SunDiameter", "6.2" },
            new[] { "12 - Discs/SunHalo", "10" }, new[] { "13 - Day sky/Brightness", "0.6" },
            new[] { "13 - Day sky/Saturation", "2" }, new[] { "15 - Eclipses/Enabled", "true" },
            new[] { "15 - Eclipses/SharedDiameter", "10" }, new[] { "15 - Eclipses/ShowNotice", "true" },
            new[] { "16 - Galaxy/BackgroundStars", "2" }, new[] { "16 - Galaxy/Contrast", "2.45" },
            new[] { "16 - Galaxy/Particles", "true" }, new[] { "16 - Galaxy/ParticleStrength", "5" },
            new[] { "16 - Galaxy/Radiance", "1.8" }, new[] { "16 - Galaxy/Saturation", "0.7" },
            new[] { "16 - Galaxy/Width", "2.85" }, new[] { "17 - Deep North/HueDegrees", "0" },
            new[] { "17 - Deep North/Intensity", "1" }, new[] { "17 - Deep North/Preset", "Vanilla" },
            new[] { "17 - Deep North/Saturation", "1" }, new[] { "17 - Deep North/ShowAurora", "true" },
            new[] { "2 - Stars/Brightness", "1.25" }, new[] { "2 - Stars/ConstellationGuide", "true" },
            new[] { "2 - Stars/Enabled", "true" }, new[] { "2 - Stars/MilkyWayStrength", "0" },
            new[] { "2 - Stars/MoonWashout", "0.8" }, new[] { "2 - Stars/Scintillation", "0.5" },
            new[] { "3 - Moon/Brightness", "1" }, new[] { "3 - Moon/Enabled", "true" },
            new[] { "4 - Meteors/Enabled", "true" }, new[] { "4 - Meteors/PeriodicShowers", "true" },
            new[] { "5 - Blood moon/Darkening", "0.1" }, new[] { "5 - Blood moon/NordicNotice", "true" },
            new[] { "5 - Blood moon/RedStrength", "1" }, new[] { "5 - Blood moon/ShowBloodMoon", "true" },
            new[] { "5 - Blood moon/ShowNotice", "true" }, new[] { "7 - Planets/Brightness", "1" },
            new[] { "7 - Planets/Enabled", "true" }, new[] { "8 - Panorama/HideYggdrasil", "true" },
            new[] { "8 - Panorama/ShowHighClouds", "false" }, new[] { "8 - Panorama/ShowHorizonClouds", "false" }
        };

        /// <summary>
        /// Static field initializers run in textual order, so Values already exists when Create
        /// runs. Placing Snapshot above Values would hand Create a null array.
        /// </summary>
        internal static readonly string Snapshot = Create();
        private static string Encode(string s)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s));
        }
        /// <summary>
        /// Format: "AS2", then ";" + Base64(key) + ":" + Base64(value) for each row. For example,
        /// the value "true" becomes "dHJ1ZQ==". The Base64 alphabet contains neither ';' nor ':',
        /// so the separators cannot clash with the data.
        /// </summary>
        private static string Create()
        {
            System.Text.StringBuilder b = new System.Text.StringBuilder("AS2");
            foreach (string[] row in Values) b.Append(';').Append(Encode(row[0])).Append(':').Append(Encode(row[1]));
            return b.ToString();
        }
    }

    /// <summary>
    /// Size formulas for deciding whether the reticle is over a star, a point or a guide line.
    /// </summary>
    internal static class ReticleHit
    {
        /// <summary>
        /// Brighter stars get a larger core. Magnitude 0 at size 1 gives 0.70 × 1.43 / 1024 ≈
        /// 0.000977, and any magnitude of 2 or more gives 0.805 / 1024 ≈ 0.000786. Guide anchors
        /// are raised to a fixed minimum.
        /// </summary>
        internal static double StarCore(double magnitude, double size, bool guideAnchor)
        {
            double rendered = 0.70 * (1.15 + Math.Max(0.0, 2.0 - magnitude) * 0.14) * size / 1024.0;
            return guideAnchor ? Math.Max(rendered, 0.0023799999999999997) : rendered;
        }
        /// <summary>
        /// Pixel radius is the core scaled by focal length plus 1.5 px, with a floor of 3 px, both
        /// scaled to a 1080-pixel-high viewport. For example, core 0.000977, focal 1000 and height
        /// 1080 give 2.48, raised to 3.
        /// </summary>
        internal static double PointRadius(double core, double focalPixels, double viewportHeight)
        {
            return Math.Max(3.0 * viewportHeight / 1080.0, core * focalPixels + 1.5 * viewportHeight / 1080.0);
        }
        /// <summary>
        /// For example, focal 1000 at height 1080 gives 0.65 + 2 = 2.65 px.
        /// </summary>
        internal static double LineRadius(double focalPixels, double viewportHeight)
        {
            return 0.00065 * focalPixels + 2.0 * viewportHeight / 1080.0;
        }
        /// <summary>
        /// Negative, infinite or NaN distances and non-positive or NaN radii all fail. A distance
        /// exactly on the radius counts as a hit.
        /// </summary>
        internal static bool Contains(double distanceSquared, double radius)
        {
            return distanceSquared >= 0.0 && radius > 0.0 && !double.IsInfinity(distanceSquared) && distanceSquared <= radius * radius;
        }
    }

    // Records the stack traces of the first non-unit rotation errors; runtime exceptions and recovery stay unchanged.
    internal sealed class RotationDiagnostics : IDisposable
    {
        /// <summary>
        /// Per-thread label printed with each report; "none" is printed while it is null.
        /// </summary>
        [ThreadStatic] public static string Operation;
        private readonly Action<string> log;
        private int reports;
        private bool changedStackMode;
        private StackTraceLogType previousStackMode;
        /// <summary>
        /// Subscribes to Unity's global log event, so Dispose must run to unsubscribe.
        /// </summary>
        public RotationDiagnostics(Action<string> output) { log = output; Application.logMessageReceived += OnLog; }
        private void OnLog(string condition, string stackTrace, LogType type)
        {
            // Matches by message text and reports at most three times for the life of the object.
            if (reports >= 3 || condition == null || !condition.Contains("Rotation quaternions must be unit length")) return;
            // The first match without a trace switches Error logging to full stack traces and
            // remembers the old mode, so later matches arrive with traces.
            if (reports == 0 && string.IsNullOrEmpty(stackTrace))
            {
                previousStackMode = Application.GetStackTraceLogType(LogType.Error);
                if (previousStackMode != StackTraceLogType.Full) { Application.SetStackTraceLogType(LogType.Error, StackTraceLogType.Full); changedStackMode = true; }
            }
            reports++;
            // Without a Unity trace, a managed trace is taken instead, skipping this method's own
            // frame.
            string trace = string.IsNullOrEmpty(stackTrace) ? new System.Diagnostics.StackTrace(1, true).ToString() : stackTrace;
            if (trace.Length > 6000) trace = trace.Substring(0, 6000);
            if (reports >= 3) RestoreStackMode();
            log("Rotation diagnostic " + reports.ToString() + "/3. AstralSkies active operation: " + (Operation == null ? "none (does not identify the source)" : Operation) + ". Callback trace:\n" + trace);
        }
        private void RestoreStackMode()
        {
            // The old mode is restored only while the mode is still Full, so a change made by
            // other code in between is not undone.
            if (changedStackMode && Application.GetStackTraceLogType(LogType.Error) == StackTraceLogType.Full)
                Application.SetStackTraceLogType(LogType.Error, previousStackMode);
            changedStackMode = false;
        }
        public void Dispose() { Application.logMessageReceived -= OnLog; RestoreStackMode(); }
    }

    // Finite and normalization checks before the game's quaternion-construction contract.
    internal static class RotationMath
    {
        public static bool Finite(double x) { return !double.IsNaN(x) && !double.IsInfinity(x); }
        /// <summary>
        /// Dividing by the largest component first keeps the squares from overflowing. (1e200, 0,
        /// 0) would square to infinity, but is scaled to (1, 0, 0). Non-finite or all-near-zero
        /// input returns false with a zero vector.
        /// </summary>
        public static bool Unit(Astronomy.Vector v, out Astronomy.Vector result)
        {
            result = default(Astronomy.Vector);
            if (!Finite(v.x) || !Finite(v.y) || !Finite(v.z)) return false;
            double scale = Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));
            if (scale < 1e-30) return false;
            double x = v.x / scale, y = v.y / scale, z = v.z / scale;
            double length = Math.Sqrt(x * x + y * y + z * z);
            result = new Astronomy.Vector(x / length, y / length, z / length);
            return true;
        }
        private static Astronomy.Vector Cross(Astronomy.Vector a, Astronomy.Vector b)
        {
            return new Astronomy.Vector(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }
        /// <summary>
        /// Builds an orthonormal right/vertical/facing basis. A bad up vector normalizes to zero,
        /// so the cross product falls back to a fixed axis. For example, forward and up both (0, 1,
        /// 0) use the X axis, giving right (0, 0, 1) and vertical (1, 0, 0).
        /// </summary>
        public static bool Basis(Astronomy.Vector forward, Astronomy.Vector up,
            out Astronomy.Vector right, out Astronomy.Vector vertical, out Astronomy.Vector facing)
        {
            right = vertical = facing = default(Astronomy.Vector);
            Astronomy.Vector upNorm;
            if (!Unit(forward, out facing)) return false;
            Unit(up, out upNorm);
            Astronomy.Vector cross = Cross(upNorm, facing);
            // X is the fallback when facing is nearly vertical (|y| > 0.9), otherwise Y, so the
            // fallback axis is never nearly parallel to facing.
            if (cross.Length < 1e-6) cross = Cross(Math.Abs(facing.y) > 0.9 ? new Astronomy.Vector(1, 0, 0) : new Astronomy.Vector(0, 1, 0), facing);
            return Unit(cross, out right) && Unit(Cross(facing, right), out vertical);
        }
        /// <summary>
        /// Uses the same largest-component scaling as Unit. Failure yields the identity quaternion
        /// (0, 0, 0, 1).
        /// </summary>
        public static bool Quaternion(double x, double y, double z, double w,
            out double nx, out double ny, out double nz, out double nw)
        {
            nx = ny = nz = 0.0; nw = 1.0;
            if (!Finite(x) || !Finite(y) || !Finite(z) || !Finite(w)) return false;
            double scale = Math.Max(Math.Max(Math.Abs(x), Math.Abs(y)), Math.Max(Math.Abs(z), Math.Abs(w)));
            if (scale < 1e-30) return false;
            x /= scale; y /= scale; z /= scale; w /= scale;
            double length = Math.Sqrt(x * x + y * y + z * z + w * w);
            nx = x / length; ny = y / length; nz = z / length; nw = w / length;
            return true;
        }
        /// <summary>
        /// Turns the basis matrix into a quaternion. Each branch uses the largest diagonal term so
        /// the divisor s stays away from zero. For example, forward (0, 0, 1) and up (0, 1, 0) give
        /// the identity basis, trace 3, s 4 and w 1.
        /// </summary>
        public static bool Look(Astronomy.Vector forward, Astronomy.Vector up,
            out double x, out double y, out double z, out double w)
        {
            x = y = z = 0.0; w = 1.0;
            Astronomy.Vector right, vertical, facing;
            if (!Basis(forward, up, out right, out vertical, out facing)) return false;
            double trace = right.x + vertical.y + facing.z;
            if (trace > 0.0)
            {
                double s = Math.Sqrt(trace + 1.0) * 2.0;
                w = 0.25 * s; x = (vertical.z - facing.y) / s; y = (facing.x - right.z) / s; z = (right.y - vertical.x) / s;
            }
            else if (right.x > vertical.y && right.x > facing.z)
            {
                double s = Math.Sqrt(1.0 + right.x - vertical.y - facing.z) * 2.0;
                w = (vertical.z - facing.y) / s; x = 0.25 * s; y = (vertical.x + right.y) / s; z = (facing.x + right.z) / s;
            }
            else if (vertical.y > facing.z)
            {
                double s = Math.Sqrt(1.0 + vertical.y - right.x - facing.z) * 2.0;
                w = (facing.x - right.z) / s; x = (vertical.x + right.y) / s; y = 0.25 * s; z = (facing.y + vertical.z) / s;
            }
            else
            {
                double s = Math.Sqrt(1.0 + facing.z - right.x - vertical.y) * 2.0;
                w = (right.y - vertical.x) / s; x = (facing.x + right.z) / s; y = (facing.y + vertical.z) / s; z = 0.25 * s;
            }
            // A final renormalization removes rounding drift. The inputs are passed by value, so
            // reusing the same variables as outputs is fine.
            return Quaternion(x, y, z, w, out x, out y, out z, out w);
        }
    }
}

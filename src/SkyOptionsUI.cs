/*
 * Draws the mod's settings window with Unity's immediate-mode GUI: Draw handles each GUI event it
 * is given, builds or reuses a themed private skin, scales and places a 620-unit-wide panel, and
 * shows one of four tab bodies or a colour picker that takes the place of the tab content while it
 * is open. Most controls read and write BepInEx ConfigEntry values on the shared Settings object
 * directly, while text drafts, picker state and snapshots live in fields here between events.
 * Values that decide which controls exist are copied into layout* fields only during the Layout
 * event, so later events of the same frame build the same control list. Hold-to-repeat stepping,
 * window dragging and the hot and keyboard controls the window takes are tracked here and released
 * through ReleasePendingRepeat, StopInteractions or Dispose, and Dispose also destroys the
 * textures and skin made for the current theme.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace AstralSkies
{
    /// <summary>
    /// Owns only GUI state: every persistent value lives in Settings, and the skin, textures and
    /// drafts here can be rebuilt from it, which is why BuildSkin can call Dispose and start over.
    /// </summary>
    internal sealed class SkyOptionsUI : IDisposable
    {
        /// <summary>
        /// Created in the constructor from the same Settings object; it holds any pending import
        /// between the Preview and Confirm clicks.
        /// </summary>
        private readonly VisualExchange exchange;
        /// <summary>
        /// exchangeOpen is flipped by the header button at once, while the panel body follows
        /// layoutExchangeOpen, copied during Layout, so a click only changes the control list from
        /// the next frame on.
        /// </summary>
        private bool exchangeOpen, layoutExchangeOpen;
        /// <summary>
        /// Text-field drafts for the lunar shaft and corona colours; each *Source holds the config
        /// value the draft was last copied from, so an outside change to the entry replaces the
        /// draft.
        /// </summary>
        private string shaftDraft, coronaDraft, shaftSource, coronaSource;
        /// <summary>
        /// Copied from auroraPicker.IsOpen during Layout; Draw uses it to choose between the picker
        /// and the tab body for every event of the frame.
        /// </summary>
        private bool layoutColorPicker;
        /// <summary>
        /// Scroll position saved when a picker opens, because opening resets scroll to the top; it
        /// is put back on Cancel or a successful Use.
        /// </summary>
        private Vector2 pickerReturnScroll;
        /// <summary>
        /// Non-null while the shared picker edits a light or name colour entry instead of an aurora
        /// slot; AuroraPicker and PickerContextValid branch on it.
        /// </summary>
        private ConfigEntry<string> lightPickerEntry;
        /// <summary>
        /// Tab and details page where the light picker was opened, checked by PickerContextValid so
        /// the picker closes if the user navigates away.
        /// </summary>
        private string lightPickerPage, lightPickerLabel;
        private int lightPickerTab;
        /// <summary>
        /// May be null when no diagnostics object is passed in; DiagnosticPanel then draws nothing.
        /// </summary>
        private readonly SkyDiagnostics diagnostics;
        private readonly Settings settings;
        private readonly GameApi api;
        private GUISkin skin;
        /// <summary>
        /// Styles made by BuildSkin for the current theme; they stay null until the first Draw, so
        /// no drawing helper may run before BuildSkin.
        /// </summary>
        private GUIStyle title, subtitle, section, button, selected, card, selectedCard, small, stepButton, stepValue;
        /// <summary>
        /// One-based slot number formatted into the favourite notice; it is set only when a
        /// favourite is saved.
        /// </summary>
        private int favoriteSlot;
        /// <summary>
        /// Theme name and language the current skin was built for; BuildSkin compares them to
        /// decide whether to rebuild.
        /// </summary>
        private string activeTheme;
        private Color accent;
        private Vector2 scroll;
        /// <summary>
        /// tab is the selected tab index (0 Observation, 1 Sky, 2 Details, 3 Interface);
        /// repeatControl is the GUI control id captured by HoldButton while a step button is held.
        /// </summary>
        private int tab, repeatControl;
        /// <summary>
        /// releaseRepeat asks ReleasePendingRepeat to drop the held step button's hot control at
        /// the start of the next Draw; synchronized mirrors the serverSynced flag passed to Draw.
        /// </summary>
        private bool releaseRepeat, dragging, synchronized;
        /// <summary>
        /// windowPosition is a 0..1 fraction of the free screen space on each axis, not pixels, so
        /// the window keeps its relative place when the resolution or scale changes; dragOffset is
        /// the pointer offset inside the window during a drag.
        /// </summary>
        private Vector2 windowPosition, dragOffset;
        /// <summary>
        /// Frame of the last drag event, used by DragWindow to end a drag whose MouseUp never
        /// arrived.
        /// </summary>
        private int dragEventFrame;
        /// <summary>
        /// White 1×1 texture tinted through GUI.color to paint colour swatches.
        /// </summary>
        private Texture2D paletteWhite;
        /// <summary>
        /// ownedHot and ownedKeyboard record control ids that this window took during a Draw, so a
        /// release request clears only controls it owns and not those of other GUI code.
        /// </summary>
        private int layoutAuroraColors, layoutTab, ownedHot, ownedKeyboard;
        /// <summary>
        /// Layout snapshots for the expandable sections of the Discs, Galaxy and Quality pages;
        /// releaseGui asks for owned controls to be released on the next Draw.
        /// </summary>
        private bool releaseGui, layoutEclipses, layoutParticles, layoutExpertQuality;
        /// <summary>
        /// Errors whose innermost message starts with "as_ui_" are treated as translation keys and
        /// shown translated; any other message is wrapped in the generic exchange error text.
        /// </summary>
        private static string ExchangeError(Exception error)
        {
            string message = error.GetBaseException().Message;
            return message.StartsWith("as_ui_", StringComparison.Ordinal)
                ? Translations.Get(message)
                : Translations.Format("as_ui_exchange_error", message);
        }

        /// <summary>
        /// Draws the Observation tab's guide settings, with some controls greyed out according to
        /// the current guide mode, and ends with the stellar speed slider.
        /// </summary>
        private void ObservationControls()
        {
            GUILayout.Label(T("as_ui_observation_controls"), section);
            Toggle(settings.ConstellationLines, "as_setting_constellationlines");
            GUILayout.BeginHorizontal();
            // One button per guide mode; the button whose value equals the current setting gets
            // the selected style, and clicking stores that exact string in GuideActivation.
            foreach (string choice in new string[] { "Manual", "Aimed", "Seated" })
                if (GUILayout.Button(T("as_ui_observe_" + choice.ToLowerInvariant()), settings.GuideActivation.Value == choice ? selected : button))
                    settings.GuideActivation.Value = choice;
            GUILayout.EndHorizontal();
            GUILayout.Label(T("as_ui_observe_modes_help"), small);
            // GUI.enabled is saved and restored around each greyed group so that a section never
            // leaves the window disabled for the controls after it, and so the section stays
            // disabled itself when a caller has already disabled it.
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && !settings.SeatedObservation;
            // Drawn inverted: the toggle shows On when GuideAnchorsOnly is false, and it cannot be
            // changed while seated observation is active.
            Toggle(settings.GuideAnchorsOnly, "as_setting_guideanchorsonly", true);
            GUI.enabled = enabled;
            Slider(settings.NamedStarSize, "as_ui_named_star_size", 0.1f, 3f, 0.05f);
            GUILayout.Label(T("as_ui_named_star_help"), small);
            Toggle(settings.SummerTriangle, "as_setting_summertriangle");
            Toggle(settings.GuideHighlight, "as_setting_guidehighlight");
            Toggle(settings.GuideNames, "as_setting_guidenames");
            Toggle(settings.Identify, "as_setting_identify");
            Slider(settings.GuideGain, "as_setting_guidegain", 0.2f, 3f, 0.1f);
            // The idle opacity only applies in Manual mode, so the slider is greyed in Aimed and
            // Seated.
            GUI.enabled = enabled && settings.GuideActivation.Value == "Manual";
            Slider(settings.GuideIdleOpacity, "as_setting_guideidleopacity", 0f, 1f, 0.05f, true);
            GUI.enabled = enabled;
            // The help line follows the mode: Aimed and Seated have their own text, and every
            // other value falls back to the manual text.
            GUILayout.Label(T(settings.GuideActivation.Value == "Aimed" ? "as_ui_guide_idle_aimed" :
                settings.GuideActivation.Value == "Seated" ? "as_ui_guide_idle_seated" : "as_ui_guide_idle_manual"), small);
            Slider(settings.IdentifyDwell, "as_ui_identify_dwell", 0.1f, 5f, 0.1f);
            Slider(settings.GuideDwell, "as_ui_guide_dwell", 0.1f, 5f, 0.1f);
            Slider(settings.AimTolerance, "as_ui_aim_tolerance", 0.5f, 4f, 0.1f);
            Slider(settings.GuideHold, "as_ui_guide_hold", 0f, 4f, 0.1f);
            Slider(settings.GuideFade, "as_ui_guide_fade", 0.05f, 2f, 0.05f);
            Toggle(settings.ObservationAngles, "as_ui_observe_angles");
            Slider(settings.GuideAnchorSize, "as_ui_anchor_size", 0.1f, 3f, 0.05f);
            ArtisticMotionControls();
        }

        /// <summary>
        /// Draws the sky position model choice and its sliders; state may be null before the first
        /// sky update, which is shown as "…" and counted as permitted.
        /// </summary>
        private void AstronomyControls(SkyState state)
        {
            // The snapshot keeps the effect text and the enabled state the same for all events of
            // a frame even if a button in this frame changes the model.
            if (Event.current.type == EventType.Layout)
                layoutPositionModel = settings.PositionModel.Value;
            GUILayout.Label(T("as_ui_position_model"), section);
            GUILayout.BeginHorizontal();
            foreach (string choice in new string[] { "Fixed", "Valheim" })
                if (GUILayout.Button(T("as_ui_position_" + choice.ToLowerInvariant()), settings.PositionModel.Value == choice ? selected : button))
                    settings.PositionModel.Value = choice;
            GUILayout.EndHorizontal();
            GUILayout.Label(T(layoutPositionModel == "Valheim" ? "as_ui_position_valheim_effect" : "as_ui_position_fixed_effect"), small);
            GUILayout.Label(T("as_ui_position_help"), small);
            // Position changes count as permitted when there is no state yet, when positionApi is
            // 0, or when the server allows them; otherwise the status line reports them as blocked
            // and the sliders below are greyed.
            bool local = state == null || state.positionApi == 0 || state.allowPosition;
            GUILayout.Label(Translations.Format("as_ui_position_status",
                state == null ? "…" : state.latitude.ToString("F1"),
                T(local ? "as_ui_position_allowed" : "as_ui_position_blocked")), small);
            // An empty label is still drawn when rendering is available, so the number of controls
            // does not change with the flag.
            GUILayout.Label(settings.PositionAvailable ? "" : T("as_ui_position_requires_rendering"), small);
            GUILayout.Label(T("as_ui_position_controls_help"), small);
            bool enabled = GUI.enabled;
            // The latitude sliders only act in the Valheim model, when permitted and when
            // rendering supports position, so all three conditions must hold to edit them.
            GUI.enabled = enabled && layoutPositionModel == "Valheim" && local && settings.PositionAvailable;
            Slider(settings.PositionNorth, "as_ui_position_north", 60f, 89f, 1f);
            Slider(settings.PositionSouth, "as_ui_position_south", -20f, 30f, 1f);
            Slider(settings.PositionSmoothing, "as_ui_position_smoothing", 0.5f, 20f, 0.5f);
            Toggle(settings.PositionTwilight, "as_ui_position_twilight");
            GUI.enabled = enabled;
            // The permission toggle is drawn for the server only.
            if (api.IsServer) Toggle(settings.AllowPosition, "as_ui_position_server");
            GUILayout.Label(T("as_ui_position_policy"), small);
            GUILayout.Label(T("as_ui_position_events_help"), small);
        }

        /// <summary>
        /// Draws the sun style buttons; detail and rim sliders are greyed while the style is
        /// "Current".
        /// </summary>
        private void SolarControls()
        {
            GUILayout.Label(T("as_ui_solar_style"), section);
            GUILayout.BeginHorizontal();
            foreach (string choice in new string[] { "Current", "Astrophotography", "NASA" })
                if (GUILayout.Button(T("as_ui_solar_" + choice.ToLowerInvariant()), settings.SunStyle.Value == choice ? selected : button))
                    settings.SunStyle.Value = choice;
            GUILayout.EndHorizontal();
            GUILayout.Label(T("as_ui_solar_style_help"), small);
            // SolarSurfaceStatus holds a translation key; an empty key draws an empty label rather
            // than none, keeping the control count stable.
            GUILayout.Label(settings.SolarSurfaceStatus.Length == 0 ? "" : T(settings.SolarSurfaceStatus), small);
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && settings.SunStyle.Value != "Current";
            Slider(settings.SunDetail, "as_ui_solar_detail", 0f, 1f, 0.05f, true);
            Slider(settings.SunRim, "as_ui_solar_rim", 0f, 1f, 0.05f, true);
            GUI.enabled = enabled;
        }

        /// <summary>
        /// Rename drafts and their source names for the two favourite slots, kept in step by
        /// FavoriteNameRow.
        /// </summary>
        private readonly string[] nameDrafts = new string[2];
        private readonly string[] nameSources = new string[2];
        private string exchangeNotice = "", exchangeFilename = "";
        private string exportName = "", exportSource = "";
        /// <summary>
        /// resetModule is the module chosen for reset and defaults to the stars module;
        /// resetPending is set by the request button and must equal resetModule, as seen in
        /// layoutResetPending, before the confirm button is enabled.
        /// </summary>
        private string resetModule = "03 - Stars", resetPending = "", layoutResetPending = "";
        /// <summary>
        /// Arrays start empty rather than null so the foreach loops in ExchangePanel can run before
        /// any file list has been read.
        /// </summary>
        private string[] exchangeFiles = new string[0], layoutExchangeFiles = new string[0];
        private string[] importSummary = new string[0], layoutImportSummary = new string[0];
        private string layoutPositionModel = "Fixed";
        /// <summary>
        /// Length in seconds sent with the eclipse preview play command; 5 to 600 in steps of 5.
        /// </summary>
        private float previewSeconds = 60f;
        /// <summary>
        /// Colour drafts and sources for the two light slots handled by LightHexControl: 0 is the
        /// solar shaft colour and 1 the lunar halo colour.
        /// </summary>
        private readonly string[] lightDraft = new string[2];
        private readonly string[] lightSource = new string[2];
        private readonly AuroraColorPicker auroraPicker = new AuroraColorPicker();
        /// <summary>
        /// Text shown in the picker's hex field; it is refreshed from auroraPicker.Hex whenever the
        /// picker colour is changed by a swatch or slider.
        /// </summary>
        private string pickerHexDraft = "";
        /// <summary>
        /// Every texture from Solid is added here so Dispose can destroy them all when the skin is
        /// rebuilt or the window is disposed.
        /// </summary>
        private readonly List<Texture2D> textures = new List<Texture2D>();
        private string favoriteNotice = "";
        private readonly ButtonRepeat repeat = new ButtonRepeat();
        private string activeLanguage = "";

        /// <summary>
        /// Draws the import/export and module reset panel: export the current sky to a named file,
        /// preview a chosen file, then confirm or cancel the pending import, plus a two-step reset
        /// of one visual module.
        /// </summary>
        private void ExchangePanel()
        {
            // The open flag, file list, pending reset and import summary decide how many controls
            // follow, so they are read from copies taken at Layout time for the whole frame.
            if (Event.current.type == EventType.Layout)
            {
                layoutExchangeOpen = exchangeOpen;
                layoutExchangeFiles = exchangeFiles;
                layoutResetPending = resetPending;
                layoutImportSummary = importSummary;
            }
            if (GUILayout.Button(T("as_ui_visual_exchange"), button)) exchangeOpen = !exchangeOpen;
            // Returns right after the header button while the panel is closed in this frame's
            // snapshot.
            if (!layoutExchangeOpen) return;
            GUILayout.Label(T("as_ui_visual_exchange_help"), small);
            GUILayout.Label(exchange.Folder, small);
            // The export name is reset only when the suggested name changes, so typing a custom
            // name is not overwritten each frame; a suggestion equal to the active preset is shown
            // under its translated display name.
            string suggested = settings.SuggestedExportName();
            if (exportSource != suggested)
            {
                exportSource = suggested;
                exportName = suggested == settings.VisualPreset.Value
                    ? Translations.Value("preset", suggested) : suggested;
            }
            GUILayout.Label(T("as_ui_export_name"), small);
            exportName = GUILayout.TextField(exportName, 64);
            GUILayout.BeginHorizontal();
            // Each file action is wrapped in try/catch so a failing disk operation becomes a
            // notice line instead of an exception that would break the GUI pass.
            if (GUILayout.Button(T("as_ui_export_sky"), button)) try
            {
                exchangeNotice = exchange.Export(exportName);
                exchangeFiles = exchange.Files();
            }
            catch (Exception error) { exchangeNotice = ExchangeError(error); }
            if (GUILayout.Button(T("as_ui_refresh_files"), button)) try
            {
                exchangeFiles = exchange.Files();
                exchangeNotice = "";
            }
            catch (Exception error) { exchangeNotice = ExchangeError(error); }
            GUILayout.EndHorizontal();
            if (GUILayout.Button(T("as_ui_open_preset_folder"), button)) try
            {
                exchange.OpenFolder();
            }
            catch (Exception error) { exchangeNotice = ExchangeError(error); }
            // Clicking a listed file copies its name into the filename field below, which is what
            // Preview and Confirm act on.
            foreach (string file in layoutExchangeFiles)
                if (GUILayout.Button(file, button)) exchangeFilename = file;
            exchangeFilename = GUILayout.TextField(exchangeFilename, 128);
            // Preview loads the file into the exchange's pending slot and turns the per-module
            // change counts into summary lines, so the user sees what would change before
            // confirming.
            if (GUILayout.Button(T("as_ui_preview_import"), button)) try
            {
                VisualExchange.Document document = exchange.Preview(exchangeFilename);
                exchangeNotice = Translations.Format("as_ui_import_preview", document.name, document.version);
                List<string> summary = new List<string>();
                foreach (KeyValuePair<string, int> module in settings.DescribeVisualImport(document.snapshot))
                {
                    // Module keys start with a two-character number used to build the label key,
                    // for example "03 - Stars" gives "as_ui_module_03"; keys starting with "17 "
                    // use the Deep North label instead.
                    string label = module.Key.StartsWith("17 ")
                        ? T("as_ui_deepnorth") : T("as_ui_module_" + module.Key.Substring(0, 2));
                    summary.Add(Translations.Format("as_ui_import_module_changes", label, module.Value));
                }
                importSummary = summary.ToArray();
            }
            catch (Exception error)
            {
                exchangeNotice = ExchangeError(error);
                // A failed preview clears the summary so lines from an earlier file are not shown
                // next to the error.
                importSummary = new string[0];
            }
            bool enabled = GUI.enabled;
            // Confirm and Cancel are enabled only while a preview is pending for the exact name
            // now in the field, so editing the filename after previewing disables them.
            GUI.enabled = enabled && exchange.Pending != null && exchange.PendingFilename == exchangeFilename;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(T("as_ui_confirm_import"), button)) try
            {
                // Apply returning false means the file could not be read and current settings were
                // kept, which reuses the favourite notice text.
                exchangeNotice = exchange.Apply() ? T("as_ui_import_applied") : T("as_ui_unreadable_favorite_settings_preserved");
            }
            catch (Exception error) { exchangeNotice = ExchangeError(error); }
            if (GUILayout.Button(T("as_ui_cancel_import"), button))
            {
                exchange.Cancel();
                exchangeNotice = "";
                importSummary = new string[0];
            }
            GUILayout.EndHorizontal();
            GUI.enabled = enabled;
            GUILayout.Label(exchangeNotice, small);
            foreach (string line in layoutImportSummary) GUILayout.Label(line, small);
            GUILayout.Label(T("as_ui_module_reset"), section);
            GUILayout.Label(T("as_ui_module_reset_help"), small);
            // Lays the reset module buttons out three per row: a row opens at indices 0, 3, 6… and
            // closes after indices 2, 5, 8… or after the last module; with seven modules the rows
            // are 0–2, 3–5 and 6 alone.
            for (int i = 0; i < Settings.ResetModules.Length; i++)
            {
                if (i % 3 == 0) GUILayout.BeginHorizontal();
                string module = Settings.ResetModules[i];
                if (GUILayout.Button(T("as_ui_module_" + module.Substring(0, 2)), module == resetModule ? selected : button))
                {
                    // Choosing another module clears any pending request, so a confirm can never
                    // reset a module other than the one that was requested.
                    resetModule = module;
                    resetPending = "";
                }
                if (i % 3 == 2 || i == Settings.ResetModules.Length - 1) GUILayout.EndHorizontal();
            }
            // The first click only marks the module as requested; the reset happens on the
            // separate confirm button below.
            if (GUILayout.Button(Translations.Format("as_ui_reset_request", T("as_ui_module_" + resetModule.Substring(0, 2))), button)) resetPending = resetModule;
            // The confirm button unlocks only once the Layout snapshot of the pending request
            // matches the chosen module, which takes effect from the frame after the request
            // click.
            GUI.enabled = enabled && layoutResetPending == resetModule;
            if (GUILayout.Button(T("as_ui_reset_confirm"), button)) try
            {
                settings.ResetVisualModule(resetModule);
                resetPending = "";
                exchangeNotice = T("as_ui_import_applied");
            }
            catch (Exception error) { exchangeNotice = ExchangeError(error); }
            GUI.enabled = enabled;
        }

        /// <summary>
        /// Draws the swatch and hex field for one light colour slot; the swatch opens the palette
        /// picker and Apply stores the typed hex in upper case.
        /// </summary>
        private void LightHexControl(int slot)
        {
            ConfigEntry<string> entry = slot == 0 ? settings.SolarShaftColor : settings.LunarHaloColor;
            // Whenever the entry changes from elsewhere, such as a preset, a picker or an import,
            // the draft is replaced by the new value; otherwise the user's typing is kept between
            // frames.
            if (lightSource[slot] != entry.Value)
            {
                lightSource[slot] = entry.Value;
                lightDraft[slot] = entry.Value;
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("as_061_light_colour"), GUILayout.Width(180f));
            if (ColourSwatch(GUILayoutUtility.GetRect(28f, 28f, GUILayout.Width(28f)), Hex(entry.Value)))
                OpenLightPicker(entry, slot == 0 ? "as_061_solar_beams" : "as_061_lunar_atmosphere");
            // The field accepts at most seven characters, the length of a "#RRGGBB" value.
            lightDraft[slot] = GUILayout.TextField(lightDraft[slot], 7, GUILayout.Width(125f));
            bool enabled = GUI.enabled;
            // Apply is enabled only while VisualColor.Valid accepts the draft, so malformed text
            // never reaches the config entry.
            GUI.enabled = enabled && VisualColor.Valid(lightDraft[slot]);
            if (GUILayout.Button(T("as_061_apply"), button)) entry.Value = lightDraft[slot].ToUpperInvariant();
            GUI.enabled = enabled;
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Draws the solar ray mode buttons; the colour and both ray sliders are editable only in
        /// Custom mode.
        /// </summary>
        private void DayBeamControls()
        {
            GUILayout.Label(T("as_061_solar_beams"), section);
            GUILayout.Label(T("as_061_solar_beams_help"), small);
            GUILayout.BeginHorizontal();
            foreach (string choice in new string[] { "Native", "Custom", "Off" })
                if (GUILayout.Button(T(choice == "Native" ? "as_061_rays_native" : choice == "Custom" ? "as_061_rays_custom" : "as_061_rays_off"),
                    settings.SolarShaftMode.Value == choice ? selected : button))
                    settings.SolarShaftMode.Value = choice;
            GUILayout.EndHorizontal();
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && settings.SolarShaftMode.Value == "Custom";
            LightHexControl(0);
            Slider(settings.SolarShaftIntensity, "as_061_solar_ray_intensity", 0f, 3f, 0.05f);
            Slider(settings.SolarShaftLength, "as_061_solar_ray_extent", 0.25f, 3f, 0.05f);
            GUI.enabled = enabled;
        }

        /// <summary>
        /// Draws the moon glow and ring settings, each slider group greyed while its own feature is
        /// off, and the shared halo colour editable while either is on.
        /// </summary>
        private void LunarAtmosphereControls()
        {
            GUILayout.Label(T("as_061_lunar_atmosphere"), section);
            GUILayout.Label(T("as_061_lunar_atmosphere_help"), small);
            Toggle(settings.LunarGlow, "as_061_lunar_glow");
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && settings.LunarGlow.Value;
            Slider(settings.LunarGlowStrength, "as_061_lunar_glow_opacity", 0f, 1f, 0.02f, true);
            Slider(settings.LunarGlowExtent, "as_061_lunar_glow_extent", 1f, 10f, 0.1f);
            GUI.enabled = enabled;
            Toggle(settings.LunarRing, "as_061_lunar_ring");
            // Each group rebuilds GUI.enabled from the saved outer state, so the ring group does
            // not inherit the glow group's state.
            GUI.enabled = enabled && settings.LunarRing.Value;
            Slider(settings.LunarRingStrength, "as_061_lunar_ring_opacity", 0f, 1f, 0.02f, true);
            Slider(settings.LunarRingRadius, "as_061_lunar_ring_radius", 1f, 30f, 0.5f);
            Slider(settings.LunarRingWidth, "as_061_lunar_ring_width", 0.25f, 4f, 0.05f);
            GUI.enabled = enabled && (settings.LunarGlow.Value || settings.LunarRing.Value);
            LightHexControl(1);
            GUI.enabled = enabled;
        }

        /// <summary>
        /// Draws the choice of who owns the moon and shows a conflict line when another moon is
        /// detected while this mod still owns it.
        /// </summary>
        private void MoonOwnershipControls()
        {
            GUILayout.Label(T("as_061_moon_owner"), section);
            GUILayout.BeginHorizontal();
            // The stored values are "AstralSkies" and "External"; anything not "External" gets the
            // own-moon label.
            foreach (string choice in new string[] { "AstralSkies", "External" })
                if (GUILayout.Button(T(choice == "External" ? "as_061_owner_external" : "as_061_owner_astral"),
                    settings.MoonOwner.Value == choice ? selected : button)) settings.MoonOwner.Value = choice;
            GUILayout.EndHorizontal();
            GUILayout.Label(T(settings.ExternalMoon ? "as_061_external_help" : "as_061_own_help"), small);
            GUILayout.Label(T(settings.ExternalMoonStatus), small);
            if (settings.ExternalMoonDetected && !settings.ExternalMoon)
                GUILayout.Label(T("as_061_owner_conflict"), small);
        }

        /// <summary>
        /// Draws the daytime particle settings; the sliders need both day particles and galaxy
        /// particles turned on.
        /// </summary>
        private void DayParticleControls()
        {
            GUILayout.Label(T("as_061_day_sparkles"), section);
            Toggle(settings.DayParticles, "as_061_day_particles");
            GUILayout.Label(T("as_061_day_particles_help"), small);
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && settings.DayParticles.Value && settings.GalaxyParticles.Value;
            Slider(settings.DayParticleOpacity, "as_061_day_opacity", 0f, 1f, 0.02f, true);
            Slider(settings.DayParticleDensity, "as_061_day_density", 0f, 1f, 0.05f, true);
            Slider(settings.DayParticleBrightness, "as_061_day_brightness", 0f, 8f, 0.1f);
            GUI.enabled = enabled;
        }

        /// <summary>
        /// Draws the stellar speed slider at the end of the Observation tab.
        /// </summary>
        private void ArtisticMotionControls()
        {
            GUILayout.Label(T("as_061_stellar_speed"), section);
            Slider(settings.StellarSpeed, "as_061_stellar_speed_value", 0f, 4f, 0.1f);
            GUILayout.Label(T("as_061_stellar_speed_help"), small);
        }

        /// <summary>
        /// Same draft and swatch row as LightHexControl, but for the lunar shaft colour (shaft
        /// true) or the corona colour (shaft false), with a separate draft and source field for
        /// each.
        /// </summary>
        private void HexControl(bool shaft)
        {
            ConfigEntry<string> entry = shaft ? settings.LunarShaftColor : settings.CoronaColor;
            // Each colour resyncs its draft only from its own entry, so editing one field does not
            // reset the other.
            if (shaft && shaftSource != entry.Value) { shaftSource = entry.Value; shaftDraft = entry.Value; }
            if (!shaft && coronaSource != entry.Value) { coronaSource = entry.Value; coronaDraft = entry.Value; }
            string draft = shaft ? shaftDraft : coronaDraft;
            GUILayout.BeginHorizontal();
            GUILayout.Label(T(shaft ? "as_061_beam_colour" : "as_061_corona_colour"), GUILayout.Width(180f));
            if (ColourSwatch(GUILayoutUtility.GetRect(28f, 28f, GUILayout.Width(28f)), Hex(entry.Value)))
                OpenLightPicker(entry, shaft ? "as_061_beam_colour" : "as_061_corona_colour");
            draft = GUILayout.TextField(draft, 7, GUILayout.Width(125f));
            // The edited draft is written back to the field it came from because draft is a local
            // copy of a string field.
            if (shaft) shaftDraft = draft; else coronaDraft = draft;
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && VisualColor.Valid(draft);
            if (GUILayout.Button(T("as_061_apply"), button)) entry.Value = draft.ToUpperInvariant();
            GUI.enabled = enabled;
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Draws the lunar shaft switch, three preset colours, the hex row and the shaft sliders,
        /// all greyed unless shafts are on and available.
        /// </summary>
        private void NightBeamControls()
        {
            GUILayout.Label(T("as_061_beams"), section);
            Toggle(settings.LunarShafts, "as_061_beams_enabled");
            GUILayout.Label(T("as_061_beams_help"), small);
            // Shafts can be switched on even when unavailable; the extra line explains why the
            // controls below stay greyed.
            if (!settings.LunarShaftAvailable) GUILayout.Label(T("as_061_beams_unavailable"), small);
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && settings.LunarShafts.Value && settings.LunarShaftAvailable;
            GUILayout.BeginHorizontal();
            // Preset buttons write fixed hex strings directly; HexControl picks them up on its
            // next draw through the source check.
            if (GUILayout.Button(T("as_061_cool_white"), button)) settings.LunarShaftColor.Value = "#DCEBFF";
            if (GUILayout.Button(T("as_061_blue"), button)) settings.LunarShaftColor.Value = "#88B8FF";
            if (GUILayout.Button(T("as_061_cyan"), button)) settings.LunarShaftColor.Value = "#80E8FF";
            GUILayout.EndHorizontal();
            HexControl(true);
            Slider(settings.LunarShaftIntensity, "as_061_beam_intensity", 0f, 15f, 0.1f);
            Slider(settings.LunarShaftLength, "as_061_beam_length", 0.25f, 10f, 0.05f);
            GUI.enabled = enabled;
        }

        /// <summary>
        /// Draws the corona and chromosphere controls, editable only while eclipses are on and this
        /// mod owns the moon.
        /// </summary>
        private void EclipseAppearanceControls()
        {
            GUILayout.Label(T("as_061_eclipse_appearance"), section);
            GUILayout.Label(T("as_061_eclipse_appearance_help"), small);
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && settings.Eclipses.Value && !settings.ExternalMoon;
            HexControl(false);
            Slider(settings.CoronaStrength, "as_061_corona_strength", 0f, 3f, 0.05f, true);
            Slider(settings.Chromosphere, "as_061_chromosphere", 0f, 1f, 0.05f, true);
            Slider(settings.ChromosphereExtent, "as_061_chromosphere_extent", 0.005f, 0.2f, 0.005f, true);
            Slider(settings.EclipseSkyFloor, "as_061_eclipse_floor", 0.035f, 0.5f, 0.005f, true);
            GUI.enabled = enabled;
        }

        /// <summary>
        /// Sends the action as an "as_eclipse" console command through the game's Console instance,
        /// using GameApi's call helper with both flags false.
        /// </summary>
        private void RunEclipse(string action)
        {
            api.Call(api.Instance("Console"), "TryRunCommand", "as_eclipse " + action, false, false);
        }

        /// <summary>
        /// Draws the moon surface style buttons; the detail slider is greyed while the style is
        /// "Current".
        /// </summary>
        private void MoonSurfaceControls()
        {
            GUILayout.Label(T("as_061_moon_surface"), section);
            GUILayout.BeginHorizontal();
            foreach (string choice in new string[] { "Current", "Cold", "Relief" })
                if (GUILayout.Button(T("as_061_moon_style_" + choice.ToLowerInvariant()), settings.MoonStyle.Value == choice ? selected : button))
                    settings.MoonStyle.Value = choice;
            GUILayout.EndHorizontal();
            GUILayout.Label(T("as_061_moon_surface_help"), small);
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && settings.MoonStyle.Value != "Current";
            Slider(settings.MoonDetail, "as_061_moon_detail", 0f, 2f, 0.05f);
            GUI.enabled = enabled;
        }

        /// <summary>
        /// Draws the name colour toggle and swatch; both the swatch and the choose button open the
        /// shared picker on NameColor, and the theme button turns the custom colour off.
        /// </summary>
        private void ObjectNameColourControls()
        {
            GUILayout.Label(T("as_061_names_colour"), section);
            Toggle(settings.CustomNameColor, "as_061_names_custom");
            GUILayout.Label(T("as_061_names_help"), small);
            GUILayout.BeginHorizontal();
            if (ColourSwatch(GUILayoutUtility.GetRect(32f, 28f, GUILayout.Width(32f)),
                Hex(settings.NameColor.Value)))
                OpenLightPicker(settings.NameColor, "as_061_names_colour");
            if (GUILayout.Button(T("as_061_names_choose"), button))
                OpenLightPicker(settings.NameColor, "as_061_names_colour");
            GUILayout.EndHorizontal();
            if (GUILayout.Button(T("as_061_names_theme"), button)) settings.CustomNameColor.Value = false;
        }

        /// <summary>
        /// Draws the three moon cycle buttons: native turns CoherentCycle off, and V1 or V2 go
        /// through SelectCoherentCycle; all are greyed when another mod owns the moon.
        /// </summary>
        private void CoherentCycleControls()
        {
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && !settings.ExternalMoon;
            if (GUILayout.Button(T("as_061_cycle_native"), !settings.CoherentCycle.Value ? selected : button))
                settings.CoherentCycle.Value = false;
            foreach (string choice in new string[] { "V1", "V2" })
                if (GUILayout.Button(T(choice == "V2" ? "as_061_cycle_v2" : "as_061_cycle_v1"),
                    settings.CoherentCycle.Value && settings.CoherentCycleVersion.Value == choice ? selected : button))
                    settings.SelectCoherentCycle(choice);
            GUI.enabled = enabled;
            if (settings.CoherentCycle.Value && settings.NightVisibleCycle)
                GUILayout.Label(T("as_061_cycle_v2_help"), small);
        }

        /// <summary>
        /// Shows one moon visibility line chosen in order: external owner, native cycle, altitude
        /// not yet known (NaN), then below or above the horizon with one decimal.
        /// </summary>
        private void MoonVisibilityStatus()
        {
            GUILayout.Label(T("as_061_moon_visibility"), section);
            if (settings.ExternalMoon)
                GUILayout.Label(T("as_061_moon_external_status"), small);
            else if (!settings.CoherentCycle.Value)
                GUILayout.Label(T("as_061_native_moon_help"), small);
            else if (float.IsNaN(settings.ObservedMoonAltitude))
                GUILayout.Label(T("as_061_moon_preparing"), small);
            else
                GUILayout.Label(Translations.Format(settings.ObservedMoonAltitude <= 0f
                    ? "as_061_moon_below" : "as_061_moon_above",
                    settings.ObservedMoonAltitude.ToString("F1")), small);
            GUILayout.Label(T(settings.CoherentCycle.Value && settings.NightVisibleCycle && !settings.ExternalMoon
                ? "as_061_cycle_v2_help" : "as_061_moon_visibility_help"), small);
        }

        /// <summary>
        /// Draws daytime stars and planets; the dipper and star brightness need day stars, and the
        /// planet brightness needs both day planets and planets in general.
        /// </summary>
        private void DayCelestialControls()
        {
            GUILayout.Label(T("as_061_day_celestials"), section);
            GUILayout.Label(T("as_061_day_celestials_help"), small);
            Toggle(settings.DayStars, "as_061_day_stars");
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && settings.DayStars.Value;
            Toggle(settings.DayBigDipper, "as_061_day_dipper");
            Slider(settings.DayStarBrightness, "as_061_day_star_brightness", 0f, 8f, 0.1f);
            GUI.enabled = enabled;
            Toggle(settings.DayPlanets, "as_061_day_planets");
            GUI.enabled = enabled && settings.DayPlanets.Value && settings.Planets.Value;
            Slider(settings.DayPlanetBrightness, "as_061_day_planet_brightness", 0f, 8f, 0.1f);
            GUI.enabled = enabled;
        }

        /// <summary>
        /// Draws the eclipse preview buttons, which send console commands and are enabled only with
        /// console cheats on, in a world, with eclipses on and this mod owning the moon.
        /// </summary>
        private void EclipsePreviewControls()
        {
            GUILayout.Label(T("as_061_preview"), section);
            GUILayout.Label(T("as_061_preview_scope"), small);
            object cheatsValue = api.Call(api.Instance("Console"), "IsCheatsEnabled");
            // The call result is treated as true only when it is a boxed bool true; null or any
            // other type leaves previews disabled.
            bool cheats = cheatsValue is bool && (bool)cheatsValue;
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && cheats && api.InWorld && settings.Eclipses.Value && !settings.ExternalMoon;
            previewSeconds = Slider("as_061_preview_seconds", previewSeconds, 5f, 600f, 5f);
            GUILayout.BeginHorizontal();
            // The length is truncated to whole seconds and printed with the invariant culture, so
            // a locale with comma decimals cannot change the command text.
            if (GUILayout.Button(T("as_061_play"), button)) RunEclipse("play " +
                ((int)previewSeconds).ToString(CultureInfo.InvariantCulture));
            if (GUILayout.Button(T("as_061_pause"), button)) RunEclipse("pause");
            if (GUILayout.Button(T("as_061_resume"), button)) RunEclipse("resume");
            if (GUILayout.Button(T("as_061_stop"), button)) RunEclipse("off");
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Seek buttons send fixed fractions of the preview: 0, 0.3, 0.5 and 0.8.
            if (GUILayout.Button(T("as_061_contact_before"), button)) RunEclipse("seek 0");
            if (GUILayout.Button(T("as_061_partial"), button)) RunEclipse("seek 0.3");
            if (GUILayout.Button(T("as_061_maximum"), button)) RunEclipse("seek 0.5");
            if (GUILayout.Button(T("as_061_egress"), button)) RunEclipse("seek 0.8");
            GUILayout.EndHorizontal();
            GUI.enabled = enabled;
        }

        /// <summary>
        /// Builds a "Section/Key" string from the entry's definition, which the picker uses to
        /// recognise which light entry it was opened for.
        /// </summary>
        private static string LightContext(ConfigEntry<string> entry)
        {
            return entry.Definition.Section + "/" + entry.Definition.Key;
        }

        /// <summary>
        /// Decides whether the open picker still matches what the user is looking at; Draw calls it
        /// during Layout and closes the picker when it returns false.
        /// </summary>
        private bool PickerContextValid()
        {
            // A light picker stays valid only on the tab it was opened from, on the same details
            // page when that tab is Details, and while the entry still has the value the picker
            // was opened with.
            if (lightPickerEntry != null)
                return tab == lightPickerTab && (tab != 2 || detailPage == lightPickerPage)
                    && auroraPicker.MatchesLight(LightContext(lightPickerEntry), lightPickerEntry.Value);
            // With no light entry the picker edits an aurora slot, which is valid only on the
            // Details tab's North page and while the aurora preset, colour count and slot value
            // are unchanged.
            return tab == 2 && detailPage == "North" && AuroraPickerContextValid();
        }

        /// <summary>
        /// Opens the shared picker on a light or name colour entry; any earlier picker is cancelled
        /// first without restoring scroll, and nothing changes if the picker refuses to open.
        /// </summary>
        private void OpenLightPicker(ConfigEntry<string> entry, string label)
        {
            CancelAuroraPicker(false);
            if (!auroraPicker.OpenLight(LightContext(entry), entry.Value)) return;
            lightPickerEntry = entry;
            lightPickerTab = tab;
            lightPickerPage = detailPage;
            lightPickerLabel = label;
            // Held step buttons are cancelled, the scroll is remembered and reset to the top, and
            // keyboard focus is cleared so a focused text field does not keep showing its old text
            // over the new draft.
            CancelRepeat();
            pickerReturnScroll = scroll;
            scroll = Vector2.zero;
            pickerHexDraft = auroraPicker.Hex;
            GUI.FocusControl(null);
        }

        /// <summary>
        /// Maps an aurora slot index to its entry; any index other than 0 or 1 gives the third
        /// colour.
        /// </summary>
        private ConfigEntry<string> AuroraColorEntry(int index)
        {
            switch (index)
            {
                case 0: return settings.AuroraColor1;
                case 1: return settings.AuroraColor2;
                default: return settings.AuroraColor3;
            }
        }

        private bool AuroraPickerContextValid()
        {
            return auroraPicker.Matches(settings.AuroraPreset.Value,
                settings.AuroraColorCount.Value,
                AuroraColorEntry(auroraPicker.Slot).Value);
        }

        /// <summary>
        /// Opens the picker on aurora slot index; lightPickerEntry is cleared first so
        /// PickerContextValid and AuroraPicker treat it as an aurora edit.
        /// </summary>
        private void OpenAuroraPicker(int index)
        {
            lightPickerEntry = null;
            if (!auroraPicker.Open(index, settings.AuroraPreset.Value,
                settings.AuroraColorCount.Value, AuroraColorEntry(index).Value))
                return;
            CancelRepeat();
            pickerReturnScroll = scroll;
            scroll = Vector2.zero;
            pickerHexDraft = auroraPicker.Hex;
            GUI.FocusControl(null);
        }

        /// <summary>
        /// Closes the picker and forgets any light entry; returnToColors puts the saved scroll back
        /// only if a picker was actually open, so cancelling with nothing open keeps the current
        /// scroll.
        /// </summary>
        private void CancelAuroraPicker(bool returnToColors)
        {
            if (returnToColors && auroraPicker.IsOpen) scroll = pickerReturnScroll;
            auroraPicker.Cancel();
            lightPickerEntry = null;
        }

        /// <summary>
        /// Ends every ongoing interaction: asks for owned GUI controls to be released, commits a
        /// pending interface scale, closes the picker with scroll restored, and ends a drag, which
        /// also saves the window position.
        /// </summary>
        public void StopInteractions()
        {
            RequestGuiRelease();
            CommitMenuScale();
            CancelAuroraPicker(true);
            StopDragging();
        }

        /// <summary>
        /// Draws a swatch as a white frame with the fill inset two units on each side, restoring
        /// GUI.color afterwards; when clickable, an invisible button over the whole rect reports
        /// clicks.
        /// </summary>
        private bool ColourSwatch(Rect rect, Color fill, bool clickable = true)
        {
            Color previous = GUI.color;
            GUI.color = Color.white;
            GUI.DrawTexture(rect, paletteWhite);
            GUI.color = fill;
            GUI.DrawTexture(new Rect(rect.x + 2f, rect.y + 2f,
                rect.width - 4f, rect.height - 4f), paletteWhite);
            GUI.color = previous;
            return clickable && GUI.Button(rect, GUIContent.none, GUIStyle.none);
        }

        /// <summary>
        /// Draws the colour picker that replaces the tab content: a 4×8 grid of sample swatches,
        /// hue, saturation and value sliders, original and selected previews, a hex field, and Use
        /// and Cancel buttons.
        /// </summary>
        private void AuroraPicker()
        {
            bool lightPicker = lightPickerEntry != null;
            GUILayout.Label(lightPicker ? T(lightPickerLabel)
                : Translations.Format("as_ui_aurora_picker_title", auroraPicker.Slot + 1), section);
            GUILayout.Label(T(lightPicker ? "as_061_palette_help" : "as_ui_aurora_picker_help"), small);
            // Each of the 32 swatches takes its HSV from AuroraColorPicker.Sample for its row and
            // column and converts it to RGB only to paint it; a click stores the HSV in the
            // picker.
            for (int row = 0; row < 4; row++)
            {
                GUILayout.BeginHorizontal();
                for (int column = 0; column < 8; column++)
                {
                    double hue, saturation, value;
                    AuroraColorPicker.Sample(row, column, out hue, out saturation, out value);
                    double red, green, blue;
                    AuroraColorPicker.Rgb(hue, saturation, value, out red, out green, out blue);
                    if (ColourSwatch(GUILayoutUtility.GetRect(26f, 28f, GUILayout.ExpandWidth(true)), new Color((float)red, (float)green, (float)blue)))
                    {
                        auroraPicker.SetHsv(hue, saturation, value);
                        pickerHexDraft = auroraPicker.Hex;
                        GUI.FocusControl(null);
                    }
                }
                GUILayout.EndHorizontal();
            }
            PickerSlider("as_ui_aurora_picker_hue", 0);
            PickerSlider("as_ui_aurora_picker_saturation", 1);
            PickerSlider("as_ui_aurora_picker_value", 2);
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("as_ui_aurora_picker_original"), small);
            ColourSwatch(GUILayoutUtility.GetRect(32f, 28f, GUILayout.Width(32f)), Hex(auroraPicker.Original), false);
            GUILayout.Label(T("as_ui_aurora_picker_selected"), small);
            ColourSwatch(GUILayoutUtility.GetRect(32f, 28f, GUILayout.Width(32f)), Hex(auroraPicker.Hex), false);
            GUILayout.EndHorizontal();
            // The typed text is passed to the picker only when it differs from the draft, so the
            // draft is not overwritten while the user is half-way through a value.
            string typed = GUILayout.TextField(pickerHexDraft, 7);
            if (typed != pickerHexDraft)
            {
                pickerHexDraft = typed;
                auroraPicker.SetHex(typed);
            }
            GUILayout.BeginHorizontal();
            bool enabled = GUI.enabled;
            // Use needs a hex accepted by AuroraMemory.ValidHex and a picker context that still
            // matches, so a value changed elsewhere since opening cannot be overwritten by
            // mistake.
            GUI.enabled = enabled && AuroraMemory.ValidHex(pickerHexDraft) && PickerContextValid();
            if (GUILayout.Button(lightPicker ? T("as_061_palette_use")
                : Translations.Format("as_ui_aurora_picker_use", auroraPicker.Slot + 1), button))
            {
                int slot = auroraPicker.Slot;
                if (lightPicker)
                {
                    ConfigEntry<string> entry = lightPickerEntry;
                    // For a light entry the picker calls back with the chosen value; the callback
                    // writes the entry and, for the name colour, also turns the custom name colour
                    // on so the choice is visible.
                    if (auroraPicker.ApplyLight(LightContext(entry), entry.Value, delegate(
                        string value)
                    {
                        entry.Value = value;
                        if (entry == settings.NameColor)
                            settings.CustomNameColor.Value = true;
                        return true;
                    }))
                    {
                        // Clearing lightPickerEntry makes the next Layout check fall back to the
                        // aurora context, which closes the picker unless the user is on the North
                        // page.
                        lightPickerEntry = null;
                        scroll = pickerReturnScroll;
                    }
                }
                else if (auroraPicker.Apply(settings.AuroraPreset.Value,
                    settings.AuroraColorCount.Value, AuroraColorEntry(slot).Value,
                    settings.SetAuroraColor))
                {
                    auroraDrafts[slot] = AuroraColorEntry(slot).Value;
                    scroll = pickerReturnScroll;
                }
            }
            GUI.enabled = enabled;
            if (GUILayout.Button(T("as_ui_aurora_picker_cancel"), button)) CancelAuroraPicker(true);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Draws one HSV slider for the picker: component 0 is hue shown in degrees (0.5 reads
        /// "180°"), 1 is saturation and 2 is value, both shown in percent.
        /// </summary>
        private void PickerSlider(string key, int component)
        {
            double value = component == 0 ? auroraPicker.Hue :
                (component == 1 ? auroraPicker.Saturation : auroraPicker.Value);
            GUILayout.BeginHorizontal();
            GUILayout.Label(T(key), small);
            GUILayout.Label((value * (component == 0 ? 360 : 100)).ToString("0")
                + (component == 0 ? "°" : "%"), small, GUILayout.Width(54f));
            GUILayout.EndHorizontal();
            float updated = GUILayout.HorizontalSlider((float)value, 0f, 1f);
            // Only a real slider movement updates the picker, so redrawing the same value does not
            // rewrite the colour or the hex draft each event.
            if (Math.Abs(updated - value) > 0.000001)
            {
                // Only the dragged component takes the new value; the other two are passed through
                // unchanged.
                auroraPicker.SetHsv(component == 0 ? updated : auroraPicker.Hue,
                    component == 1 ? updated : auroraPicker.Saturation,
                    component == 2 ? updated : auroraPicker.Value);
                pickerHexDraft = auroraPicker.Hex;
            }
        }
        /// <summary>
        /// Draws the rename field for one favourite; the draft resyncs whenever the stored name
        /// changes, and a rejected name shows the rename error notice.
        /// </summary>
        private void FavoriteNameRow(int index)
        {
            string source = settings.FavoriteName(index);
            if (nameSources[index] != source)
            {
                nameSources[index] = source;
                nameDrafts[index] = source;
            }
            GUILayout.BeginHorizontal();
            // A null draft is shown as empty text.
            nameDrafts[index] = GUILayout.TextField(nameDrafts[index] ?? "", 64);
            if (GUILayout.Button(T("as_ui_rename"), button, GUILayout.Width(120f)))
            {
                try
                {
                    settings.RenameFavorite(index, nameDrafts[index]);
                    favoriteNotice = "";
                }
                catch (ArgumentException) { favoriteNotice = "as_ui_rename_error"; }
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Per-slot hex drafts, source values and design names for the three aurora colours; a
        /// draft is replaced when either its entry or the aurora design changes.
        /// </summary>
        private readonly string[] auroraDrafts = new string[3];
        private readonly string[] auroraSources = new string[3];
        private readonly string[] auroraDesigns = new string[3];
        /// <summary>
        /// detailPage is the page of the Details tab, empty for its root list; layoutDetailPage is
        /// its Layout-time copy used for drawing.
        /// </summary>
        private string detailPage = "", layoutDetailPage = "";
        private string diagnosticNotice = "";
        private string layoutHorizon = "Legacy";

        /// <summary>
        /// Starts the window at the saved position fraction and the saved interface scale;
        /// diagnostics is optional.
        /// </summary>
        public SkyOptionsUI(Settings s, GameApi a, SkyDiagnostics diagnostic = null)
        {
            exchange = new VisualExchange(s);
            diagnostics = diagnostic;
            settings = s;
            api = a;
            windowPosition = new Vector2(s.WindowX.Value, s.WindowY.Value);
            displayedMenuScale = s.UiScale.Value;
        }

        /// <summary>
        /// Shorthand for looking up a translation key.
        /// </summary>
        private string T(string key) { return Translations.Get(key); }

        /// <summary>
        /// Makes a 1×1 RGBA texture of one colour, hidden and not saved with scenes, uploads it
        /// without mipmaps and marks it no longer readable, and records it for Dispose.
        /// </summary>
        private Texture2D Solid(Color c)
        {
            Texture2D t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.name = "AstralSkies UI"; t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixel(0, 0, c); t.Apply(false, true); textures.Add(t); return t;
        }

        /// <summary>
        /// Parses an HTML colour string; the parse result is ignored and whatever colour the call
        /// leaves is returned.
        /// </summary>
        private static Color Hex(string s)
        {
            Color c; ColorUtility.TryParseHtmlString(s, out c); return c;
        }

        /// <summary>
        /// Gives a style the same text colour in all eight states, with normal, hover and pressed
        /// backgrounds; the on* states used by selected toggles get the pressed look.
        /// </summary>
        private void AllStates(GUIStyle s, Texture2D normal, Texture2D hover, Texture2D pressed, Color ink)
        {
            s.normal.background = normal; s.hover.background = hover;
            s.active.background = pressed; s.focused.background = hover;
            s.onNormal.background = pressed; s.onHover.background = hover;
            s.onActive.background = pressed; s.onFocused.background = hover;
            foreach (GUIStyleState state in new[] { s.normal, s.hover, s.active, s.focused, s.onNormal, s.onHover, s.onActive, s.onFocused })
                state.textColor = ink;
        }

        /// <summary>
        /// Builds the private skin and all styles for the current theme and language, reusing them
        /// while the skin exists and neither value has changed.
        /// </summary>
        private void BuildSkin()
        {
            if (skin && activeTheme == settings.Theme.Value && activeLanguage == Translations.Language) return;
            // Dispose destroys the old skin and textures before new ones are made; it also calls
            // StopInteractions, so a theme or language change ends any drag, hold or open picker.
            Dispose();
            activeTheme = settings.Theme.Value;
            activeLanguage = Translations.Language;
            // Three themes are recognised by name; any other theme value gets the third set of
            // colours.
            bool bronze = activeTheme == "Nordic Bronze", bloodMoon = activeTheme == "Blood Moon";
            Color panel = Hex(bronze ? "#211D18" : bloodMoon ? "#23161D" : "#101B2A");
            Color lift = Hex(bronze ? "#30291F" : bloodMoon ? "#36212C" : "#1A2B3E");
            accent = Hex(bronze ? "#E1B879" : bloodMoon ? "#F0A09A" : "#8ACBD9");
            Color ink = Hex("#F2F0EA"), muted = Hex("#BFC9D2");
            Texture2D panelTexture = Solid(panel), liftTexture = Solid(lift);
            // Hover and pressed backgrounds mix the raised panel colour toward the accent by 28%
            // and 42%.
            Texture2D hover = Solid(Color.Lerp(lift, accent, 0.28f));
            Texture2D pressed = Solid(Color.Lerp(lift, accent, 0.42f));
            paletteWhite = Solid(Color.white);
            // The skin is copied from whatever GUI.skin is active during this call, so Unity's own
            // skin is never changed.
            skin = UnityEngine.Object.Instantiate(GUI.skin);
            skin.name = "AstralSkies private skin"; skin.hideFlags = HideFlags.HideAndDontSave;
            MenuFonts.Apply(skin);
            skin.label = new GUIStyle(skin.label) { fontSize = 16, wordWrap = true, fixedHeight = 0, fixedWidth = 0,
                stretchHeight = false, padding = new RectOffset(0, 0, 4, 4) };
            skin.label.normal.textColor = ink;
            skin.box = new GUIStyle(skin.box)
            { border = new RectOffset(), padding = new RectOffset(22, 22, 18, 18) };
            AllStates(skin.box, panelTexture, panelTexture, panelTexture, ink);
            button = new GUIStyle(skin.button) { fontSize = 15,
                wordWrap = true, fixedHeight = 0, stretchHeight = false,
                border = new RectOffset(), padding = new RectOffset(12, 12, 8, 8),
                margin = new RectOffset(3, 3, 4, 4) };
            AllStates(button, liftTexture, hover, pressed, ink);
            // The button style is also set as the skin's default, so buttons drawn without a
            // style, such as the Sky page shortcuts, still use the theme.
            skin.button = button;
            selected = new GUIStyle(button);
            AllStates(selected, pressed, hover, pressed, ink);
            selected.fontStyle = FontStyle.Bold;
            card = new GUIStyle(button) { alignment = TextAnchor.MiddleLeft,
                fixedHeight = 0 };
            selectedCard = new GUIStyle(selected) { alignment = TextAnchor.MiddleLeft,
                fixedHeight = 0 };
            title = new GUIStyle(skin.label) { fontSize = 30, fontStyle = FontStyle.Bold };
            title.normal.textColor = accent;
            subtitle = new GUIStyle(skin.label) { fontSize = 13 };
            subtitle.normal.textColor = muted;
            small = new GUIStyle(subtitle) { fontSize = 14 };
            // stepButton and stepValue share a fixed 32-unit height so the ± buttons and the value
            // between them line up in Step rows.
            stepButton = new GUIStyle(button) { fixedHeight = 32f, wordWrap = false,
                alignment = TextAnchor.MiddleCenter, padding = new RectOffset(0, 0, 0, 0) };
            stepValue = new GUIStyle(small) { fixedHeight = 32f, alignment = TextAnchor.MiddleCenter,
                padding = new RectOffset(0, 0, 0, 0) };
            section = new GUIStyle(skin.label) { fontSize = 14, fontStyle = FontStyle.Bold,
                padding = new RectOffset(0, 0, 14, 8) };
            section.normal.textColor = accent;
            skin.verticalScrollbar = new GUIStyle(skin.verticalScrollbar) { fixedWidth = 12f,
                border = new RectOffset() };
            AllStates(skin.verticalScrollbar, liftTexture, liftTexture, liftTexture, ink);
            skin.verticalScrollbarThumb = new GUIStyle(skin.verticalScrollbarThumb)
            { border = new RectOffset(), fixedWidth = 12f };
            AllStates(skin.verticalScrollbarThumb, pressed, hover, pressed, ink);
            // Empty styles with no height hide the scrollbar arrow buttons.
            skin.verticalScrollbarUpButton = new GUIStyle { fixedHeight = 0f };
            skin.verticalScrollbarDownButton = new GUIStyle { fixedHeight = 0f };
            skin.horizontalSlider = new GUIStyle(skin.horizontalSlider) { fixedHeight = 8f,
                margin = new RectOffset(5, 5, 12, 12), border = new RectOffset() };
            AllStates(skin.horizontalSlider, liftTexture, liftTexture, liftTexture, ink);
            skin.horizontalSliderThumb = new GUIStyle(skin.horizontalSliderThumb)
            { fixedWidth = 18f, fixedHeight = 20f, border = new RectOffset() };
            AllStates(skin.horizontalSliderThumb, pressed, hover, pressed, ink);
        }

        /// <summary>
        /// Draws the whole window for the current GUI event and calls close after the close button
        /// is clicked; serverSynced feeds the blood moon status text.
        /// </summary>
        public void Draw(SkyState state, Action close, string renderStatus, bool serverSynced)
        {
            synchronized = serverSynced;
            // A language change rebuilds the skin and labels, and a scroll wheel event moves
            // content under the pointer, so either cancels a held step button.
            if (activeLanguage != Translations.Language) CancelRepeat();
            if (Event.current.type == EventType.ScrollWheel) CancelRepeat();
            // Releases, before anything is drawn, any controls that earlier calls asked to be
            // released, then applies a pending interface scale and makes sure the skin is built.
            ReleasePendingRepeat();
            SyncMenuScale();
            BuildSkin();
            // Hot and keyboard control ids from before drawing let the finally block tell which
            // ones this window took.
            int previousHot = GUIUtility.hotControl, previousKeyboard = GUIUtility.keyboardControl;
            GUISkin previousSkin = GUI.skin;
            Matrix4x4 previousMatrix = GUI.matrix;
            int previousDepth = GUI.depth;
            Color previousColor = GUI.color;
            try
            {
                Vector2 pointer = Event.current.mousePosition;
                GUI.skin = skin;
                // A depth of -10000 draws the window in front of GUI drawn at higher depths.
                GUI.depth = -10000;
                GUI.color = Color.white;
                // The scale follows screen height relative to 1080 rows, held between 0.75 and 2,
                // times the interface scale; it is then capped so the 620-unit width plus margins
                // fits the screen, but never below 0.3.
                float scale = Mathf.Clamp(Screen.height / 1080f, .75f, 2f) * displayedMenuScale;
                scale = Mathf.Min(scale, Mathf.Max(.3f, (Screen.width - 32f) / 620f));
                float width = 620f;
                // Height is capped at 730 units and shrunk on short screens. At 1920×1080 and
                // interface scale 1, scale is 1 and height 730, giving free space of 1284 × 334,
                // so a position of (0.5, 0.5) puts the window at (650, 175).
                float height = Mathf.Min(730f, (Screen.height - 32f) / scale);
                GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
                // An 8-pixel screen margin expressed in scaled units, so the gap to the screen
                // edge stays the same at every scale.
                float margin = 8f / scale;
                Vector2 available = new Vector2(
                    Mathf.Max(0f, Screen.width / scale - width - 2f * margin),
                    Mathf.Max(0f, Screen.height / scale - height - 2f * margin));
                Rect rect = new Rect(margin + available.x * windowPosition.x,
                    margin + available.y * windowPosition.y, width, height);
                // The pointer is divided by the scale to match the GUI.matrix space the rect is
                // in; DragWindow may move rect before the area is opened.
                DragWindow(ref rect, available, margin, pointer / scale);
                GUILayout.BeginArea(rect, skin.box);
                GUILayout.BeginHorizontal();
                GUILayout.Label(new GUIContent("ASTRAL SKIES", T("as_ui_drag_the_title_to_move_the_window")), title);
                GUILayout.FlexibleSpace();
                // The close click is only recorded here and acted on after EndArea, so the layout
                // groups are still closed in order.
                bool closeRequested = GUILayout.Button("×", button, GUILayout.Width(42f));
                GUILayout.EndHorizontal();
                GUILayout.Label(T("as_ui_nordic_observatory_ellavex"), subtitle);
                GUILayout.Label(renderStatus, small);
                GUILayout.Space(12f);
                GUILayout.BeginHorizontal();
                string[] names = new[] { T("as_ui_observation"), T("as_ui_sky"), T("as_ui_details"), T("as_ui_interface") };
                // Switching tabs cancels held buttons, closes the picker, releases owned controls
                // and scrolls to the top of the new tab.
                for (int i = 0; i < names.Length; i++)
                    if (GUILayout.Button(names[i], tab == i ? selected : button))
                    {
                        CancelRepeat();
                        CancelAuroraPicker(false);
                        RequestGuiRelease();
                        tab = i;
                        scroll = Vector2.zero;
                    }
                GUILayout.EndHorizontal();
                GUILayout.Space(8f);
                // Events after Layout draw the tab seen at Layout, so a tab click in this frame
                // changes the page from the next frame on.
                int page = layoutTab;
                if (Event.current.type == EventType.Layout)
                {
                    page = layoutTab = tab;
                    layoutDetailPage = detailPage;
                    // The picker is checked against the current tab and page at Layout time and
                    // closed if it no longer applies, before its open state is copied.
                    if (!PickerContextValid()) CancelAuroraPicker(false);
                    layoutColorPicker = auroraPicker.IsOpen;
                }
                // On a details subpage a back button is drawn: the Day and Night pages go back to
                // the Sky page, and every other page goes back to the Details root.
                if (page == 2 && layoutDetailPage.Length > 0)
                {
                    string destination = layoutDetailPage == "Day" || layoutDetailPage == "Night" ? "Sky" : "";
                    if (GUILayout.Button("‹  " + T(destination == "Sky" ? "as_ui_family_sky" : "as_ui_details"), button))
                        NavigateDetails(destination);
                }
                scroll = GUILayout.BeginScrollView(scroll, false, false);
                if (layoutColorPicker) AuroraPicker();
                else if (page == 0) Observe(state);
                else if (page == 1) Sky();
                else if (page == 2) Details();
                else Interface();
                GUILayout.FlexibleSpace();
                GUILayout.EndScrollView();
                GUILayout.Space(10f);
                GUILayout.Label(T("as_ui_local_settings_saved_automatically"), subtitle);
                GUILayout.Label(T("as_ui_drag_the_title_to_move_f8_esc_close"), subtitle);
                GUILayout.EndArea();
                // Closing goes through StopInteractions first, so a drag position, pending scale
                // or held button is settled before the caller hides the window.
                if (closeRequested)
                {
                    StopInteractions();
                    close();
                }
                // Mouse, scroll and key events are marked used after drawing so they are not
                // handled again by later GUI code; this happens wherever the pointer is.
                if (Event.current.isMouse || Event.current.type == EventType.ScrollWheel || Event.current.isKey)
                    Event.current.Use();
            }
            finally
            {
                // Any hot or keyboard control that is new after this call is remembered as owned
                // by the window, for ReleasePendingRepeat.
                if (GUIUtility.hotControl != 0 && GUIUtility.hotControl != previousHot)
                    ownedHot = GUIUtility.hotControl;
                if (GUIUtility.keyboardControl != 0 && GUIUtility.keyboardControl != previousKeyboard)
                    ownedKeyboard = GUIUtility.keyboardControl;
                // Skin, matrix, depth and colour are restored even if drawing throws, so other GUI
                // code does not inherit the window's settings.
                GUI.skin = previousSkin;
                GUI.matrix = previousMatrix;
                GUI.depth = previousDepth;
                GUI.color = previousColor;
            }
        }

        /// <summary>
        /// Moves the window while the left button drags from the title strip, storing the position
        /// as a fraction of the free space.
        /// </summary>
        private void DragWindow(ref Rect rect, Vector2 available, float margin, Vector2 pointer)
        {
            Event current = Event.current;
            // The grab strip starts 16 units in and 12 down, 48 units tall, and stops 84 units
            // short of the right edge so the close button stays clickable.
            Rect title = new Rect(rect.x + 16f, rect.y + 12f, rect.width - 100f, 48f);
            if (current.type == EventType.MouseDown && current.button == 0 && title.Contains(pointer))
            {
                dragging = true;
                dragEventFrame = Time.frameCount;
                dragOffset = pointer - rect.position;
                current.Use();
            }
            if (!dragging) return;
            if (current.type == EventType.MouseDrag && current.button == 0)
            {
                dragEventFrame = Time.frameCount;
                Vector2 start = pointer - dragOffset;
                // The new top-left corner becomes a 0..1 fraction of the free space; when there is
                // no free space the window is centred. For example, free width 1284 and a left
                // edge at 329 give (329 − 8) / 1284 = 0.25.
                windowPosition.x = available.x > 0 ? Mathf.Clamp01((start.x - margin) / available.x) : .5f;
                windowPosition.y = available.y > 0 ? Mathf.Clamp01((start.y - margin) / available.y) : .5f;
                rect.position = new Vector2(margin + available.x * windowPosition.x,
                    margin + available.y * windowPosition.y);
                current.Use();
            }
            if (current.type == EventType.MouseUp && current.button == 0)
            {
                StopDragging();
                current.Use();
                return;
            }
            // A drag also ends when no drag event has arrived for more than one frame and the left
            // button is no longer down, which covers a button released outside the window.
            if ((current.type == EventType.Layout || current.type == EventType.Repaint)
                && Time.frameCount > dragEventFrame + 1 && !Input.GetMouseButton(0)) StopDragging();
        }

        /// <summary>
        /// Cancels held buttons in every case, but saves the position only if a drag was in
        /// progress.
        /// </summary>
        public void StopDragging()
        {
            CancelRepeat();
            if (!dragging) return;
            dragging = false; SavePosition();
        }

        private void SavePosition()
        {
            settings.WindowX.Value = windowPosition.x; settings.WindowY.Value = windowPosition.y;
        }

        /// <summary>
        /// Draws a config flag as a full-width card showing On or Off. With inverse the card shows
        /// the opposite of the stored value: a false entry shows On, and clicking it stores true.
        /// </summary>
        private void Toggle(ConfigEntry<bool> entry, string key, bool inverse = false)
        {
            bool on = inverse ? !entry.Value : entry.Value;
            GUIStyle style = on ? selectedCard : card;
            if (GUILayout.Button((on ? "●  " : "○  ") + T(key) + "   " + (on ? T("as_ui_on") : T("as_ui_off")), style))
                entry.Value = inverse ? on : !on;
        }

        /// <summary>
        /// Draws the Deep North page: aurora on/off, four design buttons, intensity and colour
        /// sliders, shape sliders, and the custom gradient colours.
        /// </summary>
        private void DeepNorth()
        {
            GUILayout.Label(T("as_ui_aurora"), section);
            GUILayout.Label(T("as_ui_deepnorth_scope"), small);
            Toggle(settings.AuroraEnabled, "as_setting_auroraenabled");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(T("as_ui_aurora_vanilla"), settings.AuroraPreset.Value == "Vanilla" ? selected : button))
                settings.ApplyAuroraDesign("Vanilla");
            if (GUILayout.Button(T("as_ui_aurora_custom"), settings.AuroraPreset.Value == "Custom" ? selected : button))
                settings.ApplyAuroraDesign("Custom");
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            foreach (string preset in new[] { "Curtains", "Arcs" })
                if (GUILayout.Button(Translations.Value("aurora", preset),
                    settings.AuroraPreset.Value == preset ? selected : button))
                    settings.ApplyAuroraDesign(preset);
            GUILayout.EndHorizontal();
            GUILayout.Label(T("as_ui_aurora_designs"), small);
            GUILayout.Label(T("as_ui_aurora_profiles"), small);
            Slider(settings.AuroraIntensity, "as_setting_auroraintensity", 0f, 3f, 0.05f, true);
            Slider(settings.AuroraBrightness, "as_setting_aurorabrightness", 0f, 2f, 0.05f);
            GUILayout.Label(T("as_ui_aurora_brightness_help"), small);
            Slider(settings.AuroraHue, "as_setting_aurorahue", -180f, 180f, 5f);
            Slider(settings.AuroraSaturation, "as_setting_aurorasaturation", 0f, 2f, 0.05f, true);
            GUILayout.Label(T("as_ui_aurora_shape"), section);
            GUILayout.Label(T("as_ui_aurora_shape_help"), small);
            bool enabled = GUI.enabled;
            // Shape sliders are editable only for designs that AuroraDesign.Supported accepts.
            GUI.enabled = enabled && AuroraDesign.Supported(settings.AuroraPreset.Value);
            Slider(settings.AuroraWidth, "as_setting_aurorawidth", 0.25f, 3f, 0.05f);
            Slider(settings.AuroraHeight, "as_setting_auroraheight", 0.25f, 2f, 0.05f);
            Slider(settings.AuroraDensity, "as_setting_auroradensity", 0f, 3f, 0.05f);
            GUI.enabled = enabled;
            GUILayout.Label(T("as_ui_aurora_gradient"), section);
            GUILayout.Label(T("as_ui_aurora_gradient_help"), small);
            GUILayout.BeginHorizontal();
            // A count of 0 means the design's own palette; 1 to 3 show that many custom colour
            // rows below.
            for (int count = 0; count <= 3; count++)
                if (GUILayout.Button(count == 0 ? T("as_ui_aurora_design_palette")
                    : Translations.Format("as_ui_aurora_colors_count", count),
                    settings.AuroraColorCount.Value == count ? selected : button))
                    settings.AuroraColorCount.Value = count;
            GUILayout.EndHorizontal();
            // The number of colour rows is copied at Layout time so clicking a count button does
            // not change the row count in the middle of a frame.
            if (Event.current.type == EventType.Layout)
                layoutAuroraColors = settings.AuroraColorCount.Value;
            for (int i = 0; i < layoutAuroraColors; i++) AuroraColour(i);
            if (GUILayout.Button(T("as_ui_restore_aurora"))) settings.ResetAurora();
        }
        /// <summary>
        /// Draws one aurora colour row: swatch opening the picker, hex draft, and an Apply that
        /// stores the draft through Settings.SetAuroraColor.
        /// </summary>
        private void AuroraColour(int index)
        {
            // Index 0 and 1 pick the first two entries and any other index the third.
            ConfigEntry<string> entry = index == 0 ? settings.AuroraColor1
                : (index == 1 ? settings.AuroraColor2 : settings.AuroraColor3);
            if (auroraSources[index] != entry.Value
                || auroraDesigns[index] != settings.AuroraPreset.Value)
            {
                auroraSources[index] = entry.Value;
                auroraDesigns[index] = settings.AuroraPreset.Value;
                auroraDrafts[index] = entry.Value;
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label(Translations.Format("as_ui_aurora_color_number", index + 1), small, GUILayout.Width(84f));
            if (ColourSwatch(GUILayoutUtility.GetRect(30f, 28f, GUILayout.Width(30f)), Hex(entry.Value)))
                OpenAuroraPicker(index);
            auroraDrafts[index] = GUILayout.TextField(auroraDrafts[index], 7, GUILayout.MinWidth(90f));
            bool enabled = GUI.enabled;
            // Apply is enabled only for hex text accepted by AuroraMemory.ValidHex.
            GUI.enabled = enabled && AuroraMemory.ValidHex(auroraDrafts[index]);
            if (GUILayout.Button(T("as_ui_aurora_apply_color"), button))
                settings.SetAuroraColor(index, auroraDrafts[index]);
            GUI.enabled = enabled;
            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// Draws the Sky tab: presets, favourites and exchange, view shortcuts, cloud layers, night
        /// sky objects, moon cycle and blood moon settings.
        /// </summary>
        private void Sky()
        {
            Presets();
            GUILayout.Label(T("as_ui_shape_your_view"), section);
            GUILayout.BeginHorizontal();
            // The first shortcut shows the tree and all clouds; the panorama shortcut hides the
            // tree and passes false to SetClouds.
            if (GUILayout.Button(T("as_ui_vanilla_astral_skies")))
            {
                settings.HideTree.Value = false;
                settings.SetClouds(true, true);
            }
            if (GUILayout.Button(T("as_ui_panorama")))
            {
                settings.HideTree.Value = true;
                settings.SetClouds(false, false);
            }
            GUILayout.EndHorizontal();
            Toggle(settings.HideTree, "as_setting_hidetree");
            Toggle(settings.ShowHighClouds, "as_setting_showhighclouds");
            Toggle(settings.ShowHorizonClouds, "as_setting_showhorizonclouds");
            Toggle(settings.ShowLowClouds, "as_setting_showlowclouds");
            GUILayout.Label(T("as_ui_cloud_layers_help"), small);
            GUILayout.Label(T("as_ui_the_night_sky"), section);
            Toggle(settings.Stars, "as_setting_stars");
            Toggle(settings.Planets, "as_setting_planets");
            GUILayout.Label(T("as_ui_mercury_venus_mars_jupiter_and_saturn_moving_points_of_light_without_twinkling_their"), small);
            GUILayout.Label(T("as_ui_big_dipper_cassiopeia_orion_cygnus_ursa_minor_draco_cepheus_lyra_aquila_taurus_gemini"), small);
            Toggle(settings.Meteors, "as_setting_meteors");
            Toggle(settings.MeteorShowers, "as_setting_meteorshowers");
            GUILayout.Label(T("as_ui_sun_moon_and_atmosphere"), section);
            CoherentCycleControls();
            GUILayout.Label(T("as_061_coherent_help"), small);
            if (!settings.CoherentCycle.Value && !settings.ExternalMoon)
                GUILayout.Label(T("as_061_native_moon_help"), small);
            if (settings.ExternalMoon)
                GUILayout.Label(T("as_061_external_help"), small);
            Toggle(settings.DaySky, "as_setting_daysky");
            GUILayout.Label(T("as_ui_blood_moon_nighttime_raids"), section);
            Toggle(settings.LocalBloodEnabled, "as_setting_localbloodenabled");
            GUILayout.Label(T("as_ui_disabling_fades_out_the_raid_moon_copper_tint_darkening_and_notice_locally_raids_and"), small);
            Toggle(settings.CopperAtmosphere, "as_setting_copperatmosphere");
            // The storm sea toggle is drawn for the server only; its explanation is shown to
            // everyone.
            if (api.IsServer) Toggle(settings.StormSea, "as_setting_storm_sea");
            GUILayout.Label(T("as_ui_storm_sea_server"), small);
            Toggle(settings.Notice, "as_setting_notice");
            Toggle(settings.NordicNotice, "as_setting_nordicnotice");
            GUILayout.Label(T("as_ui_enable_the_notice_to_display_hati_a_daytime_raid_does_not_trigger_a_blood_moon_or_for"), small);
            GUILayout.Label(T("as_ui_stars_fade_at_dawn_and_return_at_dusk"), small);
        }

        /// <summary>
        /// Draws the Observation tab: settings, current observing conditions, then, when a usable
        /// state exists, the blood moon status, eclipses, object positions and meteor timing.
        /// </summary>
        private void Observe(SkyState state)
        {
            ObservationControls();
            AstronomyControls(state);
            GUILayout.Label(T("as_ui_observing_conditions"), section);
            // Star opacity of 0 or less reads as day, 0.99 or more as full night, and anything
            // between as twilight.
            float starOpacity = api.StarVisibility(settings.EffectiveTwilight);
            GUILayout.Label(starOpacity <= 0f ? T("as_ui_day_stars_hidden")
                : starOpacity >= .99f ? T("as_ui_night_star_field") : T("as_ui_twilight_dawn_transition"));
            GUILayout.Label(T("as_ui_calculated_positions_weather_and_obstructions_may_hide_these_objects"), small);
            MoonVisibilityStatus();
            // Stops here with no state, a day length of 0 or less, which would divide by zero
            // below, or a world more than 365250 days old; the sections below are then not drawn.
            if (state == null || state.dayLength <= 0
                || state.worldSeconds / state.dayLength > 365250.0) return;
            GUILayout.Label(T("as_ui_blood_moon_status"), section);
            // The status is chosen in order: local effects off, no server signal, daytime, blood
            // moon active, no raid reported, and a raid reported without a blood moon.
            GUILayout.Label(!settings.LocalBloodEnabled.Value ? T("as_ui_effects_disabled_for_this_player")
                : !synchronized ? T("as_ui_server_signal_unavailable_effect_disabled")
                : !state.night ? T("as_ui_daytime_no_trigger_even_during_a_raid")
                : state.blood ? T("as_ui_nighttime_signal_active_blood_moon_transition")
                : String.IsNullOrEmpty(state.eventName) ? T("as_ui_nighttime_no_raid_reported_by_the_server")
                : T("as_ui_raid_reported_blood_moon_inactive_check_server_settings_exclusions"), small);
            if (!string.IsNullOrEmpty(state.eventName))
                GUILayout.Label(T("as_ui_server_event") + state.eventName, small);
            string localEvent;
            // A local raid name is reported only when it exists and differs from the server's
            // event name.
            if (api.TryRaid(out localEvent) && !string.IsNullOrEmpty(localEvent) && localEvent != state.eventName)
                GUILayout.Label(T("as_ui_local_event") + localEvent + T("as_ui_differs_from_the_server_signal"), small);
            double phase = state.Phase;
            GUILayout.Label(T("as_ui_illuminated_lunar_fraction") + (100.0 * SkyMath.Illumination(phase)).ToString("F0") + " %", small);
            GUILayout.Label(T("as_ui_moon_clock_help"), small);
            // The eclipse section needs eclipses enabled and a day fraction from the game; the
            // frame is evaluated with the blood factor 1 during a local blood moon and 0
            // otherwise.
            if (settings.Eclipses.Value && api.TryDayFraction(out double dayFraction))
            {
                bool blood = SkyMath.LocalBloodMoon(state.blood, state.night, settings.LocalBloodEnabled.Value);
                EclipseMath.Frame frame = settings.CelestialFrame(state, dayFraction, blood ? 1f : 0f, true);
                GUILayout.Label(T("as_ui_eclipses"), section);
                // A solar coverage above 0 is shown before a lunar one, so when both are above 0
                // only the solar figure appears.
                GUILayout.Label(blood ? T("as_ui_raid_priority_eclipses_suspended")
                    : !settings.CoherentCycle.Value || !settings.Moon.Value ? T("as_ui_enable_coherent_cycle_and_moon")
                    : frame.SolarCoverage > 0 ? T("as_ui_solar_coverage") + (100.0 * frame.SolarCoverage).ToString("F1") + " %"
                    : frame.LunarCoverage > 0 ? T("as_ui_lunar_coverage") + (100.0 * frame.LunarCoverage).ToString("F1") + " %"
                    : T("as_ui_no_eclipse_above_the_horizon_now"), small);
                // An orbit value below 2 is shown as 6 lunar cycles.
                GUILayout.Label(T("as_ui_shared_nodal_period") + (state.eclipseOrbitCycles >= 2 ? state.eclipseOrbitCycles : 6).ToString("0.#") + T("as_ui_lunar_cycles_personal_sizes_affect_contacts"), small);
                EclipseForecast(state, phase);
            }
            GUILayout.Label(T("as_ui_guides_altitude_azimuth"), section);
            // Day count and sidereal angle drive every position row; a non-NaN StellarAngle from
            // settings replaces the computed angle.
            double day = state.worldSeconds / state.dayLength;
            double angle = Astronomy.SiderealAngle(day);
            if (!double.IsNaN(settings.StellarAngle)) angle = settings.StellarAngle;
            // A fixed direction built from two constant angles in the cos·cos, cos·sin, sin form,
            // passed through the same horizontal conversion as the other objects.
            Astronomy.Vector polaris = new Astronomy.Vector(Math.Cos(1.5579536124404825)
                * Math.Cos(0.6624033566265423), Math.Cos(1.5579536124404825)
                * Math.Sin(0.6624033566265423), Math.Sin(1.5579536124404825));
            Position(T("as_ui_polaris"), Astronomy.Horizontal(polaris, state.latitude, angle));
            string[] planets = Translations.PlanetNames();
            // Planet entries 0 to 5 are read with index 2 skipped, so five planets get a row.
            for (int i = 0; i < 6; i++)
                if (i != 2)
                    Position(planets[i], Astronomy.Horizontal(Astronomy.Geocentric(i, day), state.latitude, angle));
            Position(T("as_ui_andromeda_m31"), Astronomy.Horizontal(CelestialDetail.Andromeda, state.latitude, angle));
            Position(T("as_ui_pleiades_m45"), Astronomy.Horizontal(CelestialDetail.Pleiades, state.latitude, angle));
            GUILayout.Label(T("as_ui_meteors_world_clock"), section);
            // The meteor rate combines the state's rate with the density setting; a rate of 0 or
            // less counts as disabled.
            double meteorRate = CelestialDetail.MeteorRate(state.rate, settings.MeteorDensity.Value);
            if (!settings.Stars.Value || !settings.Meteors.Value || meteorRate <= 0)
                GUILayout.Label(T("as_ui_meteors_disabled"), small);
            else if (!state.night)
                GUILayout.Label(T("as_ui_schedule_awaiting_night"), small);
            else
            {
                // The wait is rounded up to whole seconds before it is shown.
                double next = Astronomy.NextMeteor(state.worldSeconds, meteorRate, state.seed);
                GUILayout.Label(T("as_ui_next_start") + Math.Ceiling(next).ToString() + T("as_ui_s_watch_an_unobstructed_sky"), small);
                if (settings.MeteorShowers.Value)
                {
                    double showerWait;
                    // Shower returns whether a shower is active and sets showerWait to its
                    // remaining time or to the wait before the next one.
                    GUILayout.Label((CelestialDetail.Shower(state.worldSeconds, out showerWait)
                        ? T("as_ui_shower_active_remaining") : T("as_ui_next_shower_in")) + Math.Ceiling(showerWait).ToString() + T("as_ui_seconds"), small);
                    GUILayout.Label(T("as_ui_showers_require_gpu_rendering_tracks_are_spread_across_the_sky_and_may_be_outside_you"), small);
                }
            }
            GUILayout.Space(8f);
            GUILayout.Label(T(""), small);
            GUILayout.Label(T("as_ui_north_calibration_needs_verification_in_game"), small);
        }

        /// <summary>
        /// Searches for the next solar (kind 0) and lunar (kind 1) window: it starts at the next
        /// moment the moon phase reaches the kind's peak and then steps one lunar cycle at a time,
        /// up to 48 cycles.
        /// </summary>
        private void EclipseForecast(SkyState state, double phase)
        {
            double day = state.worldSeconds / state.dayLength;
            for (int kind = 0; kind < 2; kind++)
            {
                double peakPhase = kind == 0 ? 0 : .5;
                // The phase gap to the peak, passed through SkyMath.Fraction and scaled by the
                // cycle length, gives the first candidate day; a candidate less than 0.001 day
                // ahead is moved one cycle later so the current instant is not reported.
                double first = day + SkyMath.Fraction(peakPhase - phase) * state.cycle;
                if (first - day < .001) first += state.cycle;
                bool found = false;
                for (int cycle = 0; cycle < 48; cycle++)
                {
                    double sample = first + cycle * state.cycle;
                    // Each candidate is evaluated at its own peak phase with fixed arguments, and
                    // the first one with coverage above 0 for that kind is reported as days from
                    // now.
                    EclipseMath.Frame frame = EclipseMath.Evaluate(sample, kind == 0 ? .5 : 0,
                        peakPhase, state.cycle, 0, state.eclipseOrbitCycles, settings.EclipseScale.Value,
                        1, 1, 15, 0, true);
                    if ((kind == 0 ? frame.SolarCoverage : frame.LunarCoverage) <= 0) continue;
                    GUILayout.Label((kind == 0 ? T("as_ui_next_solar_window") : T("as_ui_next_lunar_window"))
                        + (sample - day).ToString("F1") + T("as_ui_world_days"), small);
                    found = true; break;
                }
                if (!found) GUILayout.Label(kind == 0 ? T("as_ui_no_solar_window_in_the_next_48_cycles")
                    : T("as_ui_no_lunar_window_in_the_next_48_cycles"), small);
            }
            GUILayout.Label(T("as_ui_approximate_alignment_centre_windows_visibility_depends_on_horizon_weather_and_your_s"), small);
        }

        /// <summary>
        /// Prints altitude and azimuth in whole degrees for a horizontal vector, adding the
        /// below-horizon text for negative altitude.
        /// </summary>
        private void Position(string name, Astronomy.Vector v)
        {
            // Altitude is the arcsine of the vertical part over the vector length; dividing by
            // SkyMath.Deg gives the degree figure.
            double altitude = Math.Asin(v.y / v.Length) / SkyMath.Deg;
            // Azimuth is atan2 of the x and z parts plus the NorthYaw setting, then divided by
            // 360, passed through SkyMath.Fraction and multiplied back by 360.
            double azimuth = SkyMath.Fraction((Math.Atan2(v.x, v.z) / SkyMath.Deg
                + settings.NorthYaw.Value) / 360.0) * 360.0;
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, GUILayout.Width(110f)); GUILayout.FlexibleSpace();
            GUILayout.Label(altitude.ToString("F0") + "° / " + azimuth.ToString("F0") + "°"
                + (altitude < 0 ? T("as_ui_below_horizon") : ""));
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Only raises a flag; the release happens in ReleasePendingRepeat at the start of the next
        /// Draw, outside the current layout pass.
        /// </summary>
        private void RequestGuiRelease()
        {
            releaseGui = true;
        }

        /// <summary>
        /// Stops the repeat timer at once and, if a step button had captured a control, asks for
        /// that control to be released on the next Draw.
        /// </summary>
        private void CancelRepeat()
        {
            repeat.Reset();
            if (repeatControl != 0) releaseRepeat = true;
        }

        /// <summary>
        /// Changes the Details page and resets interactions, picker and scroll; the new page is
        /// drawn from the next Layout event, when layoutDetailPage is copied.
        /// </summary>
        private void NavigateDetails(string page)
        {
            CancelRepeat();
            CancelAuroraPicker(false);
            RequestGuiRelease();
            detailPage = page;
            scroll = Vector2.zero;
        }

        private void FamilyButton(string page, string key)
        {
            // A card button with a trailing arrow that opens the given Details page.
            if (GUILayout.Button(T(key) + "  ›", card)) NavigateDetails(page);
        }

        /// <summary>
        /// Public so the owner can release held controls when it stops drawing the window; Draw
        /// also calls it first each time.
        /// </summary>
        public void ReleasePendingRepeat()
        {
            if (releaseGui)
            {
                // An owned control is cleared only if GUIUtility still holds that same id, so
                // controls taken by other GUI code are left alone.
                if (ownedHot != 0 && GUIUtility.hotControl == ownedHot) GUIUtility.hotControl = 0;
                if (ownedKeyboard != 0 && GUIUtility.keyboardControl == ownedKeyboard) GUIUtility.keyboardControl = 0;
                ownedHot = ownedKeyboard = 0;
                releaseGui = false;
            }
            // The held step button's hot control is released separately, only when CancelRepeat
            // flagged it.
            if (!releaseRepeat) return;
            if (GUIUtility.hotControl == repeatControl) GUIUtility.hotControl = 0;
            repeatControl = 0;
            releaseRepeat = false;
        }

        /// <summary>
        /// A step button that fires once on press and then repeatedly while held, using
        /// ButtonRepeat for the timing; key identifies the button so only one can repeat at a time.
        /// </summary>
        private bool HoldButton(string label, string key, float width)
        {
            GUIContent content = new GUIContent(label);
            Rect rect = GUILayoutUtility.GetRect(content, stepButton,
                GUILayout.Width(width), GUILayout.Height(32f));
            Event current = Event.current;
            EventType type = current.type;
            int button = current.button;
            // The hot control is read before GUI.Button runs; on a mouse press over an enabled
            // button, GUI.Button makes its own id hot, and the change identifies the pressed
            // button.
            int hotControl = GUIUtility.hotControl;
            bool pointer = rect.Contains(current.mousePosition);
            bool pressed = GUI.Button(rect, content, stepButton);
            if (type == EventType.MouseDown && button == 0 && pointer && GUI.enabled
                && GUIUtility.hotControl != 0 && GUIUtility.hotControl != hotControl)
            {
                // The press is captured and counts as the first step at once, so a single click
                // steps exactly once.
                repeatControl = GUIUtility.hotControl;
                repeat.Begin(key, Time.unscaledTime);
                return true;
            }
            // Buttons other than the one being held report plain clicks from GUI.Button.
            if (repeat.Key != key) return pressed;
            // For the held button, MouseUp, or a Repaint with the left button up or with another
            // control now hot, ends the repeat; returning false here stops GUI.Button's release
            // click from adding a second step.
            if (type == EventType.MouseUp || type == EventType.Repaint
                && (!Input.GetMouseButton(0) || GUIUtility.hotControl != repeatControl))
            {
                if (GUIUtility.hotControl == repeatControl) GUIUtility.hotControl = 0;
                repeat.Reset();
                repeatControl = 0;
                return false;
            }
            // While held, steps are produced only on Repaint, when ButtonRepeat's timer says so,
            // given whether the button is still down and the pointer still over the button.
            return type == EventType.Repaint && repeat.Tick(key, Time.unscaledTime,
                Input.GetMouseButton(0), pointer);
        }

        /// <summary>
        /// A label with − and + hold buttons and the value between them; each step is rounded to
        /// two decimals and kept in [low, high]. For SkyGain at 0.6 with step 0.2, minus gives
        /// Max(0.5, 0.4) = 0.5.
        /// </summary>
        private void Step(ConfigEntry<float> entry, string key, float step, float low, float high)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(T(key), GUILayout.Width(320f));
            if (HoldButton("−", key + "/minus", 38f))
                entry.Value = Mathf.Max(low, (float)Math.Round(entry.Value - step, 2));
            GUILayout.Label(entry.Value.ToString("0.##"), stepValue, GUILayout.Width(48f));
            if (HoldButton("+", key + "/plus", 38f))
                entry.Value = Mathf.Min(high, (float)Math.Round(entry.Value + step, 2));
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// A labelled slider with − and + hold buttons around it that returns the new value snapped
        /// to step. For example 0.53 with step 0.05 becomes Round(10.6) × 0.05 = 0.55.
        /// </summary>
        private float Slider(string key, float value, float low, float high, float step, bool percentage = false)
        {
            float started = value;
            GUILayout.BeginHorizontal();
            GUILayout.Label(T(key), GUILayout.Width(430f));
            // Percentage sliders show value and maximum times 100, so 0.25 of 1 reads "25 / 100
            // %".
            GUILayout.Label(percentage ? ((value * 100f).ToString("0") + " / " + (high * 100f).ToString("0") + " %")
                : value.ToString("0.##") + " / " + high.ToString("0.##"), small, GUILayout.Width(90f));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (HoldButton("−", key + "/minus", 38f)) value -= step;
            value = GUILayout.HorizontalSlider(value, low, high);
            if (HoldButton("+", key + "/plus", 38f)) value += step;
            GUILayout.EndHorizontal();
            // An unchanged value is returned exactly as given, so a value that does not sit on the
            // step grid is never moved just by drawing the slider.
            return Mathf.Abs(value - started) < .000001f ? started
                : Mathf.Clamp((float)Math.Round(value / step) * step, low, high);
        }

        private void Slider(ConfigEntry<float> entry, string key, float low, float high, float step, bool percentage = false)
        {
            float updated = Slider(key, entry.Value, low, high, step, percentage);
            // Writes the entry only for a change above 0.0001, so merely drawing a slider does not
            // store a value.
            if (Mathf.Abs(updated - entry.Value) > .0001f) entry.Value = updated;
        }

        /// <summary>
        /// Draws the two favourite slots with Load, Save or Overwrite, and a rename row for each,
        /// plus the last favourite notice.
        /// </summary>
        private void Favorites()
        {
            GUILayout.Label(T("as_ui_my_favorites"), section);
            for (int slot = 0; slot < 2; slot++)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(Translations.Format("as_ui_favorite_number", slot + 1), GUILayout.Width(110f));
                // Load is enabled only for a slot that holds a favourite.
                bool enabled = GUI.enabled; GUI.enabled = enabled && settings.HasFavorite(slot);
                if (GUILayout.Button(T("as_ui_load")))
                    favoriteNotice = settings.LoadFavorite(slot)
                        ? "as_ui_favorite_loaded" : "as_ui_unreadable_favorite_settings_preserved";
                GUI.enabled = enabled;
                if (GUILayout.Button(settings.HasFavorite(slot) ? T("as_ui_overwrite") : T("as_ui_save")))
                {
                    settings.SaveFavorite(slot);
                    favoriteNotice = "as_ui_favorite_saved"; favoriteSlot = slot + 1;
                }
                GUILayout.EndHorizontal();
                FavoriteNameRow(slot);
            }
            GUILayout.Label(T("as_ui_stores_sky_appearance_and_toggles_graphics_quality_interface_and_server_settings_stay"), small);
            // favoriteNotice holds a translation key, formatted with the one-based slot number of
            // the last save; an empty key draws an empty label.
            GUILayout.Label(favoriteNotice.Length == 0 ? "" : Translations.Format(favoriteNotice, favoriteSlot), small);
        }
        /// <summary>
        /// Draws the Details subpage from the Layout snapshot; an empty or unknown page shows the
        /// root list of family buttons.
        /// </summary>
        private void Details()
        {
            switch (layoutDetailPage)
            {
                case "Quality": QualityPage(); break;
                case "Discs": DiscsPage(); break;
                case "Galaxy": GalaxyPage(); break;
                case "Objects": ObjectsPage(); break;
                case "Sky": SkyPage(); break;
                case "Day": DayPage(); break;
                case "Night": NightPage(); break;
                case "North": DeepNorth(); break;
                default:
                    GUILayout.Label(T("as_ui_graphics_quality_apply_in_game"), section);
                    FamilyButton("Quality", "as_ui_family_quality");
                    GraphicsSelection applied = settings.AppliedGraphics;
                    // The applied quality line appears only once the applied graphics are ready.
                    if (applied.Ready) GUILayout.Label(Translations.Format("as_ui_effective_quality",
                        applied.Segments, applied.Refresh, applied.Moon, applied.Columns, applied.Rows), small);
                    GUILayout.Label(T("as_ui_detail_families"), section);
                    FamilyButton("Discs", "as_ui_family_discs");
                    FamilyButton("Galaxy", "as_ui_family_galaxy");
                    FamilyButton("Objects", "as_ui_family_objects");
                    FamilyButton("Sky", "as_ui_family_sky");
                    FamilyButton("North", "as_ui_deepnorth");
                    break;
            }
        }

        /// <summary>
        /// Draws the three visual preset buttons, then the favourites and the exchange panel at the
        /// top of the Sky tab.
        /// </summary>
        private void Presets()
        {
            GUILayout.Label(T("as_ui_visual_presets"), section);
            GUILayout.BeginHorizontal();
            foreach (string name in new string[] { "Realistic", "Immersive", "Observation Balanced" })
                if (GUILayout.Button(Translations.Value("preset", name),
                    settings.VisualPreset.Value == name ? selected : button)) settings.ApplyVisualPreset(name);
            GUILayout.EndHorizontal();
            GUILayout.Label(T("as_ui_hold_to_repeat_steps_sliders_allow_direct_adjustment"), small);
            GUILayout.Label(T("as_ui_applies_a_set_of_values_that_you_can_customize_graphics_quality_and_interface_prefere"), small);
            Favorites();
            ExchangePanel();
        }

        /// <summary>
        /// Draws quality levels, the applied and selected levels, expert and per-object detail
        /// choices, and diagnostics; the reload button is drawn above and below the long choice
        /// lists.
        /// </summary>
        private void QualityPage()
        {
            GUILayout.Label(T("as_ui_graphics_quality_apply_in_game"), section);
            foreach (string level in SolarLunar.Qualities)
                if (GUILayout.Button((settings.Quality.Value == level ? "●  " : "○  ") + Translations.Value("quality", level) + " · "
                    + SolarLunar.StarSegments(level).ToString() + T("as_ui_segments_halo")
                    + SolarLunar.Refresh(level).ToString() + " Hz", !settings.ExpertQuality.Value && settings.Quality.Value == level ? selected : button))
                    settings.SelectQuality(level);
            if (GUILayout.Button(T("as_ui_apply_quality_reload_sky"), button)) settings.ApplyQuality();
            // The status reads loading, "…" before any level is active, the expert profile or the
            // applied level name, followed by the selected level or expert profile.
            GUILayout.Label(T("as_ui_active_level") + (settings.QualityLoading ? T("as_ui_loading")
                : settings.ActiveQuality.Length == 0 ? "…" : settings.AppliedGraphics.Expert
                    ? T("as_ui_expert_profile") : Translations.Value("quality", settings.ActiveQuality))
                + T("as_ui_selected") + (settings.ExpertQuality.Value
                    ? T("as_ui_expert_profile") : Translations.Value("quality", settings.Quality.Value)), small);
            GraphicsSelection selection = settings.RequestedGraphics;
            GUILayout.Label(T("as_ui_sky_at_game_resolution_milky_way_mesh") + selection.Columns
                + " × " + selection.Rows + T("as_ui_moon") + settings.EffectiveMoon + " px.", small);
            ExpertQuality();
            IndependentQuality();
            if (GUILayout.Button(T("as_ui_apply_quality_reload_sky"), button)) settings.ApplyQuality();
            GUILayout.Label(T("as_ui_extreme_quality"), small);
            GUILayout.Label(T("as_ui_applying_may_cause_a_short_pause_high_and_ultra_share_the_2048_px_moon_ultra_refines"), small);
            DiagnosticPanel();
        }

        /// <summary>
        /// Draws the sun and moon page; most of it is greyed when another mod owns the moon, while
        /// the eclipse preview below keeps its own rules.
        /// </summary>
        private void DiscsPage()
        {
            MoonOwnershipControls();
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && !settings.ExternalMoon;
            GUILayout.Label(T("as_ui_sun_and_atmosphere"), section);
            // The eclipse toggle changes which sliders follow, so the branch uses the Layout-time
            // value.
            if (Event.current.type == EventType.Layout)
                layoutEclipses = settings.Eclipses.Value;
            Toggle(settings.Eclipses, "as_setting_eclipses");
            if (layoutEclipses)
            {
                Toggle(settings.EclipseNotice, "as_setting_eclipsenotice");
                Slider(settings.EclipseScale, "as_setting_eclipsescale", 1f, 15f, 0.1f);
                GUILayout.Label(T("as_ui_similar_apparent_diameters_lunar_variation_5_5_your_classic_sizes_are_preserved_requi"), small);
                GUILayout.Label(T("as_ui_larger_discs_extend_occultations_simplified_orbit_not_an_earth_eclipse_calendar"), small);
            }
            else
            {
                Slider(settings.SunSize, "as_setting_sunsize", 1f, 15f, 0.1f);
                // When linking is switched off, the diameter the link had produced is written to
                // MoonDiameter so the moon keeps its apparent size instead of jumping to an older
                // stored value.
                bool wasLinked = settings.LinkMoonToSun.Value;
                float linkedDiameter = settings.EffectiveMoonDiameter;
                Toggle(settings.LinkMoonToSun, "as_setting_linkmoontosun");
                if (wasLinked && !settings.LinkMoonToSun.Value)
                    settings.MoonDiameter.Value = linkedDiameter;
                // The moon size is set through SetMoonDiameter and only for a change above 0.001.
                float moonDiameter = Slider("as_ui_moon_diameter", settings.EffectiveMoonDiameter, 1f, 15f, 0.1f);
                if (Mathf.Abs(moonDiameter - settings.EffectiveMoonDiameter) > .001f)
                    settings.SetMoonDiameter(moonDiameter);
                GUILayout.Label(T("as_ui_linked_adjusting_the_moon_sets_its_ratio_to_the_sun_default_10_capped_at_15"), small);
            }
            Slider(settings.LocalBloodSize, "as_setting_localbloodsize", 1f, 40f, 0.5f);
            GUILayout.Label(T("as_ui_all_three_discs_share_a_size_reference_15_is_not_multiplied_by_normal_moon_size"), small);
            Slider(settings.SunHalo, "as_setting_sunhalo", 2f, 15f, .1f);
            SolarControls();
            Slider(settings.SunBrightness, "as_ui_sun_brightness", 0f, 2f, 0.05f);
            Slider(settings.SunGlare, "as_ui_sun_glare", 0f, 1f, .05f, true);
            GUILayout.Label(T("as_ui_sun_brightness_help"), small);
            MoonSurfaceControls();
            Slider(settings.MoonGain, "as_setting_moongain", 0f, 10f, 0.1f);
            GUILayout.Label(T("as_ui_moon_light_help"), small);
            FamilyButton("Quality", "as_ui_family_quality");
            Slider(settings.CopperStrength, "as_setting_copperstrength", 0f, 1f, .05f, true);
            Slider(settings.BloodDarkening, "as_setting_blooddarkening", 0f, 1f, .05f, true);
            GUILayout.Label(T("as_ui_0_normal_lighting_100_strongest_dimming_with_readability_limits_copper_tint_preserves"), small);
            if (GUILayout.Button(T("as_ui_apply_coherent_copper_atmosphere")))
                settings.ApplyBloodReadability();
            GUILayout.Label(T("as_ui_only_sets_copper_atmosphere_on_strength_65_darkening_20_keeps_moon_size_palettes_and"), small);
            GUILayout.Label(T("as_ui_raid_timing_is_shared_its_appearance_is_personal_and_saved_in_this_profile_full_moon"), small);
            EclipseAppearanceControls();
            GUI.enabled = enabled;
            EclipsePreviewControls();
        }

        /// <summary>
        /// Draws star and planet brightness and size settings, then light and tint sliders for
        /// planets 0 to 5 with index 2 skipped.
        /// </summary>
        private void ObjectsPage()
        {
            GUILayout.Label(T("as_ui_brightness_and_apparent_size"), section);
            Step(settings.SkyGain, "as_setting_skygain", .2f, .5f, 8f);
            Step(settings.StarSize, "as_setting_starsize", .05f, .1f, 3f);
            Slider(settings.StarHalo, "as_ui_star_halo", 0.35f, 3f, 0.05f);
            Slider(settings.PlanetGain, "as_setting_planetgain", 0f, 6f, .05f);
            Slider(settings.PlanetColorStrength, "as_setting_planetcolorstrength", 0f, 2f, .05f);
            GUILayout.Label(T("as_ui_planet_exposure_help"), small);
            Step(settings.PlanetSize, "as_setting_planetsize", .05f, .1f, 4f);
            Slider(settings.PlanetHalo, "as_ui_planet_halo", 0f, 2f, .05f);
            string[] names = Translations.PlanetNames();
            for (int i = 0; i < 6; i++)
                if (i != 2)
                {
                    GUILayout.Label(names[i], section);
                    Slider(settings.PlanetLight[i], "as_ui_planet_light", 0f, 2f, 0.05f);
                    Slider(settings.PlanetSaturation[i], "as_ui_planet_tint", 0f, 6f, .1f);
                }
            FamilyButton("Quality", "as_ui_family_quality");
        }

        /// <summary>
        /// Draws the Milky Way palette, glow and band sliders, particle strength when particles are
        /// on, deep-sky settings, and daytime particles and celestials.
        /// </summary>
        private void GalaxyPage()
        {
            GUILayout.Label(T("as_ui_deep_sky"), section);
            GUILayout.Label(T("as_ui_milky_way_palette"), section);
            string[] presets = new string[] { "Neutral", "Boreal Blue", "Copper", "Amethyst", "Emerald" };
            for (int i = 0; i < presets.Length; i++)
                if (GUILayout.Button(Translations.Value("palette", presets[i]),
                    settings.MilkyWayPalette.Value == presets[i] ? selected : button))
                    settings.MilkyWayPalette.Value = presets[i];
            GUILayout.Label(T("as_ui_artistic_galactic_glow_palettes_applied_live_in_gpu_mode_star_colours_stay_independen"), small);
            Slider(settings.GalacticGlow, "as_setting_galacticglow", 0f, 3f, .05f);
            GUILayout.Label(T("as_ui_brightness_band_intensity_0_hidden_except_legacy_boost_width_extent_across_the_sky_wi"), small);
            Slider(settings.GalaxyWidth, "as_setting_galaxywidth", 0.5f, 5f, .05f);
            Slider(settings.GalaxyContrast, "as_setting_galaxycontrast", .3f, 3f, .05f);
            Slider(settings.GalaxySaturation, "as_setting_galaxysaturation", 0f, 3f, .05f, true);
            GUILayout.Label(T("as_ui_0_grayscale_1_original_palette_3_stronger_colours_also_affects_radiance_and_particles"), small);
            Slider(settings.GalaxyRadiance, "as_setting_galaxyradiance", 0f, 3f, .05f, true);
            Slider(settings.GalaxyDensity, "as_setting_galaxydensity", 0f, 2f, .05f);
            Toggle(settings.GalaxyParticles, "as_setting_galaxyparticles");
            // Particle strength appears only when particles were on at Layout time.
            if (Event.current.type == EventType.Layout) layoutParticles = settings.GalaxyParticles.Value;
            if (layoutParticles)
                Slider(settings.GalaxyParticleStrength, "as_setting_galaxyparticlestrength", 0f, 5f, .05f);
            GUILayout.Label(T("as_ui_extra_stars_and_particles_are_artistic_gpu_options_stored_in_favorites_zero_galactic"), small);
            // The legacy boost button appears only while MilkyWay is above 0 and sets it to 0.
            if (settings.MilkyWay.Value > 0 && GUILayout.Button(T("as_ui_disable_legacy_galactic_boost")))
                settings.MilkyWay.Value = 0;
            Toggle(settings.DeepSky, "as_setting_deepsky");
            Slider(settings.DeepSkyGain, "as_setting_deepskygain", .2f, 5f, .1f);
            GUILayout.Label(T("as_ui_only_changes_the_diffuse_glow_of_andromeda_m31_and_the_pleiades_m45_observe_at_night"), small);
            GUILayout.Label(T("as_ui_artistic_reconstructions_at_astronomical_directions_a_galaxy_and_a_cluster_without_in"), small);
            DayParticleControls();
            DayCelestialControls();
            FamilyButton("Quality", "as_ui_family_quality");
        }

        /// <summary>
        /// Draws the Sky family page: links to the Day and Night pages, cloud layers and the
        /// horizon controls.
        /// </summary>
        private void SkyPage()
        {
            FamilyButton("Day", "as_ui_family_day");
            FamilyButton("Night", "as_ui_family_night");
            Toggle(settings.ShowHighClouds, "as_setting_showhighclouds");
            Toggle(settings.ShowHorizonClouds, "as_setting_showhorizonclouds");
            Toggle(settings.ShowLowClouds, "as_setting_showlowclouds");
            GUILayout.Label(T("as_ui_cloud_layers_help"), small);
            HorizonControls();
        }

        private void DayPage()
        {
            GUILayout.Label(T("as_061_native_palette_help"), small);
            Slider(settings.DayBrightness, "as_setting_daybrightness", 0.1f, 3f, .05f);
            Slider(settings.DaySaturation, "as_setting_daysaturation", 0f, 3f, .05f);
            GUILayout.Label(T("as_ui_1_neutral_both_controls_require_enhanced_daytime_sky_saturation_adjusts_the_sky_tint"), small);
            Slider(settings.DayRichness, "as_setting_dayrichness", 0f, 1f, .05f);
            Slider(settings.TwilightWarmth, "as_setting_twilightwarmth", 0f, 3f, .05f);
            DayBeamControls();
        }

        /// <summary>
        /// Night pacing steps use (step, low, high): twilight length moves by 0.1 within 1–2.5,
        /// meteor density by 1 within 1–12, and meteor gain by 0.25 within 0.5–4.
        /// </summary>
        private void NightPage()
        {
            GUILayout.Label(T("as_ui_night_rhythm"), section);
            Step(settings.TwilightLength, "as_setting_twilightlength", 0.1f, 1f, 2.5f);
            Step(settings.MeteorDensity, "as_setting_meteordensity", 1f, 1f, 12f);
            Step(settings.MeteorGain, "as_setting_meteorgain", .25f, .5f, 4f);
            GUILayout.Label(T("as_ui_default_6_meteors_minute_at_the_standard_server_rate_40_s_showers_every_120_s_of_worl"), small);
            GUILayout.Label(T("as_ui_gpu_live_controls_cpu_fallback_restart_for_star_size_milky_way_and_trail_brightness_p"), small);
            LunarAtmosphereControls();
            NightBeamControls();
        }

        /// <summary>
        /// Draws the Interface tab: theme, interface size, cursor confinement, name colour,
        /// centring the window, and support contact.
        /// </summary>
        private void Interface()
        {
            GUILayout.Label(T("as_ui_observatory_palette"), section);
            string[] themes = new string[] { "Boreal Night", "Nordic Bronze", "Blood Moon" };
            for (int i = 0; i < themes.Length; i++)
                if (GUILayout.Button((settings.Theme.Value == themes[i] ? "●  " : "○  ") + Translations.Value("theme", themes[i]),
                    settings.Theme.Value == themes[i] ? selected : button)) settings.Theme.Value = themes[i];
            MenuScale();
            Toggle(settings.ConfineCursor, "as_ui_confine_cursor");
            ObjectNameColourControls();
            GUILayout.Label(T("as_ui_focus_help"), small);
            // Ending any drag first stops its position from being saved over the centred one
            // afterwards.
            if (GUILayout.Button(T("as_ui_center_window"))) { StopDragging(); windowPosition = new Vector2(.5f, .5f); SavePosition(); }
            GUILayout.Label(T("as_ui_support_contributions"), section);
            GUILayout.Label(T("as_ui_discord_ellavex_installation_bugs_improvement_suggestions_and_help_from_external_co"), small);
            // Puts a fixed contact string on the system clipboard.
            if (GUILayout.Button(T("as_ui_copy_discord_contact")))
                GUIUtility.systemCopyBuffer = "ellavex — https://discord.com/users/100000000000000000";
        }

        /// <summary>
        /// Ends interactions, then destroys the skin and every texture made by Solid; skin is set
        /// to null in all cases so BuildSkin rebuilds it on the next Draw.
        /// </summary>
        public void Dispose()
        {
            StopInteractions();
            if (skin) UnityEngine.Object.Destroy(skin); skin = null;
            foreach (Texture2D texture in textures) if (texture) UnityEngine.Object.Destroy(texture);
            textures.Clear();
        }

        /// <summary>
        /// Draws diagnostics capture controls when a diagnostics object exists: start while idle,
        /// stop while capturing, export once a report exists, and a status line.
        /// </summary>
        private void DiagnosticPanel()
        {
            if (diagnostics == null) return;
            GUILayout.Label(T("as_ui_diagnostics"), section);
            GUILayout.Label(T("as_ui_diagnostics_help"), small);
            GUILayout.BeginHorizontal();
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && !diagnostics.Active;
            if (GUILayout.Button(T("as_ui_capture_start"), button)) try
            {
                diagnostics.Start();
                diagnosticNotice = "";
            }
            catch (Exception error)
            {
                diagnosticNotice = Translations.Format("as_ui_capture_error",
                    error.GetBaseException().Message);
            }
            GUI.enabled = enabled && diagnostics.Active;
            if (GUILayout.Button(T("as_ui_capture_stop"), button))
                diagnostics.Stop("Stopped in F8");
            // Export needs a finished capture: nothing active and a last report present.
            GUI.enabled = enabled && !diagnostics.Active && diagnostics.Last != null;
            if (GUILayout.Button(T("as_ui_capture_export"), button)) try
            {
                diagnosticNotice = diagnostics.Export();
            }
            catch (Exception error)
            {
                diagnosticNotice = Translations.Format("as_ui_capture_error",
                    error.GetBaseException().Message);
            }
            GUI.enabled = enabled;
            GUILayout.EndHorizontal();
            SkyDiagnostics.Report report = diagnostics.Last;
            // Status is chosen in order: capture running with whole seconds left, no report,
            // unstable configuration, no frames, or frame count with mean CPU and 95th-percentile
            // frame time in milliseconds.
            GUILayout.Label(diagnostics.Active ? Translations.Format("as_ui_capture_active",
                Mathf.CeilToInt(diagnostics.Remaining))
                : report == null ? T("as_ui_capture_none")
                : !report.configurationStable ? T("as_ui_capture_invalid")
                : report.timings.frames == 0 ? T("as_ui_capture_empty")
                : Translations.Format("as_ui_capture_result",
                    report.timings.frames,
                    report.timings.combinedCpuMeanMs.ToString("F2"),
                    report.timings.frameP95Ms.ToString("F2")), small);
            GUILayout.Label(diagnosticNotice, small);
        }

        /// <summary>
        /// Draws the three horizon modes and their sliders; fade needs any mode but Legacy, and dip
        /// and response height need Altitude.
        /// </summary>
        private void HorizonControls()
        {
            // The mode snapshot drives the help text, enabled states and the extra Altitude line
            // for the whole frame.
            if (Event.current.type == EventType.Layout) layoutHorizon = settings.HorizonMode.Value;
            GUILayout.Label(T("as_horizon_title"), section);
            foreach (string choice in new string[] { "Legacy", "Soft", "Altitude" })
                if (GUILayout.Button(T("as_horizon_mode_" + choice.ToLowerInvariant()), settings.HorizonMode.Value == choice ? selected : button)) settings.HorizonMode.Value = choice;
            GUILayout.Label(T("as_horizon_help_" + layoutHorizon.ToLowerInvariant()), small);
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && layoutHorizon != "Legacy";
            Slider(settings.HorizonFadeDegrees, "as_horizon_fade", 1f, 30f, 1f);
            GUI.enabled = enabled && layoutHorizon == "Altitude";
            Slider(settings.HorizonMaxDip, "as_horizon_dip", 0f, 25f, .5f);
            Slider(settings.HorizonResponseHeight, "as_horizon_response", 10f, 2000f, 10f);
            GUI.enabled = enabled;
            if (layoutHorizon == "Altitude")
                GUILayout.Label(T(settings.HorizonNativeSupported ? "as_horizon_native_active" : "as_horizon_native_requires"), small);
            GUILayout.Label(T("as_horizon_scope"), small);
        }
        /// <summary>
        /// displayedMenuScale is the interface scale Draw uses; pendingMenuScale holds a value from
        /// the size controls until the mouse is released.
        /// </summary>
        private float displayedMenuScale;
        private float? pendingMenuScale;

        /// <summary>
        /// During Layout only: commits a pending scale once no control is hot, then, if nothing is
        /// pending, follows UiScale so outside changes to the setting show up.
        /// </summary>
        private void SyncMenuScale()
        {
            if (Event.current.type != EventType.Layout) return;
            if (pendingMenuScale.HasValue && GUIUtility.hotControl == 0) CommitMenuScale();
            if (!pendingMenuScale.HasValue) displayedMenuScale = settings.UiScale.Value;
        }

        /// <summary>
        /// Stores the pending scale, held to 0.5–1.6, as both the displayed scale and the saved
        /// setting, then clears it.
        /// </summary>
        private void CommitMenuScale()
        {
            if (!pendingMenuScale.HasValue) return;
            displayedMenuScale = Mathf.Clamp(pendingMenuScale.Value, .5f, 1.6f);
            pendingMenuScale = null;
            settings.UiScale.Value = displayedMenuScale;
        }

        /// <summary>
        /// Draws the interface size row; changes go to pendingMenuScale so the window does not
        /// resize under the pointer while the slider or a hold button is in use.
        /// </summary>
        private void MenuScale()
        {
            GUILayout.Label(T("as_ui_interface_size"), section);
            float current = pendingMenuScale ?? displayedMenuScale;
            float updated = current;
            GUILayout.BeginHorizontal();
            // The buttons step by 0.05 and round to hundredths: 1.00 becomes 0.95 with minus; plus
            // starts from the slider's value in this event.
            if (HoldButton("−", "UI scale/minus", 42f))
                updated = Mathf.Max(.5f, Mathf.Round((current - .05f) * 100f) / 100f);
            updated = GUILayout.HorizontalSlider(updated, .5f, 1.6f);
            GUILayout.Label(Mathf.RoundToInt(updated * 100f).ToString() + " %", small, GUILayout.Width(62f));
            if (HoldButton("+", "UI scale/plus", 42f))
                updated = Mathf.Min(1.6f, Mathf.Round((updated + .05f) * 100f) / 100f);
            GUILayout.EndHorizontal();
            // A pending value is set only when the row actually changed the scale.
            if (Mathf.Abs(current - updated) > .0001f) pendingMenuScale = updated;
            GUILayout.Label(T("as_ui_scale_release"), small);
        }

        /// <summary>
        /// Draws the expert quality toggle and, when on at Layout time, its integer settings, then
        /// the applied quality lines once ready.
        /// </summary>
        private void ExpertQuality()
        {
            if (Event.current.type == EventType.Layout)
                layoutExpertQuality = settings.ExpertQuality.Value;
            Toggle(settings.ExpertQuality, "as_ui_expert_quality");
            if (layoutExpertQuality)
            {
                // Integer settings reuse the float slider with step 1 and are rounded back, so
                // only whole numbers are stored.
                int value = Mathf.RoundToInt(Slider("as_ui_expert_segments", settings.ExpertSegments.Value, 8, 48, 1));
                if (value != settings.ExpertSegments.Value) settings.ExpertSegments.Value = value;
                value = Mathf.RoundToInt(Slider("as_ui_expert_hz", settings.ExpertRefresh.Value, 5, 120, 1));
                if (value != settings.ExpertRefresh.Value) settings.ExpertRefresh.Value = value;
                IntChoices(settings.ExpertMoon, "as_ui_expert_moon", new[] { 512, 1024, 2048 });
                IntChoices(settings.ExpertCube, "as_ui_expert_fallback", new[] { 256, 512, 1024 });
                IntChoices(settings.ExpertGalaxyColumns, "as_ui_expert_columns", new[] { 160, 320, 480, 640, 960 });
                IntChoices(settings.ExpertGalaxyRows, "as_ui_expert_rows", new[] { 16, 24, 32, 48, 64 });
            }
            GraphicsSelection selection = settings.AppliedGraphics;
            if (selection.Ready)
            {
                GUILayout.Label(Translations.Format("as_ui_effective_quality",
                    selection.Segments, selection.Refresh, selection.Moon,
                    selection.Columns, selection.Rows), small);
                GUILayout.Label(Translations.Format("as_ui_actual_object_detail",
                    selection.StarSegments, selection.PlanetSegments, selection.DeepSegments), small);
            }
            GUILayout.Label(T("as_ui_quality_application_help"), small);
        }

        /// <summary>
        /// Draws one button per allowed integer, highlighting the stored one; a choice of 0 is
        /// labelled Auto.
        /// </summary>
        private void IntChoices(ConfigEntry<int> entry, string key, int[] choices)
        {
            GUILayout.Label(T(key), small);
            GUILayout.BeginHorizontal();
            foreach (int choice in choices)
                if (GUILayout.Button(choice == 0 ? T("as_ui_detail_auto") : choice.ToString(),
                    entry.Value == choice ? selected : button)) entry.Value = choice;
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Draws per-object detail choices, where 0 means Auto, and the applied object detail once
        /// graphics are ready.
        /// </summary>
        private void IndependentQuality()
        {
            GUILayout.Label(T("as_ui_independent_detail"), section);
            IntChoices(settings.DetailMoon, "as_ui_detail_moon", new[] { 0, 512, 1024, 2048 });
            IntChoices(settings.DetailStars, "as_ui_detail_stars", new[] { 0, 8, 12, 16, 24, 32, 48 });
            IntChoices(settings.DetailPlanets, "as_ui_detail_planets", new[] { 0, 8, 12, 16, 24, 32, 48 });
            IntChoices(settings.DetailGalaxy, "as_ui_detail_galaxy", new[] { 0, 1, 2, 3 });
            IntChoices(settings.DetailDeepSky, "as_ui_detail_deepsky", new[] { 0, 24, 48, 96, 192 });
            GUILayout.Label(T("as_ui_detail_help"), small);
            GraphicsSelection selection = settings.AppliedGraphics;
            if (selection.Ready)
                GUILayout.Label(Translations.Format("as_ui_actual_object_detail",
                    selection.StarSegments, selection.PlanetSegments, selection.DeepSegments), small);
        }
    }
}

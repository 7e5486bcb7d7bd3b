/*
 * A BepInEx plugin that builds the sky components in Awake and drives them from Unity's frame
 * callbacks. Servers detected as headless get only synchronization, global control and storm
 * handling; clients also get rendering, visibility, menu, options, observer and console objects.
 * Update advances synchronization, global control, storm and console. LateUpdate takes the
 * synchronized state, applies any preview and then the position-based latitude drift, regenerates
 * textures in a coroutine when seed, latitude or quality revision change, and passes the result to
 * the renderer. OnGUI then draws the menu and timed notices from fields LateUpdate left behind,
 * and OnDisable/OnEnable tear down and rebuild the per-session objects.
 */
using BepInEx;
using UnityEngine;
using System.Collections;
using System.Globalization;
using System;

namespace AstralSkies {
 /// <summary>
 /// The strongly negative execution order makes these callbacks run before scripts that use Unity's
 /// default order of zero.
 /// </summary>
 [DefaultExecutionOrder(-10000), BepInPlugin(Guid,Name,Version)]
 public sealed class Plugin:BaseUnityPlugin {
  public const string Guid="com.ellavex.astralskies", Name="Astral Skies", Version="0.6.2", TestStage="TEST9";
  readonly PositionAstronomy positionAstronomy = new PositionAstronomy();
  SkyDiagnostics diagnostics; readonly SkyPreview preview = new SkyPreview();
  GameApi api; Settings settings; SkySync sync; SkyRenderer renderer; SkyTextures textures; Coroutine generation;
  SkyVisibility visibility; MenuInput menuInput; SkyOptionsUI options; SkyState displayState;
  /// <summary>
  /// activeSeed, activeLatitude and activeQualityRevision record what the current textures were
  /// built for, so LateUpdate can tell when they must be rebuilt.
  /// </summary>
  int activeQualityRevision,activeSeed; float activeLatitude; bool blood,reported,headless,localBlood,raidNoticePending;
  /// <summary>
  /// The last* fields hold the values last written to the raid status log, so that line is logged
  /// only when something changes.
  /// </summary>
  string lastRaid; bool lastNight,lastSynced,lastLocalBlood,raidStatusLogged;
  /// <summary>
  /// noticeUntil and eclipseNoticeUntil are unscaled-time deadlines for the on-screen notices;
  /// errorAfter throttles Report.
  /// </summary>
  float noticeUntil,errorAfter,eclipseNoticeUntil; int eclipseKind,eclipseNoticeKind,solarStage; bool generationFailed; GUIStyle noticeStyle;
  SkyObserver observer; RotationDiagnostics rotationDiagnostics; StormSea stormSea; SkyConsole skyConsole;
  SkyGlobalControl globalControl;
  void Awake(){
   MenuFonts.Warn=s=>Logger.LogWarning(s);
   Translations.Refresh();
   // If the configuration cannot be built, settings stays null and the behaviour disables itself;
   // OnGUI and OnEnable check settings for null for this reason.
   try{settings=new Settings(Config);}catch(Exception e){Logger.LogError("AstralSkies configuration could not be loaded. The plugin is disabled; the existing configuration and native sky are retained. "+e);enabled=false;return;}
   api=new GameApi(); diagnostics=new SkyDiagnostics(settings);
   sync = new SkySync(api, settings, s => Logger.LogInfo(s));
   globalControl = new SkyGlobalControl(api, sync, s => Logger.LogInfo(s));
   stormSea = new StormSea(api, s => Logger.LogWarning(s));
   // A Null graphics device marks a headless server, so every rendering and UI field stays null
   // there and later code reaches them through null checks or the headless flag.
   headless=SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null;
   if(!headless)CreateConsole();
   // Validate returns an empty string when every check passes.
   string compatibility=api.Validate(); if(compatibility.Length>0)Logger.LogWarning("Game API compatibility check: "+compatibility+". Affected features fail closed.");
   if(!headless){rotationDiagnostics=new RotationDiagnostics(s=>Logger.LogWarning(s)); renderer=new SkyRenderer(settings,api,s=>Logger.LogWarning(s),diagnostics); visibility=new SkyVisibility(settings,api,s=>Logger.LogInfo(s));}
   if(!headless){menuInput=new MenuInput(api,settings,s=>Logger.LogInfo(s));options=new SkyOptionsUI(settings,api,diagnostics);observer=new SkyObserver(settings,api);}
   Logger.LogInfo("Astral Skies 0.6.2 loaded. "+(headless?"Headless server: synchronization and optional native storm wind.":"Client: native sky shader with BSC5P stars and NASA lunar assets."));
  }
  void Update(){
   try{
    // While the menu is closed, pending option interactions are stopped every frame.
    if(!headless){Translations.Refresh();menuInput?.Tick();if(menuInput==null||!menuInput.Open)options?.StopInteractions();}
    sync.Update();
    globalControl?.Update();
    stormSea?.Tick(sync.Current());
    skyConsole?.Tick();
    // Remove the temporary preview override if its permission owner disappeared.
    if(preview.Kind!=0&&(skyConsole==null||!skyConsole.Permitted))preview.Stop();
   }catch(Exception e){menuInput?.Reset();Report(e);}
  }
  void LateUpdate(){
   if(headless)return;
   menuInput?.KeepCursor();
   // The token from BeginLate is closed in the finally block, so timing is recorded on early
   // returns and exceptions too.
   long begin=diagnostics.BeginLate(renderer!=null&&renderer.GpuActive?"Direct sky":"Native/static fallback");
   try{
    visibility.Update();
    // Leaving the world or disabling the sky resets all per-world state, including the textures,
    // so the next world regenerates them from scratch.
    if(!settings.Enabled.Value||!api.InWorld||!api.HasPlayer){positionAstronomy.Reset();settings.PositionTwilightFactor=1f;settings.NativeSeated=false;diagnostics.Cancel("No active local world/player");preview.Stop();displayState=null;observer?.Reset();renderer.Update(null);ReleaseTextures();blood=false;localBlood=false;raidNoticePending=false;raidStatusLogged=false;noticeUntil=0f;eclipseKind=0;solarStage=0;eclipseNoticeUntil=0f;return;}
    // Console previews are granted only when the Moon is not external, the console is permitted,
    // and Moon and coherent cycle are on; kind 3 also needs local blood visuals, every other kind
    // needs eclipses.
    SkyState state=preview.Apply(sync.Current(),Time.unscaledTime,api.Instance("ZNet"),!settings.ExternalMoon && skyConsole!=null && skyConsole.Permitted && settings.Moon.Value && settings.CoherentCycle.Value && (preview.Kind==3 ? settings.LocalBloodEnabled.Value : settings.Eclipses.Value));displayState=state;
    if(state==null){positionAstronomy.Reset();settings.PositionTwilightFactor=1f;observer?.Reset();renderer.Update(null);localBlood=false;raidNoticePending=false;noticeUntil=0f;return;}
    // Only the state from before the position drift is compared, so walking north or south changes
    // the rendering latitude without rebuilding textures.
    if(textures==null||activeSeed!=state.seed||activeLatitude!=state.latitude||activeQualityRevision!=settings.QualityRevision){
     ReleaseTextures();
     // Resolution is capped at 1024; QualityLoading stays true until the texture-ready branch at
     // the end of LateUpdate clears it.
     activeSeed=state.seed;activeLatitude=state.latitude;activeQualityRevision=settings.QualityRevision;settings.ActivateQuality();settings.QualityLoading=true;textures=new SkyTextures(Math.Min(1024,settings.EffectiveResolution),activeSeed,activeLatitude,settings.EffectiveMoon);renderer.SetTextures(textures);generation=StartCoroutine(GenerateTextures());
    }
    Component player=api.LocalPlayer as Component;
    // Position drift is allowed when the state has no position API value (0) or explicitly allows
    // it.
    bool allowPosition=state.positionApi==0 || state.allowPosition;
    settings.PositionAvailable=renderer.GpuActive && renderer.CoherentActive;
    if(!settings.PositionAvailable)positionAstronomy.Reset();
    // Without a player component z is NaN, which makes Apply ignore position; the drift also needs
    // the "Valheim" model and an active coherent GPU renderer.
    state=positionAstronomy.Apply(state,player!=null?player.transform.position.z:double.NaN,
      settings.PositionModel.Value=="Valheim" && allowPosition && settings.PositionAvailable,
      settings.PositionNorth.Value,settings.PositionSouth.Value,Time.unscaledDeltaTime,
      settings.PositionSmoothing.Value,settings.PositionTwilight.Value);
    settings.PositionTwilightFactor=(float)positionAstronomy.Twilight;
    displayState=state;
    settings.NativeSeated=settings.GuideActivation.Value=="Seated" && api.IsSeated;
    renderer.Update(state);
    EclipseMath.Frame eclipse=renderer.Eclipse;
    // Stage thresholds: coverage of at least 0.999 gives 3, at least 0.9 gives 2, above 0.01 gives
    // 1. For example, 0.95 gives stage 2; a log line is written only when the stage changes.
    int stage=eclipse.SolarCoverage>=0.999?3:eclipse.SolarCoverage>=0.9?2:eclipse.SolarCoverage>0.01?1:0;
    if(stage!=solarStage){
      solarStage=stage;
      // Altitudes come from Asin of each body's y component, clamped to [-1,1] so Asin stays
      // defined; angular diameters are twice the radii, all converted to degrees.
      Logger.LogInfo(string.Format(CultureInfo.InvariantCulture,"Solar eclipse geometry: stage={0}; coverage={1:F3}%; phase={2:F5}; Sun altitude={3:F2} deg; Moon altitude={4:F2} deg; angular diameters={5:F3}/{6:F3} deg.",
        stage,100.0*eclipse.SolarCoverage,state.Phase,Math.Asin(SkyMath.Clamp(eclipse.Sun.y,-1,1))/SkyMath.Deg,Math.Asin(SkyMath.Clamp(eclipse.Moon.y,-1,1))/SkyMath.Deg,2.0*eclipse.SunRadius/SkyMath.Deg,2.0*eclipse.MoonRadius/SkyMath.Deg));
    }
    // A solar eclipse takes precedence when both coverages exceed 0.01; a new nonzero kind shows a
    // six-second notice.
    int kind=eclipse.SolarCoverage>0.01?1:(eclipse.LunarCoverage>0.01?2:0);
    if(kind!=eclipseKind){eclipseKind=kind;if(kind!=0){eclipseNoticeKind=kind;eclipseNoticeUntil=Time.unscaledTime+6f;Logger.LogInfo(kind==1?"Visible solar eclipse started.":"Visible lunar eclipse started.");}}
    observer?.Tick(state,renderer.GpuActive,menuInput!=null&&menuInput.Open,renderer.CoherentActive,renderer.BloodBlend,renderer.FieldRotation);renderer.SetGuideFocus(observer!=null?observer.FocusedGuide:-1,observer!=null?observer.GuideFocus:0);
    // Raid logic uses the real synchronized state, falling back to the displayed state only when
    // none is synchronized, so a preview never starts a raid notice.
    SkyState realState=sync.Current()??state;bool raidEnabled=SkyMath.LocalBloodMoon(realState.blood,realState.night,settings.LocalBloodEnabled.Value);
    if(raidEnabled!=localBlood){localBlood=raidEnabled;raidNoticePending=raidEnabled;if(!raidEnabled)noticeUntil=0f;}
    // The raid notice waits until textures are ready and then runs for seven seconds.
    if(raidNoticePending&&textures.Ready){noticeUntil=Time.unscaledTime+7f;raidNoticePending=false;}
    if(!raidStatusLogged||lastRaid!=realState.eventName||lastNight!=realState.night||lastSynced!=sync.Synced||lastLocalBlood!=settings.LocalBloodEnabled.Value||blood!=realState.blood){
      Logger.LogInfo("Raid sky status: event="+(string.IsNullOrEmpty(realState.eventName)?"none":realState.eventName)+"; night="+realState.night+"; synchronized="+sync.Synced+"; bloodSignal="+realState.blood+"; localVisuals="+settings.LocalBloodEnabled.Value+"; copper="+settings.CopperAtmosphere.Value+"; copperStrength="+settings.CopperStrength.Value+"; darkening="+settings.BloodDarkening.Value+".");
      raidStatusLogged=true;lastRaid=realState.eventName;lastNight=realState.night;lastSynced=sync.Synced;lastLocalBlood=settings.LocalBloodEnabled.Value;
    }
    // blood is updated only after the status log check above, so a blood change also triggers one
    // status line.
    if(realState.blood!=blood){blood=realState.blood;Logger.LogInfo(blood?(realState.forcedKind==3?"Forced global blood moon ON.":"Global nocturnal raid: blood moon ON ("+realState.eventName+")."):"Global blood moon OFF.");}
    // ReleaseTextures clears reported, so this message is written once per texture set.
    if(!reported&&textures.Ready){settings.QualityLoading=false;reported=true;Logger.LogInfo("Astronomical sky ready: "+(renderer.GpuActive?"direct sphere / "+settings.ActiveQuality+" / Moon "+settings.AppliedGraphics.Moon+" px":"static CPU fallback")+". Server sync="+sync.Synced+".");}
   }catch(Exception e){Report(e);}finally{diagnostics.RecordPreparation(renderer!=null&&renderer.BackgroundPreparation,renderer!=null?renderer.PreparationSequence:0,renderer!=null?renderer.PreparationWorkerMs:0,renderer!=null?renderer.PreparationPublishMs:0,renderer!=null?renderer.PreparationBytes:0,renderer!=null&&renderer.VertexFadeActive);diagnostics.EndLate(begin);}
  }
  /// <summary>
  /// The generator is stepped by hand because C# forbids yield return inside a try block that has a
  /// catch clause. A throwing step sets generationFailed, which RenderStatus reports.
  /// </summary>
  IEnumerator GenerateTextures(){
   // Milky Way and galactic glow are passed as one intensity, the larger of the two.
   var iterator=textures.Generate(Mathf.Max(settings.MilkyWay.Value,settings.GalacticGlow.Value),settings.StarSize.Value,settings.MeteorGain.Value,settings.NamedStarSize.Value);
   while(true){
    bool more;
    try{more=iterator.MoveNext();}catch(Exception e){generationFailed=true;Report(e);yield break;}
    if(!more)break;
    yield return iterator.Current;
   }
   if(textures?.MoonError!=null)Logger.LogWarning("Astronomical stars continue with native Moon: "+textures.MoonError);generation=null;
  }
  /// <summary>
  /// At most one error is logged every 30 seconds: an error at t=10 sets errorAfter to 40, and
  /// later errors before 40 are dropped.
  /// </summary>
  void Report(Exception e){if(Time.unscaledTime<errorAfter)return;errorAfter=Time.unscaledTime+30f;Logger.LogError(e.GetBaseException().ToString());}
  void OnGUI(){
   if(headless||settings==null||!api.HasPlayer)return;
   Event guiEvent=Event.current;
   // F8 or Escape closes the open menu when CloseKey accepts it, and the event is consumed so
   // later GUI code does not see it.
   if(menuInput!=null&&menuInput.Open&&guiEvent!=null&&guiEvent.rawType==EventType.KeyDown&&(guiEvent.keyCode==KeyCode.F8||guiEvent.keyCode==KeyCode.Escape)&&menuInput.CloseKey()){options?.StopInteractions();options?.ReleasePendingRepeat();guiEvent.Use();return;}
   options?.ReleasePendingRepeat();
   if(menuInput!=null&&menuInput.Open){
    try{options.Draw(displayState,menuInput.Close,RenderStatus(),sync.Synced);}
    catch(ExitGUIException){throw;}
    catch(Exception e){menuInput.Reset();Report(e);GUIUtility.ExitGUI();}
   }
   if(menuInput==null||!menuInput.Open)observer?.Draw();
   // The blood notice is hidden while a forced event is shown, and the eclipse notice is hidden
   // during a local blood moon.
   bool bloodNotice=(displayState==null||displayState.forcedKind==0)&&settings.LocalBloodEnabled.Value&&localBlood&&settings.Notice.Value&&Time.unscaledTime<noticeUntil;
   bool eclipseNotice=settings.Eclipses.Value&&settings.EclipseNotice.Value&&!localBlood&&Time.unscaledTime<eclipseNoticeUntil;
   bool previewShown=displayState!=null&&displayState.previewKind!=0,forced=displayState!=null&&displayState.forcedKind!=0;
   // Text priority runs upward: eclipse or blood first, then a preview overrides it, and a forced
   // event overrides both.
   if(!settings.Enabled.Value||(!previewShown&&!forced&&!bloodNotice&&!eclipseNotice))return;
   if(noticeStyle==null)noticeStyle=new GUIStyle(GUI.skin.label){alignment=TextAnchor.MiddleCenter,fontStyle=FontStyle.Bold,wordWrap=true};
   // Font size is screen height / 54 clamped to 16–30, so 1080 px gives 20; alpha is the remaining
   // seconds clamped to 0–1, so the notice fades over its last second.
   MenuFonts.Apply(noticeStyle);noticeStyle.fontSize=Mathf.Clamp(Mathf.RoundToInt(Screen.height/54f),16,30);var previous=GUI.color;GUI.color=new Color(1,.36f,.22f,Mathf.Clamp01((bloodNotice?noticeUntil:eclipseNoticeUntil)-Time.unscaledTime));if(!bloodNotice)GUI.color=new Color(.73f,.82f,1,Mathf.Clamp01(eclipseNoticeUntil-Time.unscaledTime));
   string eclipseText=eclipseNoticeKind==1?Translations.Get("as_ui_solar_eclipse_the_sun_is_darkening"):Translations.Get("as_ui_lunar_eclipse_the_moon_enters_shadow");
   string text=!bloodNotice?eclipseText:(settings.NordicNotice.Value?Translations.Get("as_ui_hatis_shadow_a_nocturnal_raid_is_in_progress"):Translations.Get("as_ui_blood_moon_a_nocturnal_raid_is_in_progress"));
   if(previewShown){text=preview.Progressive?Translations.Format("as_061_preview_status",100.0*preview.Progress(Time.unscaledTime),Translations.Get(preview.Paused?"as_061_pause":"as_061_play"))+" · as_eclipse off":Translations.Format("as_preview_banner",Translations.Get(SkyPreview.NameKey(displayState.previewKind)),preview.Remaining(Time.unscaledTime));GUI.color=new Color(.8f,.9f,1f,1);}
   if(forced){text=Translations.Format("as_global_banner",Translations.Get(SkyPreview.NameKey(displayState.forcedKind)),(int)Math.Ceiling(displayState.forcedSeconds));GUI.color=new Color(.95f,.75f,.4f,1);}
   // The label spans the middle 70% of the width at 13% of the height, its height measured for
   // word wrap.
   float width=Screen.width*.7f;GUI.Label(new Rect(Screen.width*.15f,Screen.height*.13f,width,noticeStyle.CalcHeight(new GUIContent(text),width)),text,noticeStyle);GUI.color=previous;
  }
  /// <summary>
  /// The checks run in priority order and the first match decides the status text.
  /// </summary>
  string RenderStatus(){
   if(!settings.Enabled.Value)return Translations.Get("as_ui_local_rendering_disabled");
   if(generationFailed)return Translations.Get("as_ui_loading_failed_see_logoutput_log");
   if(renderer!=null&&renderer.CameraFailed)return Translations.Get("as_ui_render_error_native_sky_restored_check_logoutput_log");
   if(textures==null||!textures.Ready)return Translations.Get("as_ui_preparing_the_astronomical_sky");
   if(!settings.Stars.Value)return Translations.Get("as_ui_star_field_disabled_planets_and_guides_hidden");
   if(renderer==null||!renderer.GpuActive)return Translations.Get("as_ui_fallback_static_stars_no_planets_or_guides");
   if(textures.MoonError!=null)return Translations.Get("as_ui_gpu_sky_active_native_moon_asset_unavailable");
   return Translations.Get("as_ui_direct_spherical_sky")+(settings.AppliedGraphics.Expert?Translations.Get("as_ui_expert_profile"):Translations.Value("quality",settings.ActiveQuality))+(renderer.CoherentActive?Translations.Get("as_ui_coherent_sun_moon"):Translations.Get("as_ui_native_discs"));
  }
  /// <summary>
  /// The coroutine is stopped before the textures are disposed so generation cannot continue on
  /// them, and the ready and failure flags are reset for the next set.
  /// </summary>
  void ReleaseTextures(){if(generation!=null){StopCoroutine(generation);generation=null;}renderer?.SetTextures(null);textures?.Dispose();textures=null;reported=false;generationFailed=false;}
  void CreateConsole(){
   // The console reads sync state and coherent status through delegates, so it always sees current
   // values rather than those at creation.
   skyConsole = new SkyConsole(api, settings, preview, () => sync.Current(), () => renderer != null && renderer.CoherentActive,
    s => Logger.LogInfo(s),
    (words, say) => globalControl?.Execute(words, say));
  }
  /// <summary>
  /// Objects disposed here are nulled so OnEnable can rebuild them; menu input, options and
  /// observer are only reset and stay in place.
  /// </summary>
  void OnDisable(){
   positionAstronomy.Reset();
   if(settings!=null){settings.PositionTwilightFactor=1f;settings.NativeSeated=false;settings.PositionAvailable=false;}
   diagnostics?.Cancel("Plugin disabled");
   skyConsole?.Dispose();skyConsole=null;preview.Stop();
   globalControl?.Dispose();globalControl=null;
   sync?.ResetGlobal();
   stormSea?.Dispose();stormSea=null;
   rotationDiagnostics?.Dispose();rotationDiagnostics=null;
   visibility?.Dispose(); visibility=null;
   renderer?.Dispose(); renderer=null; ReleaseTextures();
   displayState=null;observer?.Reset();noticeUntil=0f;menuInput?.Reset();options?.Dispose();
  }
  void OnEnable(){
   // On the first enable after Awake these objects already exist, so nothing is rebuilt; after a
   // failed Awake, settings is null and everything is skipped.
   if(settings!=null&&globalControl==null)globalControl=new SkyGlobalControl(api,sync,s=>Logger.LogInfo(s));
   if(settings!=null&&stormSea==null)stormSea=new StormSea(api,s=>Logger.LogWarning(s));
   // Recreate the camera wrapper only when it is missing, without allocating
   // duplicate astronomy textures.
   if(settings==null||headless||renderer!=null)return;
   if(skyConsole==null)CreateConsole();
   rotationDiagnostics=new RotationDiagnostics(s=>Logger.LogWarning(s));
   renderer=new SkyRenderer(settings,api,s=>Logger.LogWarning(s),diagnostics);
   visibility=new SkyVisibility(settings,api,s=>Logger.LogInfo(s));
  }
  void OnApplicationFocus(bool focused){if(!focused)options?.StopInteractions();}
  /// <summary>
  /// Besides the teardown done in OnDisable, destruction also saves the settings and disposes
  /// fonts, menu input and sync.
  /// </summary>
  void OnDestroy(){
   skyConsole?.Dispose();skyConsole=null;preview.Stop();globalControl?.Dispose();globalControl=null;sync?.ResetGlobal();stormSea?.Dispose();stormSea=null;
   MenuFonts.Dispose();rotationDiagnostics?.Dispose();rotationDiagnostics=null;settings?.Save();menuInput?.Dispose();options?.Dispose();visibility?.Dispose();renderer?.Dispose();ReleaseTextures();sync?.Dispose();
  }
 }
 // Presentation-only slow northward/southward drift. The visual latitude moves
 // linearly from the synchronized latitude towards North at +10 km world Z and
 // towards South at -10 km, clamped to 89/-89 deg. It is approached smoothly,
 // so returning towards the origin blends without a jump. The mapping is
 // deliberately linear: Valheim itself is a flat world-space plane.
 // This class changes only the rendering latitude and the twilight factor.
 sealed class PositionAstronomy{
  /// <summary>
  /// The world Z distance at which the drift reaches the full north or south latitude.
  /// </summary>
  internal const double WorldRadius = 10000d;
  double latitude=0,twilight=1;bool ready;
  internal double Latitude=>latitude;
  internal double Twilight=>twilight;
  /// <summary>
  /// Example: reference 40, north 70, south -30, z=5000 gives fraction 0.5 and 40+30*0.5=55;
  /// z=-10000 gives 40+70*(-1)=-30.
  /// </summary>
  internal static double Target(double reference,double z,double north,double south){
   double fraction=SkyMath.Clamp(z/WorldRadius,-1,1);
   return SkyMath.Clamp(reference+(fraction>=0?north-reference:reference-south)*fraction,-89,89);
  }
  /// <summary>
  /// Exponential smoothing: a step is capped at one second and smoothing has a floor of 0.1. With
  /// seconds 0.1 and smoothing 1 it covers about 9.5% of the gap; invalid or non-positive time
  /// leaves the value unchanged.
  /// </summary>
  internal static double Approach(double current,double target,double seconds,double smoothing){
   if(double.IsNaN(seconds)||double.IsInfinity(seconds)||seconds<=0)return current;
   return current+(target-current)*(1-Math.Exp(-Math.Min(1,seconds)/Math.Max(.1,smoothing)));
  }
  /// <summary>
  /// After a reset, the next Apply snaps the latitude straight to the source instead of blending.
  /// </summary>
  internal void Reset(){ready=false;twilight=1;}
  internal SkyState Apply(SkyState source,double z,bool position,double north,double south,double seconds,double smoothing,bool longTwilight){
   if(source==null){Reset();return null;}
   if(!ready){latitude=source.latitude;twilight=1;ready=true;}
   if(double.IsNaN(z)||double.IsInfinity(z))position=false;
   double target=position?Target(source.latitude,z,north,south):source.latitude;
   latitude=Approach(latitude,target,seconds,smoothing);
   // Snapping within 1e-5 lets the latitude become exactly the source value, so Apply can return
   // the source object itself.
   if(Math.Abs(latitude-target)<1e-5)latitude=target;
   // The twilight target rises only on the northern side: z=5000 gives 1.175, and z=10000 or
   // beyond gives 1.35; negative z gives 1.
   double instant=position && longTwilight ? 1+.35*SkyMath.Clamp(z/WorldRadius,0,1) : 1;
   twilight=Approach(twilight,instant,seconds,smoothing);
   if(Math.Abs(twilight-instant)<1e-5)twilight=instant;
   if(latitude==source.latitude)return source;
   // The same visual instance is overwritten on every call, so the returned state is valid only
   // until the next Apply.
   source.CopyTo(visual);visual.latitude=(float)latitude;return visual;
  }
  readonly SkyState visual=new SkyState();
 }
}

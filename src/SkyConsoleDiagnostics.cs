/*
 * Registers three developer console commands in the game's Terminal through reflection, all gated
 * by the game's cheat flag. Two of them start, steer or stop local sky previews through
 * SkyPreview, and the third hands its arguments to a caller-supplied global request handler. The
 * file also times per-frame CPU work during a manual capture and exports the result as JSON. It
 * temporarily overrides two shader-global sun directions and restores them afterwards. Before
 * loading a bundled horizon shader, it checks the platform, the graphics API and the engine
 * version. SkyDiagnostics expects calls in this order: Start, then BeginLate/EndLate and
 * BeginCamera/EndCamera pairs each frame, then Stop or Cancel, and then Export.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AstralSkies
{
    /// <summary>
    /// Holds the constructed command objects so Dispose can remove them from the terminal's
    /// dictionary. SkyConsole only ever removes entries that still map to its own objects.
    /// </summary>
    internal sealed class SkyConsole : IDisposable
    {
        private const string Name = "as_event";
        private const string GlobalName = "as_event_global";
        private readonly GameApi api;
        private readonly Settings settings;
        private readonly SkyPreview preview;
        private readonly Func<SkyState> snapshot;
        private readonly Func<bool> ready;
        private readonly Action<string> log;
        private readonly Action<string[], Action<string>> globalRequest;
        /// <summary>
        /// A non-null command marks registration as done; after that, Tick only refreshes the
        /// descriptions.
        /// </summary>
        private object command;
        private object globalCommand;
        private object eclipseCommand;
        /// <summary>
        /// The dictionary read from the Terminal type. The code never inserts into it itself;
        /// Dispose later looks for each constructed object under its name here.
        /// </summary>
        private IDictionary commands;
        private Type terminal;
        private FieldInfo description;
        /// <summary>
        /// The language the descriptions were last written in; Tick rewrites them when
        /// Translations.Language differs.
        /// </summary>
        private string language;
        /// <summary>
        /// Set when any registration step throws, after which Tick does nothing for the rest of
        /// this object's life. Commands registered before the throw stay in place until Dispose.
        /// </summary>
        private bool failed;
        private bool disposed;
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// When requestGlobal is null, as_event_global is never registered and ExecuteGlobal has
        /// nothing to forward to.
        /// </summary>
        internal SkyConsole(GameApi a,Settings s,SkyPreview p,Func<SkyState> state,Func<bool> renderReady,Action<string> logger,Action<string[],Action<string>> requestGlobal=null)
        { api=a;settings=s;preview=p;snapshot=state;ready=renderReady;log=logger;globalRequest=requestGlobal; }

        /// <summary>
        /// Uses the game's Console instance as the context for the same check the command handlers
        /// apply.
        /// </summary>
        internal bool Permitted { get { return Allowed(api.Instance("Console")); } }

        /// <summary>
        /// A call that returns null or a non-bool value counts as denied, as does a missing
        /// context. Any one failed condition refuses the command.
        /// </summary>
        private bool Allowed(object context)
        {
            return !disposed&&api.InWorld&&api.HasPlayer&&context!=null&&
                api.Call(context,"IsCheatsEnabled") is bool value&&value;
        }

        internal void Tick()
        {
            if(disposed||failed)return;
            try
            {
                if(command!=null)
                {
                    // A null description means the field was not found, so the help texts keep the
                    // language used at registration.
                    if(language!=Translations.Language&&description!=null)
                    {
                        description.SetValue(command,Translations.Get("as_preview_help"));
                        if(globalCommand!=null)description.SetValue(globalCommand,Translations.Get("as_global_help"));
                        if(eclipseCommand!=null)description.SetValue(eclipseCommand,Translations.Get("as_061_preview_help"));
                        language=Translations.Language;
                    }
                    return;
                }
                // Tick is a polling step: every early return here leaves command null, so the next
                // call tries registration again.
                terminal=api.Type("Terminal");
                if(terminal==null)return;
                // A missing or non-bool initialization flag is treated as not ready yet, not as a
                // failure.
                if(!(api.Get(terminal,"m_terminalInitialized") is bool initialized&&initialized))return;
                commands=api.Get(terminal,"commands") as IDictionary;
                if(commands==null)throw new MissingMemberException("Terminal.commands");
                // An existing command with this name aborts registration instead of replacing it,
                // and sets failed.
                if(commands.Contains(Name))throw new InvalidOperationException("Command already registered: as_event");
                Type consoleCommand=terminal.GetNestedType("ConsoleCommand",All);
                Type eventType=terminal.GetNestedType("ConsoleEvent",All);
                // Chooses the first constructor with at least four parameters whose first three
                // are name, help text and the ConsoleEvent delegate. The loop below fills in the
                // rest.
                var ctor=consoleCommand?.GetConstructors(All).FirstOrDefault(c=>
                {var p=c.GetParameters();return p.Length>=4&&p[0].ParameterType==typeof(string)&&
                    p[1].ParameterType==typeof(string)&&p[2].ParameterType==eventType;});
                if(ctor==null)throw new MissingMethodException("Terminal.ConsoleCommand constructor");

                ParameterInfo[] parameters=ctor.GetParameters();
                object[] values=new object[parameters.Length];
                values[0]=Name;values[1]=Translations.Get("as_preview_help");
                // Binds the private Execute method to this instance as a ConsoleEvent, so
                // Execute's signature must match the delegate type or CreateDelegate throws.
                values[2]=Delegate.CreateDelegate(eventType,this,GetType().GetMethod("Execute",All));
                for(int i=3;i<parameters.Length;i++)
                {
                    ParameterInfo p=parameters[i];
                    // Each bool parameter gets true only if it is named isCheat or onlyAdmin;
                    // every other bool gets false, even if it declares a default. Non-bool
                    // parameters take their default value, and one without a default aborts
                    // registration.
                    if(p.ParameterType==typeof(bool))values[i]=p.Name=="isCheat"||p.Name=="onlyAdmin";
                    else if(p.HasDefaultValue)values[i]=p.DefaultValue;
                    else throw new MissingMethodException("Unsupported console parameter: "+p.Name);
                }
                // This check runs before Invoke, so no command object is built unless the
                // constructor carries the isCheat flag.
                if(!parameters.Any(p=>p.Name=="isCheat"))throw new MissingMethodException("Console cheat gate unavailable");
                command=ctor.Invoke(values);
                // Looked up after construction and may be null; Tick treats a null field as "no
                // language refresh".
                description=consoleCommand.GetField("Description",All);
                language=Translations.Language;
                log("Registered as_event local visual previews (native devcommands gate; no world/network writes).");
                // Reuses the values array and changes only the first three slots, so all three
                // commands share the same trailing flags.
                if(globalRequest!=null)
                {
                    // Throwing here leaves as_event registered but skips as_eclipse, because
                    // failed stops any further attempt.
                    if(commands.Contains(GlobalName))throw new InvalidOperationException("Command already registered: as_event_global");
                    values[0]=GlobalName;values[1]=Translations.Get("as_global_help");
                    values[2]=Delegate.CreateDelegate(eventType,this,GetType().GetMethod("ExecuteGlobal",All));
                    globalCommand=ctor.Invoke(values);
                    log("Registered as_event_global (server-authorized global events).");
                }
                // Registered whether or not a global handler exists.
                if(commands.Contains("as_eclipse"))throw new InvalidOperationException("Command already registered: as_eclipse");
                values[0]="as_eclipse";values[1]=Translations.Get("as_061_preview_help");
                values[2]=Delegate.CreateDelegate(eventType,this,GetType().GetMethod("ExecuteEclipse",All));
                eclipseCommand=ctor.Invoke(values);
            }
            catch(Exception error)
            { failed=true;log("AstralSkies console preview unavailable: "+error.GetBaseException().Message); }
        }

        /// <summary>
        /// Runs the checks in a fixed order, and each refusal prints one translated message to the
        /// invoking terminal and returns. Argument help comes first, then stop, then global lock,
        /// settings, raid, time of day and horizon.
        /// </summary>
        private void Execute(object args)
        {
            try
            {
                if(disposed)return;
                // Refreshes the translations before any message is built, so replies use the
                // current language.
                Translations.Refresh();
                object context=api.Get(args,"Context");
                // Replies go to the Context of this invocation, not to a global console.
                Action<string> say=text=>api.Call(context,"AddString",text);
                if(!Allowed(context)){say(Translations.Get("as_preview_devcommands"));return;}
                // Kind 0 means stop; any parse failure prints the help text instead.
                if(!SkyPreview.Parse(api.Get(args,"Args") as string[],out int kind,out int seconds)){say(Translations.Get("as_preview_help"));return;}
                if(kind==0){preview.Stop();say(Translations.Get("as_preview_stopped"));return;}
                SkyState current=snapshot();
                // A forced global event blocks every local preview kind, but stopping with kind 0
                // is still allowed above.
                if(current!=null&&current.forcedKind!=0){say(Translations.Get("as_global_active"));return;}
                if(current==null||settings.ExternalMoon||!settings.Enabled.Value||!settings.Moon.Value||
                    !settings.CoherentCycle.Value||!ready()||(kind<3&&!settings.Eclipses.Value)||(kind==3&&!settings.LocalBloodEnabled.Value)){say(Translations.Get("as_preview_settings"));return;}
                // Only kinds below 3 are refused while current.blood is set; kind 3 is not.
                if(kind<3&&current.blood){say(Translations.Get("as_preview_raid"));return;}
                // Kind 1 needs daytime and every other kind needs night. For example, kind 2
                // requested at noon answers as_preview_need_night.
                if((kind==1&&current.night)||(kind!=1&&!current.night)){say(Translations.Get(kind==1?"as_preview_need_day":"as_preview_need_night"));return;}
                // Computes the direction with offset 0 for kind 1 and 0.5 for other kinds. A y
                // component below 0.08, or a day fraction that is not available, refuses the
                // preview.
                if(!api.TryDayFraction(out double day)||SolarLunar.Direction(day,kind==1?0:.5,current.latitude).y<.08)
                { say(Translations.Get("as_preview_horizon")); return; }
                // Uses unscaled time, so pausing or scaling game time does not change the preview
                // timing.
                preview.Start(kind,seconds,Time.unscaledTime,api.Instance("ZNet"));
                say(Translations.Format("as_preview_started",Translations.Get(SkyPreview.NameKey(kind)),seconds));
            }
            catch(Exception error){preview.Stop();log("AstralSkies preview stopped after error: "+error.GetBaseException().Message);}
        }

        /// <summary>
        /// Applies only the cheat gate and leaves all argument checks to the handler. Element 0 of
        /// the forwarded array is the command word, as ExecuteEclipse's indexing shows.
        /// </summary>
        private void ExecuteGlobal(object args)
        {
            if(disposed)return;
            try
            {
                Translations.Refresh();
                object context=api.Get(args,"Context");
                Action<string> say=text=>api.Call(context,"AddString",text);
                if(!Allowed(context)){say(Translations.Get("as_preview_devcommands"));return;}
                globalRequest?.Invoke(api.Get(args,"Args") as string[],say);
            }
            catch(Exception error){log("Global sky command unavailable: "+error.GetBaseException().Message);}
        }

        /// <summary>
        /// Sets disposed first, so handlers the terminal may still call return at once. An entry is
        /// removed only when its name still maps to the object built here, which leaves a
        /// same-named command from elsewhere untouched.
        /// </summary>
        public void Dispose()
        {
            disposed=true;preview.Stop();
            if(command!=null&&commands!=null&&commands.Contains(Name)&&commands[Name]==command)commands.Remove(Name);
            if(globalCommand!=null&&commands!=null&&commands.Contains(GlobalName)&&commands[GlobalName]==globalCommand)commands.Remove(GlobalName);
            if(eclipseCommand!=null&&commands!=null&&commands.Contains("as_eclipse")&&commands["as_eclipse"]==eclipseCommand)commands.Remove("as_eclipse");
            command=null;globalCommand=null;eclipseCommand=null;
        }

        /// <summary>
        /// argv holds the command word, an action and an optional number, so it must have two or
        /// three elements. Actions given with the wrong count fall through to the help text.
        /// </summary>
        private void ExecuteEclipse(object args)
        {
            try
            {
                if(disposed)return;
                Translations.Refresh();
                object context=api.Get(args,"Context");
                Action<string> say=text=>api.Call(context,"AddString",text);
                if(!Allowed(context)){say(Translations.Get("as_preview_devcommands"));return;}
                string[] argv=api.Get(args,"Args") as string[];
                if(argv==null||argv.Length<2||argv.Length>3){say(Translations.Get("as_061_preview_help"));return;}
                string action=argv[1].ToLowerInvariant();
                double now=Time.unscaledTime;
                if(action=="off"&&argv.Length==2){preview.Stop();say(Translations.Get("as_preview_stopped"));return;}
                if(action=="status"&&argv.Length==2)
                { say(Translations.Format("as_061_preview_status",preview.Progressive?100*preview.Progress(now):0.0,Translations.Get(preview.Paused?"as_061_pause":"as_061_play")));return; }
                // When Pause or Resume returns false, control falls through and, since the action
                // is not "play", prints the help text.
                if(action=="pause"&&argv.Length==2&&preview.Pause(now)){say(Translations.Get("as_061_preview_paused"));return;}
                if(action=="resume"&&argv.Length==2&&preview.Resume(now)){say(Translations.Get("as_061_preview_running"));return;}
                // Parses with the invariant culture, so "0.25" works under any locale. The status
                // line multiplies by 100 as it does for Progress, so seek 0.25 reports 25.
                if(action=="seek"&&argv.Length==3&&double.TryParse(argv[2],NumberStyles.Float,CultureInfo.InvariantCulture,out double seek)&&preview.Seek(seek,now))
                { say(Translations.Format("as_061_preview_status",100*seek,Translations.Get(preview.Paused?"as_061_pause":"as_061_play")));return; }
                if(action!="play"){say(Translations.Get("as_061_preview_help"));return;}
                // Defaults to 60 seconds. An explicit value must be 5 to 600 inclusive, and
                // NumberStyles.None rejects signs and spaces, so "play +30" and "play 4" both
                // print help.
                int duration=60;
                if(argv.Length==3)
                {
                    if(!int.TryParse(argv[2],NumberStyles.None,CultureInfo.InvariantCulture,out duration)||duration<5||duration>600){say(Translations.Get("as_061_preview_help"));return;}
                }
                // Unlike Execute, this path always needs Eclipses and checks the settings before
                // the global lock.
                SkyState current=snapshot();
                if(current==null||settings.ExternalMoon||!settings.Enabled.Value||!settings.CoherentCycle.Value||
                    !settings.Moon.Value||!settings.Eclipses.Value||!ready()){say(Translations.Get("as_preview_settings"));return;}
                if(current.forcedKind!=0){say(Translations.Get("as_global_active"));return;}
                if(current.blood){say(Translations.Get("as_preview_raid"));return;}
                // The progressive eclipse preview runs only in daytime, and the horizon test below
                // uses offset 0 as for kind 1.
                if(current.night){say(Translations.Get("as_preview_need_day"));return;}
                if(!api.TryDayFraction(out double day)||SolarLunar.Direction(day,0,current.latitude).y<.08)
                { say(Translations.Get("as_preview_horizon")); return; }
                preview.StartProgress(duration,now,api.Instance("ZNet"));
                say(Translations.Format("as_061_preview_started",duration));
            }
            catch(Exception error){preview.Stop();log("Local eclipse preview stopped: "+error.GetBaseException().Message);}
        }
    }

    /// <summary>Strictly verified, manual complete-frame CPU diagnostics.</summary>
    internal sealed class SkyDiagnostics
    {
        private readonly Settings settings;
        /// <summary>
        /// samples collects completed frames only; lateOpen marks a LateUpdate interval that is
        /// currently being timed.
        /// </summary>
        private CaptureStatistics samples;private bool requested,lateOpen;
        /// <summary>
        /// Camera callback nesting depth, so that only the outermost camera call of a frame is
        /// timed.
        /// </summary>
        private int cameraDepth;
        /// <summary>
        /// frameAt is the Stopwatch timestamp of the current frame's first BeginLate; warmUntil and
        /// endAt are unscaled-time deadlines.
        /// </summary>
        private long frameAt;private float warmUntil,endAt;
        private double lateMs,cameraMs,overlapMs;
        private bool backgroundPreparation,vertexFade;
        /// <summary>
        /// Preparation figures attributed to the current frame only; BeginLate clears them for each
        /// new frame.
        /// </summary>
        private bool framePublished;private long frameBytes;private double frameWorkerMs,framePublishMs;
        /// <summary>
        /// Garbage collection counts at the start of timing; the report stores the difference per
        /// generation.
        /// </summary>
        private int gc0,gc1,gc2;
        private long configurationRevision;private string configurationHash;private GraphicsSelection capturedGraphics;
        public bool Active { get { return requested; } }
        /// <summary>
        /// Includes the warm-up, so right after Start this reads about 33 seconds.
        /// </summary>
        public float Remaining { get { return requested?Math.Max(0f,endAt-Time.unscaledTime):0f; } }
        public Report Last { get; private set; }
        /// <summary>
        /// frame is -1 until the first frame is opened. A lastPreparation of -1 makes the first
        /// sequence seen count as fresh.
        /// </summary>
        private int frame=-1;private long lastPreparation=-1;
        public SkyDiagnostics(Settings config) { settings=config; }
        /// <summary>
        /// A call while a capture is running is ignored. The capture waits 3 seconds of warm-up,
        /// then times 30 seconds, and freezes the configuration revision, hash and graphics
        /// selection for the report.
        /// </summary>
        public void Start()
        {
            if(requested)return;
            samples=new CaptureStatistics();Last=null;frame=-1;cameraDepth=0;lateOpen=false;
            configurationRevision=settings.ConfigurationRevision;
            configurationHash=settings.ConfigurationHash();capturedGraphics=settings.AppliedGraphics.Ready?settings.AppliedGraphics:settings.RequestedGraphics;
            warmUntil=Time.unscaledTime+3f;endAt=warmUntil+30f;requested=true;
            lastPreparation=-1;framePublished=false;frameBytes=0;frameWorkerMs=framePublishMs=0;
            gc0=GC.CollectionCount(0);gc1=GC.CollectionCount(1);gc2=GC.CollectionCount(2);
        }
        /// <summary>
        /// Freshness is tracked on every call, but figures are kept only when the call falls in the
        /// frame BeginLate opened. Only a background preparation with a new sequence counts as
        /// published, a repeated sequence zeroes the figures, and the last call in a frame wins.
        /// </summary>
        public void RecordPreparation(bool background,long sequence,double workerMs,double publishMs,long bytes,bool onGpu=false)
        {
            if(!requested)return;backgroundPreparation=background;vertexFade=onGpu;
            bool fresh=sequence!=lastPreparation;lastPreparation=sequence;
            if(frame!=Time.frameCount)return;
            framePublished=background&&fresh;frameWorkerMs=framePublished?workerMs:0;
            framePublishMs=framePublished?publishMs:0;frameBytes=framePublished?bytes:0;
        }
        /// <summary>
        /// Converts ticks to milliseconds; for example, 25,000 ticks at a frequency of 10,000,000
        /// give 2.5 ms.
        /// </summary>
        private static double Milliseconds(long start)
        { return (Stopwatch.GetTimestamp()-start)*1000.0/Stopwatch.Frequency; }
        /// <summary>
        /// Returns a start timestamp, or 0 when nothing should be timed; EndLate ignores 0. Only
        /// the first call of each frame opens timing.
        /// </summary>
        public long BeginLate(string renderMode)
        {
            if(!requested)return 0;
            // A settings change mid-capture ends it at once, marked unstable.
            if(settings.ConfigurationRevision!=configurationRevision)
            { Complete(renderMode,true,"Settings changed during capture",false);return 0; }
            if(Time.unscaledTime<warmUntil)return 0;
            if(frame<0)
            {
                // First processing slot after warm-up becomes the attribution
                // boundary; startup garbage is outside the timing evidence.
                gc0=GC.CollectionCount(0);gc1=GC.CollectionCount(1);gc2=GC.CollectionCount(2);
            }
            long now=Stopwatch.GetTimestamp();
            // A frame's interval runs from its first BeginLate to the next frame's first
            // BeginLate. For example, timestamps at t and t+16.7 ms give a 16.7 ms sample, which
            // is recorded before the end-time check.
            if(frame>=0&&frame!=Time.frameCount)samples.AddDetailed(
                (now-frameAt)*1000.0/Stopwatch.Frequency,lateMs,cameraMs,overlapMs,
                framePublished,frameWorkerMs,framePublishMs,frameBytes);
            // The capture completes on the first new frame at or after endAt, so the frame in
            // progress is never counted.
            if(Time.unscaledTime>=endAt){Complete(renderMode,false,"Completed",true);return 0;}
            if(frame==Time.frameCount)return 0;
            // Resets every per-frame accumulator and the camera depth for the newly opened frame.
            frame=Time.frameCount;frameAt=now;lateMs=cameraMs=overlapMs=0;framePublished=false;frameBytes=0;frameWorkerMs=framePublishMs=0;cameraDepth=0;
            lateOpen=true;
            return now;
        }
        public void EndLate(long started){if(started==0)return;lateMs+=Milliseconds(started);lateOpen=false;}
        /// <summary>
        /// Returns 0 outside a frame opened by BeginLate, without touching the depth. Nested calls
        /// return -1, so only the outermost camera call carries a real timestamp.
        /// </summary>
        public long BeginCamera()
        {
            if(!requested||frame!=Time.frameCount)return 0;
            cameraDepth++;return cameraDepth==1?Stopwatch.GetTimestamp():-1;
        }
        /// <summary>
        /// 0 changes nothing, matching a BeginCamera that did not count. -1 only unwinds the depth.
        /// A real timestamp adds its duration, and also adds to overlapMs when a LateUpdate
        /// interval is open, so the time counted in both totals is kept separately.
        /// </summary>
        public void EndCamera(long started)
        {
            if(started==0)return;
            cameraDepth=Math.Max(0,cameraDepth-1);
            if(started>0)
            {
                double duration=Milliseconds(started);
                cameraMs+=duration;
                if(lateOpen)overlapMs+=duration;
            }
        }
        /// <summary>
        /// Counts as stable only when the configuration revision still matches the one captured at
        /// Start.
        /// </summary>
        public void Stop(string renderMode)
        {
            if(requested)Complete(renderMode,true,"Manually stopped; completed frames only",settings.ConfigurationRevision==configurationRevision);
        }
        /// <summary>
        /// Always marks the configuration as unstable and labels the render mode "Interrupted".
        /// </summary>
        public void Cancel(string reason)
        {
            if(requested)Complete("Interrupted",true,reason,false);
        }
        /// <summary>
        /// Clears requested first, so later Begin calls return 0. The collection counts are
        /// differences from the baseline taken at the first timed frame, or at Start if warm-up
        /// never ended.
        /// </summary>
        private void Complete(string renderMode,bool manual,string outcome,bool stable)
        {
            requested=false;var graphics=capturedGraphics;
            Last=new Report{
                version="0.6.2",stage="TEST9",createdUtc=DateTime.UtcNow.ToString("o"),
                renderMode=renderMode,width=Screen.width,height=Screen.height,vsync=QualitySettings.vSyncCount,
                graphicsDevice=SystemInfo.graphicsDeviceName,cpu=SystemInfo.processorType,segments=graphics.Segments,
                targetHz=graphics.Refresh,moonPixels=graphics.Moon,
                galaxyColumns=graphics.Columns,galaxyRows=graphics.Rows,starSegments=graphics.StarSegments,
                planetSegments=graphics.PlanetSegments,deepSkySegments=graphics.DeepSegments,
                expert=graphics.Expert,manuallyStopped=manual,configurationStable=stable,configurationSha256=configurationHash,
                outcome=outcome,timings=samples.Finish(),trace=samples.Snapshot(),migration=settings.MigrationStatus,
                backgroundPreparation=backgroundPreparation,vertexFade=vertexFade,
                gen0Collections=GC.CollectionCount(0)-gc0,gen1Collections=GC.CollectionCount(1)-gc1,
                gen2Collections=GC.CollectionCount(2)-gc2
            };
        }
        /// <summary>
        /// Throws until a capture has completed. It stores the lowercase hex SHA-256 of the running
        /// assembly file into the report, writes the report to a new file named with the UTC time
        /// to the millisecond under the config directory, and returns that file's path.
        /// </summary>
        public string Export()
        {
            if(Last==null)throw new InvalidOperationException("Complete a capture first");
            using(FileStream stream=File.OpenRead(Assembly.GetExecutingAssembly().Location))
            using(SHA256 hash=SHA256.Create())Last.assemblySha256=BitConverter.ToString(hash.ComputeHash(stream)).Replace("-","").ToLowerInvariant();
            string directory=Path.Combine(settings.ConfigDirectory,"AstralSkiesDiagnostics");
            Directory.CreateDirectory(directory);
            string path=Path.Combine(directory,"AstralSkies-0.6.2-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff")+".json");
            using(FileStream stream=File.Create(path))(new DataContractJsonSerializer(typeof(Report))).WriteObject(stream,Last);
            return path;
        }

        /// <summary>
        /// Serialized with DataContractJsonSerializer; the gpuTiming and scope initializers put the
        /// same fixed notes into every export.
        /// </summary>
        [DataContract]
        public sealed class Report
        {
            [DataMember] public string version,stage,createdUtc,renderMode,graphicsDevice,cpu,assemblySha256,migration;
            [DataMember] public int width,height,vsync,segments,targetHz,moonPixels;
            [DataMember] public int galaxyColumns,galaxyRows,starSegments,planetSegments,deepSkySegments;
            [DataMember] public bool expert,manuallyStopped,configurationStable;
            [DataMember] public string configurationSha256;[DataMember] public string outcome;
            [DataMember] public CaptureStatistics.Summary timings;
            [DataMember] public CaptureStatistics.Trace trace;
            [DataMember] public bool backgroundPreparation,vertexFade;
            [DataMember] public int gen0Collections,gen1Collections,gen2Collections;
            [DataMember] public string gpuTiming="Unavailable: CPU callback timers do not measure GPU time.";
            [DataMember] public string scope="LateUpdate and camera preparation/restoration CPU interval union; frame intervals include the rest of the game. Excludes Update and IMGUI. No automatic telemetry.";
        }
    }

    /// <summary>
    /// Pairs a write of the two shader-global directions with a later Restore. The struct remembers
    /// the previous values and the values it wrote, and writes back only values it still owns.
    /// </summary>
    internal struct SkyDirectionFrame
    {
        /// <summary>
        /// A static cache resolved once per process: the shader property IDs come from static int
        /// fields on the EnvMan type.
        /// </summary>
        static bool resolved;static int skyId,lightId;
        static bool haveSky,haveLight;
        readonly Vector4 skyBefore,skyApplied,lightBefore,lightApplied;
        readonly bool skySet,lightSet;

        /// <summary>
        /// resolved is set before the search, so a failed lookup is never repeated. The search
        /// stops at the first assembly defining EnvMan even if neither field exists there.
        /// </summary>
        private static void Resolve()
        {
            if(resolved)return;resolved=true;
            foreach(Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type env=assembly.GetType("EnvMan",false);
                if(env==null)continue;
                FieldInfo sky=env.GetField("s_skyboxSunDir",BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic);
                FieldInfo sun=env.GetField("s_sunDir",BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic);
                if(sky?.FieldType==typeof(int)){skyId=(int)sky.GetValue(null);haveSky=true;}
                if(sun?.FieldType==typeof(int)){lightId=(int)sun.GetValue(null);haveLight=true;}
                return;
            }
        }
        internal static bool Supported { get { Resolve();return haveSky&&haveLight; } }
        /// <summary>
        /// Accepts the sky vector only when its squared length lies strictly between 0.9 and 1.1,
        /// so an unset zero vector yields false.
        /// </summary>
        internal static bool NativeSun(out Vector3 direction)
        {
            Resolve();direction=Vector3.zero;if(!haveSky)return false;
            Vector4 value=Shader.GetGlobalVector(skyId);
            direction=new Vector3(value.x,value.y,value.z);
            return direction.sqrMagnitude>0.9f&&direction.sqrMagnitude<1.1f;
        }

        /// <summary>
        /// this=default leaves both set flags false unless a write happens. The sky is written only
        /// for a roughly unit solar vector, the light whenever a value is given, and each write
        /// keeps the existing w component.
        /// </summary>
        public SkyDirectionFrame(Vector3 solar,Vector3? light)
        {
            this=default;Resolve();
            if(haveSky&&solar.sqrMagnitude>0.9f)
            {
                skyBefore=Shader.GetGlobalVector(skyId);
                skyApplied=new Vector4(solar.x,solar.y,solar.z,skyBefore.w);
                Shader.SetGlobalVector(skyId,skyApplied);skySet=true;
            }
            if(haveLight&&light.HasValue)
            {
                Vector3 moon=light.Value;
                lightBefore=Shader.GetGlobalVector(lightId);
                lightApplied=new Vector4(moon.x,moon.y,moon.z,lightBefore.w);
                Shader.SetGlobalVector(lightId,lightApplied);lightSet=true;
            }
        }

        /// <summary>
        /// Vector4.Equals compares components exactly, w included, and the light is restored before
        /// the sky, in the reverse order of the writes.
        /// </summary>
        public void Restore()
        {
            // Do not overwrite a newer write by another mod/game system.
            if(lightSet&&Shader.GetGlobalVector(lightId).Equals(lightApplied))Shader.SetGlobalVector(lightId,lightBefore);
            if(skySet&&Shader.GetGlobalVector(skyId).Equals(skyApplied))Shader.SetGlobalVector(skyId,skyBefore);
        }
    }

    /// <summary>
    /// Allows only Windows players and editors on Direct3D11, Direct3D12 or Vulkan, with an engine
    /// version not older than BuiltWith.
    /// </summary>
    internal static class SkyFieldRuntime
    {
        internal const string BuiltWith="6000.0.75f1";
        internal static bool Supported(string version,string platform,string device)
        {
            if(platform!="WindowsPlayer"&&platform!="WindowsEditor")return false;
            if(device!="Direct3D11"&&device!="Direct3D12"&&device!="Vulkan")return false;
            int[] running,compiled;
            if(!Parts(version,out running)||!Parts(BuiltWith,out compiled))return false;
            // The first differing number decides. Against 6000.0.75f1, version 6000.1.2f1 passes
            // (1 > 0), 6000.0.74f1 fails, and 6000.0.75 with any suffix passes.
            for(int i=0;i<3;i++)if(running[i]!=compiled[i])return running[i]>compiled[i];
            return true;
        }
        /// <summary>
        /// Reads three dot-separated runs of digits and ignores anything after the third. For
        /// example, "6000.0.75f1" gives 6000, 0 and 75, while "6000.0", an empty string or a run
        /// too long for int returns false.
        /// </summary>
        private static bool Parts(string value,out int[] parts)
        {
            parts=new int[3];if(string.IsNullOrEmpty(value))return false;
            int pos=0;
            for(int part=0;part<3;part++)
            {
                int begin=pos;while(pos<value.Length&&value[pos]>='0'&&value[pos]<='9')pos++;
                if(begin==pos||!int.TryParse(value.Substring(begin,pos-begin),out parts[part]))return false;
                if(part<2)
                {
                    if(pos>=value.Length||value[pos++]!='.')return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Owns the asset bundle that holds the shader, so disposing it also invalidates the shader
    /// that Load returned.
    /// </summary>
    internal sealed class SkyFieldShader:IDisposable
    {
        internal const string Name="AstralSkies/HorizonVertexFade";
        private AssetBundle bundle;
        /// <summary>
        /// Returns null without logging when the runtime is unsupported or the embedded resource is
        /// missing. Any later failure unloads the bundle, logs, and returns null.
        /// </summary>
        internal Shader Load(Action<string> log)
        {
            if(!SkyFieldRuntime.Supported(Application.unityVersion,Application.platform.ToString(),
                SystemInfo.graphicsDeviceType.ToString()))return null;
            try
            {
                using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("AstralSkies.horizon-shaders"))
                {
                    if(stream==null)return null;
                    // Copies the resource stream into memory because LoadFromMemory takes a byte
                    // array.
                    using(MemoryStream target=new MemoryStream()){stream.CopyTo(target);bundle=AssetBundle.LoadFromMemory(target.ToArray());}
                }
                if(!bundle)throw new InvalidOperationException("Horizon shader bundle unavailable");
                Shader shader=bundle.LoadAsset<Shader>("Assets/AstralField.shader");
                // Rejects a shader that the current GPU cannot run or whose name is not exactly
                // Name.
                if(!shader||!shader.isSupported||shader.name!=Name)throw new NotSupportedException("Horizon vertex shader unsupported");
                return shader;
            }
            catch(Exception error)
            {
                Dispose();
                if(log!=null)log("GPU horizon fade unavailable; exact CPU preparation retained: "+error.GetBaseException().Message);
                return null;
            }
        }

        public void Dispose()
        {
            // Unload(true) also destroys the objects loaded from the bundle, including the shader.
            if(bundle)bundle.Unload(true);
            bundle=null;
        }
    }
}

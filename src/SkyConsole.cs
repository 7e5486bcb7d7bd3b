/*
 * Registers console commands in the game's terminal by reflection and handles them: a local sky
 * preview command and, when a global request callback is supplied, a global event command. Tick is
 * polled repeatedly; it waits until the terminal reports it is initialized, builds the command
 * objects once, and after that only refreshes their help text when the translation language
 * changes. Both handlers first require cheats to be enabled on the console context. The preview
 * handler then validates against the current SkyState snapshot, while the global handler forwards
 * to the callback. Dispose stops the preview and removes only the entries this instance created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace AstralSkies {
internal sealed class SkyConsole : IDisposable {
 /// <summary>
 /// When globalRequest is null, the global command is never registered.
 /// </summary>
 const string Name="as_event",GlobalName="as_event_global"; GameApi api;Settings settings;SkyPreview preview;Func<SkyState> snapshot;Func<bool> ready;Action<string> log;Action<string[],Action<string>> globalRequest;
 /// <summary>
 /// failed latches after any registration error so Tick stops retrying; language records which
 /// translation the command descriptions were last written in.
 /// </summary>
 object command,globalCommand;IDictionary commands;Type terminal;FieldInfo description;string language;bool failed,disposed;const BindingFlags All=BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic;
 internal SkyConsole(GameApi a,Settings s,SkyPreview p,Func<SkyState> state,Func<bool> renderReady,Action<string> logger,Action<string[],Action<string>> requestGlobal=null){api=a;settings=s;preview=p;snapshot=state;ready=renderReady;log=logger;globalRequest=requestGlobal;}
 internal bool Permitted{get{return Allowed(api.Instance("Console"));}}
 /// <summary>
 /// Shared gate for Permitted and both handlers: false once disposed, outside a world, without a
 /// player or context, otherwise the context's IsCheatsEnabled result, where a non-bool result or a
 /// throwing call counts as not allowed.
 /// </summary>
 bool Allowed(object context)
 {if(disposed||!api.InWorld||!api.HasPlayer||context==null)return false;
  try{object v=api.Call(context,"IsCheatsEnabled");return v is bool&&(bool)v;}catch{return false;}
 }
 internal void Tick()
 {if(disposed||failed)return;
  // Once registered, Tick only rewrites the descriptions when Translations.Language differs from
  // the cached language, so a language switch updates help text without re-registering.
  try{if(command!=null){if(language!=Translations.Language&&description!=null){description.SetValue(command,Translations.Get("as_preview_help"));if(globalCommand!=null)description.SetValue(globalCommand,Translations.Get("as_global_help"));language=Translations.Language;}return;}
   // A missing Terminal type or an uninitialized terminal is not a failure; registration is simply
   // retried on the next Tick.
   terminal=api.Type("Terminal"); if(terminal==null)return;object initialized=api.Get(terminal,"m_terminalInitialized");if(!(initialized is bool)||!(bool)initialized)return;
   // An existing entry under the same name aborts registration instead of being overwritten.
   commands=api.Get(terminal,"commands") as IDictionary;if(commands==null)throw new MissingMemberException("Terminal.commands");if(commands.Contains(Name))throw new InvalidOperationException("Command already registered: "+Name);
   Type concrete=terminal.GetNestedType("ConsoleCommand",All),eventType=terminal.GetNestedType("ConsoleEvent",All);
   // The constructor is picked by shape: at least four parameters starting with name, description
   // and the ConsoleEvent delegate type; the remaining parameters are filled below.
   ConstructorInfo ctor=concrete!=null?concrete.GetConstructors(All).FirstOrDefault(c=>{ParameterInfo[] p=c.GetParameters();return p.Length>=4&&p[0].ParameterType==typeof(string)&&p[1].ParameterType==typeof(string)&&p[2].ParameterType==eventType;}):null;
   if(ctor==null)throw new MissingMethodException("Terminal.ConsoleCommand constructor");
   ParameterInfo[] parameters=ctor.GetParameters();object[] arguments=new object[parameters.Length];arguments[0]=Name;arguments[1]=Translations.Get("as_preview_help");
   arguments[2]=Delegate.CreateDelegate(eventType,this,GetType().GetMethod("Execute",All));
   // Extra bool parameters are true only when named isCheat or onlyAdmin, so the terminal itself
   // gates the command; other extras take their declared defaults, and one without a default
   // aborts registration.
   for(int i=3;i<parameters.Length;i++){ParameterInfo p=parameters[i];if(p.ParameterType==typeof(bool))arguments[i]=p.Name=="isCheat"||p.Name=="onlyAdmin";
    else if(p.HasDefaultValue)arguments[i]=p.DefaultValue;else throw new MissingMethodException("Unsupported console parameter: "+p.Name);}
   if(!parameters.Any(p=>p.Name=="isCheat"))throw new MissingMethodException("Console cheat gate unavailable");
   command=ctor.Invoke(arguments);description=concrete.GetField("Description",All);language=Translations.Language;
   log("Registered "+Name+" local visual previews (native devcommands gate; no world/network writes).");
   // The global command reuses the same argument array, replacing only name, help and handler, so
   // it receives the same gating flags.
   if(globalRequest!=null){if(commands.Contains(GlobalName))throw new InvalidOperationException("Command already registered: "+GlobalName);
    arguments[0]=GlobalName;arguments[1]=Translations.Get("as_global_help");arguments[2]=Delegate.CreateDelegate(eventType,this,GetType().GetMethod("ExecuteGlobal",All));
    globalCommand=ctor.Invoke(arguments);log("Registered "+GlobalName+" (server-authorized global events).");}
  }catch(Exception e){failed=true;log("AstralSkies console preview unavailable: "+e.GetBaseException().Message);}
 }
 /// <summary>
 /// Checks run in order and only the first failure is reported. A thrown exception stops any
 /// running preview and is logged rather than shown on the console.
 /// </summary>
 void Execute(object args)
 {if(disposed)return;
  try{Translations.Refresh();object context=api.Get(args,"Context");Action<string> say=t=>api.Call(context,"AddString",t);
   if(!Allowed(context)){say(Translations.Get("as_preview_devcommands"));return;}
   int kind,seconds;if(!SkyPreview.Parse(api.Get(args,"Args") as string[],out kind,out seconds)){say(Translations.Get("as_preview_help"));return;}
   if(kind==0){preview.Stop();say(Translations.Get("as_preview_stopped"));return;}
   SkyState state=snapshot();
   // An active forced global event takes precedence over any local preview.
   if(state!=null&&state.forcedKind!=0){say(Translations.Get("as_global_active"));return;}
   if(state==null||!settings.Enabled.Value||!settings.Moon.Value||!settings.CoherentCycle.Value||!ready()||(kind<3&&!settings.Eclipses.Value)||(kind==3&&!settings.LocalBloodEnabled.Value)){say(Translations.Get("as_preview_settings"));return;}
   if(kind<3&&state.blood){say(Translations.Get("as_preview_raid"));return;}
   // Kind 1 must run by day and every other kind by night; for example kind 2 while state.night is
   // false answers with the need-night message.
   if((kind==1&&state.night)||(kind!=1&&!state.night)){say(Translations.Get(kind==1?"as_preview_need_day":"as_preview_need_night"));return;}
   // The direction is computed with an offset of 0.0 for kind 1 and 0.5 otherwise; an unknown day
   // fraction or an elevation y below 0.08 rejects the preview.
   double fraction;if(!api.TryDayFraction(out fraction)||SolarLunar.Direction(fraction,kind==1?0.0:0.5,state.latitude).y<0.08){say(Translations.Get("as_preview_horizon"));return;}
   preview.Start(kind,seconds,UnityEngine.Time.unscaledTime,api.Instance("ZNet"));say(Translations.Format("as_preview_started",Translations.Get(SkyPreview.NameKey(kind)),seconds));
  }catch(Exception e){preview.Stop();log("AstralSkies preview stopped after error: "+e.GetBaseException().Message);}
 }
 /// <summary>
 /// Only permission is checked here; the callback handles parsing and sending and receives the
 /// console's say action for its output.
 /// </summary>
 void ExecuteGlobal(object args)
 {if(disposed)return;
  try{Translations.Refresh();object context=api.Get(args,"Context");Action<string> say=t=>api.Call(context,"AddString",t);
   if(!Allowed(context)){say(Translations.Get("as_preview_devcommands"));return;}
   globalRequest?.Invoke(api.Get(args,"Args") as string[],say);
  }catch(Exception e){log("Global sky command unavailable: "+e.GetBaseException().Message);}
 }
 /// <summary>
 /// An entry is removed only if the dictionary still maps the name to this instance's object, so a
 /// command someone else registered under the same name stays.
 /// </summary>
 public void Dispose(){disposed=true;preview.Stop();if(command!=null&&commands!=null&&commands.Contains(Name)&&commands[Name]==command)commands.Remove(Name);if(globalCommand!=null&&commands!=null&&commands.Contains(GlobalName)&&commands[GlobalName]==globalCommand)commands.Remove(GlobalName);command=null;globalCommand=null;}
}
}

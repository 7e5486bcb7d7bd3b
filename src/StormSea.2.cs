/*
 * Forces the environment's target wind intensity to 1 during blood-moon nights with the storm-sea
 * option on, keeping the wind direction. A Harmony prefix on SetTargetWind records each natural
 * target into StormWindState and swaps the intensity while it is active. Tick decides each update
 * whether to enter or leave this mode. The static current field ties the static prefix to the live
 * instance. Any failure restores the natural target and disables the feature.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace AstralSkies {
internal sealed class StormSea:IDisposable{
 private static StormSea current;
 private readonly GameApi api;private readonly Action<string> log;private readonly Harmony harmony=new Harmony("com.ellavex.astralskies.stormsea");private readonly StormWindState state=new StormWindState();private object environment;private MethodInfo setTarget;private bool applying,ready,failed;
 /// <summary>
 /// The method's signature is checked before patching; any failure removes the patch and clears
 /// current.
 /// </summary>
 internal StormSea(GameApi api,Action<string> log){this.api=api;this.log=log;try{var type=api.Type("EnvMan");setTarget=type==null?null:type.GetMethod("SetTargetWind",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic,null,new[]{typeof(Vector3),typeof(float)},null);if(setTarget==null || setTarget.ReturnType!=typeof(void))throw new MissingMethodException("EnvMan.SetTargetWind(Vector3, Single)");current=this;harmony.Patch(setTarget,prefix:new HarmonyMethod(typeof(StormSea),"TargetWind"){priority=Priority.Last});ready=true;}catch(Exception e){harmony.UnpatchSelf();if(current==this)current=null;Warn(e);}}
 /// <summary>
 /// Any value that is not a bool counts as false.
 /// </summary>
 private bool DebugWind{get{return api.Get(environment,"m_debugWind") is bool && (bool)api.Get(environment,"m_debugWind");}}
 /// <summary>
 /// applying lets the call made by Apply pass unrecorded; otherwise the natural value is recorded
 /// before it is replaced, and debug wind passes through.
 /// </summary>
 private static void TargetWind(object __instance,Vector3 __0,ref float __1){var value=current;if(value==null||!value.ready||value.failed||value.applying)return;try{value.Bind(__instance);value.state.Record(new Astronomy.Vector(__0.x,__0.y,__0.z),__1);if(!value.DebugWind)__1=value.state.Target(__1);}catch(Exception e){value.Restore();value.Warn(e);}}
 /// <summary>
 /// On a new environment object the old one gets its target back and recorded wind is forgotten.
 /// </summary>
 private void Bind(object value){if(environment!=value){Restore();environment=value;state.Reset();}}
 /// <summary>
 /// When no natural target has been recorded yet, the current direction and intensity are sampled
 /// as a fallback; Apply(1) pushes the change at once.
 /// </summary>
 internal void Tick(SkyState sky){if(!ready||failed)return;try{Bind(api.Instance("EnvMan"));bool want=environment!=null&&api.InWorld&&sky!=null&&sky.stormSea&&sky.blood&&sky.night&&!DebugWind;if(want&&!state.Active){var direction=api.Call(environment,"GetWindDir") as Vector3?;var intensity=direction==null?null:api.Call(environment,"GetWindIntensity") as float?;if(direction==null||intensity==null)throw new MissingMethodException("Native wind sampling unavailable");state.Enter(new Astronomy.Vector(direction.Value.x,direction.Value.y,direction.Value.z),intensity.Value);Apply(1);log("Blood-moon storm sea ON: native wind target 1; normal direction and native transitions retained. Sailing wind is affected.");}else if(!want&&state.Active){Restore();log("Blood-moon storm sea OFF: latest natural wind target restored.");}}catch(Exception e){Restore();Warn(e);}}
 /// <summary>
 /// Destroyed Unity objects are skipped, and applying stays set around the call so the forced 1 is
 /// never recorded as natural.
 /// </summary>
 private void Apply(float intensity){if(environment==null||!state.HasNatural||environment is UnityEngine.Object && !((UnityEngine.Object)environment))return;var direction=state.Direction;applying=true;try{setTarget.Invoke(environment,new object[]{new Vector3((float)direction.x,(float)direction.y,(float)direction.z),intensity});}finally{applying=false;}}
 /// <summary>
 /// Leaves active mode first, then reapplies the latest recorded natural intensity.
 /// </summary>
 private void Restore(){if(!state.Active)return;state.Exit();try{if(!DebugWind)Apply(state.Intensity);}catch(Exception e){Warn(e);}}
 private void Warn(Exception e){if(!failed){failed=true;log("Storm sea unavailable; native weather retained: "+e.GetBaseException().Message);}}
 public void Dispose(){Restore();harmony.UnpatchSelf();if(current==this)current=null;state.Reset();environment=null;}
}
internal sealed class StormWindState{
 internal bool Active{get;private set;}internal bool HasNatural{get;private set;}internal Astronomy.Vector Direction{get;private set;}internal float Intensity{get;private set;}
 internal void Record(Astronomy.Vector direction,float intensity){Direction=direction;Intensity=intensity;HasNatural=true;}
 /// <summary>
 /// Example: after Record with intensity 0.3 and Enter, Target returns 1; after Exit, Intensity
 /// still holds 0.3 for the restore.
 /// </summary>
 internal void Enter(Astronomy.Vector fallback,float intensity){if(!HasNatural)Record(fallback,intensity);Active=true;}
 internal void Exit(){Active=false;}
 internal float Target(float natural){return Active?1f:natural;}
 internal void Reset(){Active=false;HasNatural=false;}
}}

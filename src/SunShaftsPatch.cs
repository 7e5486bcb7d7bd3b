/*
 * Lowers the sun-shaft image effect's intensity field for each OnRenderImage call by a per-camera
 * blend, then puts it back. A Harmony prefix computes the blend and creates a SunShaftFrame
 * holding the old and new values. A finalizer restores that value whether or not the render threw.
 * The effect type is found by name across loaded assemblies. The static current field links the
 * patch methods to the instance.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace AstralSkies {
internal sealed class SunShaftFrame {
 private readonly object target;private readonly FieldInfo field;private readonly float before,applied;private bool restored;
 private SunShaftFrame(object target,FieldInfo field,float before,float applied){this.target=target;this.field=field;this.before=before;this.applied=applied;}
 internal static SunShaftFrame Begin(object target,FieldInfo field,float blood){
  // Returns null, and changes nothing, for an unusable field, a NaN blend or a blend of zero or
  // less.
  if(target==null||field==null||field.IsStatic||field.FieldType!=typeof(float)||float.IsNaN(blood)||blood<=0)return null;
  var before=(float)field.GetValue(target);if(float.IsNaN(before)||float.IsInfinity(before)||before<=0)return null;
  // The blend is capped at 1: a value of 2 with blend 0.25 becomes 1.5, and any blend of 1 or more
  // gives 0.
  var applied=before*(1-Math.Min(1,blood));var frame=new SunShaftFrame(target,field,before,applied);field.SetValue(target,applied);return frame;
 }
 /// <summary>
 /// Puts the old value back only if the field still holds the applied one, so a change made during
 /// the render is kept; restored stops a second run.
 /// </summary>
 internal void Restore(){if(restored)return;restored=true;if((float)field.GetValue(target)==applied)field.SetValue(target,before);}
}
internal sealed class SunShaftsPatch:IDisposable{
 private static SunShaftsPatch current;private readonly Func<Camera,float> bloodBlend;private readonly Action<string> log;private readonly Harmony harmony=new Harmony("com.ellavex.astralskies.bloodshafts");
 private FieldInfo intensity;private bool warned,reported,failed;
 internal SunShaftsPatch(Func<Camera,float> blend,Action<string> logger){
  bloodBlend=blend;log=logger;
  try{
   // The first assembly that defines the type wins.
   Type type=null;foreach(var assembly in AppDomain.CurrentDomain.GetAssemblies()){type=assembly.GetType("UnityStandardAssets.ImageEffects.SunShafts",false);if(type!=null)break;}
   intensity=type==null?null:type.GetField("sunShaftIntensity",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
   var method=type==null?null:type.GetMethod("OnRenderImage",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic,null,new[]{typeof(RenderTexture),typeof(RenderTexture)},null);
   if(intensity==null||intensity.FieldType!=typeof(float)||method==null||method.ReturnType!=typeof(void))throw new MissingMemberException("Native SunShafts.OnRenderImage / sunShaftIntensity API unavailable");
   // The finalizer runs even when the original throws, and it returns __exception so that
   // exception is passed on.
   current=this;harmony.Patch(method,prefix:new HarmonyMethod(typeof(SunShaftsPatch),"Begin"){priority=Priority.Last},finalizer:new HarmonyMethod(typeof(SunShaftsPatch),"End"){priority=Priority.Last});log("Night/eclipses native sun-shaft guard installed (image-effect scope).");
  }catch(Exception e){harmony.UnpatchSelf();if(current==this)current=null;Warn(e);}
 }
 private static void Begin(object __instance,out SunShaftFrame __state){
  __state=null;var value=current;if(value==null||value.failed)return;
  // The Camera on the same object, possibly null, is passed to the blend; an exception here
  // disables the guard for later calls.
  try{var component=__instance as Component;if(!component)return;var blend=value.bloodBlend(component.GetComponent<Camera>());__state=SunShaftFrame.Begin(__instance,value.intensity,blend);if(__state!=null && !value.reported){value.reported=true;value.log("Night/eclipse native sun-shaft guard active: prevent bright celestial points from feeding radial beams; retain daytime solar rays.");}}
  catch(Exception e){value.failed=true;value.Warn(e);}
 }
 /// <summary>
 /// End does not check failed, so a frame already begun is still restored.
 /// </summary>
 private static Exception End(Exception __exception,SunShaftFrame __state){try{if(__state!=null)__state.Restore();}catch(Exception e){if(current!=null)current.Warn(e);}return __exception;}
 private void Warn(Exception e){if(!warned){warned=true;log("Native sun-shaft guard unavailable; other sky rendering continues: "+e.GetBaseException().Message);}}
 public void Dispose(){harmony.UnpatchSelf();if(current==this)current=null;}
}}

/*
 * Hides chosen sky renderers only while game and reflection cameras render them, then puts back
 * each renderer's previous forceRenderingOff value. Update finds candidate renderers under the
 * object returned for "EnvMan". It rescans them when that object changes or five seconds pass.
 * Before runs on every camera pre-cull and pushes a Frame recording the flags it changed. After
 * pops that frame on the same camera's post-render. Frames are reused through a pool, and
 * RestoreAll unwinds any frames still open.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace AstralSkies {
internal sealed class SkyVisibility:IDisposable{
 /// <summary>
 /// kind is 1, 2 or 3 as passed by Update's Add calls; Before maps each kind to its own setting.
 /// </summary>
 private struct Target{public Renderer renderer;public int kind;}private struct Saved{public Renderer renderer;public bool previous;}
 private sealed class Frame{public Camera camera;public readonly List<Saved> saved=new List<Saved>();}
 private readonly Settings config;private readonly GameApi api;private readonly Action<string> log;
 private readonly List<Target> targets=new List<Target>();private readonly Stack<Frame> frames=new Stack<Frame>();private readonly Stack<Frame> pool=new Stack<Frame>();
 /// <summary>
 /// reports is one counter shared by every diagnostic message. failed latches after an exception in
 /// Before and stops all later hiding.
 /// </summary>
 private readonly HashSet<string> diagnosticSeen=new HashSet<string>();private Component environment;private float scanAt;private int reports;private bool failed;
 /// <summary>
 /// The handlers are attached to static camera events, so only Dispose detaches them.
 /// </summary>
 public SkyVisibility(Settings c,GameApi a,Action<string> logger){config=c;api=a;log=logger;Camera.onPreCull+=Before;Camera.onPostRender+=After;}
 public void Update(){
  // Restoring first means a frame whose post-render never came cannot leave renderers hidden past
  // this point.
  RestoreAll();var current=api.Instance("EnvMan") as Component;
  if(!config.Enabled.Value||!api.HasPlayer||!current){targets.Clear();environment=null;return;}
  // Example: a scan at time 10 sets scanAt to 15, so calls at 12 return early and a call at 15
  // rescans.
  if(current==environment && Time.unscaledTime<scanAt)return;environment=current;scanAt=Time.unscaledTime+5f;targets.Clear();
  var root=current.transform;Add(root.Find("Clouds/offset"),1,"Custom/Clouds");Add(root.Find("CloudCylinder/cylinder"),2,"Custom/SkyObject");Add(root.Find("YggdrasilBranch"),3,"Custom/Yggdrasil");
  // The post-increment compares the old count, and the count also grows in Add, so this summary
  // stops once all diagnostics together reach 16.
  if(config.EnvironmentDiagnostics.Value && reports++<16)log("Native environment adapter: "+targets.Count+" isolated layer renderers; high=Clouds/offset, horizon=CloudCylinder/cylinder. Distant_fog_planes, snow and mist are untouched.");
 }
 private void Add(Transform root,int kind,string shader){
  if(!root)return;
  foreach(var renderer in root.GetComponentsInChildren<Renderer>(true)){
   // A renderer qualifies only if it has at least one material and every material exists and uses
   // exactly the expected shader; empty or mixed renderers are left alone.
   var materials=renderer.sharedMaterials;bool exact=materials.Length>0;foreach(var material in materials)if(!material || !material.shader || material.shader.name!=shader)exact=false;
   if(exact){targets.Add(new Target{renderer=renderer,kind=kind});
    // diagnosticSeen makes each distinct line log once across rescans.
    if(config.EnvironmentDiagnostics.Value)foreach(var material in materials){var value=kind+" "+renderer.name+" shader="+material.shader.name+" queue="+material.renderQueue+" passes="+material.passCount;if(diagnosticSeen.Add(value)&&reports++<24)log("Verified layer target: "+value);}
   }else if(config.EnvironmentDiagnostics.Value && reports++<16)log("Layer adapter preserved mixed/unknown renderer: "+root.name+"/"+renderer.name);
  }
 }
 private void Before(Camera camera){
  if(failed||!camera||!config.Enabled.Value||!api.HasPlayer||targets.Count==0)return;
  if(camera.cameraType!=CameraType.Game && camera.cameraType!=CameraType.Reflection)return;
  // Frames are stacked so that a camera rendering inside another camera's render is matched to its
  // own frame.
  var frame=pool.Count>0?pool.Pop():new Frame();frame.camera=camera;frames.Push(frame);
  // Kind 1 hides when ShowHighClouds is off, kind 2 when ShowHorizonClouds is off, and any other
  // kind when HideTree is on; on error every open frame is restored and hiding stops for good.
  try{foreach(var target in targets){var renderer=target.renderer;bool off=target.kind==1?!config.ShowHighClouds.Value:target.kind==2?!config.ShowHorizonClouds.Value:config.HideTree.Value;if(!renderer||!off)continue;frame.saved.Add(new Saved{renderer=renderer,previous=renderer.forceRenderingOff});renderer.forceRenderingOff=true;}}catch(Exception ex){RestoreAll();failed=true;log("Layer adapter stopped; native renderers restored: "+ex.GetBaseException().Message);}
 }
 /// <summary>
 /// A post-render for a camera not on top of the stack is ignored; the next Update's RestoreAll
 /// clears what remains.
 /// </summary>
 private void After(Camera camera){if(frames.Count>0 && frames.Peek().camera==camera)Restore(frames.Pop());}
 /// <summary>
 /// Walking backwards means a renderer saved twice ends at its earliest value; a renderer no longer
 /// forced off is not touched.
 /// </summary>
 private void Restore(Frame frame){for(int i=frame.saved.Count-1;i>=0;i--){var saved=frame.saved[i];if(saved.renderer && saved.renderer.forceRenderingOff)saved.renderer.forceRenderingOff=saved.previous;}frame.saved.Clear();frame.camera=null;pool.Push(frame);}
 private void RestoreAll(){while(frames.Count>0)Restore(frames.Pop());}
 public void Dispose(){Camera.onPreCull-=Before;Camera.onPostRender-=After;RestoreAll();targets.Clear();pool.Clear();}
}}

/*
 * Sun, moon and eclipse geometry. Evaluate puts the sun on its daily path and the moon on an
 * inclined orbit whose node drifts backward, with both angular radii. It fills solar coverage from
 * the moon-over-sun disc overlap, and lunar coverage from a shadow disc centred opposite the sun.
 * That shadow's centre is expressed in moon-radius units on the MoonBasis axes, which LunarShadow
 * then samples. EclipseShaderFrame dims three reflected global shader colours during an eclipse,
 * and Restore undoes only the entries that still hold the dimmed value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace AstralSkies {
internal static class EclipseMath {
 public const double ReferenceRadius=0.00465;
 public static double SolarGlare(double coverage){return 1-SkyMath.Clamp(coverage,0,1);}
 /// <summary>
 /// Nonzero only when coverage exceeds 0.999.
 /// </summary>
 public static double Corona(double coverage){return SolarLunar.Smooth((coverage-0.999)/0.001);}
 public static bool DrawLunarSurface(double solarCoverage){return solarCoverage<=0;}
 public static double Dot(Astronomy.Vector a,Astronomy.Vector b){return a.x*b.x+a.y*b.y+a.z*b.z;}
 public static Astronomy.Vector Cross(Astronomy.Vector a,Astronomy.Vector b){return new Astronomy.Vector(a.y*b.z-a.z*b.y,a.z*b.x-a.x*b.z,a.x*b.y-a.y*b.x);}
 public static Astronomy.Vector Scale(Astronomy.Vector a,double s){return new Astronomy.Vector(a.x*s,a.y*s,a.z*s);}
 /// <summary>
 /// The negated comparison also sends NaN lengths to the +x fallback.
 /// </summary>
 public static Astronomy.Vector Unit(Astronomy.Vector a){return !(a.Length>1e-12)?new Astronomy.Vector(1,0,0):Scale(a,1/a.Length);}
 /// <summary>
 /// The size ratio swings ±5.5% over a period of 0.93 cycles.
 /// </summary>
 public static double MoonRatio(double days,double cycle){return 1+0.055*Math.Cos(2*Math.PI*days/(cycle*0.93));}
 /// <summary>
 /// Returns the fraction of disc r covered by disc occultor. Separate discs give 0, and a contained
 /// disc gives (occultor/r)² capped at 1. For example, r=1, occultor=0.5, distance 0 gives 0.25.
 /// Partial overlap uses the circle-intersection lens area divided by πr².
 /// </summary>
 public static double Coverage(double r,double occultor,double distance){
  if(r<=0||occultor<=0||distance>=r+occultor)return 0;
  if(distance<=Math.Abs(r-occultor))return Math.Min(1,(occultor*occultor)/(r*r));
  double d=distance;
  double a1=Math.Acos(SkyMath.Clamp((d*d+r*r-occultor*occultor)/(2*d*r),-1,1));
  double a2=Math.Acos(SkyMath.Clamp((d*d+occultor*occultor-r*r)/(2*d*occultor),-1,1));
  double root=(-d+r+occultor)*(d+r-occultor)*(d-r+occultor)*(d+r+occultor);
  return SkyMath.Clamp((r*r*a1+occultor*occultor*a2-0.5*Math.Sqrt(Math.Max(0,root)))/(Math.PI*r*r),0,1);
 }
 public struct Frame {
  public Astronomy.Vector Sun,Moon;
  public double SunRadius,MoonRadius;
  public double SolarCoverage,LunarCoverage,ShadowX,ShadowY,ShadowRadius;
  public double Dimming=>SolarLunar.Smooth((SolarCoverage-0.05)/0.95);
 }
 public static Frame Evaluate(double days,double fraction,double phase,double cycle,double latitude,double orbitCycles,double scale,double normalSun,double normalMoon,double raid,double blood,bool enabled) {
  double phi=SolarLunar.BloodPhase(phase,blood)*2*Math.PI;
  // The node moves backward, once per cycle·orbitCycles days; values of orbitCycles below 2 use 6.
  double nodeLongitude=-2*Math.PI*days/(cycle*(orbitCycles>=2?orbitCycles:6));
  // Tilts up to 5.145° depending on the phase relative to the node. It is zero when disabled and
  // fades out as blood rises.
  double inclination=enabled?5.145*Math.PI/180*Math.Sin(phi-nodeLongitude)*(1-SolarLunar.Smooth(blood)):0;
  Astronomy.Vector sun=SolarLunar.Direction(fraction,0,latitude);
  Astronomy.Vector meanMoon=new Astronomy.Vector(Math.Cos(phi)*Math.Cos(inclination),Math.Sin(phi)*Math.Cos(inclination),Math.Sin(inclination));
  Astronomy.Vector moon=Astronomy.Horizontal(meanMoon,latitude,2*Math.PI*(SkyMath.Fraction(fraction)-0.5));
  // When enabled, both radii use scale, and the moon also varies with MoonRatio. Otherwise the
  // normal sizes apply.
  double sunR=ReferenceRadius*(enabled?scale:normalSun),moonR=ReferenceRadius*SolarLunar.RaidDiameter(enabled?scale*MoonRatio(days,cycle):normalMoon,raid,blood);
  Frame frame=new Frame{Sun=sun,Moon=moon,SunRadius=sunR,MoonRadius=moonR};
  // In this case the coverage and shadow fields stay zero.
  if(!enabled||blood>0)return frame;
  double separation=Math.Acos(SkyMath.Clamp(Dot(sun,moon),-1,1));
  // Counts only when both bodies are above the horizon, fading as the lower one nears it.
  if(sun.y>0&&moon.y>0)frame.SolarCoverage=Coverage(sunR,moonR,separation)*SolarLunar.Smooth(Math.Min(sun.y,moon.y)/0.04);
  // The shadow is centred on the antisolar point, so its separation from the moon is π minus the
  // sun–moon angle.
  double shadowSeparation=Math.PI-separation;
  double shadowR=ReferenceRadius*scale*2.65;
  if(moon.y>0)frame.LunarCoverage=Coverage(moonR,shadowR,shadowSeparation)*SolarLunar.Smooth(moon.y/0.04);
  if(frame.LunarCoverage>0){
   MoonBasis(sun,moon,phase,out Astronomy.Vector right,out Astronomy.Vector up);
   // Dividing by along·tan(moonR) gives tan(offset)/tan(moonR), so ShadowX=1 lies on the moon's
   // rim. ShadowRadius uses the same units.
   Astronomy.Vector relative=Scale(sun,-1);double along=Dot(relative,moon)*Math.Tan(moonR);
   if(along>1e-9){frame.ShadowX=Dot(relative,right)/along;frame.ShadowY=Dot(relative,up)/along;frame.ShadowRadius=Math.Tan(shadowR)/Math.Tan(moonR);}
  }
  return frame;
 }
 public static void MoonBasis(Astronomy.Vector sun,Astronomy.Vector moon,double phase,out Astronomy.Vector right,out Astronomy.Vector up){
  Astronomy.Vector radial=sun-Scale(moon,Dot(sun,moon));
  // Same axis rule as in CelestialDiscs.Draw: right points toward the sun with a phase sign, and
  // falls back to up×moon when the sun is near the moon direction.
  right=radial.Length>0.01?Scale(Unit(radial),Math.Sin(phase*2*Math.PI)>=0?1:-1):Unit(Cross(new Astronomy.Vector(0,1,0),moon));
  up=Unit(Cross(right,moon));
 }
 public static double LunarShadow(double x,double y,Frame frame){
  if(frame.LunarCoverage<=0||frame.ShadowRadius<=0)return 0;
  double dx=x-frame.ShadowX,dy=y-frame.ShadowY;
  // The shadow edge softens over 0.28 moon radii.
  return SolarLunar.Smooth((frame.ShadowRadius-Math.Sqrt(dx*dx+dy*dy))/0.28);
 }
}
internal sealed class EclipseShaderFrame {
 struct Entry {public int Id;public Color Before,Applied;}
 /// <summary>
 /// Scans loaded assemblies for the type and caches its fields. If the type is absent, fields stays
 /// null and the scan repeats on later calls.
 /// </summary>
 static FieldInfo[] fields;static void Resolve() {
  if(fields!=null)return;foreach(var assembly in AppDomain.CurrentDomain.GetAssemblies()){
  var type=assembly.GetType("EnvMan",false);if(type==null)continue;
  fields=new[]{type.GetField("s_sunColor",BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic),
  type.GetField("s_sunFogColor",BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic),type.GetField("s_ambientColor",BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic)};
  break;}
 }
 readonly List<Entry> entries=new List<Entry>(3);
 public EclipseShaderFrame(float eclipse) {
  if(eclipse<=0)return;
  Resolve();if(fields==null)return;
  for(int i=0;i<fields.Length;i++){
   // Only int fields are read, as shader property IDs. Any field that is missing or fails to read
   // is skipped.
   var field=fields[i];if(field==null||field.FieldType!=typeof(int))continue;
   int id;try{id=(int)field.GetValue(null);}catch{continue;}
   var color=UnityEngine.Shader.GetGlobalColor(id);
   // At eclipse 1, the third field's colour keeps 6% and the others keep 1.5%. Alpha is unchanged.
   var factor=Mathf.Lerp(1,i==2?.06f:.015f,eclipse);
   var dimmed=new Color(color.r*factor,color.g*factor,color.b*factor,color.a);
   entries.Add(new Entry{Id=id,Before=color,Applied=dimmed});UnityEngine.Shader.SetGlobalColor(id,dimmed);
  }
 }
 public void Restore() {
  // Walks in reverse and restores a colour only if it still equals the dimmed value, so a change
  // made by other code in between is kept.
  for(int i=entries.Count-1;i>=0;i--){var entry=entries[i];if(UnityEngine.Shader.GetGlobalColor(entry.Id)==entry.Applied)UnityEngine.Shader.SetGlobalColor(entry.Id,entry.Before);}
 }
}
}

/*
 * Holds three independent helpers for sky presentation. AtmosphereFrame snapshots the scene's fog,
 * ambient colours, ambient probe and sun light when constructed. Its Apply tints, dims and turns
 * them, and Restore puts back only those values that still equal what Apply wrote, so later
 * changes by other code survive. AuroraColorPicker holds one HSV and hex editing session bound to
 * a design or setting context and the colour it opened on, and it writes through a caller's
 * callback only while that state still matches. AuroraDesign builds repeating 512×512 mask
 * textures for two designs and assigns them, with rescaled sizes, to a target material, using a
 * native material's values as the base.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;

namespace AstralSkies;

sealed class AtmosphereFrame
{
    /// <summary>
    /// Field initialisers read RenderSettings once at construction; these are the values Restore
    /// returns to.
    /// </summary>
    readonly Color fog=RenderSettings.fogColor,sky=RenderSettings.ambientSkyColor,equator=RenderSettings.ambientEquatorColor,ground=RenderSettings.ambientGroundColor,ambient=RenderSettings.ambientLight;
    readonly Light light=RenderSettings.sun;
    readonly SphericalHarmonicsL2 probe=RenderSettings.ambientProbe;
    SphericalHarmonicsL2 appliedProbe;
    bool probeEdited;
    readonly float lightIntensity;
    float appliedIntensity;
    bool dimmed;
    readonly Color lightColor;
    readonly Quaternion lightRotation;
    /// <summary>
    /// The applied values record what Apply last wrote, so Restore can tell whether anything has
    /// changed a setting since.
    /// </summary>
    Color appliedFog,appliedSky,appliedEquator,appliedGround,appliedAmbient,appliedLight;
    Quaternion appliedRotation;
    bool tinted,rotated;readonly bool canRestoreRotation;
    EclipseShaderFrame eclipseShaders;

    /// <summary>
    /// Rotation is restorable only when UnityRotation.Normalize accepts the starting rotation; its
    /// normalized output is what gets stored.
    /// </summary>
    public AtmosphereFrame(){if(light){lightColor=light.color;lightIntensity=light.intensity;canRestoreRotation=UnityRotation.Normalize(light.transform.rotation,out var normalized);lightRotation=normalized;}}
    public static Color CopperTint(Color color,float amount){var t=AstralSkies.SkyMath.CopperColor(new AstralSkies.Astronomy.Vector(color.r,color.g,color.b),amount);return new Color((float)t.x,(float)t.y,(float)t.z,color.a);}
    /// <summary>
    /// Compares all 3 colour channels by 9 coefficients exactly.
    /// </summary>
    static bool SameProbe(SphericalHarmonicsL2 a,SphericalHarmonicsL2 b){for(int c=0;c<3;c++)for(int k=0;k<9;k++)if(a[c,k]!=b[c,k])return false;return true;}
    static Color ScaleRgb(Color color,float factor)=>new Color(color.r*factor,color.g*factor,color.b*factor,color.a);
    public void Apply(float copper,Vector3? lightDirection,float eclipse=0,float raidDarkness=0,float skyFloor=.06f){
        // A new EclipseShaderFrame is built on every call with eclipse above 0, and Restore
        // restores whichever one is current.
        if(eclipse>0)eclipseShaders=new EclipseShaderFrame(eclipse,skyFloor);
        // Copper tint is applied first. Eclipse and raid darkness then scale the tinted colours,
        // not the originals. For example, full eclipse with no raid darkness leaves skyFloor (the
        // eclipse sky floor setting) of ambient and 1.5% of light intensity.
        if(copper>0||eclipse>0||raidDarkness>0){tinted=true;RenderSettings.fogColor=CopperTint(fog,copper);RenderSettings.ambientSkyColor=CopperTint(sky,copper);RenderSettings.ambientEquatorColor=CopperTint(equator,copper);RenderSettings.ambientGroundColor=CopperTint(ground,copper);RenderSettings.ambientLight=CopperTint(ambient,copper);if(eclipse>0||raidDarkness>0){var eclipseFactor=Mathf.Lerp(1,skyFloor,eclipse)*(float)AstralSkies.SkyMath.RaidLightFactor(1,raidDarkness,AstralSkies.SkyMath.RaidAmbientFloor);RenderSettings.fogColor=ScaleRgb(RenderSettings.fogColor,eclipseFactor);RenderSettings.ambientSkyColor=ScaleRgb(RenderSettings.ambientSkyColor,eclipseFactor);RenderSettings.ambientEquatorColor=ScaleRgb(RenderSettings.ambientEquatorColor,eclipseFactor);RenderSettings.ambientGroundColor=ScaleRgb(RenderSettings.ambientGroundColor,eclipseFactor);RenderSettings.ambientLight=ScaleRgb(RenderSettings.ambientLight,eclipseFactor);if(light){dimmed=true;appliedIntensity=lightIntensity*Mathf.Lerp(1,.015f,eclipse)*(float)AstralSkies.SkyMath.RaidLightFactor(1,raidDarkness,AstralSkies.SkyMath.RaidDirectionalFloor);light.intensity=appliedIntensity;}}
        // The probe's 9 RGB coefficients get the same copper tint and ambient factor as the
        // colours. The applied snapshot is taken only after every write, so it matches what the
        // scene now holds.
        if(copper>0||eclipse>0||raidDarkness>0){var factor=Mathf.Lerp(1,skyFloor,eclipse)*(float)AstralSkies.SkyMath.RaidLightFactor(1,raidDarkness,AstralSkies.SkyMath.RaidAmbientFloor);appliedProbe=probe;for(int c=0;c<9;c++){var rgb=AstralSkies.SkyMath.CopperColor(new AstralSkies.Astronomy.Vector(probe[0,c],probe[1,c],probe[2,c]),copper);appliedProbe[0,c]=(float)rgb.x*factor;appliedProbe[1,c]=(float)rgb.y*factor;appliedProbe[2,c]=(float)rgb.z*factor;}probeEdited=true;RenderSettings.ambientProbe=appliedProbe;}appliedFog=RenderSettings.fogColor;appliedSky=RenderSettings.ambientSkyColor;appliedEquator=RenderSettings.ambientEquatorColor;appliedGround=RenderSettings.ambientGroundColor;appliedAmbient=RenderSettings.ambientLight;if(light){light.color=CopperTint(lightColor,copper);appliedLight=light.color;}}
        // The light is turned by UnityRotation.Look on the reversed direction.
        // RotationDiagnostics.Operation carries a label during the assignment and is reset in
        // finally, even if the assignment throws.
        if(light&&canRestoreRotation&&lightDirection.HasValue&&UnityRotation.Look(-lightDirection.Value,out appliedRotation)){
            rotated=true;var operation=RotationDiagnostics.Operation;RotationDiagnostics.Operation="Apply normalized sky light rotation";try{light.transform.rotation=appliedRotation;}finally{RotationDiagnostics.Operation=operation;}}
    }
    /// <summary>
    /// probeCurrent is checked before any writes. Each value is restored only if it still equals
    /// what Apply wrote, and one changed elsewhere is left as it is.
    /// </summary>
    public void Restore(){eclipseShaders?.Restore();bool probeCurrent=probeEdited&&SameProbe(RenderSettings.ambientProbe,appliedProbe);if(tinted){if(RenderSettings.fogColor==appliedFog)RenderSettings.fogColor=fog;if(RenderSettings.ambientSkyColor==appliedSky)RenderSettings.ambientSkyColor=sky;if(RenderSettings.ambientEquatorColor==appliedEquator)RenderSettings.ambientEquatorColor=equator;if(RenderSettings.ambientGroundColor==appliedGround)RenderSettings.ambientGroundColor=ground;if(RenderSettings.ambientLight==appliedAmbient)RenderSettings.ambientLight=ambient;if(light&&light.color==appliedLight)light.color=lightColor;}if(dimmed&&light&&light.intensity==appliedIntensity)light.intensity=lightIntensity;if(probeCurrent)RenderSettings.ambientProbe=probe;if(rotated&&light&&light.transform.rotation==appliedRotation){var operation=RotationDiagnostics.Operation;RotationDiagnostics.Operation="Restore normalized sky light rotation";try{light.transform.rotation=lightRotation;}finally{RotationDiagnostics.Operation=operation;}}}
}

sealed class AuroraColorPicker
{
 internal bool IsOpen{get;private set;}
 internal int Slot{get;private set;}
 internal double Hue{get;private set;}
 internal double Saturation{get;private set;}
 internal double Value{get;private set;}
 internal bool Open(int slot,string design,int count,string current)
 {
  // Closing first means a rejected open leaves no session behind.
  Cancel();
  if(slot<0||slot>2||count<1||count>3||slot>=count||!AuroraMemory.Supported(design)||!AuroraMemory.ValidHex(current))return false;
  // Hue is reset because SetHex keeps the previous hue for greys.
  Slot=slot;Design=design;Original=current;Hue=0;SetHex(current);IsOpen=true;return true;
 }
 /// <summary>
 /// A session goes stale once the design, count or current colour differs from when it opened; hex
 /// case is ignored.
 /// </summary>
 internal bool Matches(string design,int count,string current)
 => IsOpen&&Design==design&&count>=1&&count<=3&&Slot<count&&string.Equals(Original,current,StringComparison.OrdinalIgnoreCase);
 internal void Cancel()=>IsOpen=false;
 internal bool Apply(string design,int count,string current,Func<int,string,bool> replace)
 {
  if(!Matches(design,count,current)){Cancel();return false;}
  // A failing or missing replace keeps the session open for another try; only a mismatch or a
  // success closes it.
  if(replace==null||!replace(Slot,Hex))return false;
  Cancel();return true;
 }
 /// <summary>
 /// Single-colour form for the light colours: the setting's "Section/Key" context takes the place
 /// of the design, with one slot.
 /// </summary>
 internal bool OpenLight(string context,string current)
 {
  Cancel();
  if(string.IsNullOrEmpty(context)||!AuroraMemory.ValidHex(current))return false;
  Slot=0;Design=context;Original=current;Hue=0;SetHex(current);IsOpen=true;return true;
 }
 internal bool MatchesLight(string context,string current)
 => IsOpen&&Design==context&&string.Equals(Original,current,StringComparison.OrdinalIgnoreCase);
 internal bool ApplyLight(string context,string current,Func<string,bool> replace)
 {
  if(!MatchesLight(context,current)){Cancel();return false;}
  if(replace==null||!replace(Hex))return false;
  Cancel();return true;
 }
 internal string Design{get;private set;}="";
 internal string Original{get;private set;}="#000000";
 internal string Hex{get;private set;}="#000000";
 internal bool SetHex(string hex)
 {
  if(!AuroraMemory.ValidHex(hex))return false;
  uint n=uint.Parse(hex.Substring(1),NumberStyles.HexNumber,CultureInfo.InvariantCulture);
  double r=((n>>16)&255)/255d,g=((n>>8)&255)/255d,b=(n&255)/255d;
  double max=Math.Max(r,Math.Max(g,b)),min=Math.Min(r,Math.Min(g,b)),delta=max-min;
  // For #FF8000, max is r and delta is 1, so h is about .502 and Hue about .084. Greys, with delta
  // 0, keep the previous Hue.
  if(delta>0){double h=max==r?(g-b)/delta:max==g?2+(b-r)/delta:4+(r-g)/delta;Hue=(h/6+1)%1;}
  Saturation=max==0?0:delta/max;Value=max;Hex=hex.ToUpperInvariant();return true;
 }
 static bool Finite(double n)=>!double.IsNaN(n)&&!double.IsInfinity(n);
 static double Unit(double n)=>Math.Max(0,Math.Min(1,n));
 internal bool SetHsv(double hue,double saturation,double value)
 {
  // Non-finite input is refused. Finite input is clamped to 0..1, and Hex is rebuilt with each
  // channel rounded half away from zero.
  if(!Finite(hue)||!Finite(saturation)||!Finite(value))return false;
  Hue=Unit(hue);Saturation=Unit(saturation);Value=Unit(value);
  double r,g,b;Rgb(Hue,Saturation,Value,out r,out g,out b);
  Hex="#"+Byte(r).ToString("X2",CultureInfo.InvariantCulture)+Byte(g).ToString("X2",CultureInfo.InvariantCulture)+Byte(b).ToString("X2",CultureInfo.InvariantCulture);
  return true;
 }
 static int Byte(double n)=>(int)Math.Round(Unit(n)*255,MidpointRounding.AwayFromZero);
 internal static void Rgb(double hue,double saturation,double value,out double r,out double g,out double b)
 {
  double scaled=Unit(hue)*6,s=Unit(saturation),v=Unit(value);
  double f=scaled-Math.Floor(scaled);
  double p=v*(1-s),q=v*(1-f*s),t=v*(1-(1-f)*s);
  // Hue 1 scales to 6, whose sector 6 % 6 = 0 with f = 0 gives the same colour as hue 0.
  switch((int)scaled%6){case 0:r=v;g=t;b=p;break;case 1:r=q;g=v;b=p;break;case 2:r=p;g=v;b=t;break;case 3:r=p;g=q;b=v;break;case 4:r=t;g=p;b=v;break;default:r=v;g=p;b=q;break;}
 }
 /// <summary>
 /// Builds a 4-by-8 palette: rows 0 to 2 are full, pale and dark colours, and row 3 runs through
 /// greys from black at column 0 to white at 7. Hue stops at 7/8.
 /// </summary>
 internal static void Sample(int row,int column,out double hue,out double saturation,out double value)
 {
  if(row<0||row>3||column<0||column>7)throw new ArgumentOutOfRangeException();
  hue=column/8.0;
  saturation=row==3?0:row==1?.45:1;
  value=row==3?column/7.0:row==2?.55:1;
 }
}

sealed class AuroraDesign:IDisposable
{
 /// <summary>
 /// An injectable seconds clock for the density debounce; it defaults to Stopwatch time.
 /// </summary>
 readonly Func<double> now;
 const int Size=512;
 /// <summary>
 /// Scratch buffer shared by Create and Density.
 /// </summary>
 Color[] pixels;
 internal static bool Supported(string name)=>name=="Curtains"||name=="Arcs";
 readonly Texture2D[] structure=new Texture2D[2],striations=new Texture2D[2];
 readonly float[][] basis=new float[2][];
 /// <summary>
 /// builtDensity is what the structure texture holds; pendingDensity is the latest request, and
 /// changedAt is when it last changed.
 /// </summary>
 readonly float[] builtDensity=new float[2],pendingDensity=new float[2];
 readonly double[] changedAt=new double[2];
 public AuroraDesign(Func<double> clock=null){now=clock??Clock;}
 static double Clock()=>(double)System.Diagnostics.Stopwatch.GetTimestamp()/System.Diagnostics.Stopwatch.Frequency;
 /// <summary>
 /// Any name other than Curtains uses slot 1.
 /// </summary>
 static int Slot(string name)=>name=="Curtains"?0:1;
 static double Wave(double cycles)=>Math.Sin(cycles*2*Math.PI);
 internal static float Mask(string design,double u,double v,bool fine)
 {
  // Every wave has whole-number cycles over u and v, so the mask repeats seamlessly under the
  // textures' Repeat wrap mode.
  double drift=.12*Wave(u)+.045*Wave(3*u)+.018*Wave(7*u+v),band=Wave(v+drift),stack=Wave(2*v-.08*Wave(2*u));
  // Curtains is one narrow band modulated along u; any other design takes the brighter of that
  // band and a second stacked band.
  double value=design=="Curtains"?Math.Exp(-band*band*32)*(.82+.18*Wave(3*u+.04*Wave(v))):Math.Max(Math.Exp(-band*band*20),.7*Math.Exp(-stack*stack*34));
  // Striations replace the band mask entirely with fine ripples between .72 and 1.
  if(fine)value=.72+.28*Math.Pow(.5+.5*Wave(9*u+.15*Wave(3*v)+.04*Wave(3*u)),2);
  return (float)Math.Max(0,Math.Min(1,value));
 }
 internal static Color Radiance(string design,double position)
 {
  float p=(float)Math.Max(0,Math.Min(1,position));
  return design=="Curtains"?new Color(.1f+.42f*p*p,.92f-.5f*p,.24f+.54f*p,1):new Color(.08f+.68f*p*p,.82f-.6f*p*p,.38f+.42f*p,1);
 }
 Texture2D Create(string design,bool fine)
 {
  if(pixels==null)pixels=new Color[Size*Size];
  for(int y=0;y<Size;y++)for(int x=0;x<Size;x++){float value=Mask(design,(double)x/Size,(double)y/Size,fine);pixels[y*Size+x]=new Color(value,value,value,1);}
  var texture=new Texture2D(Size,Size,TextureFormat.RGBA32,true,true)
  {name="AstralSkies "+design+(fine?" striations":" structure"),hideFlags=HideFlags.HideAndDontSave,wrapMode=TextureWrapMode.Repeat,filterMode=FilterMode.Trilinear};
  // Mipmaps are regenerated and the texture stays readable, so Density can rewrite it later.
  texture.SetPixels(pixels);texture.Apply(true,false);return texture;
 }
 void Density(string name,int slot,float density)
 {
  if(basis[slot]==null){basis[slot]=new float[Size*Size];for(int y=0;y<Size;y++)for(int x=0;x<Size;x++)basis[slot][y*Size+x]=Mask(name,(double)x/Size,(double)y/Size,false);}
  // Raises the cached coarse mask to the power 1/density: density 2 lifts .25 to .5 and widens the
  // bands, .5 drops .5 to .25, and 0 blanks it. Only the structure texture is rebuilt.
  for(int i=0;i<pixels.Length;i++){float value=density==0?0:density==1?basis[slot][i]:(float)Math.Pow(basis[slot][i],1.0/density);pixels[i]=new Color(value,value,value,1);}
  structure[slot].SetPixels(pixels);structure[slot].Apply(true,false);builtDensity[slot]=density;
 }
 static readonly string[] Slots={"_AuroraA","_AuroraD","_MainStructureSize","_StriationsSize","_TotalHeight"};
 /// <summary>
 /// Both materials must be distinct and carry every property in Slots.
 /// </summary>
 internal bool CanApply(Material native,Material target)
 {
  if(!native||!target||native==target)return false;
  foreach(string slot in Slots)if(!native.HasProperty(slot)||!target.HasProperty(slot))return false;
  return true;
 }
 internal void Apply(string design,Material native,Material target,float width=1,float height=1,float density=1)
 {
  if(!CanApply(native,target))throw new NotSupportedException("Native structure slots unavailable on scoped sky material");
  // Base scales come from the native material, so repeated calls on target do not compound.
  float structureScale=native.GetFloat("_MainStructureSize"),striationScale=native.GetFloat("_StriationsSize"),totalHeight=native.GetFloat("_TotalHeight");
  if(!(structureScale>0&&striationScale>0&&totalHeight>0)||float.IsInfinity(structureScale)||float.IsInfinity(striationScale)||float.IsInfinity(totalHeight))throw new NotSupportedException("Native aurora structure scale unavailable");
  if(float.IsNaN(width)||float.IsNaN(height)||float.IsNaN(density)||width<.25f||width>3||height<.25f||height>2||density<0||density>3)throw new ArgumentOutOfRangeException("Aurora shape");
  // The first use builds both textures at once. After that, a new density is applied only once the
  // request has stayed unchanged for .12 s of now(): a change at 0 followed by another at .05
  // rebuilds on the first call from .17 on.
  int slot=Slot(design);if(!structure[slot]){structure[slot]=Create(design,false);striations[slot]=Create(design,true);Density(design,slot,density);pendingDensity[slot]=density;}else if(builtDensity[slot]!=density){double moment=now();if(pendingDensity[slot]!=density){pendingDensity[slot]=density;changedAt[slot]=moment;}if(moment-changedAt[slot]>=.12)Density(design,slot,density);}else pendingDensity[slot]=density;
  target.SetTexture("_AuroraA",structure[slot]);target.SetTexture("_AuroraD",striations[slot]);
  // Curtains structure is 1.4 times the native size and other designs 2.1 times, both multiplied
  // by width; striations use .65 times width.
  target.SetFloat("_MainStructureSize",structureScale*(design=="Curtains"?1.4f:2.1f)*width);target.SetFloat("_StriationsSize",striationScale*.65f*width);target.SetFloat("_TotalHeight",totalHeight*height);
 }
 /// <summary>
 /// The textures are made with HideAndDontSave, so they are destroyed here explicitly.
 /// </summary>
 public void Dispose(){foreach(var texture in structure)if(texture)UnityEngine.Object.Destroy(texture);foreach(var texture in striations)if(texture)UnityEngine.Object.Destroy(texture);}
}

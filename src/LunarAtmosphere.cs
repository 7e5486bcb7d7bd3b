/*
 * Draws a glow and an optional ring around the moon, and post-processes a frame to add light
 * shafts from a sky source. LunarAtmosphere rebuilds a glow or ring mesh only when its size
 * settings change, passes meshes to a HorizonField and queues additive draws on a command buffer.
 * LunarBeamFilter creates its materials on the first Render with a given shader, then blurs and
 * downsamples the image, subtracts a scaled diffuse copy from the sharp one, cuts out the source
 * disc and composites the beam. Status records why setup failed.
 */
using System;using System.Collections.Generic;
using UnityEngine;using UnityEngine.Rendering;
namespace AstralSkies{internal readonly struct MoonSurfaceTone{readonly int kind;readonly double red,green,contrast;
internal bool Current=>kind==0;
/// <summary>
/// Detail is clamped to 0–2; Cold is kind 1, Relief kind 2, and any other style is kind 0, which
/// Apply leaves untouched. At detail 2, Cold scales red by 0.8 and green by 0.93, and Relief uses
/// contrast 1.9.
/// </summary>
internal MoonSurfaceTone(string style,double detail){detail=Math.Max(0,Math.Min(2,detail));kind=style=="Cold"?1:style=="Relief"?2:0;red=1-.1*detail;green=1-.035*detail;contrast=1+.45*detail;}
internal void Apply(ref double r,ref double g,ref double b){
if(kind==1){r*=red;g*=green;}
else if(kind==2){r=Math.Max(0,Math.Min(255,128+(r-128)*contrast));g=Math.Max(0,Math.Min(255,128+(g-128)*contrast));b=Math.Max(0,Math.Min(255,128+(b-128)*contrast));}
}
}
internal sealed class LunarAtmosphere:IDisposable{
readonly Settings settings;
Material material;Mesh glow,ring;
/// <summary>
/// The size caches start at -1 so the first Draw with a feature enabled builds its mesh; colorText
/// holds the last parsed colour string.
/// </summary>
string colorText;Color color;readonly HorizonField horizon=new HorizonField();readonly MaterialPropertyBlock properties=new MaterialPropertyBlock();float glowRadius=-1,ringRadius=-1,ringWidth=-1;
public LunarAtmosphere(Settings value){settings=value;Shader shader=Shader.Find("Hidden/Internal-Colored");
if(shader&&shader.isSupported){material=new Material(shader){name="AstralSkies lunar atmosphere",hideFlags=HideFlags.HideAndDontSave};
material.SetInt("_SrcBlend",(int)BlendMode.One);material.SetInt("_DstBlend",(int)BlendMode.One);material.SetInt("_Cull",(int)CullMode.Off);material.SetInt("_ZWrite",0);material.SetInt("_ZTest",(int)CompareFunction.LessEqual);}}

/// <summary>
/// Builds a 17×129 vertex grid in which column j = 128 repeats angle j = 0 to close the seam. The
/// distance given to LunarHaloMath.Direction runs from 0 to radius for the glow, and spans radius ±
/// 3×width for the ring; width 0.01 gives radius−0.03 to radius+0.03.
/// </summary>
void Capture(ref Mesh mesh,float radius,float width,bool annular){
if(!mesh){mesh=new Mesh();mesh.name=annular?"AstralSkies atmospheric lunar ring":"AstralSkies soft lunar glow";mesh.hideFlags=HideFlags.HideAndDontSave;}
var vertices=new List<Vector3>(17*129);var colors=new List<Color>(vertices.Capacity);var indices=new List<int>(16*128*6);
for(int i=0;i<=16;i++)for(int j=0;j<=128;j++){
double t=i/16.0;Astronomy.Vector v=LunarHaloMath.Direction(annular?radius+width*(t-.5)*6:radius*t,2*Math.PI*j/128);
float profile=(float)LunarHaloMath.Profile(t,annular);vertices.Add(new Vector3((float)v.x,(float)v.y,(float)v.z));colors.Add(new Color(profile,profile,profile,1));
// CullMode.Off makes winding irrelevant; no reverse triangles are needed.
if(i!=16&&j!=128){int a=i*129+j,b=a+129;indices.Add(a);indices.Add(b);indices.Add(a+1);indices.Add(a+1);indices.Add(b);indices.Add(b+1);}
}horizon.Capture(mesh,vertices,colors,indices,false);
}
public void Draw(CommandBuffer pass,Vector3 direction,float moonRadius,float visibility){if(!material||!RotationMath.Finite(visibility)||visibility<=0||!UnityRotation.Look(direction,out var rotation))return;
// The glow radius is capped at 0.65 and rounded to five decimals, so smaller changes keep the
// cached mesh. arcWidth is held to a third of the ring angle, which keeps the inner edge,
// radius−3×width, at zero or above.
Matrix4x4 matrix=Matrix4x4.Rotate(rotation);float radius=Mathf.Min(.65f,moonRadius*settings.LunarGlowExtent.Value);radius=Mathf.Round(radius*100000)/100000;float ringAngle=settings.LunarRingRadius.Value*Mathf.Deg2Rad,arcWidth=Mathf.Min(settings.LunarRingWidth.Value*Mathf.Deg2Rad,ringAngle/3);
bool glowEnabled=settings.LunarGlow.Value&&RotationMath.Finite(radius)&&radius>0,ringEnabled=settings.LunarRing.Value&&RotationMath.Finite(ringAngle)&&RotationMath.Finite(arcWidth)&&ringAngle>0&&arcWidth>0;
if(glowEnabled&&radius!=glowRadius){glowRadius=radius;Capture(ref glow,radius,0,false);}
if(ringEnabled&&(ringAngle!=ringRadius||arcWidth!=ringWidth)){ringRadius=ringAngle;ringWidth=arcWidth;Capture(ref ring,ringAngle,arcWidth,true);}
if(colorText!=settings.LunarHaloColor.Value)color=VisualColor.Parse(colorText=settings.LunarHaloColor.Value,Color.white);

horizon.BeginFrame(matrix,Matrix4x4.identity,null,(float)HorizonPresentation.LegacyFade,false);
if(glowEnabled)Render(pass,glow,matrix,visibility*settings.LunarGlowStrength.Value);
if(ringEnabled)Render(pass,ring,matrix,visibility*settings.LunarRingStrength.Value);
}
void Render(CommandBuffer pass,Mesh mesh,Matrix4x4 matrix,float opacity){if(!RotationMath.Finite(opacity)||opacity<=0||!mesh)return;
horizon.Prepare(mesh);
// The block is cleared and reused for each draw. Opacity, clamped to 0–1, scales the colour, and
// alpha is set to 1 because One/One blending adds the colour without using alpha.
properties.Clear();Color tint=color*Mathf.Clamp01(opacity);tint.a=1;properties.SetColor("_Color",tint);pass.DrawMesh(mesh,matrix,material,0,0,properties);}
public void Dispose(){if(material)UnityEngine.Object.Destroy(material);if(glow)UnityEngine.Object.Destroy(glow);if(ring)UnityEngine.Object.Destroy(ring);}
}
internal sealed class LunarBeamFilter:IDisposable{
internal string Status{get;private set;}="Not requested";
/// <summary>
/// circle holds 65 unit vectors whose last entry repeats the first, closing the fans in
/// ExcludeDisc.
/// </summary>
readonly Vector2[] circle=new Vector2[65];static readonly int Position=Shader.PropertyToID("_SunPosition"),Threshold=Shader.PropertyToID("_SunThreshold"),Blur=Shader.PropertyToID("_BlurRadius4"),ColorId=Shader.PropertyToID("_SunColor"),Buffer=Shader.PropertyToID("_ColorBuffer");Material shafts,box,cutout,negativeTint;

static Shader LoadedShader(string name){Shader shader=Shader.Find(name);if(shader)return shader;foreach(Shader candidate in Resources.FindObjectsOfTypeAll<Shader>())if(candidate&&candidate.name==name)return candidate;return null;}
/// <summary>
/// Materials are reused only while shafts wraps the same shader; a different shader disposes all
/// four and rebuilds them, and each failure sets Status and returns false.
/// </summary>
bool Ensure(Shader shader){if(shafts&&shafts.shader==shader)return true;Dispose();
Shader bloom=LoadedShader("Hidden/Post FX/Bloom"),mask=LoadedShader("Hidden/Internal-Colored");
if(!shader||!shader.isSupported||!bloom||!bloom.isSupported||!mask||!mask.isSupported){Status="Shader availability: shafts="+(shader?shader.name+"/"+shader.isSupported:"missing")+", box="+(bloom?bloom.name+"/"+bloom.isSupported:"missing")+", mask="+(mask?mask.name+"/"+mask.isSupported:"missing");return false;}
if(!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf)||!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGB111110Float)){Status="Floating-point targets: Half="+SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf)+", R11G11B10="+SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGB111110Float);return false;}
shafts=new Material(shader){hideFlags=HideFlags.HideAndDontSave};box=new Material(bloom){hideFlags=HideFlags.HideAndDontSave};cutout=new Material(mask){hideFlags=HideFlags.HideAndDontSave};
// BeamTint gives -1.1 in gamma space and about -14.2 in linear space; DstColor×Zero blending
// multiplies the diffuse copy by this negative colour.
float v=(float)Lighting061Math.BeamTint(QualitySettings.activeColorSpace==ColorSpace.Linear);negativeTint=new Material(mask){hideFlags=HideFlags.HideAndDontSave};
negativeTint.SetVector("_Color",new Vector4(v,v,v,1));negativeTint.SetInt("_SrcBlend",(int)BlendMode.DstColor);negativeTint.SetInt("_DstBlend",(int)BlendMode.Zero);negativeTint.SetInt("_Cull",(int)CullMode.Off);negativeTint.SetInt("_ZWrite",0);negativeTint.SetInt("_ZTest",(int)CompareFunction.Always);
// Render uses shafts passes up to index 4, and Difference uses bloom pass 3.
if(shafts.passCount<5||box.passCount!=4){Status="Unexpected pass count: shafts="+shafts.passCount+", box="+box.passCount;Dispose();return false;}
// Zero/OneMinusSrcAlpha scales the destination by one minus the drawn alpha: alpha 1 clears to
// black and alpha 0 leaves it unchanged.
cutout.SetInt("_SrcBlend",(int)BlendMode.Zero);cutout.SetInt("_DstBlend",(int)BlendMode.OneMinusSrcAlpha);cutout.SetInt("_Cull",(int)CullMode.Off);cutout.SetInt("_ZWrite",0);cutout.SetInt("_ZTest",(int)CompareFunction.Always);cutout.SetColor("_Color",Color.white);
for(int i=0;i<circle.Length;i++){float angle=i*2*Mathf.PI/(circle.Length-1);circle[i]=new Vector2(Mathf.Cos(angle),Mathf.Sin(angle));}
Status="Ready";return true;}

static RenderTexture Temp(int width,int height,RenderTextureFormat format=RenderTextureFormat.ARGBHalf){RenderTexture texture=RenderTexture.GetTemporary(Mathf.Max(1,width),Mathf.Max(1,height),0,format,RenderTextureReadWrite.Linear);
texture.filterMode=FilterMode.Bilinear;texture.wrapMode=TextureWrapMode.Clamp;return texture;}

internal void Difference(RenderTexture sharp,RenderTexture diffuse,RenderTexture negative,RenderTexture result){
Graphics.Blit(diffuse,negative);
RenderTexture previous=RenderTexture.active;RenderTexture.active=negative;GL.PushMatrix();
// A full-target quad drawn through negativeTint scales every pixel of negative; a failed SetPass
// throws, and the finally blocks restore the matrix and the active target.
try{GL.LoadOrtho();if(!negativeTint.SetPass(0))throw new InvalidOperationException("Moon beam contrast pass unavailable");
GL.Begin(GL.QUADS);try{GL.Color(Color.white);GL.Vertex3(0,0,0);GL.Vertex3(0,1,0);GL.Vertex3(1,1,0);GL.Vertex3(1,0,0);}finally{GL.End();}
}finally{GL.PopMatrix();RenderTexture.active=previous;}
box.SetTexture("_BaseTex",sharp);box.SetFloat("_SampleScale",1);
Graphics.Blit(negative,result,box,3);
}

internal void ExcludeDisc(RenderTexture target,Vector3 point,float sourceRadius,float aspect){
RenderTexture previous=RenderTexture.active;RenderTexture.active=target;GL.PushMatrix();
try{
GL.LoadOrtho();if(!cutout.SetPass(0))throw new InvalidOperationException("Moon beam exclusion pass unavailable");
// The cut-out radius is sourceRadius/0.92 plus two texels, with a four-texel feather beyond it; y
// offsets are multiplied by aspect.
float length=sourceRadius/.92f+2f/target.width,margin=4f/target.width;
GL.Begin(GL.TRIANGLES);
try{
GL.Color(new Color(0,0,0,1));
for(int i=1;i<circle.Length;i++){GL.Vertex3(point.x,point.y,0);GL.Vertex3(point.x+circle[i-1].x*length,point.y+circle[i-1].y*length*aspect,0);GL.Vertex3(point.x+circle[i].x*length,point.y+circle[i].y*length*aspect,0);}
for(int ring=0;ring<4;ring++){
float inner=length+margin*ring/4,outer=length+margin*(ring+1)/4;Color innerColor=new Color(0,0,0,(float)Lighting061Math.BeamExclusionOpacity(ring/4.0)),outerColor=new Color(0,0,0,(float)Lighting061Math.BeamExclusionOpacity((ring+1)/4.0));
for(int i=1;i<circle.Length;i++){
GL.Color(innerColor);GL.Vertex3(point.x+circle[i-1].x*inner,point.y+circle[i-1].y*inner*aspect,0);
GL.Color(outerColor);GL.Vertex3(point.x+circle[i-1].x*outer,point.y+circle[i-1].y*outer*aspect,0);GL.Vertex3(point.x+circle[i].x*outer,point.y+circle[i].y*outer*aspect,0);
GL.Color(innerColor);GL.Vertex3(point.x+circle[i-1].x*inner,point.y+circle[i-1].y*inner*aspect,0);GL.Color(outerColor);GL.Vertex3(point.x+circle[i].x*outer,point.y+circle[i].y*outer*aspect,0);
GL.Color(innerColor);GL.Vertex3(point.x+circle[i].x*inner,point.y+circle[i].y*inner*aspect,0);}}
}finally{GL.End();}
}finally{GL.PopMatrix();RenderTexture.active=previous;}
}

public bool Render(RenderTexture source,RenderTexture destination,Camera camera,SunRayPolicy policy,Shader shader,float nativeIntensity)
{
 if(!Ensure(shader))return false;
 // A point 1000 units along the direction is projected; if it lies behind the camera or more than
 // 10% outside the viewport, or strength or intensity is not positive, the frame is copied
 // unchanged and true is returned.
 Vector3 sun=camera.WorldToViewportPoint(camera.transform.position+policy.Direction*1000);
 if(sun.z<=0||sun.x<-.1f||sun.x>1.1f||sun.y<-.1f||sun.y>1.1f||policy.Strength<=0||nativeIntensity<=0)
 {
  Graphics.Blit(source,destination);return true;
 }
 // Work width is capped at 768 and the aspect ratio is kept, so a 1920×1080 source gives 768×432.
 int width=Mathf.Min(768,source.width),height=Mathf.Max(1,Mathf.RoundToInt(source.height*(float)width/source.width));RenderTexture sharp=null,swap=null,quarter=null,left=null,diffuse=null,beam=null;
 RenderTexture active=RenderTexture.active;
 // The finally restores the active target and releases every temporary, including swap if an
 // exception stops the halving loop.
 try{
  camera.depthTextureMode|=DepthTextureMode.Depth;
  shafts.SetVector(Position,new Vector4(sun.x,sun.y,sun.z,policy.Radius));
  shafts.SetVector(Threshold,new Vector4(.08f,.08f,.08f,1));
  sharp=Temp(width,height);left=Temp(width,height);Graphics.Blit(source,sharp,shafts,2);
  // Blur radii are 1, 6, 12 and 18 times blur/768; after each swap, sharp holds the latest result.
  float blur=2.5f*policy.Length;int passes=4;for(int i=0;i<passes;i++){float pixels=blur*(i==0?1:i*6)/768;shafts.SetVector(Blur,new Vector4(pixels,pixels,0,0));Graphics.Blit(sharp,left,shafts,1);(sharp,left)=(left,sharp);}
  quarter=Temp(width/2,height/2);Graphics.Blit(sharp,quarter,box,2);
  // From 768×432, quarter starts at 384×216 and three halvings leave 48×27.
  for(int i=0;i<3;i++){swap=Temp(quarter.width/2,quarter.height/2);Graphics.Blit(quarter,swap,box,2);RenderTexture.ReleaseTemporary(quarter);quarter=swap;swap=null;}
  diffuse=Temp(quarter.width,quarter.height);beam=Temp(width,height,RenderTextureFormat.RGB111110Float);
  Difference(sharp,quarter,diffuse,beam);
  ExcludeDisc(beam,sun,policy.Radius,camera.aspect);
  float gain=(float)Lighting061Math.BeamGain(policy.Radius,policy.Strength,nativeIntensity,policy.SourceRadiance);
  shafts.SetTexture(Buffer,beam);shafts.SetColor(ColorId,policy.Tint*gain);
  Graphics.Blit(source,destination,shafts,4);
  return true;
 }finally{RenderTexture.active=active;if(sharp)RenderTexture.ReleaseTemporary(sharp);if(swap)RenderTexture.ReleaseTemporary(swap);if(quarter)RenderTexture.ReleaseTemporary(quarter);if(left)RenderTexture.ReleaseTemporary(left);if(diffuse)RenderTexture.ReleaseTemporary(diffuse);if(beam)RenderTexture.ReleaseTemporary(beam);}
}
/// <summary>
/// Nulling the fields makes Ensure rebuild every material on its next call.
/// </summary>
public void Dispose(){if(shafts)UnityEngine.Object.Destroy(shafts);if(box)UnityEngine.Object.Destroy(box);if(cutout)UnityEngine.Object.Destroy(cutout);if(negativeTint)UnityEngine.Object.Destroy(negativeTint);shafts=box=cutout=negativeTint=null;}
}}

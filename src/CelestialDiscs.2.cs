/*
 * Draws the sun, its halo, the eclipse corona and the moon as camera-facing textured quads into a
 * command buffer. The constructor builds one material, a unit quad and two procedural radial
 * textures. If the shader is unavailable, Ready stays false and Draw records nothing. Draw takes
 * directions and angular radii from an EclipseMath.Frame, rotates them by the configured north
 * yaw, and passes each disc to DrawDisc. Dispose destroys the four owned objects.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace AstralSkies {
internal sealed class CelestialDiscs : IDisposable {
 readonly Settings config;
 Material material;
 Mesh quad;
 Texture2D sun,halo;
 readonly MaterialPropertyBlock properties=new MaterialPropertyBlock();
 /// <summary>
 /// Unity object truthiness makes this false when any object is null or destroyed.
 /// </summary>
 public bool Ready=>material && quad && sun && halo;
 public CelestialDiscs(Settings settings) {
  config=settings;
  Shader shader=Shader.Find("Sprites/Default");
  if(!shader||!shader.isSupported)return;
  material=new Material(shader){hideFlags=HideFlags.HideAndDontSave,name="AstralSkies sky discs"};
  quad=new Mesh{name="AstralSkies disc quad",hideFlags=HideFlags.HideAndDontSave};
  quad.vertices=new[]{new Vector3(-1,-1,0),new Vector3(1,-1,0),new Vector3(-1,1,0),new Vector3(1,1,0)};
  quad.uv=new[]{new Vector2(0,0),new Vector2(1,0),new Vector2(0,1),new Vector2(1,1)};
  quad.colors=new[]{Color.white,Color.white,Color.white,Color.white};
  // Two triangles cover the -1..1 square, so a radius scale gives half-width directly.
  quad.triangles=new[]{0,2,1,2,3,1};
  sun=Radial(false);halo=Radial(true);
 }
 static Texture2D Radial(bool glow) {
  Color[] pixels=new Color[256*256];
  for(int y=0;y<256;y++)for(int x=0;x<256;x++){
   float u=((x+.5f)/256)*2-1,v=((y+.5f)/256)*2-1,d=new Vector2(u,v).magnitude;
   // The disc alpha goes from 0 to 1 over 1/128 of the radius inside the rim. The halo Gaussian is
   // offset by exp(-6), so it reaches 0 at d=1.
   float alpha=glow?Mathf.Max(0,Mathf.Exp(-d*d*6)-Mathf.Exp(-6)):Mathf.Clamp01((1-d)*256/2);
   // The disc darkens toward its rim, to 0.8 at d=1. The halo stays white.
   float gamma=glow?1:0.8f+0.2f*Mathf.Sqrt(Mathf.Max(0,1-d*d));
   pixels[y*256+x]=new Color(gamma,gamma,gamma,alpha);
  }
  Texture2D texture=new Texture2D(256,256,TextureFormat.RGBA32,false,true){name="AstralSkies analytic solar "+(glow?"halo":"disc"),wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Bilinear,hideFlags=HideFlags.HideAndDontSave};
  // Apply(false,true) skips mipmaps and drops the CPU-side pixel copy, so the texture is no longer
  // readable.
  texture.SetPixels(pixels);texture.Apply(false,true);return texture;
 }
 public static Vector3 Direction(double fraction,double phase,float latitude,float yaw) {
  Astronomy.Vector v=SolarLunar.Direction(fraction,phase,latitude);
  double r=yaw*Math.PI/180,c=Math.Cos(r),s=Math.Sin(r);
  // Rotates about the vertical axis. For yaw 90, (x,y,z) becomes (z,y,-x).
  return new Vector3((float)(c*v.x+s*v.z),(float)v.y,(float)(-s*v.x+c*v.z));
 }
 public static Vector3 Calibrated(Astronomy.Vector v,float yaw) {
  double r=yaw*Math.PI/180,c=Math.Cos(r),s=Math.Sin(r);
  return new Vector3((float)(c*v.x+s*v.z),(float)v.y,(float)(-s*v.x+c*v.z));
 }
 public bool Draw(CommandBuffer cb,Camera camera,SkyTextures textures,SkyState state,float blood,double fraction,EclipseMath.Frame frame) {
  if(!Ready||!textures.Moon)return false;
  double phase=state.Phase;SolarLunar.BloodPhase(phase,blood);
  Vector3 sunDirection=Calibrated(frame.Sun,config.NorthYaw.Value),moonDirection=Calibrated(frame.Moon,config.NorthYaw.Value);
  // Twilight is 1 with the sun at or below the horizon and 0 once sun y reaches 0.25.
  float twilight=1-Mathf.Clamp01(sunDirection.y*4);
  Color warm=Color.Lerp(new Color(1,.98f,.9f),new Color(1,.53f,.24f),twilight*config.TwilightWarmth.Value);
  float sunAlpha=(float)SolarLunar.Horizon(sunDirection.y);
  DrawDisc(cb,camera,sunDirection,Vector3.up,sun,(float)frame.SunRadius,new Color(warm.r,warm.g,warm.b,sunAlpha));
  // For a sun at ReferenceRadius with SunHalo 2, the size is 0.035. Each SunHalo unit adds 4%, and
  // the size is capped at 0.5.
  float haloSize=Mathf.Min(0.5f,0.035f*(float)(frame.SunRadius/EclipseMath.ReferenceRadius)*(1+0.04f*(config.SunHalo.Value-2f)));
  DrawDisc(cb,camera,sunDirection,Vector3.up,halo,haloSize,new Color(warm.r,warm.g,warm.b,sunAlpha*(float)SolarLunar.HaloOpacity(config.SunHalo.Value)*(float)EclipseMath.SolarGlare(frame.SolarCoverage)));
  float corona=(float)EclipseMath.Corona(frame.SolarCoverage);
  // The corona is three times the sun's radius and appears only near full coverage.
  if(corona>0)DrawDisc(cb,camera,sunDirection,Vector3.up,halo,(float)frame.SunRadius*3,new Color(.8f,.88f,1,corona*.35f));
  // While the sun is partly covered, the moon is drawn as a black silhouette using the disc
  // texture, and nothing else is drawn.
  if(!EclipseMath.DrawLunarSurface(frame.SolarCoverage)){DrawDisc(cb,camera,moonDirection,Vector3.up,sun,(float)frame.MoonRadius,Color.black);return true;}
  Vector3 perpendicular=sunDirection-moonDirection*Vector3.Dot(sunDirection,moonDirection);
  // Points the quad's right axis toward the sun, flipped by the sign of sin(phase). When the sun
  // lies almost along the moon direction, it falls back to a horizontal axis.
  Vector3 desiredRight=perpendicular.sqrMagnitude>1e-4f?perpendicular.normalized*((Math.Sin(phase*Math.PI*2)>=0)?1:-1):Vector3.Cross(Vector3.up,moonDirection).normalized;
  Vector3 up=Vector3.Cross(desiredRight,moonDirection).normalized;
  // Horizon fade times night visibility mapped into 0.16..1, so the moon stays faintly visible by
  // day.
  float size=(float)frame.MoonRadius;float visibility=(float)SolarLunar.Horizon(moonDirection.y)*Mathf.Lerp(0.16f,1,(float)SkyMath.NightVisibility(fraction,config.TwilightLength.Value));
  Color moonColor=Color.Lerp(Color.white,new Color(1,.28f,.09f),blood*config.RedStrength.Value)*config.MoonBrightness.Value*config.MoonGain.Value;
  // Multiplying a Color by a float also scales alpha, so alpha is set afterwards.
  moonColor.a=visibility;
  DrawDisc(cb,camera,moonDirection,up,textures.Moon,size,moonColor);
  // The red glow is three times the moon's size. With blood at 0 its alpha is 0, and DrawDisc
  // skips it.
  DrawDisc(cb,camera,moonDirection,up,halo,size*3,new Color(1,.22f,.07f,visibility*blood*.12f));
  return true;
 }
 void DrawDisc(CommandBuffer cb,Camera camera,Vector3 direction,Vector3 up,Texture texture,float radius,Color color) {
  if(color.a<=0)return;
  // Placed at 85% of the far plane, inside the frustum. A half-size of depth·tan(radius) makes the
  // quad cover the requested angular radius.
  float depth=camera.farClipPlane*.85f;
  if(!UnityRotation.Billboard(direction,up,depth,depth*Mathf.Tan(radius),out Matrix4x4 transform))return;
  // The one block is shared by every disc, so it is cleared before this disc's texture and colour
  // are set.
  properties.Clear();properties.SetTexture("_MainTex",texture);properties.SetColor("_Color",color);
  cb.DrawMesh(quad,transform,material,0,0,properties);
 }
 public void Dispose() {if(material)UnityEngine.Object.Destroy(material);if(quad)UnityEngine.Object.Destroy(quad);if(sun)UnityEngine.Object.Destroy(sun);if(halo)UnityEngine.Object.Destroy(halo);}
}
}

/*
 * Builds the sun, its rim, halo, corona and chromosphere layers, and the moon as textured
 * billboards, and queues them into a CommandBuffer. The constructor creates one shared material, a
 * unit quad and the generated disc, halo and rim textures. If the shader is missing or
 * unsupported, Ready stays false and Draw returns false. Draw rotates the sun and moon directions
 * from the eclipse frame by the north yaw, then calls DrawDisc once per layer, reusing one
 * MaterialPropertyBlock. The chromosphere texture is rebuilt on demand when its extent setting
 * changes, and Dispose destroys the created objects.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace AstralSkies;

internal sealed class CelestialDiscs:IDisposable
{
    private readonly Settings config;
    private readonly SolarSurface surface;
    private Material material;
    private Mesh quad;
    private Texture2D sun;
    private Texture2D halo;
    private Texture2D rim;
    private Texture2D chromosphere;
    private string coronaText;
    private Color coronaTint;
    /// <summary>
    /// Rim and chromosphere are not checked here: rim is built together with sun and halo, and the
    /// chromosphere is created later inside Draw.
    /// </summary>
    public bool Ready=>material&&quad&&sun&&halo;
    /// <summary>
    /// Starts at -1 so the cached extent cannot match before the first build; Draw also rebuilds
    /// whenever the texture itself is missing.
    /// </summary>
    private float chromosphereHeight=-1f;
    private readonly MaterialPropertyBlock properties=new();
    public CelestialDiscs(Settings settings){config=settings;surface=new(settings);
        // An early return leaves material, quad and every texture null, so Ready is false and
        // Dispose has nothing to destroy except the surface.
        var shader=Shader.Find("Sprites/Default");if(!shader||!shader.isSupported){return;}
        material=new(shader){hideFlags=HideFlags.HideAndDontSave,name="AstralSkies sky discs"};
        quad=new(){name="AstralSkies disc quad",hideFlags=HideFlags.HideAndDontSave};
        // The quad spans -1..1 in X and Y, so the billboard matrix from DrawDisc scales it by
        // half-width. UV (0,0) sits at corner (-1,-1).
        quad.vertices=[new(-1f,-1f,0),new(1f,-1f,0),new(-1f,1f,0),new(1f,1f,0)];
        quad.uv=[new(0,0),new(1,0),new(0,1),new(1,1)];
        quad.colors=[Color.white,Color.white,Color.white,Color.white];
        quad.triangles=[0,2,1,2,3,1];
        sun=Radial(false);halo=Radial(true);rim=Rim();}
    public void UpdateSurface(){surface.Update();}
    /// <summary>
    /// Fills a 512x512 white texture whose alpha is Chromosphere of each texel's distance from the
    /// centre, measured in half-widths. Texel 0 sits at -0.998, so corner texels reach about 1.41
    /// and the curve is also sampled outside the disc. The texture keeps mipmaps and linear colour.
    /// </summary>
    private static Texture2D Limb(float height){var values=new Color[512*512];
        for(int y=0;y<512;y++)for(int x=0;x<512;x++){double nx=(x+.5)/512d*2-1,ny=(y+.5)/512d*2-1;
            values[y*512+x]=new(1,1,1,(float)Lighting061Math.Chromosphere(Math.Sqrt(nx*nx+ny*ny),height));}
        var texture=new Texture2D(512,512,TextureFormat.RGBA32,true,true){name="AstralSkies chromosphere limb",wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Trilinear,hideFlags=HideFlags.HideAndDontSave};
        texture.SetPixels(values);texture.Apply(true,true);return texture;
    }
    /// <summary>
    /// Uses the same radial sampling as Limb at 128x128, with SolarSurfaceMath.Rim supplying the
    /// alpha.
    /// </summary>
    private static Texture2D Rim(){var values=new Color[128*128];
        for(int y=0;y<128;y++)for(int x=0;x<128;x++){double nx=(x+.5)/128d*2-1,ny=(y+.5)/128d*2-1;
            double radial=Math.Sqrt(nx*nx+ny*ny);values[y*128+x]=new(1,1,1,(float)SolarSurfaceMath.Rim(radial));}
        var texture=new Texture2D(128,128,TextureFormat.RGBA32,true,true){name="AstralSkies subtle solar edge",
            wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Trilinear,hideFlags=HideFlags.HideAndDontSave};
        texture.SetPixels(values);texture.Apply(true,true);return texture;
    }
    private static Texture2D Radial(bool glow){
        const int size=256;var values=new Color[size*size];
        for(int y=0;y<size;y++)for(int x=0;x<size;x++){
            var q=new Vector2((x+.5f)/size*2-1,(y+.5f)/size*2-1);float r=q.magnitude;
            // For the halo, exp(-6r²) minus exp(-6) falls to exactly 0 at r=1 and is about 0.9975
            // at the centre, and Max clips the corners. For the disc, (1-r)*128 gives a hard edge
            // softened over roughly one texel, e.g. r=0.996 gives alpha 0.51.
            float alpha=glow?Mathf.Max(0,Mathf.Exp(-r*r*6)-Mathf.Exp(-6)):Mathf.Clamp01((1-r)*size/2);
            // The disc shades from 1.0 at the centre to 0.8 at the rim, while the halo stays pure
            // white.
            float shade=glow?1:.8f+.2f*Mathf.Sqrt(Mathf.Max(0,1-r*r));
            values[y*size+x]=new(shade,shade,shade,alpha);
        }
        var texture=new Texture2D(size,size,TextureFormat.RGBA32,false,true){name="AstralSkies analytic solar "+(glow?"halo":"disc"),wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Bilinear,hideFlags=HideFlags.HideAndDontSave};
        texture.SetPixels(values);texture.Apply(false,true);return texture;
    }
    /// <summary>
    /// Rotates the local sun or moon direction about the vertical axis by yaw degrees. For yaw=90,
    /// a local vector (x,y,z) becomes (z,y,-x).
    /// </summary>
    public static Vector3 Direction(double fraction,double phase,float latitude,float yaw)
    {
        var local=SolarLunar.Direction(fraction,phase,latitude);
        double a=yaw*Math.PI/180,cos=Math.Cos(a),sin=Math.Sin(a);
        return new((float)(cos*local.x+sin*local.z),(float)local.y,(float)(-sin*local.x+cos*local.z));
    }
    /// <summary>
    /// Applies the same yaw rotation as Direction, but to a vector already supplied by the
    /// astronomy frame.
    /// </summary>
    public static Vector3 Calibrated(Astronomy.Vector v,float yaw)
    {
        double a=yaw*Math.PI/180,c=Math.Cos(a),s=Math.Sin(a);
        return new((float)(c*v.x+s*v.z),(float)v.y,(float)(-s*v.x+c*v.z));
    }
    public bool Draw(CommandBuffer cb,Camera camera,SkyTextures textures,SkyState state,float blood,double fraction,
        EclipseMath.Frame frame)
    {
        if(!Ready||!textures.Moon||!textures.MoonSilhouette){return false;}
        double phase=state.Phase;SolarLunar.BloodPhase(phase,blood);
        var sunDir=Calibrated(frame.Sun,config.NorthYaw.Value);
        var moonDir=Calibrated(frame.Moon,config.NorthYaw.Value);
        // Warmth is 1 with the sun at or below the horizon and 0 once sunDir.y reaches 0.25. For
        // example, y=0.1 gives 0.6.
        float warmth=1f-Mathf.Clamp01(sunDir.y*4),horizon=(float)SolarLunar.Horizon(sunDir.y);
        Color sunColor=Color.Lerp(new(1,.98f,.9f),new(1,.53f,.24f),warmth*config.TwilightWarmth.Value);
        // The procedural surface texture is used only when the style is not "Current", detail is
        // positive and the surface has produced a texture. Otherwise the analytic disc is drawn.
        Texture sunTexture=config.SunStyle.Value=="Current"||config.SunDetail.Value<=0||!surface.Texture?sun:surface.Texture;
        float sunLight=config.SunBrightness.Value;
        DrawDisc(cb,camera,sunDir,Vector3.up,sunTexture,(float)frame.SunRadius,
            new(sunColor.r*sunLight,sunColor.g*sunLight,sunColor.b*sunLight,horizon));
        if(config.SunStyle.Value!="Current"&&config.SunRim.Value>0)
        {
            float glare=(float)EclipseMath.SolarGlare(frame.SolarCoverage);
            DrawDisc(cb,camera,sunDir,Vector3.up,rim,(float)frame.SunRadius*1.18f,
                new(1,.35f,.12f,horizon*config.SunGlare.Value*config.SunRim.Value*.12f*glare));
        }
        // The halo size scales with the sun radius relative to 0.00465 and is capped at 0.5. At
        // radius 0.00465 and SunHalo 2 it is 0.035; SunHalo 7 gives 0.042.
        float haloScale=Mathf.Min(.5f,.035f*(float)(frame.SunRadius/0.00465)*(1+.04f*(config.SunHalo.Value-2))),
            haloFade=(float)SolarLunar.HaloOpacity(config.SunHalo.Value),
            haloLight=(float)EclipseMath.SolarGlare(frame.SolarCoverage);
        DrawDisc(cb,camera,sunDir,Vector3.up,halo,haloScale,
            new(sunColor.r,sunColor.g,sunColor.b,horizon*config.SunGlare.Value*haloFade*haloLight));
        float corona=(float)EclipseMath.Corona(frame.SolarCoverage);
        // The colour string is re-parsed only when the setting text changes, not on every frame.
        if(coronaText!=config.CoronaColor.Value)
        {
            coronaText=config.CoronaColor.Value;
            coronaTint=VisualColor.Parse(coronaText,Color.white);
        }
        if(corona>0)
        {
            Lighting061Math.Corona(config.CoronaStrength.Value,corona*horizon,out double opacity,out double color);
            var coronaLight=coronaTint*(float)color;coronaLight.a=(float)opacity;
            DrawDisc(cb,camera,sunDir,Vector3.up,halo,(float)frame.SunRadius*3,coronaLight);
        }
        // The argument to Smooth runs from 0 at 90% coverage to 1 at full coverage. For example,
        // 0.95 coverage gives 0.5 before smoothing.
        float chromosphereAmount=(float)SolarLunar.Smooth((frame.SolarCoverage-.9)/.1)*config.Chromosphere.Value;
        if(chromosphereAmount>0)
        {
            if(chromosphereHeight!=config.ChromosphereExtent.Value||!chromosphere)
            {
                chromosphereHeight=config.ChromosphereExtent.Value;
                // The old texture is destroyed before a replacement is built. Each rebuild
                // evaluates 512×512 samples, which is why it happens only when the extent changes.
                if(chromosphere){UnityEngine.Object.Destroy(chromosphere);}
                chromosphere=Limb(chromosphereHeight);
            }
            DrawDisc(cb,camera,sunDir,Vector3.up,chromosphere,(float)frame.SunRadius*(1+chromosphereHeight),
                new(1,.06f,.025f,horizon*chromosphereAmount*.8f));
        }
        // When the lunar surface is not drawn, the moon is a black silhouette over the sun and the
        // textured moon and its glow are skipped.
        if(!EclipseMath.DrawLunarSurface(frame.SolarCoverage))
        {
            DrawDisc(cb,camera,moonDir,Vector3.up,textures.MoonSilhouette,(float)frame.MoonRadius,Color.black);
            return true;
        }
        // Takes the part of the sun direction perpendicular to the moon direction, flipping it by
        // which half of the phase cycle it is in. When the sun is almost in line with the moon, it
        // falls back to a vector built from world up, so the moon's up axis stays defined.
        var projected=sunDir-moonDir*Vector3.Dot(sunDir,moonDir);
        var sign=Math.Sin(phase*2*Math.PI)>=0?1f:-1f;
        var up=Vector3.Cross(projected.sqrMagnitude>0.0001f?projected.normalized*sign:Vector3.Cross(Vector3.up,moonDir).normalized,moonDir).normalized;
        float radius=(float)frame.MoonRadius;
        float alpha=(float)CelestialAppearance.MoonOpacity(moonDir.y);
        // The daytime factor lies between 0.16 and 1 and dims the moon only when the state is not
        // night.
        float day=Mathf.Lerp(.16f,1,(float)SkyMath.NightVisibility(fraction,config.EffectiveTwilight));
        if(!state.night){alpha*=day;}
        var tint=Color.Lerp(Color.white,new(1f,.28f,.09f),blood*config.RedStrength.Value);
        tint*=state.night?(float)CelestialAppearance.MoonRadiance(fraction,config.EffectiveTwilight,
            config.MoonBrightness.Value,config.MoonGain.Value):config.MoonBrightness.Value*config.MoonGain.Value;
        tint.a=alpha;
        DrawDisc(cb,camera,moonDir,up,textures.Moon,radius,tint);
        // The reddish glow is three times the moon radius. Its alpha is 0 when blood is 0, so it
        // is skipped.
        DrawDisc(cb,camera,moonDir,up,halo,radius*3,
            new(1f,.22f,.07f,alpha*blood*.12f*Mathf.Min(1,config.MoonBrightness.Value*config.MoonGain.Value)));
        return true;
    }
    private void DrawDisc(CommandBuffer cb,Camera camera,Vector3 direction,Vector3 up,Texture texture,float radius,Color color)
    {
        // Layers with no alpha cost nothing, which is how disabled or fully faded layers drop out.
        if(color.a<=0){return;}
        float distance=camera.farClipPlane*.85f;
        // Placing the quad at 85% of the far clip distance keeps it inside the far plane. Its
        // half-size is distance times tan(radius), so radius is treated as an angle in radians.
        if(!UnityRotation.Billboard(direction,up,distance,distance*Mathf.Tan(radius),out var matrix)){return;}
        // The block is shared by every layer, so it is cleared before each draw.
        properties.Clear();properties.SetTexture("_MainTex",texture);properties.SetColor("_Color",color);
        cb.DrawMesh(quad,matrix,material,0,0,properties);
    }
    public void Dispose()
    {
        surface.Dispose();
        if(material){UnityEngine.Object.Destroy(material);}if(quad){UnityEngine.Object.Destroy(quad);}
        if(sun){UnityEngine.Object.Destroy(sun);}if(halo){UnityEngine.Object.Destroy(halo);}
        if(rim){UnityEngine.Object.Destroy(rim);}
        if(chromosphere){UnityEngine.Object.Destroy(chromosphere);}
    }
}

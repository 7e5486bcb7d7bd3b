/*
 * Builds and animates a star cubemap and a moon texture. Generate is a coroutine that paints a
 * faint band into six baseline faces and stamps stars from an embedded CSV. It then dims each
 * pixel by EnvironmentMath.Extinction of its height and copies baseline into working faces for
 * upload, then loads and shades the moon. Once Ready, UpdateMeteor restores meteor-marked faces
 * from baseline, stamps the current trail and uploads faded faces at most 30 times a second.
 * UpdateMoon reshades the moon on a worker task when phase, blood or eclipse change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;

namespace AstralSkies {
internal sealed class SkyTextures : IDisposable {
    private readonly int size, seed, targetMoon;
    private readonly float latitude;
    /// <summary>
    /// Per face, whether working holds meteor pixels that must be restored from baseline on the
    /// next meteor frame.
    /// </summary>
    private readonly bool[] dirty = new bool[6];
    /// <summary>
    /// baseline holds the static sky after extinction; working is baseline plus the current meteor
    /// and is what gets uploaded.
    /// </summary>
    private Color32[][] baseline, working;
    /// <summary>
    /// moonJob is the pending background shade; a later UpdateMoon collects it and uploads its
    /// pixels.
    /// </summary>
    private Color32[] albedo, moonPixels; private Task<Color32[]> moonJob;
    private Vector3[] normals; private byte[] mask;
    private int moonResolution;
    private EclipseMath.Frame lastEclipse;
    /// <summary>
    /// phaseStep starts at int.MinValue so the first moon update never matches, and visibilityStep
    /// starts at the full level 255.
    /// </summary>
    private int phaseStep = int.MinValue, bloodStep = -1, visibilityStep = 255;
    private Color32[] fadedFace;
    private float nextMeteorFrame, nextMoonFrame;
    private float meteorGain = 2f;
    private bool disposed;
    public Cubemap Stars { get; private set; }
    public Texture2D Moon { get; private set; }
    public bool Ready { get; private set; }
    public string MoonError { get; private set; }
    public SkyTextures(int resolution, int skySeed, float skyLatitude, int moonSize=1024) { size = resolution; seed = skySeed; latitude=skyLatitude; targetMoon=moonSize; }

    /// <summary>
    /// Yields after each baseline face and after the upload to spread the work over frames; Ready
    /// becomes true only at the very end.
    /// </summary>
    public System.Collections.IEnumerator Generate(float milkyWay, float starSize=1.6f, float shootingStarGain=2f) {
        meteorGain = shootingStarGain;
        var cubemap = Stars = new Cubemap(size, TextureFormat.RGBA32, false);
        cubemap.name = "AstralSkies BSC5P";
        cubemap.wrapMode = TextureWrapMode.Clamp;
        cubemap.filterMode = FilterMode.Bilinear;
        cubemap.hideFlags = HideFlags.HideAndDontSave;
        baseline = new Color32[6][]; working = new Color32[6][];
        // The band axis is a fixed pair of angles rotated by the configured latitude, using the
        // same transform applied to each star below.
        double lat = latitude * Math.PI / 180d;
        double ra = 3.366032919684153, dec = 0.4734772828041517;
        double gx=Math.Cos(dec)*Math.Sin(ra), gy=Math.Sin(lat)*Math.Sin(dec)+Math.Cos(lat)*Math.Cos(dec)*Math.Cos(ra), gz=Math.Cos(lat)*Math.Sin(dec)-Math.Sin(lat)*Math.Cos(dec)*Math.Cos(ra);
        for (int face = 0; face < 6; face++) {
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) {
                float h = 0;
                if (milkyWay > 0) {
                    double vx, vy, vz; SkyMath.FaceDirection(face, (x + 0.5) / size * 2 - 1, (y + 0.5) / size * 2 - 1, out vx, out vy, out vz);
                    // Brightness is a Gaussian in the dot product with the band axis, so it peaks
                    // where d is 0. With milkyWay 1, d=0 gives h=0.04, and d=0.2 gives
                    // 0.04*e^-2.6, about 0.003.
                    double d = Math.Abs(vx*gx + vy*gy + vz*gz); h = (float)(Math.Exp(-d*d*65d) * 0.04 * milkyWay);
                }
                // Red and green are scaled slightly below blue for a cool tint.
                pixels[y * size + x] = new Color(h*0.88f, h*0.91f, h, 1);
            }
            baseline[face] = pixels; yield return null;
        }
        // A missing resource throws out of the coroutine before Ready is set.
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AstralSkies.stars.csv") ?? throw new InvalidDataException("BSC5P catalogue missing"))
        using (var reader = new StreamReader(stream)) for (string line; (line=reader.ReadLine()) != null; ) {
            // Lines starting with # and empty lines are skipped; every other line needs at least
            // five comma-separated fields, parsed with the invariant culture.
            if (line.StartsWith("#") || line.Length==0) continue;
            var f=line.Split(',');
            double lon=double.Parse(f[1],CultureInfo.InvariantCulture)*Math.PI/180, la=double.Parse(f[2],CultureInfo.InvariantCulture)*Math.PI/180, mag=double.Parse(f[3],CultureInfo.InvariantCulture), bv=double.Parse(f[4],CultureInfo.InvariantCulture);
            double x=Math.Cos(la)*Math.Sin(lon),y=Math.Sin(lat)*Math.Sin(la)+Math.Cos(lat)*Math.Cos(la)*Math.Cos(lon),z=Math.Cos(lat)*Math.Sin(la)-Math.Sin(lat)*Math.Cos(la)*Math.Cos(lon);
            // Flux is taken relative to magnitude -1.46 and compressed by the 0.38 power:
            // magnitude -1.46 gives 1, and magnitude 1.04 gives 0.1^0.38, about 0.42.
            float intensity=(float)Math.Pow(Math.Pow(10,-0.4*(mag+1.46)),0.38);
            // A fifth-column value of 0 gives 4600*(1/1.7+1/0.62), about 10125 K.
            var color=TemperatureColor(4600*(1/(0.92*bv+1.7)+1/(0.92*bv+0.62)));
            // The color sits 45% of the way from white to the tint, and the radius grows 0.09 per
            // magnitude brighter than 2, so magnitude 0 gives (0.55+0.18)*starSize.
            Stamp(baseline,x,y,z,Color.Lerp(Color.white,color,.45f)*intensity,(0.55f+(float)Math.Max(0,2-mag)*0.09f)*starSize,false);
        }
        for (int face = 0; face < 6; face++) for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) {
            double vx, vy, vz; SkyMath.FaceDirection(face,(x+0.5)/size*2-1,(y+0.5)/size*2-1,out vx,out vy,out vz);
            // Attenuation depends only on the view direction's height vy.
            float scale=(float)EnvironmentMath.Extinction(vy);
            Color pixel=baseline[face][y*size+x]; baseline[face][y*size+x]=new Color(pixel.r*scale,pixel.g*scale,pixel.b*scale,pixel.a);
        }
        // working starts as an exact copy of baseline, so meteors can later be erased by copying
        // back.
        for (int face=0; face<6; face++) { working[face]=(Color32[])baseline[face].Clone(); Stars.SetPixelData(working[face],0,(CubemapFace)face); }
        Stars.Apply(false, false);
        yield return null;
        // Moon failures are stored in MoonError and leave Moon null, but the stars still become
        // Ready; the first shade runs synchronously because Ready is still false.
        try { LoadMoon(); UpdateMoon(0.5,0,default(EclipseMath.Frame)); }
        catch (Exception ex) { MoonError = ex.GetBaseException().Message; if (Moon) UnityEngine.Object.Destroy(Moon); Moon=null; }
        Ready=true;
    }

    private void LoadMoon() {
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AstralSkies.moon_surface.bin.gz") ?? throw new InvalidDataException("NASA lunar surface missing"))
        using (var gzip=new GZipStream(stream,CompressionMode.Decompress)) using (var reader=new BinaryReader(gzip)) {
            if (new string(reader.ReadChars(4))!="ASLM") throw new InvalidDataException("Invalid lunar asset header");
            int source=reader.ReadInt32();
            if (source != 2048) throw new InvalidDataException("Unexpected lunar resolution");
            // Downsampling keeps the center pixel of each step-by-step block; with targetMoon
            // 1024, step is 2 and only odd rows and columns are kept.
            moonResolution=Math.Min(targetMoon,source); int step=source/moonResolution; int n=moonResolution*moonResolution;
            albedo=new Color32[n]; normals=new Vector3[n]; mask=new byte[n]; moonPixels=new Color32[n];
            // Each source pixel is 10 bytes: three albedo bytes, three 16-bit normal components
            // and one mask byte.
            var row=new byte[source*10];
            for (int y=0;y<source;y++) {
                // Read may return fewer bytes than asked, so each row is filled in a loop, and
                // skipped rows are still read to keep the stream in step.
                for (int got=0; got<row.Length;) { int read=reader.Read(row,got,row.Length-got); if (read==0) throw new EndOfStreamException("Truncated lunar row"); got+=read; }
                if (y%step!=step/2) continue;
                for (int x=step/2;x<source;x+=step) { int o=x*10, index=y/step*moonResolution+x/step;
                    albedo[index]=new Color32(row[o],row[o+1],row[o+2],255);
                    // Dividing by 32767 scales each 16-bit component to about -1..1.
                    normals[index]=new Vector3(BitConverter.ToInt16(row,o+3)/32767f,BitConverter.ToInt16(row,o+5)/32767f,BitConverter.ToInt16(row,o+7)/32767f);
                    mask[index]=row[o+9]; }
            }
        }
        var moon=new Texture2D(moonResolution,moonResolution,TextureFormat.RGBA32,false); moon.name="AstralSkies NASA LROC LOLA"; moon.wrapMode=TextureWrapMode.Clamp; moon.filterMode=FilterMode.Bilinear; moon.hideFlags=HideFlags.HideAndDontSave;
        Moon=moon;
    }

    internal static Color TemperatureColor(double kelvin) {
        // A piecewise color fit in hundreds of kelvin after clamping to 2000–30000 K; at 6600 K
        // and below red is 255, and at 6600 K and above blue is 255.
        double t=SkyMath.Clamp(kelvin,2000,30000)/100, r=t<=66?255:329.698727446*Math.Pow(t-60,-0.1332047592), g=t<=66?99.4708025861*Math.Log(t)-161.1195681661:288.1221695283*Math.Pow(t-60,-0.0755148492), b=t>=66?255:t<=19?0:138.5177312231*Math.Log(t-10)-305.0447927307;
        return new Color((float)SkyMath.Clamp(r/255,0,1),(float)SkyMath.Clamp(g/255,0,1),(float)SkyMath.Clamp(b/255,0,1),1);
    }

    public void UpdateMoon(double phase, float blood, EclipseMath.Frame eclipse = default(EclipseMath.Frame)) {
        // While a job is running, calls return at once. A finished job uploads its pixels, while a
        // faulted one resets phaseStep so the next call reshades, and rethrows its
        // AggregateException.
        if (moonJob != null) { if (!moonJob.IsCompleted) return; var finished=moonJob; moonJob=null; if (finished.IsFaulted) { phaseStep=int.MinValue; throw finished.Exception; } moonPixels=finished.Result; Moon.SetPixels32(moonPixels); Moon.Apply(false,false); }
        if (!Moon || Time.unscaledTime<nextMoonFrame) return;
        // Phase is quantized to 512 steps and blood to 32 levels; phase 0.5 gives step 256.
        int step=(int)Math.Floor(phase*512), bloodStep=Mathf.RoundToInt(blood*32);
        // Small eclipse motion below these thresholds doesn't force a reshade, but eclipse
        // coverage starting or ending always does.
        bool eclipseMoved = Math.Abs(eclipse.LunarCoverage-lastEclipse.LunarCoverage) > .005 || Math.Abs(eclipse.ShadowX-lastEclipse.ShadowX) > .015 || Math.Abs(eclipse.ShadowY-lastEclipse.ShadowY) > .015 || (eclipse.LunarCoverage>0)!=(lastEclipse.LunarCoverage>0);
        if (step==phaseStep && bloodStep==this.bloodStep && !eclipseMoved) return;
        lastEclipse=eclipse;
        // Redraws are spaced 0.2 s during an eclipse or a partial blood moon and 1 s otherwise.
        phaseStep=step; this.bloodStep=bloodStep; nextMoonFrame=Time.unscaledTime+(eclipse.LunarCoverage>0 || (blood>0 && blood<1) ? .2f:1f);
        // The task captures local references, so later changes to the fields, such as Dispose
        // clearing them, don't reach a running shade.
        var source=albedo; var surface=normals; var coverage=mask; var output=moonPixels;
        if (!Ready) { ShadeMoon(source,surface,coverage,output,step,blood,eclipse); Moon.SetPixels32(output); Moon.Apply(false,false); return; }
        moonJob=Task.Run(() => { ShadeMoon(source,surface,coverage,output,step,blood,eclipse); return output; });
    }

    private static void ShadeMoon(Color32[] source, Vector3[] surface, byte[] coverage, Color32[] output, int step, float blood, EclipseMath.Frame eclipse) {
        // The sun circles in the x–z plane: step 0 gives sunZ -1, and step 256 gives sunZ +1 with
        // sunX 0.
        double angle=step/512d*Math.PI*2; float sunX=(float)Math.Sin(angle), sunZ=-(float)Math.Cos(angle);
        // Earthshine floor that grows as the lit fraction of the disc shrinks.
        double earthshine=0.003+0.013*Math.Pow(1-SkyMath.Illumination(step/512d),2);
        for (int i=0;i<output.Length;i++) {
            // Pixels outside the mask become fully transparent.
            if (coverage[i]==0) { output[i]=new Color32(0,0,0,0); continue; }
            Vector3 normal=surface[i];
            // Blood blends the light direction from the phase sun toward pure z, so at blood 1 the
            // phase no longer matters.
            float sunlight=Math.Max(0,(normal.x*sunX+normal.z*sunZ) * (1f-blood) + normal.z * blood);
            float shadow=Math.Max(0.02f,normal.z);
            // With sunlight 0.5 and normal.z 0.8, wraparound is 1/1.3, about 0.77, and it is
            // capped at 1.
            double wraparound = sunlight <= 0 ? 0 : Math.Min(1, 2 * sunlight / (sunlight + shadow));
            double light=(earthshine + (1-earthshine) * wraparound) * (1-.22*blood);
            // Eclipse darkening fades out as blood rises, and the per-channel losses of 0.67, 0.92
            // and 0.97 leave red the strongest.
            double eclipseLoss = EclipseMath.LunarShadow(normal.x, normal.y, eclipse) * (1 - blood);
            Color32 pixel=source[i];
            output[i]=new Color32((byte)(pixel.r*light*(1-.67*eclipseLoss)),(byte)(pixel.g*light*(1-.92*eclipseLoss)),(byte)(pixel.b*light*(1-.97*eclipseLoss)),255);
        }
    }

    public void UpdateMeteor(double seconds, double rate, bool enabled, float visibility, float gain=1f) {
        if (!Ready || Time.unscaledTime<nextMeteorFrame) return;
        nextMeteorFrame=Time.unscaledTime+1f/30f;
        // Visibility times gain gives a level where 255 means unchanged; with gain above 1 it can
        // exceed 255, brightening faces with each channel capped.
        int q=Mathf.RoundToInt(Mathf.Clamp01(visibility)*gain*255); bool fadeMoved=q!=visibilityStep; visibilityStep=q;
        bool changed=fadeMoved;
        // Faces that held meteor pixels are restored from baseline before the new trail is drawn.
        for (int face=0;face<6;face++) if (dirty[face]) { Array.Copy(baseline[face],working[face],baseline[face].Length); changed=true; }
        long id; double elapsed; bool has=enabled && SkyMath.Meteor(seconds,rate,seed,out id,out elapsed);
        if (has) {
            long same; double secondsSame;
            SkyMath.Meteor(seconds,rate,seed,out same,out secondsSame);
            // Mixing the meteor id with the seed makes azimuth and inclination repeatable, so a
            // given meteor always follows the same path.
            uint identity=(uint)same*13+(uint)seed;
            double azimuth=SkyMath.Random(identity+1)*Math.PI*2;
            double inclination=0.28+SkyMath.Random(identity+2)*0.85;
            // The sine envelope rises from zero and returns to zero over the meteor's duration.
            float envelope=(float)Math.Sin(Math.PI*secondsSame/Astronomy.MeteorDuration(same, seed));
            // 36 samples spaced 0.012 s back in time form the trail, fading linearly toward the
            // tail; samples before the meteor began are skipped.
            for (int i=0;i<36;i++) {
                double t=secondsSame-i*0.012; if (t<0) continue;
                double lat=inclination-t*0.16, lon=azimuth+t*0.24;
                Stamp(working,Math.Cos(lat)*Math.Cos(lon),Math.Sin(lat),Math.Cos(lat)*Math.Sin(lon),new Color(.88f,.94f,1f)*(envelope*(1-i/36f) * meteorGain),.9f,true);
            }
        }
        if (!(changed|has)) return;
        // A face is uploaded when it is dirty or the fade level changed; dirty then stays set
        // while a meteor is active, so the next frame restores the face.
        for (int face=0;face<6;face++) if (dirty[face]|fadeMoved) {
            if (q==255) Stars.SetPixelData(working[face],0,(CubemapFace)face);
            else {
                if (fadedFace==null) fadedFace=new Color32[size*size];
                // Each channel is scaled by q/255; for example 200 at q=128 becomes 100.
                for (int i=0;i<fadedFace.Length;i++) { var p=working[face][i]; fadedFace[i]=new Color32((byte)Math.Min(255,p.r*q/255),(byte)Math.Min(255,p.g*q/255),(byte)Math.Min(255,p.b*q/255),255); }
                Stars.SetPixelData(fadedFace,0,(CubemapFace)face); }
            dirty[face]=has;
        }
        Stars.Apply(false, false);
    }

    private void Stamp(Color32[][] faces, double x, double y, double z, Color color, float radius, bool mark) {
        int face; double u, v; SkyMath.Project(x,y,z,out face,out u,out v);
        // Pixel centers sit at integer coordinates, and the stamp reaches at least 2 pixels and at
        // least twice the radius.
        double centerX=(u+1)*.5*size-.5, centerY=(v+1)*.5*size-.5; int reach=Math.Max(2,(int)Math.Ceiling(radius*2));
        for (int sy=(int)Math.Floor(centerY)-reach; sy<=(int)Math.Floor(centerY)+reach; sy++) for (int sx=(int)Math.Floor(centerX)-reach; sx<=(int)Math.Floor(centerX)+reach; sx++) {
            int target=face, x2=sx, y2=sy;
            // Samples past a face edge are reprojected onto the neighboring face and clamped into
            // range.
            if (x2<0 || x2>=size || y2<0 || y2>=size) { double vx,vy,vz; SkyMath.FaceDirection(face,(sx+.5)/size*2-1,(sy+.5)/size*2-1,out vx,out vy,out vz); double nu,nv; SkyMath.Project(vx,vy,vz,out target,out nu,out nv); x2=Mathf.Clamp((int)((nu+1)*.5*size),0,size-1); y2=Mathf.Clamp((int)((nv+1)*.5*size),0,size-1); }
            // The Gaussian weight is exp(-d²/r²), so at a distance equal to the radius it is about
            // 0.37.
            float weight=(float)Math.Exp(-((sx-centerX)*(sx-centerX)+(sy-centerY)*(sy-centerY))/(radius*radius));
            // Stamps add to what is already there with alpha forced to 1, and values past 1
            // saturate when stored back as Color32.
            Color value=faces[target][y2*size+x2]+color*weight; value.a=1; faces[target][y2*size+x2]=value; if (mark) dirty[target]=true;
        }
    }

    public void Dispose() {
        // Repeated calls do nothing after the first.
        if (disposed) return;
        disposed=true; Ready=false;
        if (Stars) UnityEngine.Object.Destroy(Stars);
        if (Moon) UnityEngine.Object.Destroy(Moon);
        Stars=null; Moon=null; baseline=null; working=null; fadedFace=null; albedo=null; normals=null; moonPixels=null; mask=null;
    }
}
}

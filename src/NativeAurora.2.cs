/*
 * Temporarily replaces the sky shader's global aurora strength and gradient textures while a
 * camera renders in deep north. Begin decides whether to act, recolours the native gradients into
 * cached float textures per camera, and sets the globals. It returns a Frame holding the prior
 * values, which the caller later passes back through Frame.Restore. Any failure restores what was
 * already set and returns null, keeping the native look. Prune destroys cached textures for
 * destroyed cameras, and Dispose destroys all of them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AstralSkies;
internal sealed class NativeAurora:IDisposable{
 const string Strength="_AuroraStrength",Current="_AuroraGradientCurrent",Next="_AuroraGradientNext";
 readonly Settings config;
 readonly GameApi api;
 readonly Action<string> log;
 bool warned;
 /// <summary>
 /// One palette cache per camera, holding both gradient slots.
 /// </summary>
 readonly Dictionary<Camera,Palette> palettes=new();
 readonly AuroraDesign design=new(null);
 /// <summary>
 /// Diagnostic keys already logged, capped at 16 so that logging stops growing after that.
 /// </summary>
 readonly HashSet<string> diagnosticSeen=new();
 public NativeAurora(Settings c,GameApi a,Action<string> l){config=c;api=a;log=l;}
 /// <summary>
 /// Returns null to leave the native aurora untouched in these cases: outside deep north, the
 /// Vanilla preset while enabled, an unexpected shader, a non-finite strength, or an error.
 /// Gradients are retinted only for a supported preset or when a setting differs from neutral (hue
 /// 0, the others 1, no custom colours). While a parent frame's tinted textures are still the
 /// globals, its basis textures are reused, so a nested call tints the native gradient and not an
 /// already tinted one. A missing next gradient falls back to the current one only when the blend
 /// is 0.
 /// </summary>
 public Frame Begin(Camera camera,Material native,Frame parent=null,Material target=null){bool deepNorth;try{deepNorth=api.IsDeepNorth;}catch(Exception e){Warn("Biome adapter preserved native aurora: "+e.GetBaseException().Message);return null;}if(config.EnvironmentDiagnostics.Value&&native&&native.shader){string key=native.shader.name+" deepNorth="+deepNorth+" preset="+config.AuroraPreset.Value+" allowed="+config.AuroraEnabled.Value;if(diagnosticSeen.Count<16&&diagnosticSeen.Add(key))log("Aurora adapter: "+key+" current native strength="+Shader.GetGlobalFloat(Strength));}if(!deepNorth||(config.AuroraEnabled.Value&&config.AuroraPreset.Value=="Vanilla"))return null;if(!native||!native.shader||native.shader.name!="Custom/SkyboxProcedural"||!native.HasProperty("_AuroraA")){Warn("Unknown aurora shader; native appearance preserved.");return null;}var frame=new Frame();try{bool scoped=config.AuroraEnabled.Value&&AuroraDesign.Supported(config.AuroraPreset.Value);if(scoped&&!design.CanApply(native,target))throw new NotSupportedException("Native aurora structure slots unavailable");frame.previous=Shader.GetGlobalFloat(Strength);if(float.IsNaN(frame.previous)||float.IsInfinity(frame.previous))return null;frame.applied=config.AuroraEnabled.Value?frame.previous:0;if(config.AuroraEnabled.Value){if(scoped||config.AuroraColorCount.Value>0||config.AuroraIntensity.Value!=1||config.AuroraBrightness.Value!=1||config.AuroraHue.Value!=0||config.AuroraSaturation.Value!=1){frame.current=Shader.GetGlobalTexture(Current);frame.next=Shader.GetGlobalTexture(Next);if(!palettes.TryGetValue(camera,out var palette))palettes.Add(camera,palette=new());frame.basisCurrent=parent!=null&&frame.current==parent.currentApplied?parent.basisCurrent:frame.current;frame.basisNext=parent!=null&&frame.next==parent.nextApplied?parent.basisNext:frame.next;if(!frame.basisNext&&Shader.GetGlobalFloat("_AuroraGradientBlend")==0)frame.basisNext=frame.basisCurrent;frame.currentApplied=Tint(frame.basisCurrent,palette,0);frame.nextApplied=Tint(frame.basisNext,palette,1);if(scoped)design.Apply(config.AuroraPreset.Value,native,target,config.AuroraWidth.Value,config.AuroraHeight.Value,config.AuroraDensity.Value);Shader.SetGlobalTexture(Current,frame.currentApplied);Shader.SetGlobalTexture(Next,frame.nextApplied);}}
 // Strength is written, and later restored, only when the aurora is disabled, and then it is set
 // to 0. On failure, Restore undoes any globals this frame already changed.
 frame.strength=!config.AuroraEnabled.Value;if(frame.strength)Shader.SetGlobalFloat(Strength,frame.applied);return frame;}catch(Exception e){frame.Restore();Warn("Aurora adapter preserved native values: "+e.GetBaseException().Message);return null;}}
 /// <summary>
 /// The source must be a readable Texture2D of at most 4096 pixels, such as 256×16, or it throws.
 /// The cache is reused only when the source object, its updateCount and every tint setting match
 /// the values stored at the last build. With custom colours or a supported preset, each pixel
 /// takes the target colour at its horizontal position x (0 to 1), scaled to keep its luminance.
 /// For example, luminance 0.3 over a target of 0.6 gives the target times 0.5.
 /// </summary>
 Texture2D Tint(Texture native,Palette palette,int slot){if(!(native is Texture2D source)||!source||!source.isReadable||source.width*source.height>4096)throw new NotSupportedException("Native gradient unavailable or not readable");var cached=palette.textures[slot];if(cached&&palette.sources[slot]==source&&palette.updates[slot]==source.updateCount&&palette.hue[slot]==config.AuroraHue.Value&&palette.saturation[slot]==config.AuroraSaturation.Value&&palette.intensity[slot]==config.AuroraIntensity.Value&&palette.brightness[slot]==config.AuroraBrightness.Value&&palette.designs[slot]==config.AuroraPreset.Value&&palette.colors[slot]==config.AuroraColorCount.Value&&palette.color1[slot]==config.AuroraColor1.Value&&palette.color2[slot]==config.AuroraColor2.Value&&palette.color3[slot]==config.AuroraColor3.Value){cached.wrapMode=source.wrapMode;cached.filterMode=source.filterMode;return cached;}var pixels=source.GetPixels();var gradient=config.AuroraColorCount.Value>0?AuroraPalette.Create(config.AuroraColorCount.Value,config.AuroraColor1.Value,config.AuroraColor2.Value,config.AuroraColor3.Value):default;for(int i=0;i<pixels.Length;i++){var c=pixels[i];if(source.isDataSRGB&&QualitySettings.activeColorSpace==ColorSpace.Linear)c=c.linear;if(config.AuroraColorCount.Value>0||AuroraDesign.Supported(config.AuroraPreset.Value)){double x=(double)(i%source.width)/Math.Max(1,source.width-1);var target=config.AuroraColorCount.Value>0?gradient.Evaluate(x):AuroraDesign.Radiance(config.AuroraPreset.Value,x);float lum=c.r*.2126f+c.g*.7152f+c.b*.0722f;float targetLum=target.r*.2126f+target.g*.7152f+target.b*.0722f;float preserve=targetLum>.000001f?lum/targetLum:0f;c.r=target.r*preserve;c.g=target.g*preserve;c.b=target.b*preserve;}
 // Hue, saturation, intensity and brightness adjust each pixel after any recolouring. The output
 // is recreated only when the size changes, as linear RGBAFloat without mipmaps so values above 1
 // survive. Every setting is then stored for the cache check.
 EnvironmentMath.AuroraColor(c.r,c.g,c.b,config.AuroraHue.Value,config.AuroraSaturation.Value,out c.r,out c.g,out c.b);c.r*=config.AuroraIntensity.Value;c.g*=config.AuroraIntensity.Value;c.b*=config.AuroraIntensity.Value;EnvironmentMath.AuroraBrightness(config.AuroraBrightness.Value,ref c.r,ref c.g,ref c.b);pixels[i]=c;}var tex=palette.textures[slot];if(!tex||tex.width!=source.width||tex.height!=source.height){if(tex)UnityEngine.Object.Destroy(tex);tex=new Texture2D(source.width,source.height,TextureFormat.RGBAFloat,false,true){name="AstralSkies scoped native aurora gradient",hideFlags=HideFlags.HideAndDontSave};palette.textures[slot]=tex;}tex.wrapMode=source.wrapMode;tex.filterMode=source.filterMode;tex.SetPixels(pixels);tex.Apply(false,false);palette.sources[slot]=source;palette.updates[slot]=source.updateCount;palette.hue[slot]=config.AuroraHue.Value;palette.saturation[slot]=config.AuroraSaturation.Value;palette.intensity[slot]=config.AuroraIntensity.Value;palette.brightness[slot]=config.AuroraBrightness.Value;palette.designs[slot]=config.AuroraPreset.Value;palette.colors[slot]=config.AuroraColorCount.Value;palette.color1[slot]=config.AuroraColor1.Value;palette.color2[slot]=config.AuroraColor2.Value;palette.color3[slot]=config.AuroraColor3.Value;return tex;}
 /// <summary>
 /// Only the first warning of each instance is logged.
 /// </summary>
 void Warn(string text){if(warned)return;warned=true;log(text);}
 /// <summary>
 /// Destroyed cameras compare false. They are collected first because the dictionary cannot change
 /// while it is being enumerated.
 /// </summary>
 public void Prune(){var dead=new List<Camera>();foreach(var p in palettes.Keys)if(!p)dead.Add(p);foreach(var p in dead){Destroy(palettes[p]);palettes.Remove(p);}}
 static void Destroy(Palette p){foreach(var t in p.textures)if(t)UnityEngine.Object.Destroy(t);}
 public void Dispose(){foreach(var p in palettes.Values)Destroy(p);palettes.Clear();design.Dispose();}
 /// <summary>
 /// Slot 0 holds the current gradient and slot 1 the next; the other arrays record the inputs
 /// behind each cached texture.
 /// </summary>
 sealed class Palette{public readonly Texture2D[] textures=new Texture2D[2];public readonly Texture2D[] sources=new Texture2D[2];public readonly uint[] updates=new uint[2];public readonly float[] hue=new float[2];public readonly float[] saturation=new float[2];public readonly float[] intensity=new float[2];public readonly float[] brightness=new float[2];public readonly string[] designs=new string[2];public readonly int[] colors=new int[2];public readonly string[] color1=new string[2],color2=new string[2],color3=new string[2];}
 /// <summary>
 /// Each global is restored only if it still holds the value this frame set, so a later change is
 /// not overwritten.
 /// </summary>
 internal sealed class Frame{public bool strength;public float previous,applied;public Texture basisCurrent,basisNext,current,next;public Texture2D currentApplied,nextApplied;public void Restore(){if(strength&&Shader.GetGlobalFloat(Strength)==applied)Shader.SetGlobalFloat(Strength,previous);if(currentApplied&&Shader.GetGlobalTexture(Current)==currentApplied)Shader.SetGlobalTexture(Current,current);if(nextApplied&&Shader.GetGlobalTexture(Next)==nextApplied)Shader.SetGlobalTexture(Next,next);}}
}

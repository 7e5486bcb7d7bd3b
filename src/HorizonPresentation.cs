/*
 * Turns horizon settings and camera height into drawing factors: a fade, a tilt shift, a smoothed
 * extinction weight and a corrected altitude.
 */
using System;
namespace AstralSkies{internal static class HorizonPresentation{
public const double LegacyFade=0.20791169081775931;
static bool Finite(double n)=>!double.IsNaN(n)&&!double.IsInfinity(n);
/// <summary>
/// The angle is clamped to 1–30 degrees before the sine, so 0 gives sin(1°) and 90 gives sin(30°) =
/// 0.5; Legacy mode or a non-finite angle returns the constant instead.
/// </summary>
public static double Fade(string mode,double degrees)=>mode=="Legacy"||!Finite(degrees)?LegacyFade:Math.Sin(Math.Max(1,Math.Min(30,degrees))*Math.PI/180);
public static double Shift(string mode,double cameraHeight,double waterLevel,double maximumDegrees,double responseHeight){
if(mode!="Altitude"||!Finite(cameraHeight)||!Finite(waterLevel)||!Finite(maximumDegrees)||!Finite(responseHeight))return 0;
double height=Math.Max(0,cameraHeight-waterLevel-2),maximum=Math.Max(0,Math.Min(25,maximumDegrees)),response=Math.Max(10,Math.Min(2000,responseHeight));
// Height counts from 2 above water. The angle reaches half the maximum when height equals response,
// e.g. maximum 20 gives tan(10°) ≈ 0.176.
return Math.Tan(maximum*height/(height+response)*Math.PI/180);
}
public static double Extinction(double altitude,double full,bool smooth){
if(!Finite(altitude)||!Finite(full)||full<=0)return 0;
double raw=Math.Max(0,Math.Min(1,altitude/full));
// Smooth selects the quintic 6t⁵−15t⁴+10t³ over the cubic 3t²−2t³; both map 0 to 0, 0.5 to 0.5 and
// 1 to 1.
return Math.Max(0,Math.Min(1,smooth?raw*raw*raw*(raw*(raw*6-15)+10):raw*raw*(3-2*raw)));
}
public static double ReferenceAltitude(double displayedY,double shift)=>(-shift*displayedY+Math.Sqrt(Math.Max(0,1-shift*shift*(1-displayedY*displayedY))))*displayedY+shift;
}}

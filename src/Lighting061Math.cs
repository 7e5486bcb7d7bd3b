/*
 * Small numeric helpers for the light-shaft pass and disc-edge effects, guarding non-finite or
 * non-positive inputs by returning zero or clamping.
 */
using System;
namespace AstralSkies{internal static class Lighting061Math{
internal static double BeamContrast(double sharp,double diffuse)=>Math.Max(0,sharp-1.1*diffuse);
internal static double BeamTint(bool linear)=>-1.1*(linear?12.92:1);
internal static double BeamExclusionOpacity(double fraction)=>1-SolarLunar.Smooth(fraction);

internal static double BeamGain(double radius,double strength,double nativeIntensity,double sourceRadiance){
if(!RotationMath.Finite(radius)||radius<=0||!RotationMath.Finite(strength)||strength<=0||!RotationMath.Finite(nativeIntensity)||nativeIntensity<=0||!RotationMath.Finite(sourceRadiance))return 0;
// The 1/radius term is capped at 128 and strength at 15; radiance below 1 does not raise the gain.
return Math.Min(128,1/radius)*Math.Min(15,strength)*nativeIntensity*.8/Math.Max(1,sourceRadiance);
}

internal static double Chromosphere(double normalizedRadius,double height){
if(!RotationMath.Finite(normalizedRadius)||!RotationMath.Finite(height)||height<=0)return 0;
// t measures position across the shell from 1/(1+height) to 1; with height 0.25 the shell starts
// at 0.8, so radius 0.9 gives t = 0.5.
double inner=1/(1+height),t=(normalizedRadius-inner)/(1-inner);
if(t<=0||t>=1)return 0;
return SolarLunar.Smooth(t/.18)*SolarLunar.Smooth((1-t)/.35);
}

internal static void Corona(double strength,double visibility,out double alpha,out double rgb){
double v=Math.Max(0,Math.Min(3,strength))*Math.Max(0,Math.Min(1,visibility));
alpha=Math.Min(1,v);rgb=Math.Max(1,v);
}
}}

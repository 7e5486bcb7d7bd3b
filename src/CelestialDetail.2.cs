/*
 * Sky detail helpers: fixed deep-sky positions, a procedural galactic band, colour saturation,
 * planet tints and a periodic meteor-shower schedule.
 */
using System;
using UnityEngine;

namespace AstralSkies {
internal static class CelestialDetail {
 public const double ShowerPeriod=120,ShowerDuration=40;
 public static readonly Astronomy.Vector Andromeda=Equatorial(10.6847,41.2687);
 public static readonly Astronomy.Vector Pleiades=Equatorial(56.75,24.1167);
 /// <summary>
 /// Takes degrees. The result is a unit vector with z toward declination +90 and x toward RA 0.
 /// </summary>
 public static Astronomy.Vector Equatorial(double ra,double dec) {ra*=Math.PI/180;dec*=Math.PI/180;return new Astronomy.Vector(Math.Cos(dec)*Math.Cos(ra),Math.Cos(dec)*Math.Sin(ra),Math.Sin(dec));}
 /// <summary>
 /// A Gaussian band across latitude, modulated by summed sinusoids. The plane factor is 1.4 at
 /// longitude 0 and 0.55 at π, and the dust term removes up to 70% along a wavy centre line.
 /// </summary>
 public static double GalacticLight(double longitude,double latitude){
  double x=longitude,y=latitude;
  double width=0.06+0.015*Math.Sin(3*x+0.4);
  double waves=0.67+0.18*Math.Sin(5*x+y*23)+0.09*Math.Sin(17*x+0.8-y*39)+0.035*Math.Sin(43*x+y*117)+0.025*Math.Cos(71*x-y*193);
  double plane=0.5+0.5*Math.Cos(x),peak=y-0.018*Math.Sin(4*x);
  double dust=1-0.7*Math.Exp(-peak*peak/0.00015),structure=SolarLunar.Smooth((0.24-Math.Abs(y))/0.06);
  return Math.Exp(-y*y/(2*width*width))*waves*(0.55+0.85*plane*plane)*dust*structure;
 }
 public static double GalaxyProfile(double longitude,double latitude,double width,double contrast){
  double amount=GalacticLight(longitude,latitude/width);
  if(amount<=0)return 0;
  // Amount 0.35 maps to 0.35 for any contrast, because 0.35^c·0.35^(1-c)=0.35.
  return Math.Pow(amount,contrast)*Math.Pow(0.35,1-contrast);
 }
 public static double GalaxyHaloExpansion(double width){return Math.Min(1.5,1.5697963267948967/(0.24*width));}
 public static Astronomy.Vector GalacticSaturation(Astronomy.Vector color,double saturation){
  if(saturation==1)return color;
  // Scales chroma around Rec. 709 luminance. The boost is capped so the lowest channel stays at or
  // above zero: with luminance 0.5 and low 0.25, the boost is at most 2.
  double luminance=.2126*color.x+.7152*color.y+.0722*color.z,low=Math.Min(color.x,Math.Min(color.y,color.z));
  double boost=SkyMath.Clamp(saturation,0,3);if(low<luminance)boost=Math.Min(boost,luminance/(luminance-low));
  return new Astronomy.Vector(luminance+(color.x-luminance)*boost,luminance+(color.y-luminance)*boost,luminance+(color.z-luminance)*boost);
 }
 public static Astronomy.Vector PlanetTint(int body,double emphasis){
  double r=1,g=1,b=1;
  // Only bodies 0, 1, 3, 4 and 5 are tinted. Emphasis scales the departure from white, so body 3
  // at emphasis 2 gives g=0.1.
  if(body==0){r=.9;g=.88;b=.85;}else if(body==1){r=1;g=.96;b=.86;}else if(body==3){r=1;g=.55;b=.32;}else if(body==4){r=1;g=.9;b=.76;}else if(body==5){r=1;g=.86;b=.6;}
  emphasis=SkyMath.Clamp(emphasis,0,2);
  return new Astronomy.Vector(SkyMath.Clamp(1+(r-1)*emphasis,0,1),SkyMath.Clamp(1+(g-1)*emphasis,0,1),SkyMath.Clamp(1+(b-1)*emphasis,0,1));
 }
 public static bool Shower(double seconds,out double remaining){
  if(double.IsNaN(seconds)||double.IsInfinity(seconds)||seconds<0){remaining=0;return false;}
  // The cycle is 120 s with the first 40 s active. At 130 s: cycle 10, active, 30 s remaining. At
  // 200 s: cycle 80, inactive, 40 s until the next shower.
  double cycle=seconds%ShowerPeriod;bool active=cycle<ShowerDuration;
  remaining=active?ShowerDuration-cycle:ShowerPeriod-cycle;return active;
 }
 public static bool ShowerMeteor(double seconds,double rate,int seed,out long slot,out double age){
  // Tests the shower at the meteor's start time, seconds-age, so a meteor that started inside the
  // window still counts.
  double unused;return Astronomy.Meteor(seconds,rate,seed,out slot,out age)&&Shower(seconds-age,out unused);
 }
 /// <summary>
 /// A non-positive base gives 0. Otherwise the product is clamped to 0.05..12.
 /// </summary>
 public static double MeteorRate(double baseRate,double density){return baseRate<=0?0:SkyMath.Clamp(baseRate*density,0.05,12);}
}
}

/*
 * Turns up to three "#RRGGBB" strings into Unity colours and blends them as an evenly spaced,
 * piecewise-linear gradient.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace AstralSkies {
internal static class AuroraPalette {
 private static Color Read(string hex) {
  if (!AuroraMemory.ValidHex(hex)) throw new FormatException("Invalid aurora gradient colour");
  // For example, "#FF0000" gives r=1, g=0, b=0. The result is converted to linear when the project
  // renders in linear space.
  uint v=uint.Parse(hex.Substring(1),NumberStyles.HexNumber,CultureInfo.InvariantCulture);
  Color c=new Color(((v>>16)&255)/255f,((v>>8)&255)/255f,(v&255)/255f,1f);
  return QualitySettings.activeColorSpace==ColorSpace.Linear?c.linear:c;
 }
 internal static Gradient Create(int count,string first,string second,string third){
  if(count<1||count>3)throw new ArgumentOutOfRangeException("count");
  // Unused slots hold default(Color), and Evaluate never reads them for the given count.
  return new Gradient{count=count,first=Read(first),second=count>1?Read(second):default(Color),third=count>2?Read(third):default(Color)};
 }
 internal struct Gradient {
  internal int count;
  internal Color first;
  internal Color second;
  internal Color third;
  internal Color Evaluate(double position) {
   // The position is clamped to 0..1. With three colours, t=0.75 becomes t=0.5 between second and
   // third. Alpha is always 1.
   float t=(float)Math.Max(0.0,Math.Min(1.0,position));
   if(count==1)return first;
   Color a=first,b=second;
   if(count==3){
    if(t>.5f){a=second;b=third;t=(t-.5f)*2;} else t*=2;
   }
   return new Color(a.r+(b.r-a.r)*t,a.g+(b.g-a.g)*t,a.b+(b.b-a.b)*t,1);
  }
 }
}
}

/*
 * Stateless numeric helpers for the sky: night visibility and light-shaft suppression from the day
 * fraction, moon phase and illumination, blood-moon and raid lighting factors, a copper tint,
 * hashing to pseudo-random values, cube-map face mapping and a name exclusion list. Many inputs
 * pass through Clamp, which maps NaN and infinities to the lower bound.
 */
using System;
namespace AstralSkies {
public static class SkyMath {
 public const double RaidSkyFloor=0.45;
 public const double RaidAmbientFloor=0.8;
 public const double RaidDirectionalFloor=0.7;
 public const double Deg=Math.PI/180.0;
 /// <summary>
 /// Uses Floor, so negatives wrap upward: -0.25 gives 0.75.
 /// </summary>
 public static double Fraction(double x){return x-Math.Floor(x);}
 public static double NightVisibility(double dayFraction,double twilightLength=1.8)
 {if(double.IsNaN(dayFraction)||double.IsInfinity(dayFraction))return 0;
  // r is the distance from noon (0.5). With twilight 1.8, s=0.18 and visibility rises from
  // r=0.17 to r=0.35 through smoothstep. A non-finite input gives 0.
  double r=Math.Abs(Fraction(dayFraction)-0.5),s=0.1*Clamp(twilightLength,1,2.5),x=Clamp((r-(0.35-s))/s,0,1);return x*x*(3-2*x);}
 /// <summary>
 /// Suppression rises smoothly as distance from noon goes from 0.2 to 0.25 and never falls below
 /// the clamped blood or eclipse strength; distance 0.225 gives 0.5.
 /// </summary>
 public static double NightShaftSuppression(double fraction,double blood,double eclipse)
 {double raw=double.IsNaN(fraction)||double.IsInfinity(fraction)?0:Clamp((Math.Abs(Fraction(fraction)-0.5)-0.2)/0.05,0,1);raw=raw*raw*(3-2*raw);return Math.Max(raw,Math.Max(Clamp(blood,0,1),Clamp(eclipse,0,1)));}
 /// <summary>
 /// Cycles shorter than one day count as one; worldDays 10, cycle 8 and offset 0 give phase 0.25.
 /// </summary>
 public static double Phase(double worldDays,double cycleDays,double offset){return Fraction((worldDays+offset)/Math.Max(1,cycleDays));}
 /// <summary>
 /// 0 at phase 0, 1 at phase 0.5, and 0.5 at phase 0.25.
 /// </summary>
 public static double Illumination(double phase){return (1-Math.Cos(phase*Math.PI*2))*0.5;}
 public static bool BloodMoon(bool raidExists,bool night,bool enabled){return raidExists&&night&&enabled;}
 public static bool LocalBloodMoon(bool serverBlood,bool night,bool localEnabled){return serverBlood&&night&&localEnabled;}
 /// <summary>
 /// Blend 1, darkness 1 and minimum 0.8 give 1-1*1*0.2 = 0.8, so minimum is the floor the light can
 /// drop to.
 /// </summary>
 public static double RaidLightFactor(double bloodBlend,double darkness,double minimum){return 1-Clamp(bloodBlend,0,1)*Clamp(darkness,0,1)*(1-Clamp(minimum,0,1));}
 public static Astronomy.Vector CopperColor(Astronomy.Vector color,double strength)
 {double blend=1-Math.Pow(1-Clamp(strength,0,1),3);if(blend==0)return color;double copper=(0.2126*color.x+0.7152*color.y+0.0722*color.z)/0.38215;
  return new Astronomy.Vector(color.x+(copper-color.x)*blend,color.y+(copper*0.23-color.y)*blend,color.z+(copper*0.07-color.z)*blend);}
 /// <summary>
 /// True only on a client that knows a non-zero server id and the sender matches it.
 /// </summary>
 public static bool TrustedState(bool isServer,long sender,long server){return !isServer&&server!=0&&sender==server;}
 public static double Clamp(double value,double min,double max){if(double.IsNaN(value)||double.IsInfinity(value))return min;return Math.Max(min,Math.Min(max,value));}
 public static uint Hash(uint x){x^=x>>16;x*=0x7feb352dU;x^=x>>15;x*=0x846ca68bU;return x^(x>>16);}
 /// <summary>
 /// Keeps the low 24 bits of the hash and divides by 2^24, giving a value in [0,1).
 /// </summary>
 public static double Random(uint key){return (Hash(key)&0xffffff)/16777216.0;}
 public static void FaceDirection(int face,double u,double v,out double x,out double y,out double z)
 {switch(face){case 0:x=1;y=-v;z=-u;break;case 1:x=-1;y=-v;z=u;break;case 2:x=u;y=1;z=v;break;case 3:x=u;y=-1;z=-v;break;case 4:x=u;y=-v;z=1;break;default:x=-u;y=-v;z=-1;break;}
  double n=Math.Sqrt(x*x+y*y+z*z);x/=n;y/=n;z/=n;}
 /// <summary>
 /// Inverse of FaceDirection: the largest absolute axis picks the face, ties favour x then y;
 /// (1,0,0) gives face 0 with u and v both 0.
 /// </summary>
 public static void Project(double x,double y,double z,out int face,out double u,out double v)
 {double ax=Math.Abs(x),ay=Math.Abs(y),az=Math.Abs(z);
  if(ax>=ay&&ax>=az){face=x>=0?0:1;u=(x>=0?-z:z)/ax;v=-y/ax;}
  else if(ay>=az){face=y>=0?2:3;u=x/ay;v=(y>=0?z:-z)/ay;}
  else{face=z>=0?4:5;u=(z>=0?x:-x)/az;v=-y/az;}}
 public static bool Meteor(double worldSeconds,double perMinute,int seed,out long slot,out double age)
 {return Astronomy.Meteor(worldSeconds,perMinute,seed,out slot,out age);}
 /// <summary>
 /// Dot product of (x,z) with (sin a, -cos a) for the phase angle a, with negative results clamped
 /// to 0.
 /// </summary>
 public static double MoonLight(double x,double z,double phase){double a=phase*Math.PI*2;return Math.Max(0,x*Math.Sin(a)-z*Math.Cos(a));}
 /// <summary>
 /// Entries are trimmed and compared case-insensitively; a null list or empty entries never match.
 /// </summary>
 public static bool Excluded(string name,string csv){foreach(string x in (csv??"").Split(',')) if(x.Trim().Length>0&&string.Equals(name,x.Trim(),StringComparison.OrdinalIgnoreCase))return true;return false;}
}
}

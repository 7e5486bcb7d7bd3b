/*
 * Maps quality names and blend values to sky sizes, curves and refresh rates. Names are compared
 * exactly, and any unmatched name, "Balanced" included, falls to the middle default.
 */
using System;
namespace AstralSkies {
internal static class SolarLunar {
 public static readonly string[] Qualities=new string[]{"Performance","Balanced","High","Ultra","Ultra45","Ultra60","Ultra90"};
 /// <summary>
 /// phase picks a point on the unit circle in the x-y plane; fraction is shifted by a half, so 0.5
 /// passes an angle of 0.
 /// </summary>
 public static Astronomy.Vector Direction(double fraction,double phase,double latitude){var angle=2.0*Math.PI*SkyMath.Fraction(phase);return Astronomy.Horizontal(new Astronomy.Vector(Math.Cos(angle),Math.Sin(angle),0),latitude,2.0*Math.PI*(SkyMath.Fraction(fraction)-0.5));}
 /// <summary>
 /// Moves phase linearly toward 0.5 by the clamped blend; for example, phase 0.1 with blend 0.5
 /// gives 0.3.
 /// </summary>
 public static double BloodPhase(double phase,double blend){return phase+(0.5-phase)*SkyMath.Clamp(blend,0,1);}
 /// <summary>
 /// Horizon rises from 0 at altitude -0.015 to 1 at 0.055 along a smoothstep curve.
 /// </summary>
 public static double Horizon(double altitude){return Smooth((altitude+0.015)/0.07);}public static double Smooth(double t){t=SkyMath.Clamp(t,0,1);return t*t*(3-2*t);}
 /// <summary>
 /// Within each 120-unit cycle the envelope rises over the first 8, stays at 1 until 30 and reaches
 /// 0 at 40.
 /// </summary>
 public static double ShowerEnvelope(double start){double age;if(!CelestialDetail.Shower(start,out age))return 0;var phase=start%120;return Smooth(phase/8)*Smooth((40-phase)/10);}
 public static double MoonDiameter(double sun,double independent,double ratio,bool linked){return SkyMath.Clamp(linked?sun*ratio:independent,1,15);}
 public static bool UltraDetail(string quality){return quality=="Ultra"||quality=="Ultra45"||quality=="Ultra60"||quality=="Ultra90";}
 public static double RaidDiameter(double normal,double raid,double blend){return normal+(raid-normal)*Smooth(blend);}
 /// <summary>
 /// Rises toward 1 without reaching it; strength 1 gives about 0.123.
 /// </summary>
 public static double HaloOpacity(double strength){return 0.14*strength/(1+0.14*strength);}
 public static int StarSegments(string quality){return quality=="Performance"?8:quality=="High"?16:quality=="Ultra"?24:quality=="Ultra45"?28:quality=="Ultra60"?32:quality=="Ultra90"?40:12;}
 public static int GalaxyColumns(string quality){return quality=="Performance"?160:quality=="High"?480:UltraDetail(quality)?640:320;}public static int GalaxyRows(string quality){return quality=="Performance"?16:quality=="High"?32:UltraDetail(quality)?48:24;}
 public static int CubeSize(string quality){return quality=="Performance"?512:quality=="High"?2048:UltraDetail(quality)?4096:1024;}
 public static int Refresh(string quality){return quality=="Performance"?10:quality=="High"?20:quality=="Ultra"?30:quality=="Ultra45"?45:quality=="Ultra60"?60:quality=="Ultra90"?90:15;}
 public static int MoonPixels(string quality){return quality=="Performance"?512:quality=="High"||UltraDetail(quality)?2048:1024;}
 /// <summary>
 /// Six faces times pixels squared times 8 bytes; 1024 gives 48 MiB.
 /// </summary>
 public static double CubeMiB(int pixels){return 6.0*pixels*pixels*8/1048576.0;}
}}

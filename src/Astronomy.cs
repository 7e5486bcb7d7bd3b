/*
 * Estimates positions of six bodies from a table of orbital elements and per-century rates, then
 * converts them to equatorial and local horizon vectors and derives brightness values and a meteor
 * schedule. Heliocentric is the core: Geocentric, SiderealAngle and PlanetMagnitude all call it
 * with body 2 as the reference. Meteor and NextMeteor share one period and seed offset.
 */
using System;

namespace AstralSkies;

public static class Astronomy
{
    public struct Vector
    {
        public double x,y,z;
        public Vector(double x,double y,double z){this.x=x;this.y=y;this.z=z;}
        public double Length => Math.Sqrt(x*x+y*y+z*z);
        public static Vector operator-(Vector a, Vector b)=>new Vector(a.x-b.x,a.y-b.y,a.z-b.z);
    }
    /// <summary>
    /// One row per body, 0 to 5; columns 6 to 11 are per-century rates added to columns 0 to 5.
    /// </summary>
    static readonly double[,] elements={{.38709843,.20563661,7.00559432,252.25166724,77.45771895,48.33961819,0,2.123e-05,-.00590158,149472.67486623,.15940013,-.12214182},{.72332102,.00676399,3.39777545,181.9797085,131.76755713,76.67261496,-2.6e-07,-5.107e-05,.00043494,58517.8156026,.05679648,-.27274174},{1.00000018,.01673163,-.00054346,100.46691572,102.93005885,-5.11260389,-3e-08,-3.661e-05,-.01337178,35999.37306329,.3179526,-.24123856},{1.52371243,.09336511,1.85181869,-4.56813164,-23.91744784,49.71320984,9.7e-07,9.149e-05,-.00724757,19140.29934243,.45223625,-.26852431},{5.20248019,.0485359,1.29861416,34.33479152,14.27495244,100.29282654,-2.864e-05,-.00018026,-.00322699,3034.90371757,.18199196,.13024619},{9.54149883,.05550825,2.49424102,50.07571329,92.86136063,113.63998702,-3.065e-05,-.00032044,.00451969,1222.11494724,.54179478,-.25015002}};
    public const double Rad=Math.PI/180;
    /// <summary>
    /// Takes Newton steps on mean = E − e·sin E, starting from the mean anomaly wrapped into −π..π.
    /// It stops after 16 steps or once a step is under 1e-12. With e = 0 the first correction is
    /// zero, so the wrapped mean is returned.
    /// </summary>
    public static double EccentricAnomaly(double mean,double e){
        mean=Math.IEEERemainder(mean,2*Math.PI); var estimate=mean;
        for(int i=0;i<16;i++){double correction=(estimate-e*Math.Sin(estimate)-mean)/(1-e*Math.Cos(estimate));estimate-=correction;if(Math.Abs(correction)<1e-12)break;}
        return estimate;
    }
    /// <summary>
    /// The day limits keep t between −50 and 10 centuries.
    /// </summary>
    public static Vector Heliocentric(int body,double days){if(body<0||body>5||double.IsNaN(days)||days<-1826250||days>365250)throw new ArgumentOutOfRangeException();double t=days/36525;
        // The fourth column minus the perihelion term gives the mean anomaly in degrees. perihelion
        // is divided back out of radians for that subtraction.
        double semi=elements[body,0]+t*elements[body,6],ecc=elements[body,1]+t*elements[body,7],incl=(elements[body,2]+t*elements[body,8])*Rad,perihelion=(elements[body,4]+t*elements[body,10])*Rad,node=(elements[body,5]+t*elements[body,11])*Rad,mean=elements[body,3]+t*elements[body,9]-perihelion/Rad;
        if(body==4)mean+= -.00012452*t*t+.0606406*Math.Cos(38.35125*t*Rad)-.35635438*Math.Sin(38.35125*t*Rad);
        if(body==5)mean+=.00025899*t*t-.13434469*Math.Cos(38.35125*t*Rad)+.87320147*Math.Sin(38.35125*t*Rad);
        // planeX and planeY lie in the orbit plane with x toward perihelion; the return rotates
        // them by perihelion-minus-node, inclination and node.
        var eccentric=EccentricAnomaly(mean*Rad,ecc);var planeX=semi*(Math.Cos(eccentric)-ecc);var planeY=semi*Math.Sqrt(1-ecc*ecc)*Math.Sin(eccentric);
        var argument=perihelion-node;double cx=Math.Cos(argument),sx=Math.Sin(argument),co=Math.Cos(node),so=Math.Sin(node),ci=Math.Cos(incl),si=Math.Sin(incl);
        return new Vector((cx*co-sx*so*ci)*planeX+(-sx*co-cx*so*ci)*planeY,(cx*so+sx*co*ci)*planeX+(-sx*so+cx*co*ci)*planeY,sx*si*planeX+cx*si*planeY);}
    const double Eps=0.4090926102968565;
    public static Vector Equatorial(Vector ecliptic){double c=Math.Cos(Eps),s=Math.Sin(Eps);return new Vector(ecliptic.x,c*ecliptic.y-s*ecliptic.z,s*ecliptic.y+c*ecliptic.z);}
    public static Vector Geocentric(int body,double days)=>Equatorial(Heliocentric(body,days)-Heliocentric(2,days));
    /// <summary>
    /// Beyond 365250 days, a fixed linear rate is used instead. This avoids calling Heliocentric,
    /// which throws past that bound. Days count from midnight (day fraction 0.5 is noon), and the
    /// rate's .78 turns hold at noon, so it is taken half a day later.
    /// </summary>
    public static double SiderealAngle(double days){if(days>365250)return Math.PI*2*SkyMath.Fraction((days-.5)*1.0027379+.78);var sun=Heliocentric(2,days);var e=Equatorial(new Vector(-sun.x,-sun.y,-sun.z));return Math.Atan2(e.y,e.x)+2*Math.PI*(SkyMath.Fraction(days)-.5);}
    /// <summary>
    /// latitude is in degrees and sidereal in radians. The result's y is the zenith component: at
    /// latitude 90 it equals v.z.
    /// </summary>
    public static Vector Horizontal(Vector v,double latitude,double sidereal){double co=Math.Cos(sidereal),s=Math.Sin(sidereal),p=Math.Sin(latitude*Rad),l=Math.Cos(latitude*Rad),x1=co*v.x+s*v.y;return new Vector(-s*v.x+co*v.y,l*x1+p*v.z,-p*x1+l*v.z);}
    /// <summary>
    /// alpha is the angle at the planet between the sun and body 2. The clamp guards Acos against
    /// rounding past ±1, and the .001 phase floor keeps the logarithm finite.
    /// </summary>
    public static double PlanetMagnitude(int body,double days){var p=Heliocentric(body,days);var e=Heliocentric(2,days);var d=p-e;var rp=p.Length;var re=d.Length;var alpha=Math.Acos(SkyMath.Clamp((p.x*d.x+p.y*d.y+p.z*d.z)/(rp*re),-1,1));var phase=Math.Max(.001,(Math.Sin(alpha)+(Math.PI-alpha)*Math.Cos(alpha))/Math.PI);double h=body==4?-9.4:body==3?-1.52:body==1?-4.4:body==0?-.42:-8.88;return h+5*Math.Log10(rp*re)-2.5*Math.Log10(phase);}
    public static double StellarFlux(double magnitude)=>Math.Pow(10,-.18*(magnitude+1.46));
    /// <summary>
    /// Magnitude 1 or brighter is untouched; strength and illumination of 1 at magnitude 6 give
    /// exp(−2.1), about 0.12.
    /// </summary>
    public static double MoonWashout(double magnitude,double illumination,double strength)=>Math.Exp(-SkyMath.Clamp(strength,0,1)*SkyMath.Clamp(illumination,0,1)*Math.Max(0,magnitude-1)*.42);
    public static double MeteorDuration(long slot,int seed)=>1.4+1.2*SkyMath.Random(unchecked((uint)slot+(uint)seed+91));
    public static bool Meteor(double seconds,double rate,int seed,out long slot,out double age){
        slot=0;age=0; if(rate<=0||seconds<0||double.IsNaN(seconds)||double.IsInfinity(seconds)||double.IsNaN(rate)||double.IsInfinity(rate))return false;
        // rate is per minute and clamped, so period spans 5 to 1200 seconds. With period 10 and
        // offset 3, second 25 is slot 2 at age 2.
        double period=60/SkyMath.Clamp(rate,.05,12),offset=SkyMath.Random(unchecked((uint)seed))*.6*period;
        slot=(long)Math.Floor((seconds-offset)/period);age=seconds-offset-slot*period;
        return age>=0&&age<MeteorDuration(slot,seed);
    }
    /// <summary>
    /// Uses the same period and offset as Meteor; exactly at a slot start it returns a full period,
    /// not zero. Period 10, offset 3 and second 25 give 8.
    /// </summary>
    public static double NextMeteor(double seconds,double rate,int seed){if(rate<=0||seconds<0||double.IsNaN(seconds)||double.IsInfinity(seconds)||double.IsNaN(rate)||double.IsInfinity(rate))return double.PositiveInfinity;double p=60/SkyMath.Clamp(rate,.05,12),o=SkyMath.Random(unchecked((uint)seed))*.6*p;return p-(seconds-o-Math.Floor((seconds-o)/p)*p);}
}

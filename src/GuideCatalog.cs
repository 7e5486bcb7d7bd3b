/*
 * Holds the data for drawing constellation guide figures, plus helpers for naming stars and for
 * aiming at figures. Figures lists each figure as paths of HR numbers. The static constructor
 * flattens it once into Paths, PathGroups and Members, which share index order with the name
 * arrays and Keys. StarLabel and StarConstellationKey map a star to a display name and to the key
 * of the figure it belongs to, using StarGuide's search of Members. ClosestOnArc finds the nearest
 * point of a great-circle arc to an aim direction. Focus turns a per-tick aimed figure index into
 * a delayed fade-in and fade-out strength.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static AstralSkies.Astronomy;

namespace AstralSkies
{
    // Constellation figures as paths of Yale Bright Star Catalog (HR) numbers, with their display names.
    // The Summer Triangle is an asterism and stays last.
    internal static class GuideCatalog
    {
        /// <summary>
        /// Index of the asterism. It is kept last so that StarGuide can search only the figures
        /// below it and Visible can hide it unless asked.
        /// </summary>
        public const int SummerTriangle = 14;

        /// <summary>
        /// Each figure is a list of paths, and each path is a polyline through consecutive HR
        /// numbers. A closed outline repeats its first star, as Lyra's 7001, 7051, 7056, 7001 does.
        /// A star may sit in several figures, such as Vega in Lyra and in the Summer Triangle.
        /// </summary>
        public static readonly int[][][] Figures = new[]
        {
            new[] { new[] { 4301, 4295, 4554, 4660, 4301 }, new[] { 4660, 4905, 5054, 5191 } },
            new[] { new[] { 21, 168, 264, 403, 542 } },
            new[] { new[] { 2061, 1790, 1852, 1788, 1735, 1713 }, new[] { 1852, 1903, 1948, 2004 },
                    new[] { 1948, 2061 }, new[] { 2061, 1879, 1790 }, new[] { 2061, 2124, 2159, 2047 }, new[] { 2159, 2199, 2135 },
                    new[] { 1790, 1543 },
                    new[] { 1638, 1580, 1570, 1544, 1543, 1552, 1567, 1601 }, new[] { 1892, 1895, 1899 } },
            new[] { new[] { 7924, 7796, 7615, 7478, 7417 }, new[] { 7328, 7420, 7469, 7528, 7796, 7949, 8115 },
                    new[] { 7924, 8028, 8115 }, new[] { 7924, 7751, 7469 } },
            new[] { new[] { 424, 6789, 6322, 5903, 5563, 5735, 6116, 5903 } },
            new[] { new[] { 4434, 4787, 5291, 5744, 5986, 6132, 6396, 6596, 6920, 7310, 6688, 6705, 6536, 6555, 6688 },
                    new[] { 7310, 7582 }, new[] { 6920, 6927 } },
            new[] { new[] { 8162, 8238, 8974, 8694, 8571, 8465, 8494, 8316, 8162 }, new[] { 8238, 8694 },
                    new[] { 8162, 7957, 7850 } },
            new[] { new[] { 7001, 7051, 7056, 7001 }, new[] { 7056, 7139, 7178, 7106, 7056 } },
            new[] { new[] { 7602, 7557, 7525, 7429, 7377, 7235, 7176 }, new[] { 7377, 7570, 7710, 7447, 7236, 7377 } },
            new[] { new[] { 1791, 1409, 1389, 1373, 1380, 1346, 1412, 1457, 1910 },
                    new[] { 1346, 1239, 1038, 1251 }, new[] { 1038, 1030, 1101 } },
            new[] { new[] { 2891, 2697, 2473, 2286, 2216 }, new[] { 2473, 2343 }, new[] { 2697, 2540 },
                    new[] { 2697, 2821, 2905, 2985 },
                    new[] { 2990, 2905, 2777, 2650, 2421 }, new[] { 2777, 2763, 2484 } },
            new[] { new[] { 3982, 3975, 4057, 4031, 3905, 3873, 3975 }, new[] { 3905, 3731, 3773, 3873 },
                    new[] { 4057, 4357, 4534, 4359, 3975 }, new[] { 4357, 4359, 4399, 4386 }, new[] { 3982, 4133 } },
            new[] { new[] { 15, 8775, 8781, 39, 15 }, new[] { 8781, 8634, 8450, 8308 },
                    new[] { 8775, 8684, 8667, 8430, 8315 },
                    new[] { 8775, 8650, 8454 } },
            new[] { new[] { 15, 165, 337, 603 }, new[] { 165, 163, 215, 271 }, new[] { 165, 154, 337, 269, 226, 324, 335, 464 },
                    new[] { 154, 63, 8965, 8976, 8961 }, new[] { 8965, 8762 } },
            new[] { new[] { 7001, 7924, 7557, 7001 } }
        };

        // All paths of all figures in order, and for each figure the indices of its paths in that list.
        public static readonly int[][] Paths;
        public static readonly int[][] PathGroups;

        /// <summary>
        /// Display names in figure order, so French[g] and English[g] both label Figures[g].
        /// </summary>
        public static readonly string[] French =
        {
            "Grand Chariot", "Cassiopée", "Orion", "Cygne", "Petite Ourse", "Dragon", "Céphée", "Lyre", "Aigle", "Taureau",
            "Gémeaux", "Lion", "Pégase", "Andromède", "Triangle d’été"
        };

        public static readonly string[] English =
        {
            "Big Dipper", "Cassiopeia", "Orion", "Cygnus", "Ursa Minor", "Draco", "Cepheus", "Lyra", "Aquila", "Taurus",
            "Gemini", "Leo", "Pegasus", "Andromeda", "Summer Triangle"
        };

        /// <summary>
        /// Star names keyed by HR number, read by StarLabel. It also holds stars in no figure, such
        /// as Sirius (2491), for which StarGuide gives -1.
        /// </summary>
        public static readonly Dictionary<int, string> StarNames = new Dictionary<int, string>
        {
            { 15, "Alpheratz" }, { 21, "Caph" }, { 39, "Algenib" }, { 63, "Theta Andromedae" }, { 154, "Pi Andromedae" },
            { 163, "Epsilon Andromedae" }, { 165, "Delta Andromedae" }, { 168, "Schedar" }, { 215, "Zeta Andromedae" },
            { 226, "Nu Andromedae" }, { 264, "Navi" }, { 269, "Mu Andromedae" }, { 271, "Eta Andromedae" }, { 324, "41 Andromedae" },
            { 335, "Phi Andromedae" }, { 337, "Mirach" }, { 403, "Ruchbah" }, { 424, "Polaris" }, { 464, "51 Andromedae" },
            { 542, "Segin" }, { 603, "Almach" }, { 1030, "Omicron Tauri" }, { 1038, "Xi Tauri" }, { 1101, "10 Tauri" },
            { 1239, "Lambda Tauri" }, { 1251, "Nu Tauri" }, { 1346, "Gamma Tauri" }, { 1373, "Delta 1 Tauri" }, { 1380, "Delta 2 Tauri" },
            { 1389, "Delta 3 Tauri" }, { 1409, "Epsilon Tauri" }, { 1412, "Theta 2 Tauri" }, { 1457, "Aldebaran (α Tauri)" },
            { 1543, "Pi 3 Orionis" }, { 1544, "Pi 2 Orionis" }, { 1552, "Pi 4 Orionis" }, { 1567, "Pi 5 Orionis" }, { 1570, "Pi 1 Orionis" },
            { 1580, "Omicron 2 Orionis" }, { 1601, "Pi 6 Orionis" }, { 1638, "11 Orionis" }, { 1713, "Rigel (β Orionis)" },
            { 1735, "Tau Orionis" }, { 1788, "Eta Orionis" }, { 1790, "Bellatrix (γ Orionis)" }, { 1791, "Elnath" }, { 1852, "Mintaka (δ Orionis)" },
            { 1879, "Meissa" }, { 1892, "42 Orionis" }, { 1895, "Theta 1 Orionis" }, { 1899, "Iota Orionis" }, { 1903, "Alnilam (ε Orionis)" },
            { 1910, "Zeta Tauri" }, { 1948, "Alnitak (ζ Orionis)" }, { 2004, "Saiph (κ Orionis)" }, { 2047, "Chi 1 Orionis" },
            { 2061, "Betelgeuse (α Orionis)" }, { 2124, "Mu Orionis" }, { 2135, "Chi 2 Orionis" }, { 2159, "Nu Orionis" }, { 2199, "Xi Orionis" },
            { 2216, "Eta Geminorum" }, { 2286, "Mu Geminorum" }, { 2326, "Canopus" }, { 2343, "Nu Geminorum" }, { 2421, "Alhena" },
            { 2473, "Epsilon Geminorum" }, { 2484, "Xi Geminorum" }, { 2491, "Sirius" }, { 2540, "Theta Geminorum" }, { 2650, "Zeta Geminorum" },
            { 2697, "Tau Geminorum" }, { 2763, "Lambda Geminorum" }, { 2777, "Delta Geminorum" }, { 2821, "Iota Geminorum" }, { 2891, "Castor" },
            { 2905, "Upsilon Geminorum" }, { 2985, "Kappa Geminorum" }, { 2990, "Pollux" }, { 3731, "Kappa Leonis" }, { 3773, "Lambda Leonis" },
            { 3873, "Epsilon Leonis" }, { 3905, "Mu Leonis" }, { 3975, "Eta Leonis" }, { 3982, "Regulus" }, { 4031, "Zeta Leonis" },
            { 4057, "Algieba" }, { 4133, "Rho Leonis" }, { 4295, "Merak" }, { 4301, "Dubhe" }, { 4357, "Delta Leonis" },
            { 4359, "Theta Leonis" }, { 4386, "Sigma Leonis" }, { 4399, "Iota Leonis" }, { 4434, "Lambda Draconis" }, { 4534, "Denebola" },
            { 4554, "Phecda" }, { 4660, "Megrez" }, { 4787, "Kappa Draconis" }, { 4905, "Alioth" }, { 5054, "Mizar" }, { 5191, "Alkaid" },
            { 5291, "Thuban" }, { 5340, "Arcturus" }, { 5563, "Kochab" }, { 5735, "Pherkad" }, { 5744, "Iota Draconis" }, { 5903, "Zeta Ursae Minoris" }, { 5986, "Theta Draconis" },
            { 6116, "Eta Ursae Minoris" }, { 6132, "Eta Draconis" }, { 6322, "Epsilon Ursae Minoris" }, { 6396, "Zeta Draconis" }, { 6536, "Rastaban" },
            { 6555, "Nu 2 Draconis" }, { 6596, "Omega Draconis" },
            { 6688, "Xi Draconis" }, { 6705, "Eltanin" }, { 6789, "Delta Ursae Minoris" }, { 6920, "Phi Draconis" }, { 6927, "Chi Draconis" }, { 7001, "Vega" },
            { 7051, "Epsilon 1 Lyrae" }, { 7056, "Zeta 1 Lyrae" }, { 7106, "Sheliak" }, { 7139, "Delta 2 Lyrae" }, { 7176, "Epsilon Aquilae" },
            { 7178, "Sulafat" }, { 7235, "Zeta Aquilae" }, { 7236, "Lambda Aquilae" }, { 7310, "Delta Draconis" }, { 7328, "Kappa Cygni" },
            { 7377, "Delta Aquilae" }, { 7417, "Albireo" }, { 7420, "Iota 2 Cygni" }, { 7429, "Mu Aquilae" }, { 7447, "Iota Aquilae" },
            { 7469, "Theta Cygni" }, { 7478, "Phi Cygni" }, { 7525, "Gamma Aquilae" }, { 7528, "Delta Cygni" }, { 7557, "Altair" }, { 7570, "Eta Aquilae" }, { 7582, "Epsilon Draconis" }, { 7602, "Beta Aquilae" },
            { 7615, "Eta Cygni" }, { 7710, "Theta Aquilae" }, { 7751, "32 Cygni" }, { 7796, "Sadr" }, { 7850, "Theta Cephei" }, { 7924, "Deneb" },
            { 7949, "Epsilon Cygni" }, { 7957, "Eta Cephei" }, { 8028, "Nu Cygni" }, { 8115, "Zeta Cygni" }, { 8162, "Alderamin" }, { 8238, "Alfirk" },
            { 8308, "Enif" }, { 8315, "Kappa Pegasi" }, { 8316, "Mu Cephei" }, { 8430, "Iota Pegasi" }, { 8450, "Theta Pegasi" }, { 8454, "Pi 2 Pegasi" },
            { 8465, "Zeta Cephei" }, { 8494, "Epsilon Cephei" }, { 8571, "Delta Cephei" }, { 8634, "Zeta Pegasi" }, { 8650, "Eta Pegasi" }, { 8667, "Lambda Pegasi" },
            { 8684, "Mu Pegasi" }, { 8694, "Iota Cephei" }, { 8762, "Omicron Andromedae" }, { 8775, "Scheat" }, { 8781, "Markab" }, { 8961, "Lambda Andromedae" },
            { 8965, "Iota Andromedae" }, { 8974, "Errai" }, { 8976, "Kappa Andromedae" }
        };

        /// <summary>
        /// Localization keys in figure order. StarConstellationKey uses them for every figure
        /// except figure 0.
        /// </summary>
        public static readonly string[] Keys =
        {
            "as_constellation_big_dipper", "as_constellation_cassiopeia", "as_constellation_orion", "as_constellation_cygnus", "as_constellation_ursa_minor",
            "as_constellation_draco", "as_constellation_cepheus", "as_constellation_lyra", "as_constellation_aquila", "as_constellation_taurus",
            "as_constellation_gemini", "as_constellation_leo", "as_constellation_pegasus", "as_constellation_andromeda", "as_constellation_summer_triangle"
        };

        /// <summary>
        /// When french is set, eight well-known stars get a French spelling. Every other star falls
        /// back to its StarNames entry. An HR number missing from StarNames makes the dictionary
        /// indexer throw KeyNotFoundException.
        /// </summary>
        public static string StarLabel(int hr, bool french)
        {
            if (french)
            {
                switch (hr)
                {
                    case 424: return "Polaire"; case 7001: return "Véga"; case 7557: return "Altaïr"; case 2061: return "Bételgeuse";
                    case 1457: return "Aldébaran"; case 7417: return "Albiréo"; case 3982: return "Régulus"; case 4534: return "Dénébola";
                }
            }
            return StarNames[hr];
        }

        // The distinct stars of each figure, in first-visit order.
        public static readonly int[][] Members;

        /// <summary>
        /// Runs after the field initializers, so Figures is already filled. Each path's position in
        /// the flat list is recorded as it is added. For example, the Big Dipper's two paths become
        /// Paths[0] and Paths[1], so PathGroups[0] is {0, 1}, and Cassiopeia's single path becomes
        /// Paths[2], so PathGroups[1] is {2}.
        /// </summary>
        static GuideCatalog()
        {
            var paths = new List<int[]>();
            Members = new int[Figures.Length][];
            PathGroups = new int[Figures.Length][];
            for (int g = 0; g < Figures.Length; g++)
            {
                var members = new List<int>();
                var seen = new HashSet<int>();
                var groups = new List<int>();
                foreach (int[] path in Figures[g])
                {
                    groups.Add(paths.Count);
                    paths.Add(path);
                    // seen is reset for each figure, so a star repeated to close an outline or
                    // shared at a junction is listed once. The Big Dipper yields seven members
                    // from its nine path entries.
                    foreach (int hr in path) if (seen.Add(hr)) members.Add(hr);
                }
                Members[g] = members.ToArray();
                PathGroups[g] = groups.ToArray();
            }
            Paths = paths.ToArray();
        }

        /// <summary>
        /// True only for an index inside Figures, and true for the Summer Triangle only when
        /// triangle is set.
        /// </summary>
        public static bool Visible(int index, bool triangle)
        {
            return index >= 0 && index < Figures.Length && (index != SummerTriangle || triangle);
        }

        /// <summary>
        /// Returns the lowest-index ordinary figure whose Members contain hr. The linear scan stops
        /// before SummerTriangle, so Vega (7001) maps to Lyra (7). A result of -1 means the star is
        /// in no figure.
        /// </summary>
        internal static int StarGuide(int hr)
        {
            // Alpheratz (15) is in both Pegasus (12) and Andromeda (13). The scan would reach
            // Pegasus first, so Andromeda is returned directly.
            if (hr == 15) return 13;
            for (int g = 0; g < SummerTriangle; g++) foreach (int h in Members[g]) if (h == hr) return g;
            return -1;
        }

        internal static string StarConstellationKey(int hr)
        {
            int g = StarGuide(hr);
            if (g < 0) return null;
            // Figure 0 reports the Ursa Major key instead of Keys[0]. Null means the star belongs
            // to no figure.
            return g == 0 ? "as_constellation_ursa_major" : Keys[g];
        }

        // The point of the great-circle arc from start to end nearest the aim direction.
        public static Vector ClosestOnArc(Vector aim, Vector start, Vector end)
        {
            start = Unit(start); end = Unit(end); aim = Unit(aim);
            // normal is perpendicular to the plane of the great circle. lengthSquared is its squared
            // length, which is the squared sine of the angle between start and end.
            Vector normal = Cross(start, end);
            double lengthSquared = Dot(normal, normal);
            // When start and end are nearly equal or opposite (sine below 1e-6), they define no
            // usable plane. The endpoint with the larger cosine to aim, which is the angularly
            // nearer one, is returned instead.
            if (lengthSquared < 1e-12) return Dot(aim, start) >= Dot(aim, end) ? start : end;
            // Removing aim's component along normal projects aim onto that plane. Dividing by lengthSquared
            // allows for normal not having unit length.
            double multiplier = Dot(aim, normal) / lengthSquared;
            // If aim lies along normal, the projection is zero and Unit returns the zero vector,
            // which the length test on the next line rejects.
            Vector projected = Unit(new Vector(aim.x - normal.x * multiplier, aim.y - normal.y * multiplier, aim.z - normal.z * multiplier));
            // The two cross-product checks keep projected only when it lies between start and end
            // on the shorter arc, with a small tolerance so that the endpoints count. For start
            // (1,0,0), end (0,1,0) and aim (1,1,1), normal is (0,0,1) and projected is
            // (0.707,0.707,0). Both checks give 0.707, so that point is returned.
            if (projected.Length > 0.5 && Dot(Cross(start, projected), normal) >= -1e-10 && Dot(Cross(projected, end), normal) >= -1e-10) return projected;
            return Dot(aim, start) >= Dot(aim, end) ? start : end;
        }
        static double Dot(Vector a, Vector b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        static Vector Cross(Vector a, Vector b) { return new Vector(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
        /// <summary>
        /// Vectors shorter than 1e-12 become default(Vector) rather than being divided by a
        /// near-zero length.
        /// </summary>
        static Vector Unit(Vector v) { double n = v.Length; return n > 1e-12 ? new Vector(v.x / n, v.y / n, v.z / n) : default(Vector); }

        // Dwell and fade for the focused figure.
        internal sealed class Focus
        {
            /// <summary>
            /// Index keeps the last focused figure throughout its fade-out, so a caller can still
            /// draw it while Strength falls.
            /// </summary>
            public int Index { get; private set; } = -1;
            public float Strength { get; private set; }
            /// <summary>
            /// since is when the current figure was first aimed at, and lastSeen is the last tick
            /// that aimed at it. lastNow is the previous tick time, used to detect a clock running
            /// backward.
            /// </summary>
            double since, lastSeen, lastNow;

            public void Reset() { Index = -1; Strength = 0f; since = lastSeen = lastNow = 0; }

            /// <summary>
            /// Default timing is one second of dwell, no hold and a 0.35-second fade. Because hold
            /// is zero, losing aim resets at once.
            /// </summary>
            public void Tick(int index, double now) { Tick(index, now, 1.0, 0.0, 0.35); }

            public void Tick(int index, double now, double dwell, double hold, double fade)
            {
                // A non-finite or earlier time resets everything and restarts timing from now, so
                // no negative interval is ever computed.
                if (double.IsNaN(now) || double.IsInfinity(now) || now < lastNow) { Reset(); lastNow = now; return; }
                lastNow = now;
                if (index < 0 || index >= Figures.Length)
                {
                    // Resets when nothing was focused, when there is no hold, or once hold plus
                    // fade has passed since the figure was last aimed at.
                    if (Index < 0 || hold <= 0 || now - lastSeen >= hold + fade) { Reset(); return; }
                    // During the hold the fade term is at least 1, so Strength keeps its value.
                    // After the hold it falls linearly, and Math.Min stops it rising if it was
                    // still fading in. With hold 0.5 and fade 0.35, at 0.675 s after the last aim
                    // the term is 1 - 0.175/0.35 = 0.5.
                    Strength = Math.Min(Strength, (float)SkyMath.Clamp(1 - (now - lastSeen - hold) / Math.Max(0.01, fade), 0, 1));
                    return;
                }
                // Only a change of figure restarts since. Returning to the same figure during its
                // fade keeps the old since, so Strength recovers at once instead of waiting
                // through the dwell again.
                if (index != Index) { Index = index; since = now; Strength = 0f; }
                lastSeen = now;
                // Strength stays 0 for dwell seconds, then ramps to 1 over fade seconds. With the
                // defaults it is 0.5 at 1.175 s and 1 at 1.35 s after focus began. Math.Max keeps
                // a zero fade from dividing by zero.
                Strength = (float)SkyMath.Clamp((now - since - dwell) / Math.Max(0.01, fade), 0, 1);
            }
        }
    }
}

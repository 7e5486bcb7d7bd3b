/*
 * Supplies menu fonts that can draw the active translation, a fixed settings preset turned into a
 * text snapshot, and horizon processing for sky meshes. MenuFonts.Resolve picks, per language, a
 * font holding every probe glyph, trying the caller's font, then loaded fonts, then installed OS
 * fonts, and caches the result or backs off for five seconds. HorizonField keeps copies of
 * captured meshes; each frame BeginFrame records the up direction in mesh space, and Prepare dims
 * vertex colours by altitude and clips triangles at the horizon, uploading only buffer parts that
 * changed. Static meshes use bounding-box trees with cached node states so whole regions above or
 * below the horizon skip per-vertex work; dynamic meshes are reprocessed in full.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Rendering;

namespace AstralSkies
{
    /// <summary>
    /// Per-language font cache shared by all callers; Dispose destroys the fonts it created and
    /// resets every cache.
    /// </summary>
    internal static class MenuFonts
    {
        /// <summary>
        /// Receives the missing-font warning; when null the warning is skipped.
        /// </summary>
        internal static Action<string> Warn;
        /// <summary>
        /// Entries whose font was destroyed fail the bool check in Resolve and are replaced by a
        /// new search.
        /// </summary>
        private static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();
        /// <summary>
        /// Earliest unscaledTime at which a failed language may be searched again; until then
        /// Resolve returns the caller's fallback.
        /// </summary>
        private static readonly Dictionary<string, float> retryAfter = new Dictionary<string, float>();
        /// <summary>
        /// Limits the warning to once per language until Dispose.
        /// </summary>
        private static readonly HashSet<string> warned = new HashSet<string>();
        private static readonly List<Font> owned = new List<Font>();
        /// <summary>
        /// Sample glyphs a font must contain; languages other than the two listed share the
        /// accented Latin sample.
        /// </summary>
        private static string Probe(string language)
        {
            switch (language)
            {
                case "Chinese": return "中文天空星座月亮银河日食蚀αβγδε"; // CJK + Greek
                case "Russian": return "ЯяЖжЁёЙйДдЮюЫыαβγδε";
                default: return "éèêàùçœÉ";
            }
        }
        /// <summary>
        /// Unity's bool conversion makes a null or destroyed font unsupported; otherwise every
        /// probe character must be present.
        /// </summary>
        private static bool Supports(Font font, string language) => font && Probe(language).All(font.HasCharacter);
        internal static Font Resolve(Font fallback)
        {
            string language = Translations.Language;
            if (fonts.TryGetValue(language, out Font cached) && cached) return cached;
            // Inside the back-off window no search runs, so the scans below don't repeat on every
            // GUI call.
            if (retryAfter.TryGetValue(language, out float retry) && Time.unscaledTime < retry) return fallback;
            // The caller's own font wins when it covers the probe, and is cached for the language.
            if (Supports(fallback, language)) return fonts[language] = fallback;

            // Next, every font already loaded in memory is tried, in the order Unity returns them.
            Font replacement = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(font => Supports(font, language));
            if (!replacement)
            {
                // OS fallback names in order of preference; only names reported as installed,
                // compared ignoring case, are tried.
                string[] candidates = language == "Chinese"
                    ? new[] { "Microsoft YaHei UI", "Microsoft YaHei", "Noto Sans CJK SC", "Noto Sans SC", "PingFang SC", "WenQuanYi Zen Hei", "SimHei", "SimSun", "Arial Unicode MS" }
                    : new[] { "Arial", "Segoe UI", "Noto Sans", "DejaVu Sans", "Liberation Sans" };
                string[] installed = Font.GetOSInstalledFontNames();
                foreach (string name in candidates.Where(name => installed.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))))
                {
                    // A created font that still lacks a probe glyph is destroyed at once rather
                    // than kept.
                    Font dynamic = Font.CreateDynamicFontFromOSFont(name, 16);
                    if (Supports(dynamic, language))
                    {
                        // HideAndDontSave keeps the font across scene loads and out of saved data,
                        // so only Dispose destroys it.
                        dynamic.hideFlags = HideFlags.HideAndDontSave;
                        dynamic.name = "AstralSkies " + language + " font";
                        owned.Add(dynamic);
                        replacement = dynamic;
                        break;
                    }
                    if (dynamic) UnityEngine.Object.Destroy(dynamic);
                }
            }
            // On failure nothing is cached; e.g. a failure at time 12 blocks new searches until
            // time 17.
            if (replacement) fonts[language] = replacement;
            else
            {
                retryAfter[language] = Time.unscaledTime + 5f;
                if (warned.Add(language)) Warn?.Invoke("No UI font covers " + language + " glyphs. Install Noto Sans / Noto Sans CJK SC and reopen the menu. Game language selection is unchanged.");
            }
            // Can return null when the fallback was null and nothing was found; both Apply
            // overloads check for that.
            return replacement ? replacement : fallback;
        }
        /// <summary>
        /// Sets the font on the skin and seven of its built-in styles; other styles in the skin
        /// keep theirs.
        /// </summary>
        internal static void Apply(GUISkin skin)
        {
            Font font = Resolve(skin.font);
            if (!font) return;
            skin.font = font;
            foreach (GUIStyle style in new[] { skin.label, skin.button, skin.box, skin.window, skin.toggle, skin.textField, skin.textArea })
                style.font = font;
        }
        internal static void Apply(GUIStyle style)
        {
            // A style without its own font is resolved from the current GUI skin's font.
            Font font = Resolve(style.font ? style.font : GUI.skin.font);
            if (font) style.font = font;
        }
        /// <summary>
        /// After this the next Resolve searches again and may warn again.
        /// </summary>
        internal static void Dispose()
        {
            foreach (Font font in owned) if (font) UnityEngine.Object.Destroy(font);
            owned.Clear();
            fonts.Clear(); retryAfter.Clear(); warned.Clear();
        }
    }

    internal static class ImmersivePreset
    {
        /// <summary>
        /// Each row pairs a "section/key" path with the value as text.
        /// </summary>
        internal static readonly string[][] Values = new[]
        {
            new[]{"10 - Visual detail/DeepSky","true"},new[]{"10 - Visual detail/DeepSkyGain","1"},new[]{"10 - Visual detail/GalacticGlow","1.3"},new[]{"10 - Visual detail/GuideGain","0.7"},new[]{"10 - Visual detail/MeteorDensity","6"},new[]{"10 - Visual detail/MeteorGain","2"},new[]{"10 - Visual detail/MilkyWayPalette","Amethyst"},new[]{"10 - Visual detail/MoonGain","2"},new[]{"10 - Visual detail/PlanetColorStrength","1.5"},new[]{"10 - Visual detail/PlanetGain","3"},new[]{"10 - Visual detail/PlanetSize","1.1"},new[]{"10 - Visual detail/SkyGain","2.4"},new[]{"10 - Visual detail/StarSize","1"},new[]{"10 - Visual detail/TwilightLength","1.8"},
            new[]{"11 - Experience/CoherentSunMoon","true"},new[]{"11 - Experience/CopperAtmosphere","true"},new[]{"11 - Experience/CopperStrength","0.35"},new[]{"11 - Experience/DayRichness","0.4"},new[]{"11 - Experience/DaySky","true"},new[]{"11 - Experience/GuideAnchorsOnly","true"},new[]{"11 - Experience/GuideHighlight","true"},new[]{"11 - Experience/GuideIdleOpacity","0.25"},new[]{"11 - Experience/GuideNames","true"},new[]{"11 - Experience/IdentifyAtReticle","true"},new[]{"11 - Experience/SummerTriangle","true"},new[]{"11 - Experience/TwilightWarmth","1"},
            new[]{"12 - Discs/BloodMoonDiameter","30"},new[]{"12 - Discs/LinkMoonToSun","false"},new[]{"12 - Discs/MoonDiameter","15"},new[]{"12 - Discs/MoonSunRatio","1.1"},new[]{"12 - Discs/SunDiameter","6.2"},new[]{"12 - Discs/SunHalo","10.2"},
            new[]{"13 - Day sky/Brightness","0.6"},new[]{"13 - Day sky/Saturation","1"},
            new[]{"15 - Eclipses/Enabled","true"},new[]{"15 - Eclipses/SharedDiameter","10"},new[]{"15 - Eclipses/ShowNotice","true"},
            new[]{"16 - Galaxy/BackgroundStars","2"},new[]{"16 - Galaxy/Contrast","2.6"},new[]{"16 - Galaxy/ParticleStrength","2.5"},new[]{"16 - Galaxy/Particles","true"},new[]{"16 - Galaxy/Radiance","0.75"},new[]{"16 - Galaxy/Saturation","2.1"},new[]{"16 - Galaxy/Width","1.45"},
            new[]{"17 - Deep North/HueDegrees","85"},new[]{"17 - Deep North/Intensity","3"},new[]{"17 - Deep North/Preset","Custom"},new[]{"17 - Deep North/Saturation","2"},new[]{"17 - Deep North/ShowAurora","true"},
            new[]{"2 - Stars/Brightness","1.25"},new[]{"2 - Stars/ConstellationGuide","true"},new[]{"2 - Stars/Enabled","true"},new[]{"2 - Stars/MilkyWayStrength","0"},new[]{"2 - Stars/MoonWashout","0.8"},new[]{"2 - Stars/Scintillation","0.5"},
            new[]{"3 - Moon/Brightness","1"},new[]{"3 - Moon/Enabled","true"},
            new[]{"4 - Meteors/Enabled","true"},new[]{"4 - Meteors/PeriodicShowers","true"},
            new[]{"5 - Blood moon/Darkening","0.2"},new[]{"5 - Blood moon/NordicNotice","false"},new[]{"5 - Blood moon/RedStrength","1"},new[]{"5 - Blood moon/ShowBloodMoon","true"},new[]{"5 - Blood moon/ShowNotice","true"},
            new[]{"7 - Planets/Brightness","1"},new[]{"7 - Planets/Enabled","true"},
            new[]{"8 - Panorama/HideYggdrasil","true"},new[]{"8 - Panorama/ShowHighClouds","false"},new[]{"8 - Panorama/ShowHorizonClouds","true"},
        };
        /// <summary>
        /// Base64 output never contains ';' or ':', so any key or value text cannot collide with
        /// the separators used in Create.
        /// </summary>
        private static string Encode(string s) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s));
        /// <summary>
        /// Builds "AS2", then ";" + Base64(key) + ":" + Base64(value) for each row in table order.
        /// </summary>
        private static string Create()
        {
            var b = new System.Text.StringBuilder("AS2");
            foreach (string[] row in Values)
                b.Append(';').Append(Encode(row[0])).Append(':').Append(Encode(row[1]));
            return b.ToString();
        }
        /// <summary>
        /// Static initializers run in textual order, so Values is filled before Create reads it;
        /// placing this field above Values would make Create throw.
        /// </summary>
        internal static readonly string Snapshot = Create();
    }

    internal sealed class HorizonField
    {
        /// <summary>
        /// Node of a bounding-box tree over the range [start, start+count) of a Morton-sorted order
        /// array; leaves hold at most 96 items.
        /// </summary>
        private sealed class Node
        {
            public int start, count;
            public Vector3 center, extent;
            /// <summary>
            /// Largest vertex distance from the origin in the subtree; set only in vertex trees and
            /// left 0 in triangle trees.
            /// </summary>
            public float maxLength;
            public Node left, right;
            public int state = 2; // 1 visible, -1 invisible, 0 crossing, 2 unknown
        }
        /// <summary>
        /// Edge cut by the horizon; its cut vertex index is vertexCount plus its position in the
        /// edge list.
        /// </summary>
        private struct Edge
        {
            public int a, b;
            public Edge(int x, int y) { a = x; b = y; }
        }
        private sealed class Data
        {
            public Mesh mesh;
            /// <summary>
            /// cuts holds horizon crossing positions stored after the original vertices in the GPU
            /// buffer; native holds captured colours, colors the processed ones.
            /// </summary>
            public Vector3[] vertices = new Vector3[0], cuts = new Vector3[0];
            public Color[] native = new Color[0], colors = new Color[0];
            public float[] inverseLength = new float[0];
            /// <summary>
            /// sortedIndices is the triangle list rearranged in triangleOrder, so one node's
            /// triangles form one contiguous block; indices is the output list.
            /// </summary>
            public int[] triangles = new int[0], vertexOrder, triangleOrder, sortedIndices, indices = new int[0];
            /// <summary>
            /// Per triangle, the three-bit result of Mask from the last test.
            /// </summary>
            public byte[] masks;
            public int vertexCount, triangleCount, indexCount;
            /// <summary>
            /// Capacities are the sizes of the mesh's GPU buffers; lastFrame stops a mesh being
            /// prepared twice in one frame.
            /// </summary>
            public int vertexCapacity, indexCapacity, lastFrame = -1;
            /// <summary>
            /// dirty marks freshly captured geometry; colorDirty means the colour stream must be
            /// uploaded.
            /// </summary>
            public bool dynamic, dirty = true, prepared, colorDirty;
            public Vector3 axis;
            public Bounds bounds;
            public Node colorRoot, triangleRoot;
            public readonly List<Edge> edges = new List<Edge>();
            /// <summary>
            /// Scratch space for Clip: cutting a triangle with one plane leaves at most four
            /// corners.
            /// </summary>
            public readonly int[] polygon = new int[4];
        }
        private readonly Dictionary<Mesh, Data> meshes = new Dictionary<Mesh, Data>();
        /// <summary>
        /// Up direction in mesh-local space, one for static meshes and one for the moving mesh.
        /// </summary>
        private Vector3 staticAxis, dynamicAxis;
        private Mesh dynamicMesh;
        private int frame;
        /// <summary>
        /// Colors treats a node as unattenuated when every vertex's normalized altitude is at least
        /// FullAltitude; Epsilon widens the horizon so boxes that touch it count as crossing.
        /// </summary>
        private const float FullAltitude = 0.20791169f, Epsilon = 0.000002f;
        /// <summary>
        /// Bounds come from Capture and indices are range-checked there or created in range, so
        /// Unity's recalculation and validation are skipped.
        /// </summary>
        private const MeshUpdateFlags UploadFlags = MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices;
        /// <summary>
        /// Per-frame counters reset by BeginFrame.
        /// </summary>
        public long ColorVerticesVisited { get; private set; }
        public long TriangleTests { get; private set; }
        public long UploadedBytes { get; private set; }
        private static float Component(Vector3 v, int axis) => axis == 0 ? v.x : (axis == 1 ? v.y : v.z);
        private static Vector3 Center(Data d, int id, bool triangle)
        {
            if (!triangle) return d.vertices[id];
            int i = id * 3;
            return (d.vertices[d.triangles[i]] + d.vertices[d.triangles[i + 1]] + d.vertices[d.triangles[i + 2]]) / 3f;
        }
        private static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        /// <summary>
        /// Smallest power of two from 128 that is at least count, e.g. 300 gives 512 and 0 gives
        /// 128; doubling past int range throws OverflowException.
        /// </summary>
        private static int Capacity(int count)
        {
            int n = 128;
            while (n < count) n = checked(n * 2);
            return n;
        }
        /// <summary>
        /// Only enlarges, to a power-of-two length, keeping existing contents.
        /// </summary>
        private static void Grow<T>(ref T[] array, int count)
        {
            if (array.Length < count) Array.Resize(ref array, Capacity(count));
        }
        private static void Include(ref Vector3 min, ref Vector3 max, Vector3 v)
        {
            min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
            max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
        }
        /// <summary>
        /// Spreads the low 10 bits so two zero bits follow each, for a 30-bit Morton code; e.g. 3
        /// (bits 0 and 1) becomes 9 (bits 0 and 3).
        /// </summary>
        private static uint Spread(uint x)
        {
            x &= 1023; x = (x | (x << 16)) & 0x030000FFu; x = (x | (x << 8)) & 0x0300F00Fu;
            x = (x | (x << 4)) & 0x030C30C3u; return (x | (x << 2)) & 0x09249249u;
        }
        /// <summary>
        /// Maps [-1.5, 1.5] onto 0..1023 and clamps outside it, e.g. 0 gives 511 and 2 gives 1023.
        /// </summary>
        private static uint Coordinate(float value) => (uint)Math.Max(0f, Math.Min(1023f, (value + 1.5f) * 341f));
        /// <summary>
        /// Sorts 0..n-1 by the Morton code of each vertex or triangle centroid, so spatially close
        /// items are adjacent and nodes over contiguous ranges stay compact.
        /// </summary>
        private static void Order(Data d, int[] order, bool triangle)
        {
            uint[] code = new uint[order.Length];
            for (int i = 0; i < order.Length; i++)
            {
                order[i] = i; Vector3 c = Center(d, i, triangle);
                code[i] = Spread(Coordinate(c.x)) | (Spread(Coordinate(c.y)) << 1) | (Spread(Coordinate(c.z)) << 2);
            }
            Array.Sort(code, order);
        }
        /// <summary>
        /// Halves the range until at most 96 items remain; internal nodes take the union of their
        /// children's boxes, leaves the box of their vertices (all three corners for triangles).
        /// </summary>
        private static Node Build(Data d, int[] order, int start, int count, bool triangle)
        {
            // Every traversal treats a null node as nothing to do.
            if (count == 0) return null;
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            float distance = 0; Node n = new Node { start = start, count = count };
            // A count above 96 always gives two non-empty halves, so internal nodes have both
            // children.
            if (count > 96)
            {
                int half = count / 2; n.left = Build(d, order, start, half, triangle); n.right = Build(d, order, start + half, count - half, triangle);
                Include(ref min, ref max, n.left.center - n.left.extent); Include(ref min, ref max, n.left.center + n.left.extent);
                Include(ref min, ref max, n.right.center - n.right.extent); Include(ref min, ref max, n.right.center + n.right.extent);
                distance = Math.Max(n.left.maxLength, n.right.maxLength);
            }
            else for (int o = start; o < start + count; o++)
            {
                int id = order[o];
                if (triangle) { for (int v = 0; v < 3; v++) Include(ref min, ref max, d.vertices[d.triangles[id * 3 + v]]); }
                else { Vector3 p = d.vertices[id]; Include(ref min, ref max, p); distance = Math.Max(distance, p.magnitude); }
            }
            n.center = (min + max) * 0.5f; n.extent = (max - min) * 0.5f; n.maxLength = distance; return n;
        }
        /// <summary>
        /// Copies mesh data into reusable arrays and, for static meshes, builds trees; the caller's
        /// lists are not kept.
        /// </summary>
        public void Capture(Mesh mesh, List<Vector3> vertices, List<Color> colors, List<int> triangles, bool dynamic = false)
        {
            if (!meshes.TryGetValue(mesh, out Data d)) meshes.Add(mesh, d = new Data { mesh = mesh });
            if (vertices.Count != colors.Count || triangles.Count % 3 != 0) throw new ArgumentException("Invalid sky mesh");
            d.vertexCount = vertices.Count; d.triangleCount = triangles.Count / 3; d.dynamic = dynamic;
            Grow(ref d.vertices, d.vertexCount); Grow(ref d.native, d.vertexCount); Grow(ref d.inverseLength, d.vertexCount); Grow(ref d.triangles, triangles.Count);
            vertices.CopyTo(d.vertices); colors.CopyTo(d.native); triangles.CopyTo(d.triangles);
            Vector3 minimum = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), maximum = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            for (int i = 0; i < d.vertexCount; i++)
            {
                // Inverse length lets ColorVertex turn a dot product into a normalized altitude
                // without a square root; a zero vector gets 0, so altitude 0.
                float length = d.vertices[i].magnitude; d.inverseLength[i] = length > 0 ? 1f / length : 0;
                Include(ref minimum, ref maximum, d.vertices[i]);
            }
            // Checked after copying, before the trees and uploads that read these indices.
            for (int i = 0; i < triangles.Count; i++) if (d.triangles[i] < 0 || d.triangles[i] >= d.vertexCount) throw new ArgumentException("Invalid sky index");
            // Bounds takes a size, so max minus min is the full extent.
            d.bounds = d.vertexCount == 0 ? new Bounds(Vector3.zero, Vector3.zero) : new Bounds((minimum + maximum) * 0.5f, maximum - minimum);
            d.colorRoot = d.triangleRoot = null;
            // Dynamic meshes get no trees; Prepare recolours and re-clips all of them whenever it
            // runs past the early returns.
            if (!dynamic)
            {
                d.vertexOrder = new int[d.vertexCount]; Order(d, d.vertexOrder, false);
                d.triangleOrder = new int[d.triangleCount]; Order(d, d.triangleOrder, true);
                d.colorRoot = Build(d, d.vertexOrder, 0, d.vertexCount, false);
                d.triangleRoot = Build(d, d.triangleOrder, 0, d.triangleCount, true);
                // Fully visible nodes can then be copied in one block by Indices.
                d.sortedIndices = new int[triangles.Count];
                for (int t = 0; t < d.triangleCount; t++) for (int v = 0; v < 3; v++)
                        d.sortedIndices[t * 3 + v] = d.triangles[d.triangleOrder[t] * 3 + v];
                // 255 matches no three-bit mask, so every triangle counts as changed on its first
                // test.
                d.masks = new byte[d.triangleCount]; for (int i = 0; i < d.masks.Length; i++) d.masks[i] = 255;
            }
            // lastFrame -1 lets Prepare run for this mesh even if it was already handled this
            // frame.
            d.dirty = true; d.lastFrame = -1;
        }
        /// <summary>
        /// Dot(axis, v) equals rotation.MultiplyVector(v).y, the world height of mesh-space vector
        /// v.
        /// </summary>
        private static Vector3 Axis(Matrix4x4 matrix) => new Vector3(
            matrix.MultiplyVector(new Vector3(1, 0, 0)).y,
            matrix.MultiplyVector(new Vector3(0, 1, 0)).y,
            matrix.MultiplyVector(new Vector3(0, 0, 1)).y);
        /// <summary>
        /// Must run before Prepare each frame: the frame bump lets each mesh be prepared again, and
        /// moving picks the mesh that uses dynamicRotation.
        /// </summary>
        public void BeginFrame(Matrix4x4 rotation, Matrix4x4 dynamicRotation, Mesh moving)
        {
            staticAxis = Axis(rotation); dynamicAxis = Axis(dynamicRotation); dynamicMesh = moving; frame++;
            TriangleTests = UploadedBytes = ColorVerticesVisited = 0;
        }
        public bool HasGeometry(Mesh mesh) => mesh && meshes.TryGetValue(mesh, out Data d) && d.triangleCount > 0;

        public void Update(Matrix4x4 rotation, Matrix4x4 dynamicRotation, Mesh moving)
        {
            BeginFrame(rotation, dynamicRotation, moving);
            foreach (KeyValuePair<Mesh, Data> item in meshes) Prepare(item.Key);
        }

        /// <summary>
        /// Half-width of the box projected on axis, so every point in the node has a dot within
        /// Dot(axis, center) ± radius.
        /// </summary>
        private static float Radius(Node n, Vector3 axis) => Math.Abs(axis.x) * n.extent.x + Math.Abs(axis.y) * n.extent.y + Math.Abs(axis.z) * n.extent.z;
        /// <summary>
        /// Writes the whole node range at once: native colours when fully above the threshold, else
        /// black with native alpha; a subtree's items are one slice of vertexOrder, so no recursion
        /// is needed.
        /// </summary>
        private void Fill(Data d, Node n, bool native)
        {
            for (int o = n.start; o < n.start + n.count; o++)
            {
                int i = d.vertexOrder[o]; Color c = d.native[i];
                d.colors[i] = native ? c : new Color(0, 0, 0, c.a); ColorVerticesVisited++;
            }
            d.colorDirty = true;
        }
        /// <summary>
        /// Scales RGB by the extinction of the normalized altitude, keeps alpha, and raises
        /// colorDirty only when the value changes.
        /// </summary>
        private void ColorVertex(Data d, int i, Vector3 axis)
        {
            ColorVerticesVisited++; Color c = d.native[i];
            float e = (float)EnvironmentMath.Extinction(Dot(axis, d.vertices[i]) * d.inverseLength[i]);
            Color n = new Color(c.r * e, c.g * e, c.b * e, c.a);
            Color old = d.colors[i];
            if (old.r != n.r || old.g != n.g || old.b != n.b || old.a != n.a) { d.colors[i] = n; d.colorDirty = true; }
        }
        /// <summary>
        /// Settles whole nodes lying fully above the threshold or fully below the horizon, and
        /// recomputes only vertices of crossing leaves.
        /// </summary>
        private void Colors(Data d, Node n, Vector3 axis, bool invalid)
        {
            if (n == null) return;
            float value = Dot(axis, n.center), radius = Radius(n, axis);
            // With maxLength 1, center dot 0.6 and radius 0.3 give lowest altitude 0.3, at least
            // 0.2079, so state 1; center dot -0.2, radius 0.1 gives highest -0.1, state -1.
            int state = value - radius >= FullAltitude * n.maxLength + Epsilon ? 1 : (value + radius <= -Epsilon ? -1 : 0);
            if (state != 0)
            {
                // A settled node is refilled only if its state changed or the caller flagged its
                // colours as stale.
                if (invalid || n.state != state) Fill(d, n, state == 1);
                n.state = state; return;
            }
            // Children's states were not updated while this node was settled, so they count as
            // stale unless this node was already crossing.
            bool children = invalid || n.state != 0; n.state = 0;
            if (n.left != null) { Colors(d, n.left, axis, children); Colors(d, n.right, axis, children); return; }
            for (int o = n.start; o < n.start + n.count; o++) ColorVertex(d, d.vertexOrder[o], axis);
        }
        /// <summary>
        /// Bits 0, 1, 2 are set when the first, second, third corner is on or above the horizon.
        /// </summary>
        private static int Mask(Data d, int id, Vector3 axis)
        {
            int i = id * 3;
            return (Dot(axis, d.vertices[d.triangles[i]]) >= 0 ? 1 : 0) |
                   (Dot(axis, d.vertices[d.triangles[i + 1]]) >= 0 ? 2 : 0) |
                   (Dot(axis, d.vertices[d.triangles[i + 2]]) >= 0 ? 4 : 0);
        }
        /// <summary>
        /// Updates triangle-tree states against the horizon and reports whether the kept triangles
        /// or their clipping may differ from last time.
        /// </summary>
        private bool TopologyChanged(Data d, Node n, Vector3 axis, bool invalid)
        {
            if (n == null) return false;
            float value = Dot(axis, n.center), radius = Radius(n, axis);
            int infiniteState = value - radius > Epsilon ? 1 : (value + radius < -Epsilon ? -1 : 0);
            bool changed = invalid || n.state != infiniteState;
            bool children = invalid || n.state != 0; n.state = infiniteState;
            if (infiniteState != 0) return changed;
            // Both subtrees are always evaluated so every node state stays current, even once a
            // change is found.
            if (n.left != null) { bool a = TopologyChanged(d, n.left, axis, children), b = TopologyChanged(d, n.right, axis, children); return changed | a | b; }
            for (int o = n.start; o < n.start + n.count; o++)
            {
                int id = d.triangleOrder[o]; int mask = Mask(d, id, axis); TriangleTests++;
                if (d.masks[id] != mask) changed = true; d.masks[id] = (byte)mask;
            }
            return changed;
        }
        private static void Append(Data d, int a, int b, int c)
        {
            Grow(ref d.indices, d.indexCount + 3); d.indices[d.indexCount++] = a; d.indices[d.indexCount++] = b; d.indices[d.indexCount++] = c;
        }
        /// <summary>
        /// Adds a new entry even for an edge a neighbouring triangle already cut; the position is
        /// computed later in Prepare.
        /// </summary>
        private static int Cut(Data d, int a, int b) { int id = d.vertexCount + d.edges.Count; d.edges.Add(new Edge(a, b)); return id; }
        /// <summary>
        /// Triangles fully on or above the horizon are kept, fully on or below dropped; otherwise
        /// visible corners plus a cut at each visibility flip form a polygon that is
        /// fan-triangulated.
        /// </summary>
        private static void Clip(Data d, int id, Vector3 axis)
        {
            int i = id * 3; int a = d.triangles[i], b = d.triangles[i + 1], c = d.triangles[i + 2];
            float da = Dot(axis, d.vertices[a]), db = Dot(axis, d.vertices[b]), dc = Dot(axis, d.vertices[c]);
            if (da >= 0 && db >= 0 && dc >= 0) { Append(d, a, b, c); return; } if (da <= 0 && db <= 0 && dc <= 0) return;
            int count = 0;
            for (int edge = 0; edge < 3; edge++)
            {
                int first = d.triangles[i + edge], second = d.triangles[i + (edge + 1) % 3];
                bool firstVisible = Dot(axis, d.vertices[first]) >= 0, secondVisible = Dot(axis, d.vertices[second]) >= 0;
                if (firstVisible) d.polygon[count++] = first;
                if (firstVisible != secondVisible) d.polygon[count++] = Cut(d, first, second);
            }
            // Only a visible gives a, cut(a,b), cut(c,a): one triangle; a and b visible give a, b,
            // cut(b,c), cut(c,a): two triangles.
            for (int i2 = 1; i2 < count - 1; i2++) Append(d, d.polygon[0], d.polygon[i2], d.polygon[i2 + 1]);
        }
        /// <summary>
        /// Reads the node states TopologyChanged just set: skips nodes below, copies fully visible
        /// ones from sortedIndices, clips triangles of crossing leaves.
        /// </summary>
        private static void Indices(Data d, Node n, Vector3 axis)
        {
            if (n == null || n.state < 0) return;
            if (n.state == 1)
            {
                int count = n.count * 3; Grow(ref d.indices, d.indexCount + count);
                Array.Copy(d.sortedIndices, n.start * 3, d.indices, d.indexCount, count); d.indexCount += count; return;
            }
            if (n.left != null) { Indices(d, n.left, axis); Indices(d, n.right, axis); return; }
            for (int o = n.start; o < n.start + n.count; o++) Clip(d, d.triangleOrder[o], axis);
        }
        public void Prepare(Mesh mesh)
        {
            if (!mesh || !meshes.TryGetValue(mesh, out Data d) || d.lastFrame == frame) return;
            d.lastFrame = frame; Vector3 axis = mesh == dynamicMesh ? dynamicAxis : staticAxis;
            // Exact comparison: any change in the axis reprocesses the mesh.
            if (d.prepared && !d.dirty && d.axis.x == axis.x && d.axis.y == axis.y && d.axis.z == axis.z) return;
            bool buffersChanged = false;
            // Leaves room for cut vertices, e.g. 1000 vertices give Capacity(1128) = 2048.
            int capacity = Capacity(d.vertexCount + 128);
            if (capacity > d.vertexCapacity)
            {
                d.vertexCapacity = capacity; Grow(ref d.colors, capacity); d.cuts = new Vector3[capacity]; buffersChanged = true;
            }
            d.colorDirty = d.dirty || buffersChanged;
            if (d.dynamic) for (int i = 0; i < d.vertexCount; i++) ColorVertex(d, i, axis);
            else Colors(d, d.colorRoot, axis, d.dirty || buffersChanged);
            // Dynamic meshes are always re-clipped; static ones only when the tree reports a
            // change.
            bool changed = d.dirty || !d.prepared || d.dynamic;
            // Must run before Indices, which relies on the node states set here.
            if (!d.dynamic) changed |= TopologyChanged(d, d.triangleRoot, axis, d.dirty);
            if (changed)
            {
                // The edge list restarts, so cut vertex ids are reassigned on each rebuild.
                d.indexCount = 0; d.edges.Clear();
                if (d.dynamic) for (int t = 0; t < d.triangleCount; t++) Clip(d, t, axis);
                else Indices(d, d.triangleRoot, axis);
            }
            int colorCount = d.vertexCount + d.edges.Count;
            // Grows again when cuts exceed the reserved headroom.
            if (colorCount > d.vertexCapacity)
            {
                d.vertexCapacity = Capacity(colorCount); Grow(ref d.colors, d.vertexCapacity);
                d.cuts = new Vector3[d.vertexCapacity]; buffersChanged = true; d.colorDirty = true;
            }
            for (int i = 0; i < d.edges.Count; i++)
            {
                Edge e = d.edges[i]; float first = Dot(axis, d.vertices[e.a]), last = Dot(axis, d.vertices[e.b]);
                // Fraction where altitude reaches zero; a cut edge has one end at or above zero
                // and one below, so the divisor is nonzero, e.g. 0.2 and -0.6 give 0.25.
                float along = first / (first - last);
                d.cuts[i] = Vector3.Lerp(d.vertices[e.a], d.vertices[e.b], along);
                d.colors[d.vertexCount + i] = new Color(0, 0, 0, d.native[e.a].a + (d.native[e.b].a - d.native[e.a].a) * along);
            }
            // Position goes in stream 0 (3 floats, 12 bytes) and colour in stream 1 (4 floats, 16
            // bytes), matching the byte counts below.
            if (buffersChanged)
            {
                mesh.Clear(); mesh.SetVertexBufferParams(d.vertexCapacity,
                    new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
                    new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 4, 1));
                // Index capacity 0 forces the index buffer to be reallocated below.
                mesh.MarkDynamic(); d.indexCapacity = 0;
            }
            if (buffersChanged || d.dirty)
            {
                if (d.vertexCount > 0) { mesh.SetVertexBufferData(d.vertices, 0, 0, d.vertexCount, 0, UploadFlags); UploadedBytes += Convert.ToInt64(d.vertexCount) * 12; }
                // Cut vertices lie between original vertices, so the captured bounds still enclose
                // them.
                mesh.bounds = d.bounds;
            }
            if (d.edges.Count > 0)
            {
                // Cut positions fill the slots right after the original vertices, and their
                // colours are re-sent too.
                mesh.SetVertexBufferData(d.cuts, 0, d.vertexCount, d.edges.Count, 0, UploadFlags);
                UploadedBytes += Convert.ToInt64(d.edges.Count) * 12; d.colorDirty = true;
            }
            if (d.colorDirty && colorCount > 0)
            {
                mesh.SetVertexBufferData(d.colors, 0, 0, colorCount, 1, UploadFlags);
                UploadedBytes += Convert.ToInt64(colorCount) * 16;
            }
            // Reallocating the index buffer discards its data, so changed forces a re-upload.
            if (d.indexCount > d.indexCapacity || d.indexCapacity == 0) { d.indexCapacity = Capacity(d.indexCount); mesh.SetIndexBufferParams(d.indexCapacity, IndexFormat.UInt32); changed = true; }
            if (changed)
            {
                if (d.indexCount > 0) { mesh.SetIndexBufferData(d.indices, 0, 0, d.indexCount, UploadFlags); UploadedBytes += Convert.ToInt64(d.indexCount) * 4; }
                // The submesh spans originals and cuts and draws indexCount indices even if the
                // buffer is larger.
                mesh.subMeshCount = 1; mesh.SetSubMesh(0, new SubMeshDescriptor(0, d.indexCount, MeshTopology.Triangles) { bounds = d.bounds, firstVertex = 0, vertexCount = colorCount }, UploadFlags);
            }
            // Stored so a later call with the same axis and no new geometry returns early.
            d.axis = axis; d.prepared = true; d.dirty = false;
        }
        /// <summary>
        /// Forgets all captured data; the meshes keep their last written buffers and Prepare
        /// ignores them until captured again.
        /// </summary>
        public void Clear() => meshes.Clear();
    }
}

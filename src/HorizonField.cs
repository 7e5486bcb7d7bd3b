/*
 * Clips sky meshes against a horizon plane, fades their vertex colours by altitude, and writes the
 * results straight into Unity mesh buffers. Each captured mesh gets a record. A static mesh is
 * reordered along a Morton curve and gets two bounding-volume trees, one over coloured vertices
 * for fading and one over triangles for clipping, so a turn of the sky re-examines only regions
 * near the horizon. A dynamic mesh is redone vertex by vertex and triangle by triangle. Calculate
 * fills a record's CPU arrays and pending flags, and Upload consumes them. With background
 * preparation, static meshes live in a second instance whose Calculate runs on a worker thread,
 * while uploads stay on the calling thread.
 */
namespace AstralSkies;

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Per-mesh records are refreshed at most once per frame: BeginFrame advances the frame counter and
/// sets the axes and fade parameters, and TryPrepare compares each record's lastFrame against it.
/// </summary>
internal sealed class HorizonField
{
    /// <summary>
    /// One box in a tree over a Morton-ordered id range [start, start + count). It caches the
    /// classification from the last visit against the horizon.
    /// </summary>
    private sealed class Node
    {
        /// <summary>
        /// State is 1 when the whole box is above, -1 when it is below, and 0 when it straddles.
        /// The initial 2 matches none of these, so the first visit always counts as a change.
        /// </summary>
        public int start, count, state = 2;
        public Vector3 center, extent;
        /// <summary>
        /// Largest vertex distance from the origin, gathered only in vertex-tree leaves; triangle
        /// trees leave it at 0.
        /// </summary>
        public float maxLength;
        public Node left, right;
    }

    /// <summary>
    /// Mesh edge from vertex a to vertex b that the horizon crosses; its cut position is recomputed
    /// on every Calculate.
    /// </summary>
    private readonly struct Edge
    {
        public readonly int a, b;
        public Edge(int x, int y)
        {
            a = x;
            b = y;
        }
    }

    /// <summary>
    /// All CPU-side state for one mesh. The first vertexCount entries of vertices and colors are
    /// the mesh's own vertices, and any horizon cut vertices are appended after them.
    /// </summary>
    private sealed class Data
    {
        public Mesh mesh;
        /// <summary>
        /// After PackStatic, vertexOrder lists only the vertices with non-zero rgb, in Morton
        /// order. triangleOrder is the Morton order of triangles, and sortedIndices holds the
        /// triangle indices in that same order.
        /// </summary>
        public int[] vertexOrder, triangleOrder, sortedIndices;
        /// <summary>
        /// Last 3-bit visibility mask per triangle; 255 matches no real mask, so every triangle
        /// counts as changed on its first test.
        /// </summary>
        public byte[] masks;
        public int vertexCount, triangleCount;
        /// <summary>
        /// Sizes of the GPU vertex and index buffers as last laid out; a vertex capacity of 0
        /// forces a new layout.
        /// </summary>
        public int indexCount, vertexCapacity, indexCapacity;
        public bool dynamic, prepared, colorDirty, smooth;
        public float fade;
        public Vector3 axis;
        public Bounds bounds;
        /// <summary>
        /// sparseColors enables per-block colour uploads; the pending flags carry what Calculate
        /// changed over to Upload.
        /// </summary>
        public bool sparseColors, pending, pendingReset, pendingPositions, pendingTopology;
        public int pendingVertices;
        /// <summary>
        /// zeroAlpha is set when every native alpha is 0; gpuZeroColorsResident records that such a
        /// colour buffer is already on the GPU.
        /// </summary>
        public bool zeroAlpha, gpuZeroColorsResident;
        public Node colorRoot, triangleRoot;
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] cuts = new Vector3[0];
        public Color[] native = new Color[0];
        public Color[] colors = new Color[0];
        public float[] inverseLength = new float[0];
        public int[] triangles = new int[0], indices = new int[0];
        /// <summary>
        /// -1 never equals a frame number, so the next TryPrepare recalculates.
        /// </summary>
        public int lastFrame = -1;
        public bool dirty = true;
        /// <summary>
        /// Vertices per dirty-tracking block for partial colour uploads; CaptureLocal picks 256 or
        /// 1024 from the vertex count.
        /// </summary>
        public int colorBlock = 1024;
        public byte[] colorBlocks = new byte[0];
        /// <summary>
        /// Crossed edges in the order their cut vertices were allocated; edge i becomes vertex
        /// vertexCount + i.
        /// </summary>
        public readonly List<Edge> edges = new List<Edge>();
        /// <summary>
        /// Scratch polygon for Clip: a clipped triangle has at most four corners.
        /// </summary>
        public readonly int[] polygon = new int[4];
    }

    /// <summary>
    /// Records handled on the calling thread: dynamic meshes, plus static meshes when no background
    /// preparation runs.
    /// </summary>
    private readonly Dictionary<Mesh, Data> meshes = new();
    /// <summary>
    /// Background pipeline for static meshes; null means everything is prepared synchronously.
    /// </summary>
    private Preparation preparation;
    private System.Action<string> preparationLog;
    private const float FullAltitude = 0.20791169f;
    /// <summary>
    /// Altitude at which fading reaches full colour, in the same normalised units as the altitude
    /// in ColorVertex.
    /// </summary>
    private float full = FullAltitude;
    private const float Epsilon = 0.000002f;
    /// <summary>
    /// Uploads skip Unity's index validation and bounds recalculation; CaptureLocal already
    /// range-checks indices, and bounds are set explicitly.
    /// </summary>
    private const UnityEngine.Rendering.MeshUpdateFlags UploadFlags = UnityEngine.Rendering.MeshUpdateFlags.DontValidateIndices | UnityEngine.Rendering.MeshUpdateFlags.DontRecalculateBounds;
    private bool vertexFade;
    /// <summary>
    /// World-up direction expressed in mesh space, so Dot(axis, v) is a vertex's height after
    /// rotation.
    /// </summary>
    private Vector3 staticAxis;
    private Vector3 dynamicAxis;
    private Mesh dynamicMesh;
    /// <summary>
    /// Incremented by BeginFrame; the per-frame guard in TryPrepare compares against it.
    /// </summary>
    private int frame;
    private bool smooth;

    internal bool BackgroundActive => preparation != null;
    internal double WorkerMilliseconds => preparation?.WorkerMilliseconds ?? 0;
    internal double PublishMilliseconds => preparation?.PublishMilliseconds ?? 0;
    internal long PublishSequence => preparation?.Sequence ?? 0;
    internal long PublishedBytes => preparation?.PublishedBytes ?? 0;

    internal void EnableBackground(System.Action<string> log, System.Action beforeJob = null)
    {
        // A second call keeps the first pipeline, and a single-core machine stays fully
        // synchronous.
        if (preparation != null || System.Environment.ProcessorCount < 2) return;
        preparationLog = log;
        preparation = new(beforeJob);
    }

    // Exactly one atomic movement publication occurs when the latest request completes; apply it, its rotation, and its angle together.
    internal bool PollStatic(float fade, bool soft, out Matrix4x4 rotation, out double angle)
    {
        rotation = Matrix4x4.identity;
        angle = 0;
        // Without a background pipeline there is nothing new to apply.
        if (preparation == null) return false;
        // The failed pipeline's static records are moved into the synchronous dictionary so later
        // frames prepare them on the calling thread.
        if (preparation.Failure != null)
        {
            var failed = preparation;
            preparation = null;
            // Move dirty intent back to the public records so fallback cannot reuse stale generation snapshots.
            foreach (var item in failed.kernel.meshes)
            {
                // Marked dirty and out of date so the first synchronous frame rebuilds everything
                // instead of trusting state left by the worker.
                item.Value.dirty = true;
                item.Value.lastFrame = -1;
                meshes[item.Key] = item.Value;
            }
            failed.Dispose();
            preparationLog?.Invoke("Background horizon preparation stopped; exact synchronous fallback: " + failed.Failure);
            return false;
        }
        // An invalid fade becomes FullAltitude here so it compares equal to the value Request
        // stored.
        return preparation.Poll(ValidFade(fade), soft, out rotation, out angle);
    }

    internal bool RequestStatic(Matrix4x4 rotation, double angle, float fade, bool soft, out Matrix4x4 displayed, out double displayedAngle)
    {
        // Synchronous mode: the requested rotation is shown as is, and true reports that nothing
        // is waiting.
        if (preparation == null)
        {
            displayed = rotation;
            displayedAngle = angle;
            return true;
        }
        return preparation.Request(rotation, angle, ValidFade(fade), soft, out displayed, out displayedAngle);
    }

    /// <summary>
    /// NaN, infinities, zero and negative values become FullAltitude; BeginFrame applies the same
    /// rule.
    /// </summary>
    private static float ValidFade(float value) => float.IsNaN(value) || float.IsInfinity(value) || value <= 0 ? FullAltitude : value;

    internal bool VertexFadeActive => vertexFade;

    internal void EnableVertexFade()
    {
        // Vertex fading decides at capture time whether a colour tree is built, so it must be
        // switched on before any mesh exists in either instance.
        if (meshes.Count != 0 || (preparation != null && preparation.kernel.meshes.Count != 0)) throw new System.InvalidOperationException("Select horizon shading before capturing geometry");
        vertexFade = true;
        if (preparation != null) preparation.kernel.vertexFade = true;
    }

    internal bool VertexFadeMesh(Mesh mesh)
    {
        // Only static meshes get shader-side fading; a dynamic mesh is still faded on the CPU by
        // ColorVertex.
        return VertexFadeActive && ((preparation != null && preparation.HasGeometry(mesh)) || (meshes.TryGetValue(mesh, out var data) && !data.dynamic));
    }

    /// <summary>
    /// With a background pipeline the shader must use the fade of the snapshot actually on the GPU,
    /// not the latest request.
    /// </summary>
    internal float ShaderFade => preparation?.PublishedFade ?? full;
    internal bool ShaderSmooth => preparation?.PublishedSmooth ?? smooth;

    public long ColorVerticesVisited { get; private set; }
    public long TriangleTests { get; private set; }
    public long UploadedBytes { get; private set; }
    public long ExtinctionEvaluations { get; private set; }

    private static float Component(Vector3 v, int axis) => axis == 1 ? v.y : axis == 0 ? v.x : v.z;
    /// <summary>
    /// For a triangle this returns the centroid of its three vertices, which is used as its Morton
    /// sort position.
    /// </summary>
    private static Vector3 Center(Data d, int id, bool triangle)
    {
        if (!triangle) return d.vertices[id];
        int s = id * 3;
        return (d.vertices[d.triangles[s]] + d.vertices[d.triangles[s + 1]] + d.vertices[d.triangles[s + 2]]) / 3;
    }
    private static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    /// <summary>
    /// Smallest power of two that is at least count, starting at 128; for example 300 gives 512.
    /// Doubling past int range throws OverflowException.
    /// </summary>
    private static int Capacity(int count) { int c = 128; while (c < count) checked { c *= 2; } return c; }
    /// <summary>
    /// Grows to a power of two while keeping existing contents, so repeated small growth does not
    /// reallocate every time.
    /// </summary>
    private static void Grow<T>(ref T[] array, int count) { if (array.Length < count) System.Array.Resize(ref array, Capacity(count)); }
    private static void Include(ref Vector3 min, ref Vector3 max, Vector3 v)
    {
        min = new Vector3(System.Math.Min(min.x, v.x), System.Math.Min(min.y, v.y), System.Math.Min(min.z, v.z));
        max = new Vector3(System.Math.Max(max.x, v.x), System.Math.Max(max.y, v.y), System.Math.Max(max.z, v.z));
    }
    /// <summary>
    /// Keeps the low 10 bits and puts two zero bits between each, so three spread coordinates
    /// shifted by 0, 1 and 2 interleave into a 30-bit Morton key.
    /// </summary>
    private static uint Spread(uint x)
    {
        x &= 1023;
        x = (x | (x << 16)) & 0x030000FF;
        x = (x | (x << 8)) & 0x0300F00F;
        x = (x | (x << 4)) & 0x030C30C3;
        return (x | (x << 2)) & 0x09249249;
    }
    /// <summary>
    /// Maps [-1.5, 1.5] onto 0..1023 and clamps anything outside; for example 0 becomes 511.
    /// </summary>
    private static uint Coordinate(float value) => (uint)System.Math.Max(0, System.Math.Min(1023, (value + 1.5f) * 341));
    /// <summary>
    /// Sorts ids by Morton key so ids that are close in space sit together, which keeps each tree
    /// node's id range compact.
    /// </summary>
    private static void Order(Data d, int[] order, bool triangle)
    {
        var keys = new uint[order.Length];
        for (int i = 0; i < order.Length; i++)
        {
            order[i] = i;
            Vector3 c = Center(d, i, triangle);
            keys[i] = Spread(Coordinate(c.x)) | (Spread(Coordinate(c.y)) << 1) | (Spread(Coordinate(c.z)) << 2);
        }
        System.Array.Sort(keys, order);
    }
    /// <summary>
    /// Splits the ordered range in half until at most 96 ids remain, so every internal node has two
    /// non-empty children. Each box is stored as center and half-extent.
    /// </summary>
    private static Node Build(Data d, int[] order, int start, int count, bool triangle)
    {
        if (count == 0) return null;
        Vector3 min = new(float.MaxValue, float.MaxValue, float.MaxValue), max = new(float.MinValue, float.MinValue, float.MinValue);
        float length = 0;
        Node n = new() { start = start, count = count };
        // Internal boxes are unions of the child boxes, not refits to the vertices.
        if (count > 96)
        {
            int left = count / 2;
            n.left = Build(d, order, start, left, triangle);
            n.right = Build(d, order, start + left, count - left, triangle);
            Include(ref min, ref max, n.left.center - n.left.extent);
            Include(ref min, ref max, n.left.center + n.left.extent);
            Include(ref min, ref max, n.right.center - n.right.extent);
            Include(ref min, ref max, n.right.center + n.right.extent);
            // maxLength only matters for vertex trees; for triangle trees it stays 0.
            length = System.Math.Max(n.left.maxLength, n.right.maxLength);
        }
        else
        {
            for (int i = start; i < start + count; i++)
            {
                int id = order[i];
                if (triangle)
                    for (int j = 0; j < 3; j++) Include(ref min, ref max, d.vertices[d.triangles[id * 3 + j]]);
                else
                {
                    Vector3 v = d.vertices[id];
                    Include(ref min, ref max, v);
                    length = System.Math.Max(length, v.magnitude);
                }
            }
        }
        n.center = (min + max) / 2;
        n.extent = (max - min) / 2;
        n.maxLength = length;
        return n;
    }
    /// <summary>
    /// Moves vertices into Morton order so each tree leaf covers a contiguous range of vertex and
    /// colour memory, which helps the block-based colour uploads.
    /// </summary>
    private static void PackStatic(Data d, List<Vector3> vertices, List<Color> colors)
    {
        d.vertexOrder = new int[d.vertexCount];
        Order(d, d.vertexOrder, false);
        int[] old = new int[d.vertexCount];
        for (int i = 0; i < d.vertexCount; i++)
        {
            int id = d.vertexOrder[i];
            // old maps an original vertex id to its new slot, for rewriting the triangle indices.
            old[id] = i;
            Vector3 v = vertices[id];
            d.vertices[i] = v;
            d.native[i] = colors[id];
            float length = v.magnitude;
            d.inverseLength[i] = length > 0 ? 1 / length : 0;
        }
        // Triangle indices are remapped in place to the new vertex slots.
        for (int i = 0; i < d.triangleCount * 3; i++) d.triangles[i] = old[d.triangles[i]];
        int count = 0;
        // vertexOrder is reused to list only coloured vertices. Black vertices never change with
        // altitude, so the colour tree leaves them out.
        for (int i = 0; i < d.vertexCount; i++)
            if (d.native[i].r != 0 || d.native[i].g != 0 || d.native[i].b != 0)
                d.vertexOrder[count++] = i;
        // The array shrinks to the coloured count, and that becomes the size of the colour tree.
        System.Array.Resize(ref d.vertexOrder, count);
    }

    public void Capture(Mesh mesh, List<Vector3> vertices, List<Color> colors, List<int> triangles, bool dynamic = false)
    {
        // Static meshes go to the background instance when one runs; dynamic meshes are always
        // handled synchronously.
        if (preparation != null && !dynamic) { preparation.Capture(mesh, vertices, colors, triangles); return; }
        CaptureLocal(mesh, vertices, colors, triangles, dynamic, false);
    }

    /// <summary>
    /// Copies and checks the geometry, then builds the static trees. replace gives a fresh record
    /// instead of reusing the existing one and its arrays and capacities.
    /// </summary>
    private void CaptureLocal(Mesh mesh, List<Vector3> vertices, List<Color> colors, List<int> triangles, bool dynamic, bool replace)
    {
        // Reusing an existing record keeps its vertex and index capacities, so recapturing a mesh
        // of similar size does not reset the GPU layout.
        if (replace || !meshes.TryGetValue(mesh, out var existing)) meshes[mesh] = new Data { mesh = mesh };
        Data d = meshes[mesh];
        if (vertices.Count != colors.Count || triangles.Count % 3 != 0) throw new System.ArgumentException("Invalid sky mesh");
        d.vertexCount = vertices.Count;
        d.triangleCount = triangles.Count / 3;
        d.dynamic = dynamic;
        // Smaller meshes use finer blocks so partial colour uploads stay small.
        d.colorBlock = d.vertexCount < 65536 ? 256 : 1024;
        Grow(ref d.vertices, vertices.Count);
        Grow(ref d.native, vertices.Count);
        Grow(ref d.inverseLength, vertices.Count);
        Grow(ref d.triangles, triangles.Count);
        vertices.CopyTo(d.vertices);
        colors.CopyTo(d.native);
        triangles.CopyTo(d.triangles);
        Vector3 min = new(float.MaxValue, float.MaxValue, float.MaxValue), max = new(float.MinValue, float.MinValue, float.MinValue);
        d.zeroAlpha = true;
        d.gpuZeroColorsResident = false;
        for (int i = 0; i < d.vertexCount; i++)
        {
            float length = d.vertices[i].magnitude;
            d.inverseLength[i] = length > 0 ? 1 / length : 0;
            Include(ref min, ref max, d.vertices[i]);
            // zeroAlpha stays true only when every vertex has alpha 0.
            if (d.native[i].a != 0) d.zeroAlpha = false;
        }
        for (int i = 0; i < triangles.Count; i++) if (d.triangles[i] < 0 || d.triangles[i] >= d.vertexCount) throw new System.ArgumentException("Invalid sky index");
        // An empty mesh gets zero-size bounds at the origin.
        d.bounds = d.vertexCount == 0 ? new Bounds(Vector3.zero, Vector3.zero) : new Bounds((min + max) / 2, max - min);
        d.colorRoot = d.triangleRoot = null;
        if (!dynamic)
        {
            PackStatic(d, vertices, colors);
            d.triangleOrder = new int[d.triangleCount];
            Order(d, d.triangleOrder, true);
            // With vertex fading the shader handles altitude, so no colour tree is built.
            d.colorRoot = vertexFade ? null : Build(d, d.vertexOrder, 0, d.vertexOrder.Length, false);
            d.triangleRoot = Build(d, d.triangleOrder, 0, d.triangleCount, true);
            // sortedIndices lets a fully visible triangle node be copied as one contiguous slice:
            // node ids [start, start + count) map to entries [start * 3, (start + count) * 3).
            d.sortedIndices = new int[triangles.Count];
            for (int k = 0; k < d.triangleCount; k++)
                for (int j = 0; j < 3; j++) d.sortedIndices[k * 3 + j] = d.triangles[d.triangleOrder[k] * 3 + j];
            d.masks = new byte[d.triangleCount];
            // 255 matches no 3-bit mask, so the first TopologyChanged reports every leaf triangle
            // as changed.
            for (int i = 0; i < d.masks.Length; i++) d.masks[i] = 255;
        }
        d.dirty = true;
        // Forces the next TryPrepare to run Calculate with a full rebuild.
        d.lastFrame = -1;
    }

    /// <summary>
    /// Takes the y component of each transformed basis vector, which is the second row of the
    /// matrix's rotation part. For any v, Dot(axis, v) then equals the y of the rotated v.
    /// </summary>
    private static Vector3 Axis(Matrix4x4 matrix) => new(matrix.MultiplyVector(new(1, 0, 0)).y, matrix.MultiplyVector(new(0, 1, 0)).y, matrix.MultiplyVector(new(0, 0, 1)).y);

    /// <summary>
    /// dynamicRotation applies only to the mesh passed as moving; every other mesh uses rotation.
    /// </summary>
    public void BeginFrame(Matrix4x4 rotation, Matrix4x4 dynamicRotation, Mesh moving, float fade = FullAltitude, bool soft = false)
    {
        staticAxis = Axis(rotation);
        dynamicAxis = Axis(dynamicRotation);
        dynamicMesh = moving;
        full = float.IsNaN(fade) || float.IsInfinity(fade) || fade <= 0 ? FullAltitude : fade;
        smooth = soft;
        // Advancing the frame lets each mesh be prepared once more this frame.
        frame++;
        UploadedBytes = TriangleTests = ColorVerticesVisited = ExtinctionEvaluations = 0;
    }

    /// <summary>
    /// Unity's bool conversion on mesh is false for null and for destroyed meshes.
    /// </summary>
    public bool HasGeometry(Mesh mesh) => mesh && ((preparation != null && preparation.HasGeometry(mesh)) || (meshes.TryGetValue(mesh, out var d) && d.triangleCount > 0));

    /// <summary>
    /// Uses the default fade and hard smoothstep, then prepares every synchronous record.
    /// </summary>
    public void Update(Matrix4x4 rotation, Matrix4x4 dynamicRotation, Mesh moving)
    {
        BeginFrame(rotation, dynamicRotation, moving);
        foreach (var item in meshes) Prepare(item.Key);
    }

    /// <summary>
    /// Half-length of the box projected onto axis: |ax|·ex + |ay|·ey + |az|·ez, so the box's
    /// heights lie in center ± radius.
    /// </summary>
    private static float Radius(Node n, Vector3 axis) => System.Math.Abs(axis.x) * n.extent.x + System.Math.Abs(axis.y) * n.extent.y + System.Math.Abs(axis.z) * n.extent.z;
    /// <summary>
    /// Sets a whole node at once: native colour when fully lit, or black with the native alpha when
    /// fully below.
    /// </summary>
    private void Fill(Data d, Node n, bool native)
    {
        for (int i = n.start; i < n.start + n.count; i++)
        {
            int id = d.vertexOrder[i];
            Color c = d.native[id];
            d.colors[id] = native ? c : new Color(0, 0, 0, c.a);
            ColorVerticesVisited++;
            if (d.sparseColors) d.colorBlocks[id / d.colorBlock] = 1;
        }
        d.colorDirty = true;
    }
    /// <summary>
    /// Fades one vertex. It writes and marks its block only when the colour actually changes, so
    /// unchanged vertices cost no upload.
    /// </summary>
    private void ColorVertex(Data d, int i, Vector3 axis)
    {
        ColorVerticesVisited++;
        Color native = d.native[i];
        // Black vertices keep their native colour, which also restores alpha after a Fill set it.
        if (native.r == 0 && native.g == 0 && native.b == 0)
        {
            if (d.colors[i].a != native.a || d.colors[i].r != 0 || d.colors[i].g != 0 || d.colors[i].b != 0)
            {
                d.colors[i] = native;
                d.colorDirty = true;
                if (d.sparseColors) d.colorBlocks[i / d.colorBlock] = 1;
            }
            return;
        }
        ExtinctionEvaluations++;
        // Dividing by the vertex length turns the height into the sine of the elevation. A vertex
        // at the origin has inverse length 0 and altitude 0.
        double altitude = Dot(axis, d.vertices[i]) * d.inverseLength[i];
        float factor;
        // The default fade with hard smoothing uses EnvironmentMath.Extinction; any other fade or
        // soft mode uses the ramps below.
        if (!smooth && full == FullAltitude) factor = (float)EnvironmentMath.Extinction(altitude);
        else if (double.IsNaN(altitude) || double.IsInfinity(altitude) || altitude <= 0) factor = 0;
        else if (altitude >= full) factor = 1;
        else
        {
            double u = altitude / full;
            // u is altitude divided by full. Soft mode uses 6u⁵−15u⁴+10u³ and hard mode uses
            // 3u²−2u³; with u = 0.25 these give about 0.1035 and 0.1563.
            factor = (float)System.Math.Max(0, System.Math.Min(1, smooth ? u * u * u * (u * (u * 6 - 15) + 10) : u * u * (3 - 2 * u)));
        }
        Color result = new(native.r * factor, native.g * factor, native.b * factor, native.a);
        Color previous = d.colors[i];
        // Exact compare, so a colour that stays identical between frames is neither marked nor
        // uploaded.
        if (previous.r != result.r || previous.g != result.g || previous.b != result.b || previous.a != result.a)
        {
            d.colors[i] = result;
            d.colorDirty = true;
            if (d.sparseColors) d.colorBlocks[i / d.colorBlock] = 1;
        }
    }
    /// <summary>
    /// Walks the colour tree and refills only nodes whose classification changed. invalid forces a
    /// refill even when the cached state matches.
    /// </summary>
    private void Colors(Data d, Node n, Vector3 axis, bool invalid)
    {
        if (n == null) return;
        float center = Dot(axis, n.center), radius = Radius(n, axis);
        // Since a vertex's altitude is its height divided by its length, and that length is at
        // most maxLength, a height of at least full·maxLength guarantees an altitude of at least
        // full. A box entirely below -Epsilon has only negative heights.
        int state = center - radius >= full * n.maxLength + Epsilon ? 1 : center + radius <= -Epsilon ? -1 : 0;
        if (state != 0)
        {
            // A uniform node is rewritten only when it was not already in the same state, or when
            // invalid says the cached colours cannot be trusted.
            if (invalid || n.state != state) Fill(d, n, state == 1);
            n.state = state;
            return;
        }
        // A node that was uniform last time did not visit its children, so their cached states are
        // stale and must be treated as invalid.
        bool childInvalid = invalid || n.state != 0;
        n.state = 0;
        if (n.left != null) { Colors(d, n.left, axis, childInvalid); Colors(d, n.right, axis, childInvalid); }
        else for (int i = n.start; i < n.start + n.count; i++) ColorVertex(d, d.vertexOrder[i], axis);
    }

    /// <summary>
    /// Bit k is set when vertex k of the triangle is on or above the horizon; 7 means fully
    /// visible.
    /// </summary>
    private static int Mask(Data d, int id, Vector3 axis)
    {
        int s = id * 3;
        return (Dot(axis, d.vertices[d.triangles[s]]) >= 0 ? 1 : 0) | (Dot(axis, d.vertices[d.triangles[s + 1]]) >= 0 ? 2 : 0) | (Dot(axis, d.vertices[d.triangles[s + 2]]) >= 0 ? 4 : 0);
    }
    /// <summary>
    /// Reclassifies triangle nodes against the plane itself and reports whether the index list must
    /// be rebuilt. The states it leaves behind are what Indices walks.
    /// </summary>
    private bool TopologyChanged(Data d, Node n, Vector3 axis, bool invalid)
    {
        if (n == null) return false;
        float center = Dot(axis, n.center), radius = Radius(n, axis);
        // The strict margin puts boxes that only touch the plane into the straddling state, where
        // their triangles are tested one by one.
        int state = center - radius > Epsilon ? 1 : center + radius < -Epsilon ? -1 : 0;
        bool changed = invalid || n.state != state;
        // Taken before n.state is overwritten, so it reflects whether the children were visited
        // last time.
        bool childInvalid = invalid || n.state != 0;
        n.state = state;
        // A uniform node's triangles are all kept or all dropped, so its children need no visit.
        if (state != 0) return changed;
        if (n.left != null)
        {
            bool left = TopologyChanged(d, n.left, axis, childInvalid);
            bool right = TopologyChanged(d, n.right, axis, childInvalid);
            return changed || left || right;
        }
        // Straddling leaf: any triangle whose visibility mask changed alters the clipped topology.
        for (int i = n.start; i < n.start + n.count; i++)
        {
            int id = d.triangleOrder[i];
            int mask = Mask(d, id, axis);
            TriangleTests++;
            if (d.masks[id] != mask) changed = true;
            d.masks[id] = (byte)mask;
        }
        return changed;
    }
    private static void Append(Data d, int a, int b, int c)
    {
        Grow(ref d.indices, d.indexCount + 3);
        d.indices[d.indexCount++] = a; d.indices[d.indexCount++] = b; d.indices[d.indexCount++] = c;
    }

    /// <summary>
    /// Reserves the next vertex slot after the originals for a point on edge a→b; its position and
    /// colour are filled in by Calculate. Each call adds a new slot, even for an edge already cut
    /// by a neighbouring triangle.
    /// </summary>
    private static int Cut(Data d, int a, int b)
    {
        int id = d.vertexCount + d.edges.Count;
        d.edges.Add(new Edge(a, b));
        return id;
    }

    /// <summary>
    /// Clips one triangle to the visible half-space, where height ≥ 0, and appends zero, one or two
    /// triangles with the original winding.
    /// </summary>
    private static void Clip(Data d, int id, Vector3 axis)
    {
        int s = id * 3;
        int a = d.triangles[s], b = d.triangles[s + 1], c = d.triangles[s + 2];
        float da = Dot(axis, d.vertices[a]), db = Dot(axis, d.vertices[b]), dc = Dot(axis, d.vertices[c]);
        // All corners on or above the plane means the triangle is kept whole, including one lying
        // exactly on it.
        if (da >= 0 && db >= 0 && dc >= 0) { Append(d, a, b, c); return; }
        // Reached only when some corner is below and none is above, so the triangle is dropped.
        if (da <= 0 && db <= 0 && dc <= 0) return;
        int count = 0;
        // Walks the edges, keeping visible corners and inserting a cut wherever visibility flips.
        // With a above and b, c below this gives [a, cut(a,b), cut(c,a)]; with a, b above it gives
        // four corners.
        for (int i = 0; i < 3; i++)
        {
            int current = d.triangles[s + i], next = d.triangles[s + (i + 1) % 3];
            bool currentVisible = Dot(axis, d.vertices[current]) >= 0;
            bool nextVisible = Dot(axis, d.vertices[next]) >= 0;
            if (currentVisible) d.polygon[count++] = current;
            if (currentVisible != nextVisible) d.polygon[count++] = Cut(d, current, next);
        }
        // Fan triangulation from the first corner: three corners give one triangle and four give
        // two.
        for (int i = 1; i < count - 1; i++) Append(d, d.polygon[0], d.polygon[i], d.polygon[i + 1]);
    }

    /// <summary>
    /// Builds the index list from the states TopologyChanged just stored: nodes below are skipped,
    /// nodes above are copied as a block, and straddling leaves are clipped triangle by triangle.
    /// </summary>
    private static void Indices(Data d, Node n, Vector3 axis)
    {
        if (n == null || n.state < 0) return;
        // Fully visible node: its triangles are contiguous in sortedIndices, so one array copy
        // replaces per-triangle work.
        if (n.state == 1)
        {
            int length = n.count * 3;
            Grow(ref d.indices, d.indexCount + length);
            System.Array.Copy(d.sortedIndices, n.start * 3, d.indices, d.indexCount, length);
            d.indexCount += length;
            return;
        }
        if (n.left != null) { Indices(d, n.left, axis); Indices(d, n.right, axis); }
        else for (int i = n.start; i < n.start + n.count; i++) Clip(d, d.triangleOrder[i], axis);
    }

    public void Prepare(Mesh mesh) => TryPrepare(mesh);

    public bool TryPrepare(Mesh mesh)
    {
        if (!mesh) return false;
        // Background meshes are drawable once any snapshot containing them has been published.
        if (preparation != null && preparation.HasGeometry(mesh)) return preparation.Drawable(mesh);
        if (!meshes.TryGetValue(mesh, out var d)) return false;
        // A second call in the same frame returns the earlier result without recomputing.
        if (d.lastFrame == frame) return d.prepared;
        d.lastFrame = frame;
        if (Calculate(d, mesh == dynamicMesh ? dynamicAxis : staticAxis)) Upload(d);
        return d.prepared;
    }

    /// <summary>
    /// Brings the record's CPU arrays up to date for axis and sets the pending flags for Upload.
    /// Returns false only when nothing that affects the output has changed.
    /// </summary>
    private bool Calculate(Data d, Vector3 axis)
    {
        bool materialChanged = d.fade != full || d.smooth != smooth;
        // Exact float comparison: any change in the axis, however small, triggers work.
        if (d.prepared && !d.dirty && !materialChanged && d.axis.x == axis.x && d.axis.y == axis.y && d.axis.z == axis.z) return false;
        // 128 spare slots leave room for cut vertices; for example 1000 vertices give a capacity
        // of 2048.
        int capacity = Capacity(d.vertexCount + 128);
        bool resized = capacity > d.vertexCapacity;
        if (resized)
        {
            d.vertexCapacity = capacity;
            Grow(ref d.colors, capacity);
            d.cuts = new Vector3[capacity];
        }
        // After a capture or a reallocation, black vertices, or every vertex under vertex fading,
        // are set to native because the colour passes below do not write them.
        if (!d.dynamic && (d.dirty || resized))
            for (int i = 0; i < d.vertexCount; i++)
            {
                Color native = d.native[i];
                if (vertexFade || (native.r == 0 && native.g == 0 && native.b == 0)) d.colors[i] = native;
            }
        // Block tracking only describes changes relative to colours already on the GPU, so a new
        // capture or a new buffer needs a full upload.
        d.sparseColors = !d.dynamic && !d.dirty && !resized;
        int blocks = (d.vertexCapacity + d.colorBlock - 1) / d.colorBlock;
        if (d.colorBlocks.Length < blocks) d.colorBlocks = new byte[blocks];
        else System.Array.Clear(d.colorBlocks, 0, d.colorBlocks.Length);
        d.colorDirty = d.dirty || resized;
        // Dynamic meshes have no tree, so every vertex is faded each time.
        if (d.dynamic) for (int i = 0; i < d.vertexCount; i++) ColorVertex(d, i, axis);
        else if (!vertexFade) Colors(d, d.colorRoot, axis, d.dirty || resized || materialChanged);
        // Dynamic meshes always rebuild their indices, as do records that are new or recaptured.
        bool topology = d.dirty || !d.prepared || d.dynamic;
        // Still run when topology is already true, so node states and masks are current for
        // Indices and the next frame.
        if (!d.dynamic) topology |= TopologyChanged(d, d.triangleRoot, axis, d.dirty);
        if (topology)
        {
            d.indexCount = 0;
            d.edges.Clear();
            if (d.dynamic) for (int i = 0; i < d.triangleCount; i++) Clip(d, i, axis);
            else Indices(d, d.triangleRoot, axis);
        }
        // extended counts original plus cut vertices; it becomes the submesh vertex count.
        int extended = d.vertexCount + d.edges.Count;
        if (extended > d.vertexCapacity)
        {
            d.vertexCapacity = Capacity(extended);
            Grow(ref d.colors, d.vertexCapacity);
            d.cuts = new Vector3[d.vertexCapacity];
            resized = true;
            d.colorDirty = true;
            d.sparseColors = false;
        }
        // Edges kept from an earlier rebuild keep their vertex slots, so when the topology is
        // unchanged only their positions slide along the edge.
        for (int i = 0; i < d.edges.Count; i++)
        {
            Edge edge = d.edges[i];
            float a = Dot(axis, d.vertices[edge.a]), b = Dot(axis, d.vertices[edge.b]);
            // u is where the height along the edge reaches 0; heights 0.3 and -0.1 give u = 0.75,
            // i.e. p + 0.75(q - p).
            float u = a / (a - b);
            Vector3 p = d.vertices[edge.a], q = d.vertices[edge.b];
            float clamped = u < 0 ? 0 : u > 1 ? 1 : u;
            d.cuts[i] = new Vector3(p.x + (q.x - p.x) * clamped, p.y + (q.y - p.y) * clamped, p.z + (q.z - p.z) * clamped);
            // Cut vertices are black, since they lie on the horizon, and take alpha interpolated
            // with the unclamped u.
            d.colors[d.vertexCount + i] = new Color(0, 0, 0, d.native[edge.a].a + (d.native[edge.b].a - d.native[edge.a].a) * u);
        }
        // Everything Upload needs is recorded here, so on the background path Calculate can run on
        // the worker and Upload later on the calling thread.
        d.pending = true;
        d.pendingReset = resized;
        d.pendingPositions = d.dirty;
        d.pendingTopology = topology;
        d.pendingVertices = extended;
        d.axis = axis;
        d.fade = full;
        d.smooth = smooth;
        d.prepared = true;
        d.dirty = false;
        return true;
    }


    /// <summary>
    /// Sends pending changes to the mesh and writes only the buffers that changed. Positions go in
    /// stream 0 and colours in stream 1.
    /// </summary>
    private void Upload(Data d)
    {
        if (!d.pending) return;
        Mesh mesh = d.mesh;
        bool reset = d.pendingReset, topology = d.pendingTopology;
        int vertexCount = d.pendingVertices;
        // A new capacity means a new vertex layout, which discards all GPU data, so positions,
        // colours and indices must all be resent.
        if (reset)
        {
            mesh.Clear();
            // Stream 0 holds float3 positions and stream 1 holds float4 colours, so colours can be
            // uploaded on their own.
            mesh.SetVertexBufferParams(d.vertexCapacity, new UnityEngine.Rendering.VertexAttributeDescriptor(UnityEngine.Rendering.VertexAttribute.Position, UnityEngine.Rendering.VertexAttributeFormat.Float32, 3, 0), new UnityEngine.Rendering.VertexAttributeDescriptor(UnityEngine.Rendering.VertexAttribute.Color, UnityEngine.Rendering.VertexAttributeFormat.Float32, 4, 1));
            mesh.MarkDynamic();
            // Zero index capacity forces the index buffer to be laid out again below.
            d.indexCapacity = 0;
        }
        if (reset || d.pendingPositions)
        {
            if (d.vertexCount > 0)
            {
                mesh.SetVertexBufferData(d.vertices, 0, 0, d.vertexCount, 0, UploadFlags);
                UploadedBytes += (long)d.vertexCount * 12;
            }
            mesh.bounds = d.bounds;
        }
        // Cut positions go right after the originals on every upload; their colours changed too,
        // so colours are marked dirty.
        if (d.edges.Count > 0)
        {
            mesh.SetVertexBufferData(d.cuts, 0, d.vertexCount, d.edges.Count, 0, UploadFlags);
            UploadedBytes += (long)d.edges.Count * 12;
            d.colorDirty = true;
        }
        // Under vertex fading with an all-zero alpha mesh, the colour stream is constant, so it is
        // written once and then skipped until a new layout or capture.
        if (vertexFade && !d.dynamic && d.zeroAlpha)
        {
            if (reset || d.pendingPositions) d.gpuZeroColorsResident = false;
            if (!d.gpuZeroColorsResident)
            {
                // Clears the cut-vertex slots so the whole colour stream is zero.
                System.Array.Clear(d.colors, d.vertexCount, d.vertexCapacity - d.vertexCount);
                mesh.SetVertexBufferData(d.colors, 0, 0, d.vertexCapacity, 1, UploadFlags);
                UploadedBytes += (long)d.vertexCapacity * 16;
                d.gpuZeroColorsResident = true;
            }
        }
        else if (d.colorDirty && vertexCount > 0)
            UploadColors(d, mesh, vertexCount);
        // The index buffer only grows, to a power of two; a new layout makes the indices be
        // rewritten.
        if (d.indexCount > d.indexCapacity || d.indexCapacity == 0)
        {
            d.indexCapacity = Capacity(d.indexCount);
            mesh.SetIndexBufferParams(d.indexCapacity, UnityEngine.Rendering.IndexFormat.UInt32);
            topology = true;
        }
        if (topology)
        {
            if (d.indexCount > 0)
            {
                mesh.SetIndexBufferData(d.indices, 0, 0, d.indexCount, UploadFlags);
                UploadedBytes += (long)d.indexCount * 4;
            }
            mesh.subMeshCount = 1;
            // The submesh draws indexCount indices over the original and cut vertices, using the
            // captured bounds.
            mesh.SetSubMesh(0, new UnityEngine.Rendering.SubMeshDescriptor(0, d.indexCount, MeshTopology.Triangles) { bounds = d.bounds, firstVertex = 0, vertexCount = vertexCount }, UploadFlags);
        }
        d.pending = false;
    }

    /// <summary>
    /// Uploads dirty colours either as the whole range or as runs of dirty blocks, whichever the
    /// counts below favour.
    /// </summary>
    private void UploadColors(Data d, Mesh mesh, int count)
    {
        int blocks = (count + d.colorBlock - 1) / d.colorBlock;
        int changed = 0, runs = 0;
        if (d.sparseColors)
        {
            // Cut colours change whenever cuts exist, so every block from the first one holding
            // cut vertices is marked.
            if (d.edges.Count > 0)
                for (int i = d.vertexCount / d.colorBlock; i < blocks; i++) d.colorBlocks[i] = 1;
            for (int i = 0; i < blocks; i++)
                if (d.colorBlocks[i] != 0)
                {
                    changed++;
                    // A run starts at each dirty block whose preceding block is clean.
                    if (i == 0 || d.colorBlocks[i - 1] == 0) runs++;
                }
        }
        // At 60% changed blocks or more than 16 runs, the full buffer is uploaded.
        if (!d.sparseColors || changed * 5 >= blocks * 3 || runs > 16)
        {
            mesh.SetVertexBufferData(d.colors, 0, 0, count, 1, UploadFlags);
            UploadedBytes += (long)count * 16;
            return;
        }
        // Uploads each maximal run of dirty blocks with one call.
        for (int i = 0; i < blocks;)
        {
            if (d.colorBlocks[i] == 0) { i++; continue; }
            int begin = i * d.colorBlock;
            while (i < blocks && d.colorBlocks[i] != 0) i++;
            // The last run is cut at count; with blocks of 256 and count 1000, a run over blocks
            // 2–3 uploads 488 colours from 512.
            int length = System.Math.Min(count, i * d.colorBlock) - begin;
            mesh.SetVertexBufferData(d.colors, begin, begin, length, 1, UploadFlags);
            UploadedBytes += (long)length * 16;
        }
    }

    /// <summary>
    /// Stops any worker pipeline and forgets all records; the meshes themselves are left as they
    /// are.
    /// </summary>
    public void Clear()
    {
        preparation?.Dispose();
        preparation = null;
        meshes.Clear();
    }

    /// <summary>
    /// Runs static-mesh Calculate on one worker thread and publishes results from the calling
    /// thread. work goes to the worker, done comes back, latest is the newest request and published
    /// is what the GPU holds.
    /// </summary>
    private sealed class Preparation : System.IDisposable
    {
        private readonly System.Action beforeJob;
        private System.Threading.Thread thread;
        /// <summary>
        /// 0 idle, 1 worker busy, 2 result waiting to be published, -1 disposed before any thread
        /// started, -2 failed. Work and done are written before phase changes, so a reader that
        /// sees the new phase also sees the data.
        /// </summary>
        private volatile int phase;
        private volatile bool stopping;
        private string failure;
        /// <summary>
        /// Incremented by every capture, so results computed before it can be told apart.
        /// </summary>
        private int generation;
        private Data[] data;
        /// <summary>
        /// Separate instance that owns the static records; Calculate and Upload on it keep their
        /// caches away from the synchronous ones.
        /// </summary>
        internal readonly HorizonField kernel = new();
        private readonly HashSet<Mesh> drawable = new();
        private readonly System.Threading.AutoResetEvent wake = new(false);
        private struct Work { public Data[] data; public Vector3 axis; public Matrix4x4 rotation; public double angle; public int generation; public float fade; public bool soft; }
        private Work work, done, latest, published;
        private bool initialized, haveLatest;
        private double computedMilliseconds;

        public Preparation(System.Action beforeJob)
        {
            this.beforeJob = beforeJob;
        }

        public void Capture(Mesh mesh, List<Vector3> vertices, List<Color> colors, List<int> triangles)
        {
            // A fresh record is created instead of reusing the existing one, so arrays held by a
            // snapshot the worker may still be processing are not rewritten.
            kernel.CaptureLocal(mesh, vertices, colors, triangles, false, true);
            generation++;
            data = null;
        }

        public bool HasGeometry(Mesh mesh) => kernel.meshes.TryGetValue(mesh, out var d) && d.triangleCount > 0;
        public bool Drawable(Mesh mesh) => drawable.Contains(mesh);
        /// <summary>
        /// failure is written before phase becomes -2, so a caller that sees -2 also sees the
        /// message.
        /// </summary>
        public string Failure => phase == -2 ? failure : null;
        public double WorkerMilliseconds { get; private set; }
        public double PublishMilliseconds { get; private set; }
        public long Sequence { get; private set; }
        public long PublishedBytes { get; private set; }
        public float PublishedFade => initialized ? published.fade : FullAltitude;
        public bool PublishedSmooth => initialized && published.soft;

        /// <summary>
        /// Cached record array shared by snapshots; a capture drops the cache so the next request
        /// picks up the new set.
        /// </summary>
        private Data[] Records()
        {
            if (data == null)
            {
                data = new Data[kernel.meshes.Count];
                kernel.meshes.Values.CopyTo(data, 0);
            }
            return data;
        }

        /// <summary>
        /// Rotation and angle are left out: two requests with the same up axis produce the same
        /// geometry and colours, so either can be shown using the same upload.
        /// </summary>
        private static bool SameMath(Work a, Work b) => a.generation == b.generation && a.fade == b.fade && a.soft == b.soft && a.axis.x == b.axis.x && a.axis.y == b.axis.y && a.axis.z == b.axis.z;
        /// <summary>
        /// Sets fade and softness on the kernel, then prepares each record in order, stopping early
        /// once disposal begins.
        /// </summary>
        private void Compute(Work input)
        {
            kernel.full = input.fade;
            kernel.smooth = input.soft;
            kernel.UploadedBytes = kernel.TriangleTests = kernel.ColorVerticesVisited = kernel.ExtinctionEvaluations = 0;
            foreach (Data d in input.data)
            {
                if (stopping) return;
                kernel.Calculate(d, input.axis);
            }
        }

        /// <summary>
        /// Publishes a computed snapshot and makes its meshes drawable. Meshes destroyed in the
        /// meantime are skipped.
        /// </summary>
        private void Upload(Work input)
        {
            long stamp = System.Diagnostics.Stopwatch.GetTimestamp();
            foreach (Data d in input.data)
                if (d.mesh)
                {
                    kernel.Upload(d);
                    drawable.Add(d.mesh);
                }
            PublishMilliseconds = (System.Diagnostics.Stopwatch.GetTimestamp() - stamp) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            PublishedBytes = kernel.UploadedBytes;
            WorkerMilliseconds = computedMilliseconds;
            published = input;
            initialized = true;
            Sequence++;
        }

        /// <summary>
        /// Records the newest request and returns the rotation and angle whose geometry is
        /// currently uploaded. Returns true when the request was satisfied at once.
        /// </summary>
        public bool Request(Matrix4x4 rotation, double angle, float fade, bool soft, out Matrix4x4 displayed, out double displayedAngle)
        {
            latest = new Work { data = Records(), axis = Axis(rotation), rotation = rotation, angle = angle, fade = fade, soft = soft, generation = generation };
            haveLatest = true;
            bool empty = false;
            // The first request is computed and uploaded on the calling thread, so something is
            // visible before the worker has ever run.
            if (!initialized)
            {
                long stamp = System.Diagnostics.Stopwatch.GetTimestamp();
                Compute(latest);
                computedMilliseconds = (System.Diagnostics.Stopwatch.GetTimestamp() - stamp) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                Upload(latest);
                done = latest;
                empty = true;
            }
            else if (phase == 0 && SameMath(latest, published)) { published = latest; empty = true;  }
            // When the worker is idle and the uploaded result does not match, the newest request
            // is started; requests that arrive while it is busy only replace latest.
            if (phase == 0 && !SameMath(latest, published)) StartLatest();
            displayed = published.rotation;
            displayedAngle = published.angle;
            return empty;
        }

        private void StartLatest()
        {
            if (stopping || !haveLatest || phase != 0) return;
            // work is written before phase becomes 1 and the worker is woken, so the worker reads
            // a complete request.
            work = latest;
            phase = 1;
            try
            {
                if (thread == null)
                {
                    var started = new System.Threading.Thread(Run) { IsBackground = true, Name = "AstralSkies horizon arrays" };
                    started.Start();
                    thread = started;
                }
                wake.Set();
            }
            catch (System.Exception exception)
            {
                failure = exception.GetBaseException().Message;
                phase = -2;
            }
        }

        // The exact current published snapshot remains visible unless the newest completed snapshot matches the current request. Rejected intermediates are not displayed.
        public bool Poll(float fade, bool soft, out Matrix4x4 rotation, out double angle)
        {
            // These defaults are returned when nothing is published in this call.
            rotation = published.rotation;
            angle = published.angle;
            // Only a finished result, phase 2, is considered; otherwise the current snapshot
            // stays.
            if (phase != 2) return false;
            // The axis is not compared: a result whose generation, fade and softness are current
            // is published even if the sky has turned since.
            bool ready = done.generation == generation && done.fade == fade && done.soft == soft;
            if (ready)
            {
                Upload(done);
            }
            else
                foreach (Data d in kernel.meshes.Values)
                {
                    // A result for an older generation, fade or softness is dropped, but Calculate
                    // already advanced each record's cached axis, masks, node states and buffer
                    // capacity, so every record is forced into a full rebuild, a buffer it grew is
                    // laid out again, and its unsent upload is discarded.
                    d.dirty = true;
                    if (d.pendingReset) d.vertexCapacity = 0;
                    d.pending = false;
                }
            // The worker is idle again, so a new request can start.
            phase = 0;
            // After a publish, work begins at once on a newer request if one is waiting; after a
            // rejection, the next Request starts it.
            if (ready && haveLatest && !SameMath(latest, published)) StartLatest();
            rotation = published.rotation;
            angle = published.angle;
            return ready;
        }

        private void Run()
        {
            try
            {
                // Lower priority is attempted but optional; failing to set it is ignored.
                try { System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.BelowNormal; } catch (System.SystemException) { }
                while (true)
                {
                    wake.WaitOne();
                    if (stopping) return;
                    Work input = work;
                    beforeJob?.Invoke();
                    long stamp = System.Diagnostics.Stopwatch.GetTimestamp();
                    Compute(input);
                    if (stopping) return;
                    computedMilliseconds = (System.Diagnostics.Stopwatch.GetTimestamp() - stamp) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                    // done is written before phase becomes 2, which is what Poll checks.
                    done = input;
                    phase = 2;
                }
            }
            catch (System.Exception exception)
            {
                failure = exception.GetBaseException().Message;
                phase = -2;
            }
            finally
            {
                // The worker disposes the wake event itself on exit, since Dispose may still be
                // signalling it.
                wake.Dispose();
            }
        }

        /// <summary>
        /// Asks the worker to stop without waiting for it. A second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (stopping) return;
            stopping = true;
            // With no thread the event can be disposed right away; otherwise the worker is woken
            // so it sees stopping and disposes the event.
            if (thread == null)
            {
                wake.Dispose();
                phase = -1;
            }
            else
            {
                // The worker may already have exited and disposed the event after a failure.
                try { wake.Set(); }
                catch (System.ObjectDisposedException) { }
            }
        }
    }
}

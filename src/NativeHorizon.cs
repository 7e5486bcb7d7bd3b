/*
 * Builds a unit sphere mesh once and draws it moved down by shift, using pass 0 of a material that
 * Supported accepts. Frame zeroes the global _AuroraStrength around a draw and passes the value it
 * read into the per-draw property block, and Restore puts that value back. Dispose releases the
 * mesh.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace AstralSkies {
// Draw optional horizon geometry as a unit dome, shifted vertically, with the
// procedural skybox material.
internal sealed class NativeHorizon : IDisposable {
  private readonly Mesh dome;
  private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();

  public NativeHorizon() {
    dome = new Mesh {name = "AstralSkies optional horizon unit dome", hideFlags = HideFlags.HideAndDontSave};
    // The 129 rows by 257 columns give 33,153 vertices, which fit the default 16-bit index format.
    // Column 256 repeats column 0 at longitude 2π, so the seam closes.
    Vector3[] vertices = new Vector3[129 * 257];
    int[] indices = new int[128 * 256 * 6];
    for (int row = 0; row <= 128; row++)
      for (int column = 0; column <= 256; column++) {
        // Row 0 is at latitude -π/2 and row 128 at +π/2.
        double latitude = -Math.PI / 2d + row * Math.PI / 128d;
        double longitude = column * 2d * Math.PI / 256d;
        vertices[row * 257 + column] = new Vector3(
            (float)(Math.Cos(latitude) * Math.Sin(longitude)),
            (float)Math.Sin(latitude),
            (float)(Math.Cos(latitude) * Math.Cos(longitude)));
      }
    int output = 0;
    // Each of the 128×256 quads adds two triangles of three indices each, which fills all 196,608
    // slots exactly.
    for (int row = 0; row < 128; row++)
      for (int column = 0; column < 256; column++) {
        // above is the same column one row up, right the next column, diagonal both.
        int a = row * 257 + column, above = a + 257, right = a + 1, diagonal = above + 1;
        indices[output++] = a; indices[output++] = above; indices[output++] = right;
        indices[output++] = right; indices[output++] = above; indices[output++] = diagonal;
      }
    dome.vertices = vertices;
    dome.triangles = indices;
    dome.RecalculateBounds();
  }

  public static bool Supported(Material material) =>
      material && material.shader && material.shader.name == "Custom/SkyboxProcedural" &&
      material.HasProperty("_AuroraA") && material.HasProperty("_FogHeightMin") &&
      material.HasProperty("_FogHeightMax") && material.passCount > 0;

  public void Draw(CommandBuffer commands, Material material, float shift, Frame scope) {
    Matrix4x4 matrix = Matrix4x4.identity;
    // m13 is the y translation, so the dome is drawn shift units lower.
    matrix.m13 = -shift;
    properties.SetFloat("_AuroraStrength", scope.strength);
    commands.DrawMesh(dome, matrix, material, 0, 0, properties);
  }

  public void Dispose() { if (dome) UnityEngine.Object.Destroy(dome); }

  internal sealed class Frame {
    private const string Strength = "_AuroraStrength";
    private readonly float previous;
    public readonly float strength;
    public readonly bool valid;

    public Frame(Frame parent) {
      previous = Shader.GetGlobalFloat(Strength);
      valid = !float.IsNaN(previous) && !float.IsInfinity(previous);
      if (!valid) return;
      // An enclosing frame has already zeroed the global, so a nested frame that reads 0 takes the
      // outer value. For example, the outer frame reads 0.7 and zeroes it, and the inner frame
      // reads 0 and uses 0.7.
      strength = parent != null && previous == 0f ? parent.strength : previous;
      Shader.SetGlobalFloat(Strength, 0f);
    }

    public void Restore() {
      // The saved value is put back only if the global is still 0. An invalid reading leaves the
      // global untouched.
      if (valid && Shader.GetGlobalFloat(Strength) == 0f) Shader.SetGlobalFloat(Strength, previous);
    }
  }
}
}

/*
 * Per-camera shaft settings returned by the policy; Begin substitutes Suppression 1 with all other
 * fields at default.
 */
using UnityEngine;

namespace AstralSkies
{
          internal struct SunRayPolicy
          {
              public float Suppression;
              public float Strength, Radius, Length, SourceRadiance;
              public Color Tint; public Vector3 Direction; public bool Align;
              public bool TargetMoon;
              public bool TuneSolar;
          }
}

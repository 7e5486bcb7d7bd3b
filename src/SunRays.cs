/*
 * Temporarily retargets and retunes an image effect's sun-shaft fields for one frame, then undoes
 * only what is still in place. NativeShaftAccess binds eight named instance fields into compiled
 * getter and setter delegates. SunRayFrame.Begin records prior values and applies a SunRayPolicy:
 * dimming, aiming through an owned transform, or moon or solar tint and blur. Restore reverts each
 * field only if it still holds the value written, so changes made by other code in between
 * survive. SunShaftFrame does the same for one float field scaled by a blood factor, and each
 * Begin pairs with one Restore.
 */
using HarmonyLib;
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace AstralSkies
{
    internal sealed class NativeShaftAccess
    {
        public readonly Field<float> Intensity;
        public readonly Field<float> Radius;
        public readonly Field<float> Blur;
        public readonly Field<Color> Color;
        public readonly Field<Color> Threshold;
        public readonly Field<Transform> Target;
        public readonly Field<bool> Depth;
        public readonly Field<Shader> Shader;

        /// <summary>
        /// Any missing, static or differently typed field throws, so construction fails as a whole.
        /// </summary>
        public NativeShaftAccess(Type type)
        {
            Intensity = new Field<float>(type, "sunShaftIntensity");
            Radius = new Field<float>(type, "maxRadius");
            Blur = new Field<float>(type, "sunShaftBlurRadius");
            Color = new Field<Color>(type, "sunColor");
            Threshold = new Field<Color>(type, "sunThreshold");
            Target = new Field<Transform>(type, "sunTransform");
            Depth = new Field<bool>(type, "useDepthTexture");
            Shader = new Field<Shader>(type, "sunShaftsShader");
        }

        public sealed class Field<T>
        {
            public readonly Func<object, T> Get;
            public readonly Action<object, T> Set;
            /// <summary>
            /// Expression trees cast the object to the declaring type and read or assign the field,
            /// avoiding a reflection call on every access.
            /// </summary>
            public Field(Type type, string name)
            {
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null || field.IsStatic || field.FieldType != typeof(T)) throw new MissingFieldException(type.FullName, name);
                var instance = Expression.Parameter(typeof(object), "object");
                var value = Expression.Parameter(typeof(T), "value");
                var access = Expression.Field(Expression.Convert(instance, type), field);
                Get = Expression.Lambda<Func<object, T>>(access, instance).Compile();
                Set = Expression.Lambda<Action<object, T>>(Expression.Assign(access, value), instance, value).Compile();
            }
        }
    }

    internal struct SunRayFrame
    {
        public static SunRayFrame Begin(object effect, NativeShaftAccess api, Transform owned, Camera camera, SunRayPolicy request)
        {
            var frame = new SunRayFrame { effect = effect, api = api };
            try
            {
                // Non-finite strength or length, non-positive length, or, when targeting the moon,
                // a bad radius reduces the policy to Suppression alone.
                if ((request.TargetMoon || request.TuneSolar) &&
                    (float.IsNaN(request.Strength) || float.IsInfinity(request.Strength) || float.IsNaN(request.Length)
                     || float.IsInfinity(request.Length) || request.Length <= 0
                     || request.TargetMoon && (float.IsNaN(request.Radius) || float.IsInfinity(request.Radius) || request.Radius <= 0)))
                    request = new SunRayPolicy { Suppression = request.Suppression }; // ordinary day persists; moon tuning defaults off
                if (request.Suppression > 0 || request.TargetMoon || request.TuneSolar)
                {
                    frame.beforeIntensity = api.Intensity.Get(effect);
                    if (!float.IsNaN(frame.beforeIntensity) && !float.IsInfinity(frame.beforeIntensity)
                        && frame.beforeIntensity > 0)
                    {
                        // A moon target replaces the scale with its strength. Otherwise the scale
                        // is (1 − suppression) times strength when tuning the sun; for example,
                        // 1.5·(1 − 0.4)·2 = 1.8.
                        frame.appliedIntensity = frame.beforeIntensity *
                            (request.TargetMoon ? Mathf.Max(0, request.Strength)
                             : (1 - Mathf.Clamp01(request.Suppression)) * (request.TuneSolar ? Math.Max(0, request.Strength) : 1));
                        api.Intensity.Set(effect, frame.appliedIntensity);
                        frame.intensitySet = true;
                    }
                }
                // The owned transform is placed 1000 units from the camera along Direction, and
                // the effect is pointed at it.
                if (request.Align && owned && camera)
                {
                    frame.owned = owned;
                    frame.beforeTarget = api.Target.Get(effect);
                    frame.beforePosition = owned.position;
                    frame.appliedPosition = camera.transform.position + request.Direction * 1000f;
                    owned.position = frame.appliedPosition;
                    api.Target.Set(effect, owned);
                    frame.targetSet = true;
                }
                if (request.TargetMoon)
                {
                    frame.beforeColor = api.Color.Get(effect); frame.appliedColor = request.Tint;
                    frame.beforeRadius = api.Radius.Get(effect); frame.appliedRadius = request.Radius;
                    frame.beforeBlur = api.Blur.Get(effect); frame.appliedBlur = frame.beforeBlur * request.Length;
                    frame.beforeThreshold = api.Threshold.Get(effect); frame.appliedThreshold = new Color(.08f, .08f, .08f);
                    frame.beforeDepth = api.Depth.Get(effect); frame.moonSet = true;
                    api.Color.Set(effect, frame.appliedColor); api.Radius.Set(effect, frame.appliedRadius);
                    api.Blur.Set(effect, frame.appliedBlur); api.Threshold.Set(effect, frame.appliedThreshold);
                    api.Depth.Set(effect, true);
                }
                else if (request.TuneSolar)
                {
                    frame.beforeColor = api.Color.Get(effect);
                    // The tint multiplies the existing colour channel by channel, and alpha is
                    // kept.
                    frame.appliedColor = new Color(frame.beforeColor.r * request.Tint.r, frame.beforeColor.g * request.Tint.g,
                        frame.beforeColor.b * request.Tint.b, frame.beforeColor.a);
                    frame.beforeBlur = api.Blur.Get(effect); frame.appliedBlur = frame.beforeBlur * request.Length;
                    frame.solarSet = true;
                    api.Color.Set(effect, frame.appliedColor); api.Blur.Set(effect, frame.appliedBlur);
                }
                return frame;
            }
            catch { frame.Restore(); throw; }
        }

        /// <summary>
        /// Clearing effect at the end turns a second call into a no-op. Depth goes back to its
        /// prior value whenever it currently reads true.
        /// </summary>
        public void Restore()
        {
            if (effect == null || api == null) return;
            if (moonSet)
            {
                if (api.Color.Get(effect).Equals(appliedColor)) api.Color.Set(effect, beforeColor);
                if (api.Radius.Get(effect) == appliedRadius) api.Radius.Set(effect, beforeRadius);
                if (api.Blur.Get(effect) == appliedBlur) api.Blur.Set(effect, beforeBlur);
                if (api.Threshold.Get(effect).Equals(appliedThreshold)) api.Threshold.Set(effect, beforeThreshold);
                if (api.Depth.Get(effect)) api.Depth.Set(effect, beforeDepth);
            }
            else if (solarSet)
            {
                if (api.Color.Get(effect).Equals(appliedColor)) api.Color.Set(effect, beforeColor);
                if (api.Blur.Get(effect) == appliedBlur) api.Blur.Set(effect, beforeBlur);
            }
            if (targetSet)
            {
                // The target is restored only while it still points at the owned transform.
                if (api.Target.Get(effect) == owned) api.Target.Set(effect, beforeTarget);
                if (owned && owned.position.Equals(appliedPosition)) owned.position = beforePosition;
            }
            if (intensitySet && api.Intensity.Get(effect) == appliedIntensity) api.Intensity.Set(effect, beforeIntensity);
            effect = null;
        }

        private object effect;
        private NativeShaftAccess api;
        private Transform owned, beforeTarget;
        private Vector3 beforePosition, appliedPosition;
        private float beforeIntensity, appliedIntensity, beforeRadius, appliedRadius, beforeBlur, appliedBlur;
        private Color beforeColor, appliedColor, beforeThreshold, appliedThreshold;
        private bool intensitySet, targetSet, moonSet, solarSet, beforeDepth;
    }

    internal sealed class SunShaftFrame
    {
        private SunShaftFrame(object target, FieldInfo field, float before, float applied)
        { this.target = target; this.field = field; this.before = before; this.applied = applied; }

        /// <summary>
        /// Returns null when there is nothing to do, so callers must check for it. The applied
        /// value is before·(1 − min(1, blood)), so 2 with blood 0.25 becomes 1.5, and blood ≥ 1
        /// gives 0.
        /// </summary>
        internal static SunShaftFrame Begin(object target, FieldInfo field, float blood)
        {
            if (target == null || field == null || field.IsStatic || field.FieldType != typeof(float) ||
                float.IsNaN(blood) || blood <= 0) return null;
            var before = (float)field.GetValue(target);
            if (float.IsNaN(before) || float.IsInfinity(before) || before <= 0) return null;
            var applied = before * (1 - Math.Min(1, blood));
            var frame = new SunShaftFrame(target, field, before, applied);
            field.SetValue(target, applied);
            return frame;
        }

        /// <summary>
        /// Runs once, and writes back only if the field still holds the applied value.
        /// </summary>
        internal void Restore()
        {
            if (restored) return;
            restored = true;
            if ((float)field.GetValue(target) == applied) field.SetValue(target, before);
        }

        private readonly object target;
        private readonly FieldInfo field;
        private readonly float before;
        private readonly float applied;
        private bool restored;
    }
}

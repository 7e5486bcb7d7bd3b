/*
 * SkyState is the serializable description of the sky, and Valid checks its ranges and its
 * consistency between a forced appearance and the night and blood flags. StateReceiver keeps the
 * latest state that comes from a trusted sender, passes Valid and has a sequence above every
 * earlier one. Fresh treats that state as current for 25 s after it was received.
 */
using System;
using UnityEngine;

namespace AstralSkies
{
    [Serializable]
    internal sealed class SkyState
    {
        public int protocol = 1;
        public long sequence;
        public double worldSeconds;
        public double dayLength = 1800.0;
        public float cycle = 29.53f;
        public float offset = 14.765f;
        public float rate = 1f;
        public bool night;
        public bool blood;
        public bool stormSea;
        public float fade = 4f;
        public float bloodSize = 3f;
        public float latitude = 60f;
        public int globalApi;
        public int forcedKind;
        public float forcedSeconds;
        public long forcedRevision;
        public float eclipseOrbitCycles = 6f;
        public bool raidBlood;
        /// <summary>
        /// Set locally by the preview and excluded from serialization.
        /// </summary>
        [NonSerialized] public int previewKind;
        public int seed = 73129;
        public string eventName = "";
        /// <summary>
        /// A server-forced kind overrides any local preview.
        /// </summary>
        public int AppearanceKind { get { return forcedKind == 0 ? previewKind : forcedKind; } }

        public double Phase
        {
            get
            {
                // Forced or previewed appearances pin the phase: 0.0 for solar, 0.5 for lunar and
                // blood.
                if (AppearanceKind == 1) return 0.0;
                if (AppearanceKind == 2 || AppearanceKind == 3) return 0.5;
                return SkyMath.Phase(worldSeconds / dayLength, cycle, offset);
            }
        }
        /// <summary>
        /// All fields are value types or strings, so the copy can be edited without touching the
        /// original.
        /// </summary>
        internal SkyState LocalCopy() { return (SkyState)MemberwiseClone(); }

        public bool Valid()
        {
            // An eclipseOrbitCycles of 0 is allowed alongside 2..24. A non-zero forcedKind needs
            // globalApi 1 and a positive duration and revision. Solar, lunar and blood must each
            // match their night and blood flags.
            return protocol == 1 && sequence >= 0 && Finite(worldSeconds, 0, 1e13) && Finite(dayLength, 1, 1e7) &&
                Finite(cycle, 4, 120) && Finite(offset, -120, 120) && Finite(rate, 0, 12) && Finite(fade, 0.5, 20) &&
                Finite(bloodSize, 1, 5) && Finite(latitude, -90, 90) &&
                (eclipseOrbitCycles == 0.0f || Finite(eclipseOrbitCycles, 2, 24)) &&
                (globalApi == 0 || globalApi == 1) &&
                forcedKind >= 0 && forcedKind <= 3 && forcedRevision >= 0 && Finite(forcedSeconds, 0, 600) &&
                (forcedKind == 0 ? forcedSeconds == 0 : globalApi == 1 && forcedSeconds > 0 && forcedRevision > 0) &&
                (forcedKind != 1 || (!night && !blood)) &&
                (forcedKind != 2 || (night && !blood)) &&
                (forcedKind != 3 || (night && blood)) &&
                eventName != null && eventName.Length <= 128 &&
                (!blood || night);
        }
        private static bool Finite(double v, double lo, double hi) { return !double.IsNaN(v) && !double.IsInfinity(v) && v >= lo && v <= hi; }
    }

    internal sealed class StateReceiver
    {
        private long sequence = -1;
        private double received = -100.0;
        public SkyState State { get; private set; }
        public double ReceivedAt { get { return received; } }
        /// <summary>
        /// Stale if now lies before the receive time, for example after the clock moved backwards.
        /// </summary>
        public bool Fresh(double now) { return State != null && now >= received && now - received < 25.0; }
        public bool Accept(SkyState state, bool isServer, long sender, long server, double now)
        {
            if (!SkyMath.TrustedState(isServer, sender, server) || state == null || !state.Valid()) return false;
            // The sequence must strictly increase; after 7 is accepted, another 7 is rejected.
            // Reset returns it to -1 so sequence 0 is accepted again.
            if (state.sequence <= sequence || double.IsNaN(now) || double.IsInfinity(now)) return false;
            State = state; sequence = state.sequence; received = now; return true;
        }
        public void Reset() { State = null; sequence = -1; received = -100.0; }
    }
}

/*
 * Raises the wind to intensity 1 during blood-moon storm nights by prefixing EnvMan.SetTargetWind
 * through Harmony. The prefix records each natural direction and intensity in StormWindState and,
 * while the storm is active, rewrites the intensity. Tick, called with the current SkyState,
 * enters or leaves storm mode by invoking the method directly. The applying flag makes the prefix
 * ignore these self-issued calls. The static prefix reaches the live instance through current, and
 * the first exception latches failed, logs once, and puts back the natural wind.
 */
using HarmonyLib;
using System;
using System.Reflection;

namespace AstralSkies
{
    internal sealed class StormSea : IDisposable
    {
        /// <summary>
        /// Static because Harmony prefixes are static; only the most recently constructed
        /// successful instance is served.
        /// </summary>
        private static StormSea current;
        private readonly GameApi api;
        private readonly Action<string> log;
        private readonly Harmony harmony = new Harmony("com.ellavex.astralskies.stormsea");
        private readonly StormWindState state = new StormWindState();
        private object environment;
        private MethodInfo setTarget;
        private bool applying;
        private bool ready;
        private bool failed;

        internal StormSea(GameApi api, Action<string> log)
        {
            this.api = api;
            this.log = log;
            try
            {
                setTarget = api.Type("EnvMan")?.GetMethod("SetTargetWind", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                    new[] { typeof(UnityEngine.Vector3), typeof(float) }, null);
                if (setTarget == null || setTarget.ReturnType != typeof(void)) throw new MissingMethodException("EnvMan.SetTargetWind(Vector3, Single)");
                current = this;
                // Priority.Last makes this prefix run after other prefixes, so it sees the
                // intensity they leave.
                harmony.Patch(setTarget, prefix: new HarmonyMethod(typeof(StormSea), nameof(TargetWind)) { priority = Priority.Last });
                ready = true;
            }
            catch (Exception exception)
            {
                harmony.UnpatchSelf();
                if (current == this) current = null;
                Warn(exception);
            }
        }

        /// <summary>
        /// A missing or non-bool m_debugWind counts as false; while it is true, the wind is left
        /// alone.
        /// </summary>
        private bool DebugWind { get { return api.Get(environment, "m_debugWind") is bool && (bool)api.Get(environment, "m_debugWind"); } }

        /// <summary>
        /// __0 and __1 are the positional arguments, and the ref lets the intensity be rewritten.
        /// The prefix returns void, so the original method still runs.
        /// </summary>
        private static void TargetWind(object __instance, UnityEngine.Vector3 __0, ref float __1)
        {
            var sea = current;
            if (sea == null || !sea.ready || sea.failed || sea.applying) return;
            try
            {
                sea.Bind(__instance);
                sea.state.Record(new Astronomy.Vector(__0.x, __0.y, __0.z), __1);
                // The natural value is recorded before any rewrite, so Restore can put back the
                // latest natural target.
                if (!sea.DebugWind) __1 = sea.state.Target(__1);
            }
            catch (Exception exception)
            {
                sea.Restore();
                sea.Warn(exception);
            }
        }

        /// <summary>
        /// Switching to a new EnvMan first restores the old one, then forgets wind recorded from
        /// it.
        /// </summary>
        private void Bind(object value)
        {
            if (environment == value) return;
            Restore();
            environment = value;
            state.Reset();
        }

        internal void Tick(SkyState sky)
        {
            if (!ready || failed) return;
            try
            {
                Bind(api.Instance("EnvMan"));
                // Every sky flag plus being in the world is required, and debug wind vetoes storm
                // mode.
                bool want = environment != null && api.InWorld && sky != null
                    && sky.stormSea && sky.blood && sky.night && !DebugWind;
                if (want && !state.Active)
                {
                    // The current wind is sampled only as a fallback; Enter keeps any natural
                    // target already recorded by the prefix.
                    var direction = api.Call(environment, "GetWindDir");
                    var intensity = direction is UnityEngine.Vector3 ? api.Call(environment, "GetWindIntensity") : null;
                    if (!(direction is UnityEngine.Vector3) || !(intensity is float)) throw new MissingMethodException("Native wind sampling unavailable");
                    var wind = (UnityEngine.Vector3)direction;
                    state.Enter(new Astronomy.Vector(wind.x, wind.y, wind.z), (float)intensity);
                    Apply(1);
                    log("Blood-moon storm sea ON: native wind target 1; normal direction and native transitions retained. Sailing wind is affected.");
                }
                else if (!want && state.Active)
                {
                    Restore();
                    log("Blood-moon storm sea OFF: latest natural wind target restored.");
                }
            }
            catch (Exception exception)
            {
                Restore();
                Warn(exception);
            }
        }

        /// <summary>
        /// The !unityObject test uses Unity's destroyed-object check, so a destroyed EnvMan is
        /// skipped.
        /// </summary>
        private void Apply(float intensity)
        {
            if (environment == null || !state.HasNatural) return;
            var unityObject = environment as UnityEngine.Object;
            if (unityObject != null && !unityObject) return;
            var direction = state.Direction;
            applying = true;
            try { setTarget.Invoke(environment, new object[] { new UnityEngine.Vector3((float)direction.x, (float)direction.y, (float)direction.z), intensity }); }
            finally { applying = false; }
        }

        /// <summary>
        /// Does nothing unless active, so repeated calls have no effect. Exit happens first so
        /// state is inactive before the natural intensity is reapplied.
        /// </summary>
        private void Restore()
        {
            if (!state.Active) return;
            state.Exit();
            try { if (!DebugWind) Apply(state.Intensity); }
            catch (Exception exception) { Warn(exception); }
        }

        /// <summary>
        /// Only the first failure is logged; afterwards Tick and the prefix both return
        /// immediately.
        /// </summary>
        private void Warn(Exception e)
        {
            if (failed) return;
            failed = true;
            log("Storm sea unavailable; native weather retained: " + e.GetBaseException().Message);
        }

        public void Dispose()
        {
            // Restores before unpatching while setTarget can still push the natural wind.
            Restore();
            harmony.UnpatchSelf();
            if (current == this) current = null;
            state.Reset();
            environment = null;
        }
    }

    internal sealed class StormWindState
    {
        internal bool Active { get; private set; }
        internal bool HasNatural { get; private set; }
        internal Astronomy.Vector Direction { get; private set; }
        internal float Intensity { get; private set; }

        internal void Record(Astronomy.Vector direction, float intensity)
        {
            Direction = direction;
            Intensity = intensity;
            HasNatural = true;
        }

        internal void Enter(Astronomy.Vector fallback, float intensity)
        {
            if (!HasNatural) Record(fallback, intensity);
            Active = true;
        }

        internal void Exit() { Active = false; }
        internal float Target(float natural) { return Active ? 1 : natural; }
        /// <summary>
        /// Leaves Direction and Intensity in place; clearing HasNatural makes Apply ignore them.
        /// </summary>
        internal void Reset() { Active = false; HasNatural = false; }
    }
}

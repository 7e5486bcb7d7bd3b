/*
 * Defines the sky snapshot that the server sends to clients, the range checks on it, and the
 * synchronization that carries it. About once a second the server samples the game clock and
 * settings into a SkyState, stamps it with a rising sequence and sends it as JSON to peers that
 * have sent a hello in the last 35 seconds. Clients send a hello every 10 seconds. Each received
 * message is parsed and validated, then given to StateReceiver, which keeps only the newest
 * sequence and treats it as fresh for 25 seconds. Once a message arrives through
 * AcceptDirectState, that direct path replaces the routed messages. Current merges the latest
 * snapshot with the local clock.
 */
using System;
using UnityEngine;

namespace AstralSkies
{
    /// <summary>
    /// Serializable so JsonUtility reads and writes the public fields; the two NonSerialized
    /// preview fields stay local and are never sent.
    /// </summary>
    [Serializable]
    internal sealed class SkyState
    {
        public int protocol = 1;
        public double dayLength = 1800.0;
        public long sequence;
        public double worldSeconds;
        public bool night;
        public bool blood;
        public bool stormSea;
        public int positionApi;
        public bool allowPosition;
        public int globalApi;
        public int forcedKind;
        public float forcedSeconds;
        public long forcedRevision;
        public bool raidBlood;
        [NonSerialized] public int previewKind;
        [NonSerialized] public double previewProgress = -1.0;

        public float cycle = 29.53f;
        public float offset = 14.765f;
        public float rate = 1f;
        public float fade = 4f;
        public float bloodSize = 3f;
        public float latitude = 60f;
        public float eclipseOrbitCycles = 6f;
        public int seed = 73129;
        public string eventName = "";

        /// <summary>
        /// A forced kind takes precedence; the local preview kind applies only while forcedKind is
        /// 0.
        /// </summary>
        public int AppearanceKind { get { return forcedKind == 0 ? previewKind : forcedKind; } }

        /// <summary>
        /// Kind 1 pins the phase to 0.0 and kinds 2 and 3 to 0.5. Otherwise elapsed days are passed
        /// on with cycle and offset: worldSeconds 3600 with dayLength 1800 gives day 2.0.
        /// </summary>
        public double Phase
        {
            get
            {
                if (AppearanceKind == 1) return 0.0;
                if (AppearanceKind == 2 || AppearanceKind == 3) return 0.5;
                return SkyMath.Phase(worldSeconds / dayLength, cycle, offset);
            }
        }

        /// <summary>
        /// MemberwiseClone is enough because every field is a value type or a string, so the copy
        /// shares nothing mutable.
        /// </summary>
        internal SkyState LocalCopy() { return (SkyState)MemberwiseClone(); }
        /// <summary>
        /// Copies every field, including the preview fields that JSON leaves out, so a new field
        /// must be added here too.
        /// </summary>
        internal void CopyTo(SkyState target)
        {
            target.protocol = protocol;
            target.sequence = sequence;
            target.worldSeconds = worldSeconds;
            target.dayLength = dayLength;
            target.night = night;
            target.blood = blood;
            target.stormSea = stormSea;
            target.positionApi = positionApi;
            target.allowPosition = allowPosition;
            target.globalApi = globalApi;
            target.forcedKind = forcedKind;
            target.forcedSeconds = forcedSeconds;
            target.forcedRevision = forcedRevision;
            target.raidBlood = raidBlood;
            target.previewKind = previewKind;
            target.previewProgress = previewProgress;
            target.cycle = cycle;
            target.offset = offset;
            target.rate = rate;
            target.fade = fade;
            target.bloodSize = bloodSize;
            target.latitude = latitude;
            target.eclipseOrbitCycles = eclipseOrbitCycles;
            target.seed = seed;
            target.eventName = eventName;
        }

        /// <summary>
        /// Rejects NaN, infinite or out-of-range numbers and ties forced kinds to the flags. With
        /// forcedKind 0, forcedSeconds must be exactly 0; otherwise globalApi must be 1, the timer
        /// must lie above 0 and at most 600, and the revision must be positive. Kind 1 needs day
        /// without blood, kind 2 night without blood, and kind 3 night with blood, and blood always
        /// needs night. eclipseOrbitCycles may be exactly 0 outside its 2 to 24 range.
        /// </summary>
        public bool Valid()
        {
            return protocol == 1
                && (positionApi == 0 || positionApi == 1)
                && sequence >= 0 && Finite(worldSeconds, 0.0, 10000000000000.0)
                && Finite(dayLength, 1.0, 10000000.0)
                && Finite(cycle, 4.0, 120.0) && Finite(offset, -120.0, 120.0)
                && Finite(rate, 0.0, 12.0) && Finite(fade, 0.5, 20.0)
                && Finite(bloodSize, 1.0, 5.0) && Finite(latitude, -90.0, 90.0)
                && (eclipseOrbitCycles == 0f || Finite(eclipseOrbitCycles, 2.0, 24.0))
                && (globalApi == 0 || globalApi == 1)
                && forcedKind >= 0 && forcedKind <= 3
                && forcedRevision >= 0 && Finite(forcedSeconds, 0.0, 600.0)
                && (forcedKind == 0 ? forcedSeconds == 0f : globalApi == 1 && forcedSeconds > 0f && forcedRevision > 0)
                && (forcedKind != 1 || (!night && !blood))
                && (forcedKind != 2 || (night && !blood))
                && (forcedKind != 3 || (night && blood))
                && eventName != null && eventName.Length <= 128
                && (!blood || night);
        }

        /// <summary>
        /// Both bounds are inclusive; NaN and infinity are rejected before the range comparison.
        /// </summary>
        private static bool Finite(double v, double lo, double hi)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v) && v >= lo && v <= hi;
        }
    }

    /// <summary>
    /// Keeps the last accepted state; sequence starts at -1 so a first state numbered 0 or higher
    /// passes.
    /// </summary>
    internal sealed class StateReceiver
    {
        private long sequence = -1;
        private double received = -100.0;
        public SkyState State { get; private set; }
        public double ReceivedAt { get { return received; } }
        /// <summary>
        /// A state received at 100 is fresh for now in [100, 125); a clock reading earlier than the
        /// receipt time counts as stale.
        /// </summary>
        public bool Fresh(double now) { return State != null && now >= received && now - received < 25.0; }
        /// <summary>
        /// Only strictly increasing sequences pass, so duplicates and late older packets are
        /// dropped; a rejection leaves State, sequence and receipt time unchanged.
        /// </summary>
        public bool Accept(SkyState state, bool isServer, long sender, long server, double now)
        {
            if (!SkyMath.TrustedState(isServer, sender, server) || state == null || !state.Valid()
                || state.sequence <= sequence || double.IsNaN(now) || double.IsInfinity(now)) return false;
            State = state;
            sequence = state.sequence;
            received = now;
            return true;
        }
        /// <summary>
        /// Clearing the sequence lets a sender whose numbering restarted be accepted again.
        /// </summary>
        public void Reset()
        {
            State = null;
            sequence = -1;
            received = -100.0;
        }
    }

    internal sealed class SkySync : IDisposable
    {
        /// <summary>
        /// Message names registered on the routed RPC; sender and receiver must use identical
        /// strings.
        /// </summary>
        private const string Hello = "Ellavex.AstralSkies.Hello.v1";
        private const string State = "Ellavex.AstralSkies.State.v1";
        private readonly GameApi api;
        private readonly Settings config;
        private readonly Action<string> log;
        private object rpc;
        private object net;
        private bool registered;
        private bool warned;
        private bool directMode;
        /// <summary>
        /// Timers use unscaledTime, so they keep running whatever the game time scale is.
        /// </summary>
        private float nextHello, nextSample, joinedAt;
        /// <summary>
        /// One counter serves broadcasts, hello replies and direct exports, so each state the
        /// server emits carries a larger number than the one before.
        /// </summary>
        private long sequence;
        private SkyState local;
        /// <summary>
        /// Peer id mapped to the time of its last accepted hello.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<long,float> subscribers = new System.Collections.Generic.Dictionary<long,float>();
        private readonly StateReceiver receiver = new StateReceiver();
        private readonly GlobalEventState forced = new GlobalEventState();
        internal bool AdvertisesGlobal { get; private set; }
        /// <summary>
        /// Server-only. Kind -1 just reports status once a sample exists; other kinds go to
        /// forced.Start with the night and raid flags, the day fraction (NaN when unavailable) and
        /// latitude. On start or stop, the state is resampled and nextSample is zeroed, so the next
        /// Update broadcasts at once.
        /// </summary>
        internal string CommandGlobal(int kind, int seconds)
        {
            if (!api.IsServer || !api.InWorld) return "unavailable";
            local = Sample();
            if (local == null) return "unavailable";
            if (kind == -1) return "status";
            double fraction;
            string result = forced.Start(kind, seconds, UnityEngine.Time.unscaledTime, local.night, local.raidBlood, api.TryDayFraction(out fraction) ? fraction : double.NaN, local.latitude);
            if (result == "started" || result == "stopped") { local = Sample(); nextSample = 0f; }
            return result;
        }
        internal void ResetGlobal() { forced.Reset(); nextSample = 0f; }

        public SkySync(GameApi a, Settings c, Action<string> logger) { api = a; config = c; log = logger; }
        /// <summary>
        /// The server always counts as synced; a client counts as synced only while its last
        /// accepted state is fresh.
        /// </summary>
        public bool Synced { get { return api.IsServer || receiver.Fresh(UnityEngine.Time.unscaledTime); } }
        /// <summary>
        /// Samples a new state for the direct path and numbers it from the shared counter.
        /// </summary>
        internal string ExportDirectState()
        {
            if (!api.IsServer) return null;
            local = Sample();
            if (local == null) return null;
            local.sequence = ++sequence;
            return UnityEngine.JsonUtility.ToJson(local);
        }
        /// <summary>
        /// Client side of the direct path. The transport must equal the server peer's m_rpc, the
        /// JSON may be at most 1024 characters, and the state must be valid with globalApi 1.
        /// Malformed JSON throws ArgumentException, which drops the message.
        /// </summary>
        internal void AcceptDirectState(object transport, string json)
        {
            if (api.IsServer || transport != api.Get(api.Call(api.Instance("ZNet"), "GetServerPeer"), "m_rpc") || transport == null || json == null || json.Length > 1024) return;
            try {
                SkyState parsed=UnityEngine.JsonUtility.FromJson<SkyState>(json);
                if(parsed==null||!parsed.Valid()||parsed.globalApi!=1)return;
                // The first such message resets the receiver and switches to direct mode, which
                // also stops routed OnState handling and hellos.
                if(!directMode){receiver.Reset();directMode=true;}
                // ServerId is given as both sender and server, because the transport comparison
                // already tied the message to the server peer.
                if(receiver.Accept(parsed,false,api.ServerId,api.ServerId,UnityEngine.Time.unscaledTime)){warned=false;AdvertisesGlobal=true;}
            }catch(ArgumentException){}
        }

        public void Update()
        {
            object n = api.Instance("ZNet"), r = api.Instance("ZRoutedRpc");
            // A new ZNet or ZRoutedRpc instance starts a session. Detach must run before the
            // fields change, while rpc still refers to the old instance, so its handlers are
            // removed.
            if (n != net || r != rpc) {
                Detach();
                net = n;
                rpc = r;
                joinedAt = UnityEngine.Time.unscaledTime;
                if (rpc != null) {
                    try {
                        api.Register(rpc, Hello, new Action<long, string>(OnHello));
                        api.Register(rpc, State, new Action<long, string>(OnState));
                        registered = true;
                    } catch (Exception ex) { log("Network API unavailable: " + ex.GetBaseException().Message); }
                }
            }
            if (!api.InWorld) return;
            float now = UnityEngine.Time.unscaledTime;
            if (now >= nextSample) {
                nextSample = now + 1f;
                local = Sample();
                if (api.IsServer && registered && local != null) {
                    local.sequence = ++sequence;
                    string s = UnityEngine.JsonUtility.ToJson(local);
                    // Keys are copied to an array because removing entries while enumerating the
                    // dictionary throws. A peer is dropped after 35 seconds without a hello,
                    // roughly three missed 10-second hellos, or once it is not ready.
                    foreach (long id in System.Linq.Enumerable.ToArray(subscribers.Keys)) {
                        if (now - subscribers[id] > 35f || !api.ReadyPeer(id)) subscribers.Remove(id);
                        else api.Send(id, State, s);
                    }
                }
            }
            // Hellos run only on clients, outside direct mode, and need a known server id.
            if (!api.IsServer && !directMode && registered && now >= nextHello && api.ServerId != 0) {
                nextHello = now + 10f;
                api.Send(api.ServerId, Hello, "1");
            }
            // Warns once after 25 unsynced seconds in a session; accepting a state clears warned
            // so a later loss can warn again.
            if (!api.IsServer && !Synced && now - joinedAt > 25f && !warned) {
                warned = true;
                log("No AstralSkies server state received. Local sky enabled; global blood moon disabled until synchronization succeeds.");
            }
        }

        /// <summary>
        /// Returns null when the clock is unavailable. Raid blood counts only on the server, and
        /// only for a non-empty raid name not matched by the configured exclusions. eventName is
        /// cut to 128 characters to satisfy Valid, and on the server forced may then apply a
        /// running global event.
        /// </summary>
        private SkyState Sample()
        {
            double world, length; bool night;
            if (!api.TryClock(out world, out length, out night)) return null;
            string raid;
            bool raidKnown = api.TryRaid(out raid);
            bool raidBlood = api.IsServer && raidKnown && raid.Length > 0 && !SkyMath.Excluded(raid, config.Exclusions.Value);
            var state = new SkyState {
                worldSeconds = world, dayLength = length, night = night,
                blood = SkyMath.BloodMoon(raidBlood, night, config.Blood.Value),
                stormSea = config.StormSea.Value, positionApi = 1,
                allowPosition = config.AllowPosition.Value,
                eventName = raid.Length <= 128 ? raid : raid.Substring(0, 128),
                cycle = config.Cycle.Value, offset = config.Offset.Value, rate = config.Rate.Value,
                fade = config.Fade.Value, seed = config.Seed.Value,
                bloodSize = config.BloodSize.Value, latitude = config.Latitude.Value,
                eclipseOrbitCycles = config.EclipseOrbitCycles.Value
            };
            if (api.IsServer) forced.Apply(state, UnityEngine.Time.unscaledTime);
            return state;
        }

        /// <summary>
        /// Server-only. Ignores other versions and unready peers, and answers each peer at most
        /// once per 2 seconds. It records the hello time and replies with a state at once, so the
        /// client need not wait for the next broadcast.
        /// </summary>
        private void OnHello(long sender, string version)
        {
            if (!api.IsServer || version != "1" || !api.ReadyPeer(sender)) return;
            float now = UnityEngine.Time.unscaledTime;
            float last;
            if (subscribers.TryGetValue(sender, out last) && now - last < 2f) return;
            subscribers[sender] = now;
            SkyState s = Sample();
            if (s != null) {
                s.sequence = ++sequence;
                api.Send(sender, State, UnityEngine.JsonUtility.ToJson(s));
            }
        }

        /// <summary>
        /// Ignored in direct mode. The routed path strips all forced-event fields, so forced events
        /// arrive only by the direct path. When the sender advertises globalApi 1, blood is
        /// recomputed as raid blood at night, which keeps the stripped state valid when Accept
        /// checks it again.
        /// </summary>
        private void OnState(long sender, string json)
        {
            if (directMode || !SkyMath.TrustedState(api.IsServer, sender, api.ServerId) || json == null || json.Length > 1024) return;
            try {
                SkyState parsed = UnityEngine.JsonUtility.FromJson<SkyState>(json);
                if (parsed == null || !parsed.Valid()) return;
                bool global = parsed.globalApi == 1;
                parsed.globalApi = 0;
                parsed.forcedKind = 0;
                parsed.forcedSeconds = 0f;
                parsed.forcedRevision = 0;
                if (global) parsed.blood = parsed.raidBlood && parsed.night;
                if (receiver.Accept(parsed, api.IsServer, sender, api.ServerId, UnityEngine.Time.unscaledTime)) { warned = false; AdvertisesGlobal = global; }
            } catch (ArgumentException) { }
        }

        /// <summary>
        /// Builds a new state on every call. A synced client uses the received snapshot and
        /// everything else uses the local sample; while unsynced, blood, storm sea, globalApi and
        /// forcedKind are cleared.
        /// </summary>
        public SkyState Current()
        {
            SkyState snapshot = !api.IsServer && Synced ? receiver.State : local;
            if (snapshot == null) return null;
            SkyState state = new SkyState {
                worldSeconds = snapshot.worldSeconds, dayLength = snapshot.dayLength, night = snapshot.night,
                positionApi = snapshot.positionApi, allowPosition = snapshot.allowPosition, globalApi = Synced ? snapshot.globalApi : 0,
                forcedKind = Synced ? snapshot.forcedKind : 0, forcedSeconds = Synced ? snapshot.forcedSeconds : 0f,
                forcedRevision = snapshot.forcedRevision, raidBlood = snapshot.raidBlood,
                blood = snapshot.blood && Synced, stormSea = snapshot.stormSea && Synced,
                cycle = snapshot.cycle, offset = snapshot.offset, rate = snapshot.rate, fade = snapshot.fade,
                seed = snapshot.seed, bloodSize = snapshot.bloodSize, latitude = snapshot.latitude,
                eclipseOrbitCycles = snapshot.eclipseOrbitCycles,
                eventName = snapshot.eventName
            };
            double clockWorld, clockLength; bool clockNight;
            // The live clock overrides time and night, a synced client keeps the server's day
            // length, and blood is dropped during the day.
            if (api.TryClock(out clockWorld, out clockLength, out clockNight)) {
                state.worldSeconds = clockWorld; state.night = clockNight;
                if (api.IsServer || !Synced) state.dayLength = clockLength;
                state.blood &= clockNight;
            }
            // Clients pass the seconds since receipt (received at 100 and now 103.5 gives 3.5);
            // the server passes 0.
            if (Synced) GlobalEventState.Reconcile(state, api.IsServer ? 0d : UnityEngine.Time.unscaledTime - receiver.ReceivedAt);
            return state;
        }

        /// <summary>
        /// Clears per-session state. The send counter returns to 0 and the receiver to -1, so a new
        /// session numbers from the start.
        /// </summary>
        private void Detach()
        {
            if (rpc != null) { api.Unregister(rpc, Hello); api.Unregister(rpc, State); }
            forced.Reset();
            directMode = false;
            AdvertisesGlobal = false;
            subscribers.Clear(); registered = false;
            receiver.Reset(); local = null; sequence = 0; nextHello = 0f; nextSample = 0f; warned = false;
        }
        /// <summary>
        /// Nulling rpc and net makes the next Update see changed instances and register again.
        /// </summary>
        public void Dispose() { Detach(); rpc = null; net = null; }
    }
}

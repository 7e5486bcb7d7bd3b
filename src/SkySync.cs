/*
 * Keeps one sky state shared between a server and its clients over routed RPCs, with a second
 * direct path over the server peer's own transport. On the server, Update builds a SkyState from
 * the clock, the current raid and the settings once per second. It then sends that state as JSON
 * to every peer that said hello within the last 35 seconds. Clients send a hello every 10 seconds
 * and pass the states they receive to a StateReceiver. Current merges the newest state with the
 * local clock, and Detach clears everything whenever the ZNet or ZRoutedRpc instance changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AstralSkies {
internal sealed class SkySync : IDisposable {
    private const string Hello = "Ellavex.AstralSkies.Hello.v1";
    private const string State = "Ellavex.AstralSkies.State.v1";
    private const string CURRENT_HELLO = "1";
    private readonly GameApi api;
    private readonly Settings config;
    private readonly Action<string> log;
    /// <summary>
    /// Maps each peer id to the unscaled time of its last accepted hello; Update drops entries
    /// older than 35 seconds or whose peer is no longer ready.
    /// </summary>
    private readonly Dictionary<long, float> subscribers = new Dictionary<long, float>();
    private readonly StateReceiver receiver = new StateReceiver();
    /// <summary>
    /// The forced global event on the server; Sample applies it to every state the server builds,
    /// and ResetGlobal or Detach clears it.
    /// </summary>
    private readonly GlobalEventState forced = new GlobalEventState();
    internal bool AdvertisesGlobal { get; private set; }
    /// <summary>
    /// Works only on a server that is in a world, and kind -1 just reports status after a fresh
    /// sample. After "started" or "stopped", the state is rebuilt and nextSample is zeroed so the
    /// next Update broadcasts at once instead of up to a second later.
    /// </summary>
    internal string CommandGlobal(int kind, int seconds) {
        if (!api.IsServer || !api.InWorld) return "unavailable";
        local = Sample();
        if (local == null) return "unavailable";
        if (kind == -1) return "status";
        // The day fraction passed on is NaN when the clock can't supply one.
        double day;
        string result = forced.Start(kind, seconds, Time.unscaledTime, local.night,
            local.raidBlood, api.TryDayFraction(out day) ? day : double.NaN, local.latitude);
        if (result == "started" || result == "stopped") { local = Sample(); nextSample = 0; }
        return result;
    }
    internal void ResetGlobal() { forced.Reset(); nextSample = 0; }
    private object rpc, net;
    private bool registered, warned, directMode;
    private float nextHello, nextSample, joinedAt;
    private long sequence;
    /// <summary>
    /// The server always counts as synced; a client counts only while the receiver reports its last
    /// accepted state as fresh.
    /// </summary>
    public bool Synced { get { return api.IsServer || receiver.Fresh(Time.unscaledTime); } }
    private SkyState local;

    internal string ExportDirectState() {
        if (!api.IsServer) return null;
        local = Sample();
        if (local == null) return null;
        // Uses the same sequence counter as the RPC broadcasts, so both paths number states in one
        // series.
        local.sequence = ++sequence;
        return JsonUtility.ToJson(local);
    }
    internal void AcceptDirectState(object transport, string json) {
        // Only a client acts on this, and only for the current server peer's transport object and
        // non-null JSON of at most 1024 characters.
        if (api.IsServer || transport != api.Get(api.Call(api.Instance("ZNet"), "GetServerPeer"), "m_rpc") || transport == null
            || json == null || json.Length > 1024) return;
        // JsonUtility throws ArgumentException on malformed JSON; the catch below drops such a
        // state silently.
        try {
            var state = JsonUtility.FromJson<SkyState>(json);
            if (state == null || !state.Valid() || state.globalApi != 1) return;
            // The first direct state resets the receiver and enters direct mode, after which
            // OnState ignores RPC states and Update stops sending hellos.
            if (!directMode) { receiver.Reset(); directMode = true; }
            // Unlike OnState, forced-event fields are kept as received, because a direct state
            // must already have globalApi 1.
            if (receiver.Accept(state, false, api.ServerId, api.ServerId, Time.unscaledTime)) { warned = false; AdvertisesGlobal = true; }
        } catch (ArgumentException) { }
    }

    public SkySync(GameApi a, Settings c, Action<string> logger) { api=a; config=c; log=logger; }

    public void Update() {
        object net = api.Instance("ZNet"), rpc = api.Instance("ZRoutedRpc");
        // A new ZNet or ZRoutedRpc instance discards all old state and registers the handlers
        // again; joinedAt restarts the 25-second warning timer.
        bool rebind = net != this.net || rpc != this.rpc;
        if (rebind) {
            Detach();
            this.net = net;
            this.rpc = rpc;
            joinedAt = Time.unscaledTime;
            if (rpc != null) {
                // If registration throws, registered stays false, so this side neither broadcasts
                // states nor sends hellos; the failure is only logged.
                try {
                    api.Register(rpc, Hello, (Action<long, string>)OnHello);
                    api.Register(rpc, State, (Action<long, string>)OnState);
                    registered = true;
                } catch (Exception ex) { log("Network API unavailable: " + ex.GetBaseException().Message); }
            }
        }
        if (!api.InWorld) return;
        float now = Time.unscaledTime;
        if (now >= nextSample) {
            nextSample = now + 1f;
            local = Sample();
            if (api.IsServer && registered && local != null) {
                local.sequence = ++sequence;
                string json = JsonUtility.ToJson(local);
                // Keys are copied to an array because stale entries are removed inside the loop.
                foreach (long id in subscribers.Keys.ToArray()) {
                    // Example: a peer last said hello at 100 s; at 136 s the gap is 36 s, so it is
                    // removed, while a peer saying hello every 10 s never comes near 35 s.
                    if (now - subscribers[id] > 35f || !api.ReadyPeer(id)) subscribers.Remove(id);
                    else api.Send(id, State, json);
                }
            }
        }
        // The ServerId check waits until a server peer is known; each hello refreshes this
        // client's subscription on the server.
        if (!api.IsServer && !directMode && registered && now >= nextHello && api.ServerId != 0) {
            nextHello = now + 10f;
            api.Send(api.ServerId, Hello, CURRENT_HELLO);
        }
        // Warns once per binding if a client has no fresh state 25 seconds after joinedAt;
        // accepting a state clears warned again.
        if (!api.IsServer && !Synced && now - joinedAt > 25f && !warned) {
            warned = true;
            log("No AstralSkies server state received. Local sky enabled; global blood moon disabled until synchronization succeeds.");
        }
    }

    private SkyState Sample() {
        double seconds, day; bool night;
        if (!api.TryClock(out seconds, out day, out night)) return null;
        string eventName; bool raid = api.TryRaid(out eventName);
        // A raid counts toward the global blood moon only on the server, and only with a non-empty
        // name that isn't in the configured exclusions.
        bool global = api.IsServer && raid && eventName.Length > 0 && !SkyMath.Excluded(eventName, config.Exclusions.Value);
        // eventName is cut to 128 characters; receivers reject JSON longer than 1024.
        var state = new SkyState {
            worldSeconds = seconds, dayLength = day, night = night, blood = SkyMath.BloodMoon(global, night, config.Blood.Value),
            stormSea = config.StormSea.Value, eventName = eventName.Length <= 128 ? eventName : eventName.Substring(0, 128),
            cycle = config.Cycle.Value, offset = config.Offset.Value, rate = config.Rate.Value,
            fade = config.Fade.Value, seed = config.Seed.Value, bloodSize = config.BloodSize.Value,
            latitude = config.Latitude.Value, eclipseOrbitCycles = config.EclipseOrbitCycles.Value
        };
        if (api.IsServer) forced.Apply(state, Time.unscaledTime);
        return state;
    }
    private void OnHello(long sender, string version) {
        if (!api.IsServer || version != CURRENT_HELLO || !api.ReadyPeer(sender)) return;
        float now = Time.unscaledTime;
        float previous;
        // Hellos from one peer less than 2 seconds apart are ignored, which limits how often a
        // peer can make the server sample and send.
        if (subscribers.TryGetValue(sender, out previous) && now - previous < 2f) return;
        subscribers[sender] = now;
        var state = Sample();
        // A new subscriber gets a state right away instead of waiting for the next broadcast.
        if (state != null) { state.sequence = ++sequence; api.Send(sender, State, JsonUtility.ToJson(state)); }
    }
    private void OnState(long sender, string json) {
        // SkyMath.TrustedState decides from the server flag, the sender and the server id whether
        // this sender may supply state.
        if (directMode || !SkyMath.TrustedState(api.IsServer, sender, api.ServerId) || json == null || json.Length > 1024) return;
        try {
            var state = JsonUtility.FromJson<SkyState>(json);
            if (state == null || !state.Valid()) return;
            bool global = state.globalApi == 1;
            // RPC states lose their forced-event fields; when the sender has the global API, blood
            // is recomputed as raid blood during night.
            state.globalApi = 0; state.forcedKind = 0; state.forcedSeconds = 0; state.forcedRevision = 0;
            if (global) state.blood = state.raidBlood && state.night;
            if (receiver.Accept(state, api.IsServer, sender, api.ServerId, Time.unscaledTime)) { warned = false; AdvertisesGlobal = global; }
        } catch (ArgumentException) { }
    }
    public SkyState Current() {
        // A synced client shows the received state, while the server or an unsynced client shows
        // its own last sample.
        SkyState state = !api.IsServer && Synced ? receiver.State : local;
        if (state == null) return null;
        // Returns a new object, so callers never touch stored states; global, forced, blood and
        // storm-sea values are zeroed while not synced.
        var copy = new SkyState {
            worldSeconds=state.worldSeconds, dayLength=state.dayLength, night=state.night, globalApi=Synced?state.globalApi:0,
            forcedKind=Synced?state.forcedKind:0, forcedSeconds=Synced?state.forcedSeconds:0, forcedRevision=state.forcedRevision,
            raidBlood=state.raidBlood, blood=state.blood && Synced, stormSea=state.stormSea && Synced,
            cycle=state.cycle, offset=state.offset, rate=state.rate, fade=state.fade, seed=state.seed,
            bloodSize=state.bloodSize, latitude=state.latitude, eclipseOrbitCycles=state.eclipseOrbitCycles, eventName=state.eventName
        };
        double seconds, day; bool night;
        if (api.TryClock(out seconds, out day, out night)) {
            copy.worldSeconds = seconds; copy.night = night;
            // Time and night always follow the local clock; a synced client keeps the server's day
            // length.
            if (api.IsServer || !Synced) copy.dayLength = day;
            // The blood moon shows only while the local clock reports night.
            copy.blood &= night;
        }
        // A client passes the age of the received state in seconds; the server passes 0.
        if (Synced) GlobalEventState.Reconcile(copy, api.IsServer ? 0 : Time.unscaledTime - receiver.ReceivedAt);
        return copy;
    }
    private void Detach() {
        if (rpc != null) { api.Unregister(rpc, Hello); api.Unregister(rpc, State); }
        forced.Reset(); directMode = false; AdvertisesGlobal = false;
        subscribers.Clear(); registered = false; receiver.Reset(); local = null; sequence = 0;
        nextHello = nextSample = 0; warned = false;
    }
    /// <summary>
    /// After Detach the cached instances are cleared, so a later Update sees a change and registers
    /// again.
    /// </summary>
    public void Dispose() { Detach(); rpc = null; net = null; }
}
}

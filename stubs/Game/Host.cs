// Stand-in for the game executable and the BepInEx loader: builds the world, loads the plug-in, runs frames and answers command lines (game not available here)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using UnityStandardAssets.ImageEffects;
using Object = UnityEngine.Object;

// One host per process (the engine's state is static). Tests: Host.Start(new[] { "--dir", tmp }), Run("frames 30"), Output, Dispose().
public sealed class Host : IDisposable
{
    public const float FrameTime = 1f / 30f;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly string[] SkyFloats = { "_Exposure", "_SunSize", "_SunDisk", "_MoonSize", "_StarExposure", "_AtmosphereThickness", "_MainStructureSize", "_StriationsSize", "_TotalHeight" };
    static readonly string[] SkyColors = { "_MoonColor", "_SkyTint", "_GroundColor" };
    static readonly string[] SkyTextures = { "_StarFieldTex", "_AuroraA", "_AuroraD" };

    public static Host Current { get; private set; }

    readonly StringBuilder output = new StringBuilder();
    readonly Action<string> echo;
    readonly List<GameObject> world = new List<GameObject>();
    GameObject loader;
    BaseUnityPlugin plugin;
    MoonPhases moon;

    Host(NetMode mode, string directory, Action<string> echo)
    {
        Mode = mode;
        WorkDirectory = directory;
        this.echo = echo;
    }

    public NetMode Mode { get; }
    public string WorkDirectory { get; }
    public BaseUnityPlugin Plugin => plugin;
    public bool Finished { get; private set; }
    public string Output { get { lock (output) return output.ToString(); } }

    // Options: --server | --client, --port N (2456), --admins a,b, --name NAME (client), --dir PATH (work folder).
    public static Host Start(string[] args, Action<string> echo = null)
    {
        if (Current != null) throw new InvalidOperationException("A host is already running in this process.");
        NetMode mode = NetMode.Host;
        int port = 2456;
        string[] admins = new string[0];
        string name = "client", directory = Directory.GetCurrentDirectory();
        for (int i = 0; i < args.Length; i++)
        {
            string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("Missing value after " + args[i]);
            switch (args[i])
            {
                case "--server": mode = NetMode.Server; break;
                case "--client": mode = NetMode.Client; break;
                case "--port": port = int.Parse(Value(), Inv); break;
                case "--admins": admins = Value().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries); break;
                case "--name": name = Value(); break;
                case "--dir": directory = Path.GetFullPath(Value()); break;
                default: throw new ArgumentException("Unknown option: " + args[i]);
            }
        }
        var host = new Host(mode, directory, echo);
        try { host.Open(port, admins, name); }
        catch { host.Dispose(); throw; }
        return host;
    }

    void Open(int port, string[] admins, string name)
    {
        Current = this;
        ManualLogSource.Logged += OnPluginLog;
        Application.logMessageReceived += OnUnityLog;
        bool graphics = Mode != NetMode.Server;
        EngineLoop.GraphicsDevice = graphics ? GraphicsDeviceType.OpenGLCore : GraphicsDeviceType.Null;
        ZNet net = ZNet.Create(Mode, port, admins, name);
        world.Add(net.gameObject);
        // The world starts at noon of day 1.
        if (net.IsServer()) net.SetTimeSeconds(World.DayLength * 1.5);
        world.AddRange(World.Create(graphics));
        if (Camera.main) Camera.main.gameObject.AddComponent<CameraPass>();
        // The loader: the plug-in's config folder, its BepInPlugin class on a new object, its entry in the plug-in table.
        Paths.ConfigPath = Path.Combine(WorkDirectory, "BepInEx", "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        // BepInEx scans the plugins folder and loads every BepInPlugin class it finds, checking
        // dependencies; here only the first such type in the one named assembly is loaded, with no
        // dependency checks.
        Type type = Assembly.Load("AstralSkies").GetTypes()
            .First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
        loader = new GameObject("BepInEx_Manager");
        plugin = (BaseUnityPlugin)loader.AddComponent(type);
        Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
    }

    // Destroys the plug-in (it saves its config) and the world.
    public void Dispose()
    {
        if (Current != this) return;
        if (loader) Object.Destroy(loader);
        // BepInEx never unloads plug-ins during a session; this host destroys them and removes
        // their table entries so that a later Start begins with an empty table.
        if (plugin != null) Chainloader.PluginInfos.Remove(plugin.Info.Metadata.GUID);
        if (moon != null)
        {
            Chainloader.PluginInfos.Remove(moon.Info.Metadata.GUID);
            Object.Destroy(moon.gameObject);
        }
        foreach (GameObject o in world) if (o) Object.Destroy(o);
        World.Reset();
        ManualLogSource.Logged -= OnPluginLog;
        Application.logMessageReceived -= OnUnityLog;
        Current = null;
    }

    // Frames take real time in the networked modes, so the other side's traffic arrives between them.
    public void Frames(int count)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 0; i < count; i++)
        {
            EngineLoop.Frame(FrameTime);
            int wait = (int)((i + 1) * FrameTime * 1000f - clock.ElapsedMilliseconds);
            if (Mode != NetMode.Host && wait > 0) Thread.Sleep(wait);
        }
    }

    // Runs one line (or several separated by newlines) and returns what was printed meanwhile.
    public string Run(string text)
    {
        int start;
        lock (output) start = output.Length;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length > 0 && !Finished) Line(line);
        }
        lock (output) return output.ToString(start, output.Length - start);
    }

    internal void Print(string line)
    {
        lock (output) output.Append(line).Append('\n');
        echo?.Invoke(line);
    }

    void OnPluginLog(string level, string source, string message) => Print("[" + level + ":" + source + "] " + message);

    void OnUnityLog(string message, string stackTrace, LogType type)
    {
        Print("[" + type + ":Unity] " + message);
        if (type == LogType.Exception && !string.IsNullOrEmpty(stackTrace)) Print(stackTrace.TrimEnd());
    }

    void Line(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string first = words[0].ToLowerInvariant(), rest = line.Substring(words[0].Length).Trim();
        try
        {
            // A registered console command runs through the game console, as typed there.
            if (Console.instance && Terminal.commands.ContainsKey(first))
            {
                Console.instance.TryRunCommand(line);
                return;
            }
            switch (first)
            {
                case "frames":
                    Frames(words.Length > 1 ? int.Parse(words[1], Inv) : 1);
                    Print("frames: now at frame " + Time.frameCount);
                    break;
                case "time": SetTime(Number(words[1])); break;
                case "raid":
                    if (rest.Length == 0) throw new FormatException("raid <name>|none");
                    RandEventSystem.instance.m_randomEvent = rest == "none" ? null : new RandomEvent { m_name = rest };
                    Print("raid: " + rest);
                    break;
                case "biome":
                    EnvMan.instance.m_currentBiome = Enum.Parse<Heightmap.Biome>(words[1], true);
                    Print("biome: " + EnvMan.instance.m_currentBiome);
                    break;
                case "pos":
                    if (!LocalPlayer()) return;
                    Player.m_localPlayer.transform.position = Vector(words, 1);
                    Print("pos: " + Format(Player.m_localPlayer.transform.position));
                    break;
                case "sit":
                case "stand":
                    if (!LocalPlayer()) return;
                    Player.m_localPlayer.m_sitting = first == "sit";
                    Print(first + ": sitting=" + Player.m_localPlayer.m_sitting);
                    break;
                case "key":
                    KeyCode key = Enum.Parse<KeyCode>(words[1], true);
                    EngineLoop.PressKey(key);
                    Frames(1);
                    Print("key: " + key);
                    break;
                case "click": Click(rest); break;
                case "panel": Panel(); break;
                case "input": InputLine(); break;
                case "state": State(); break;
                case "aim": Aim(words, rest); break;
                case "lang":
                    if (rest.Length == 0) throw new FormatException("lang <Language>");
                    Localization.instance.m_language = rest;
                    Print("lang: " + rest);
                    break;
                case "moon": Moon(words); break;
                case "rotate": Rotate(words); break;
                case "quit":
                    Finished = true;
                    Print("quit");
                    break;
                default: Print("unknown line: " + line); break;
            }
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is OverflowException)
        {
            Print("bad line: " + line + " (" + e.Message + ")");
        }
    }

    void SetTime(double fraction)
    {
        ZNet net = ZNet.instance;
        if (!net || !net.IsServer()) { Print("time: only the server sets the world clock"); return; }
        if (fraction < 0 || fraction > 1) throw new FormatException("day fraction 0..1");
        // The world clock only runs forward: an earlier fraction is the next day's.
        double length = EnvMan.instance.m_dayLengthSec, now = net.GetTimeSeconds();
        double t = Math.Floor(now / length) * length + fraction * length;
        if (t < now) t += length;
        net.SetTimeSeconds(t);
        Print("time: day fraction " + EnvMan.instance.GetDayFraction().ToString("F3", Inv) + ", night=" + EnvMan.instance.IsNight());
    }

    bool LocalPlayer()
    {
        if (Player.m_localPlayer) return true;
        Print("no local player");
        return false;
    }

    // click "<label>" [value], or click <label> [value] where the label is the longest run of words that a control of the
    // last frame shows (spacing aside); with no such control the whole rest is the label.
    void Click(string rest)
    {
        if (rest.Length == 0) throw new FormatException("click <label> [value]");
        string label = rest, value = null;
        if (rest.StartsWith("\"") && rest.IndexOf('"', 1) > 0)
        {
            int end = rest.IndexOf('"', 1);
            label = rest.Substring(1, end - 1);
            value = rest.Substring(end + 1).Trim();
        }
        else
        {
            string[] words = Words(rest);
            var labels = new Dictionary<string, string>();
            foreach (GuiControl c in EngineLoop.Controls) labels.TryAdd(string.Join(" ", Words(c.Label ?? "")), c.Label);
            for (int n = words.Length; n > 0; n--)
                if (labels.TryGetValue(string.Join(" ", words.Take(n)), out string shown))
                {
                    label = shown;
                    value = string.Join(" ", words.Skip(n));
                    break;
                }
        }
        if (value == "") value = null;
        EngineLoop.Click(label, value);
        Frames(1);
        Print("click: " + label + (value != null ? " = " + value : ""));
    }

    static string[] Words(string s) => s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

    void Panel()
    {
        var controls = EngineLoop.Controls;
        if (controls.Count == 0) Print("panel: nothing drawn");
        // Kind: label [= value] [(disabled)]
        foreach (GuiControl c in controls)
            Print(c.Kind + ": " + c.Label + (string.IsNullOrEmpty(c.Value) ? "" : " = " + c.Value) + (c.Enabled ? "" : " (disabled)"));
    }

    void InputLine()
    {
        if (!LocalPlayer()) return;
        Player player = Player.m_localPlayer;
        Print("input: TakeInput=" + player.TakeInput() + "; PlayerController.TakeInput=" + player.GetComponent<PlayerController>().TakeInput()
            + "; menu=" + Menu.IsVisible() + "; inventory=" + InventoryGui.IsVisible() + "; camera look=" + (GameCamera.instance && GameCamera.instance.m_freeLook)
            + "; cursor=" + Cursor.lockState + " visible=" + Cursor.visible);
    }

    void State()
    {
        EnvMan env = EnvMan.instance;
        RandomEvent raid = RandEventSystem.instance.m_randomEvent;
        Print("world: day fraction " + env.GetDayFraction().ToString("F3", Inv) + "; night=" + env.IsNight() + "; biome=" + env.GetCurrentBiome()
            + "; raid=" + (raid != null ? raid.m_name : "none")
            + (Player.m_localPlayer ? "; player=" + Format(Player.m_localPlayer.transform.position) + " sitting=" + Player.m_localPlayer.m_sitting : "; no local player"));
        CameraPass pass = Camera.main ? Camera.main.GetComponent<CameraPass>() : null;
        if (pass == null || pass.Lines == null) Print("during camera pass: no camera pass");
        else
        {
            Print("during camera pass (frame " + pass.Frame + "):");
            foreach (string l in pass.Lines) Print("  " + l);
        }
        Print("now:");
        foreach (string l in Describe()) Print("  " + l);
        Print("wind: target dir=" + Format(env.m_targetWindDir) + " intensity=" + env.m_targetWindIntensity.ToString("F3", Inv)
            + "; current dir=" + Format(env.m_windDir) + " intensity=" + env.m_windIntensity.ToString("F3", Inv) + "; debugWind=" + env.m_debugWind);
        SunShafts shafts = Camera.main ? Camera.main.GetComponent<SunShafts>() : null;
        if (shafts)
            Print("sun shafts: intensity " + shafts.sunShaftIntensity.ToString("F3", Inv) + " now; "
                + (pass != null && shafts.lastFrame == pass.Frame ? "rendered with " + shafts.lastIntensity.ToString("F3", Inv) : "native effect skipped") + " in the last pass");
        var labels = EngineLoop.Controls.Where(c => c.Kind == "Label").Select(c => c.Label).ToList();
        Print("GUI labels: " + (labels.Count == 0 ? "none" : string.Join(" / ", labels)));
    }

    // The sky values, hidden layers, aurora globals and sun directions at this moment.
    internal static List<string> Describe()
    {
        var lines = new List<string>();
        Material sky = RenderSettings.skybox;
        lines.Add("skybox: " + (sky ? sky.name + " (" + (sky.shader ? sky.shader.name : "no shader") + ")" : "none"));
        if (sky)
            lines.Add("sky: " + string.Join(" ", SkyFloats.Where(sky.HasProperty).Select(p => p + "=" + sky.GetFloat(p).ToString("F3", Inv))
                .Concat(SkyColors.Where(sky.HasProperty).Select(p => p + "=" + Format(sky.GetColor(p))))
                .Concat(SkyTextures.Where(sky.HasProperty).Select(p => p + "=" + Name(sky.GetTexture(p)))))
                + " keywords=" + string.Join(",", sky.shaderKeywords));
        EnvMan env = EnvMan.instance;
        var hidden = new List<string>();
        if (env)
            foreach (Renderer r in env.GetComponentsInChildren<Renderer>(true))
                if (r.forceRenderingOff) hidden.Add(PathOf(r.transform, env.transform));
        lines.Add("hidden renderers: " + (hidden.Count == 0 ? "none" : string.Join(", ", hidden)));
        lines.Add("aurora: _AuroraStrength=" + Shader.GetGlobalFloat("_AuroraStrength").ToString("F3", Inv)
            + " _AuroraGradientBlend=" + Shader.GetGlobalFloat("_AuroraGradientBlend").ToString("F3", Inv)
            + " _AuroraGradientCurrent=" + Name(Shader.GetGlobalTexture("_AuroraGradientCurrent"))
            + " _AuroraGradientNext=" + Name(Shader.GetGlobalTexture("_AuroraGradientNext")));
        // The camera's after-skybox draws that carry a texture (sky discs) or use the sky shader (horizon dome).
        var draws = new List<string>();
        if (Camera.main)
            foreach (CommandBuffer buffer in Camera.main.GetCommandBuffers(CameraEvent.AfterSkybox))
                foreach (CommandBuffer.DrawCall d in buffer.draws)
                    if (d.properties != null && d.properties.GetTexture("_MainTex"))
                        draws.Add("disc " + Name(d.properties.GetTexture("_MainTex")) + " colour=" + Format(d.properties.GetColor("_Color")));
                    else if (d.material.shader && d.material.shader.name == "Custom/SkyboxProcedural")
                        draws.Add("dome " + d.mesh.name + " y offset=" + d.matrix.m13.ToString("F3", Inv) + " _AuroraStrength=" + (d.properties != null ? d.properties.GetFloat("_AuroraStrength") : 0f).ToString("F3", Inv));
        lines.Add("sky draws: " + (draws.Count == 0 ? "none" : string.Join("; ", draws)));
        Light sun = RenderSettings.sun;
        lines.Add("sun: sky dir=" + Format((Vector3)Shader.GetGlobalVector(EnvMan.s_skyboxSunDir)) + " light dir=" + Format((Vector3)Shader.GetGlobalVector(EnvMan.s_sunDir))
            + (sun ? " light intensity=" + sun.intensity.ToString("F3", Inv) + " colour=" + Format(sun.color) : ""));
        return lines;
    }

    // aim x y z | sun (the sky's sun in the last camera pass) | hr <HR> (a catalogue star where the plug-in places it) | <object name>
    void Aim(string[] words, string rest)
    {
        Camera camera = Camera.main;
        if (!camera) { Print("aim: no camera"); return; }
        CameraPass pass = camera.GetComponent<CameraPass>();
        Vector3 dir;
        if (words.Length == 4) dir = Vector(words, 1);
        else if (words.Length == 3 && words[1].Equals("hr", StringComparison.OrdinalIgnoreCase)) dir = StarDirection(int.Parse(words[2], Inv));
        else if (rest.Equals("sun", StringComparison.OrdinalIgnoreCase) && pass != null && pass.Lines != null) dir = pass.SunDir;
        else
        {
            GameObject target = GameObject.Find(rest);
            if (!target) { Print("aim: nothing named " + rest); return; }
            dir = target.transform.position - camera.transform.position;
        }
        if (dir.sqrMagnitude < 1e-12f) { Print("aim: no direction"); return; }
        dir = dir.normalized;
        camera.transform.rotation = Quaternion.LookRotation(dir);
        double altitude = Math.Asin(Math.Clamp(dir.y, -1f, 1f)) * 180 / Math.PI, azimuth = (Math.Atan2(dir.x, dir.z) * 180 / Math.PI + 360) % 360;
        Print("aim: " + Format(dir) + " altitude " + altitude.ToString("F1", Inv) + " deg, azimuth " + azimuth.ToString("F1", Inv) + " deg");
    }

    // The plug-in's observer catalogue entry through the sky's field rotation and display shift, as the observer places the star.
    Vector3 StarDirection(int hr)
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static object Field(object o, string name) => o?.GetType().GetField(name, Any)?.GetValue(o);
        object observer = Field(plugin, "observer"), settings = Field(plugin, "settings"), renderer = Field(plugin, "renderer");
        if (observer == null || renderer == null || !(Field(observer, "catalogue") is System.Collections.IDictionary catalogue) || !catalogue.Contains(hr))
            throw new ArgumentException("no catalogue star HR " + hr);
        object e = catalogue[hr];
        Vector3 v = new Vector3(Convert.ToSingle(Field(e, "x")), Convert.ToSingle(Field(e, "y")), Convert.ToSingle(Field(e, "z"))).normalized;
        var rotation = (Matrix4x4)renderer.GetType().GetProperty("FieldRotation", Any).GetValue(renderer);
        return (Vector3)settings.GetType().GetMethod("DisplayFieldDirection", Any).Invoke(settings, new object[] { rotation.MultiplyVector(v).normalized });
    }

    // rotate <object name> x y z w: sets that raw rotation (the engine logs an error for a non-unit one)
    void Rotate(string[] words)
    {
        if (words.Length != 6) throw new FormatException("rotate <object name> x y z w");
        GameObject target = GameObject.Find(words[1]);
        if (!target) { Print("rotate: nothing named " + words[1]); return; }
        target.transform.rotation = new Quaternion((float)Number(words[2]), (float)Number(words[3]), (float)Number(words[4]), (float)Number(words[5]));
        Print("rotate: " + words[1] + " now " + target.transform.rotation);
    }

    // moon load | moon x y z [radiusDeg]
    void Moon(string[] words)
    {
        if (words[1] == "load")
        {
            if (moon == null)
            {
                // BepInEx loads its plug-ins at startup; "moon load" adds this second plug-in
                // later, in the middle of a session.
                moon = new GameObject("MoonPhases").AddComponent<MoonPhases>();
                Chainloader.PluginInfos[moon.Info.Metadata.GUID] = moon.Info;
            }
            Print("moon: loaded " + moon.Info.Metadata.GUID + " " + moon.Info.Metadata.Version);
            return;
        }
        if (moon == null) { Print("moon: not loaded (moon load)"); return; }
        moon.moonDir = Vector(words, 1).normalized;
        if (words.Length > 4) moon.radiusDeg = (float)Number(words[4]);
        Print("moon: direction " + Format(moon.moonDir) + " radius " + moon.radiusDeg.ToString("F3", Inv) + " deg");
    }

    static double Number(string s) => double.Parse(s, NumberStyles.Float, Inv);
    static Vector3 Vector(string[] w, int i) => new Vector3((float)Number(w[i]), (float)Number(w[i + 1]), (float)Number(w[i + 2]));
    internal static string Format(Vector3 v) => "(" + v.x.ToString("F3", Inv) + ", " + v.y.ToString("F3", Inv) + ", " + v.z.ToString("F3", Inv) + ")";
    static string Format(Color c) => "(" + c.r.ToString("F3", Inv) + ", " + c.g.ToString("F3", Inv) + ", " + c.b.ToString("F3", Inv) + ", " + c.a.ToString("F3", Inv) + ")";
    static string Name(Texture t) => t ? t.name : "none";

    static string PathOf(Transform t, Transform root)
    {
        string path = t.name;
        for (Transform p = t.parent; p && p != root; p = p.parent) path = p.name + "/" + path;
        return path;
    }
}

// On the main camera: records the world's state while the camera renders (between Camera.onPreCull and onPostRender).
public sealed class CameraPass : MonoBehaviour
{
    internal int Frame = -1;
    internal List<string> Lines;
    internal Vector3 SunDir;

    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        Frame = Time.frameCount;
        Lines = Host.Describe();
        SunDir = Shader.GetGlobalVector(EnvMan.s_skyboxSunDir);
        // Where the lunar glow and ring drawn after the skybox face (their meshes' forward axis).
        var lunar = new List<string>();
        foreach (CommandBuffer buffer in GetComponent<Camera>().GetCommandBuffers(CameraEvent.AfterSkybox))
            foreach (CommandBuffer.DrawCall draw in buffer.draws)
                if (draw.mesh && draw.mesh.name.Contains("lunar"))
                    lunar.Add(draw.mesh.name + " toward " + Host.Format(draw.matrix.MultiplyVector(Vector3.forward)));
        Lines.Add("lunar draws: " + (lunar.Count == 0 ? "none" : string.Join(", ", lunar)));
    }
}

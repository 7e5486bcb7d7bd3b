// Stand-in for the game's world objects the plug-in reflects on: EnvMan, Heightmap.Biome, ZoneSystem, RandEventSystem, RandomEvent, Localization, Player, PlayerController (game not available here)
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityStandardAssets.ImageEffects;

public class Heightmap
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

// The environment: day cycle from the world clock, sun direction and colours as shader globals, wind, biome, aurora.
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    internal static readonly int s_skyboxSunDir = Shader.PropertyToID("_SkyboxSunDir");
    internal static readonly int s_sunDir = Shader.PropertyToID("_SunDir");
    internal static readonly int s_sunColor = Shader.PropertyToID("_SunColor");
    internal static readonly int s_sunFogColor = Shader.PropertyToID("_SunFogColor");
    internal static readonly int s_ambientColor = Shader.PropertyToID("_AmbientColor");

    public long m_dayLengthSec = World.DayLength;
    public float m_smoothDayFraction;
    public bool m_debugWind;
    internal Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;
    internal Vector3 m_windDir = new Vector3(1f, 0f, 0f), m_targetWindDir = new Vector3(1f, 0f, 0f);
    internal float m_windIntensity = 0.3f, m_targetWindIntensity = 0.3f;
    long windSlot = -1;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public float GetDayFraction()
    {
        if (!ZNet.instance) return m_smoothDayFraction;
        double t = ZNet.instance.GetTimeSeconds(), length = m_dayLengthSec;
        return (float)(((t % length) + length) % length / length);
    }

    public bool IsNight() { float f = GetDayFraction(); return f < 0.25f || f > 0.75f; }
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;
    public Vector3 GetWindDir() => m_windDir;
    public float GetWindIntensity() => m_windIntensity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTargetWind(Vector3 dir, float intensity)
    {
        m_targetWindDir = dir.normalized;
        m_targetWindIntensity = Mathf.Clamp01(intensity);
    }

    void Update()
    {
        float dt = Time.deltaTime;
        m_smoothDayFraction = GetDayFraction();
        // The weather picks a new natural wind every 10 s of world time.
        long slot = ZNet.instance ? (long)(ZNet.instance.GetTimeSeconds() / 10.0) : 0;
        if (slot != windSlot)
        {
            windSlot = slot;
            var random = new System.Random((int)slot);
            float angle = (float)(random.NextDouble() * 2 * Math.PI);
            SetTargetWind(new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)), 0.2f + 0.5f * (float)random.NextDouble());
        }
        if (!m_debugWind)
        {
            m_windDir = Vector3.Lerp(m_windDir, m_targetWindDir, Mathf.Clamp01(dt)).normalized;
            m_windIntensity = Mathf.MoveTowards(m_windIntensity, m_targetWindIntensity, 0.1f * dt);
        }
        UpdateSky();
    }

    void UpdateSky()
    {
        // Sunrise at 0.25, noon at 0.5, sunset at 0.75.
        float angle = (m_smoothDayFraction - 0.25f) * 2f * Mathf.PI;
        Vector3 sun = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0.3f).normalized;
        float day = Mathf.Clamp01(sun.y * 4f);
        Color sunColor = Color.Lerp(new Color(0.2f, 0.25f, 0.4f, 1f), new Color(1f, 0.95f, 0.85f, 1f), day);
        Color ambient = Color.Lerp(new Color(0.05f, 0.06f, 0.1f, 1f), new Color(0.45f, 0.5f, 0.55f, 1f), day);
        Shader.SetGlobalVector(s_skyboxSunDir, new Vector4(sun.x, sun.y, sun.z, 0f));
        Shader.SetGlobalVector(s_sunDir, new Vector4(sun.x, sun.y, sun.z, 0f));
        Shader.SetGlobalColor(s_sunColor, sunColor);
        Shader.SetGlobalColor(s_sunFogColor, Color.Lerp(ambient, sunColor, 0.5f));
        Shader.SetGlobalColor(s_ambientColor, ambient);
        RenderSettings.fogColor = Color.Lerp(ambient, sunColor, 0.3f);
        RenderSettings.ambientSkyColor = ambient;
        RenderSettings.ambientEquatorColor = ambient * 0.8f;
        RenderSettings.ambientGroundColor = ambient * 0.5f;
        Light light = RenderSettings.sun;
        if (light)
        {
            light.transform.position = sun * 10000f;
            light.transform.rotation = Quaternion.LookRotation(-sun);
            light.color = sunColor;
            light.intensity = 0.2f + day;
        }
        // The native aurora shows in the Deep North at night.
        Shader.SetGlobalFloat("_AuroraStrength", m_currentBiome == Heightmap.Biome.DeepNorth && IsNight() ? 1f : 0f);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
}

[Serializable]
public class RandomEvent
{
    public string m_name;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public RandomEvent m_randomEvent;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
}

public class Localization
{
    public static Localization instance = new Localization();
    internal string m_language = "English";
    public string GetSelectedLanguage() => m_language;
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    internal bool m_sitting;
    internal bool m_lastTakeInput;

    void Awake() { m_localPlayer = this; }
    void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    // Each frame the player asks whether it may take keyboard and mouse input.
    void Update() { m_lastTakeInput = TakeInput(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        // This stub checks only these five; the game's version also considers other open panels,
        // such as the map and the store.
        return !(Chat.instance && Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible()
            && !Menu.IsVisible() && !InventoryGui.IsVisible();
    }

    public bool IsSitting() => m_sitting;
}

public class PlayerController : MonoBehaviour
{
    internal bool m_lastTakeInput;

    void Update() { m_lastTakeInput = TakeInput(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal bool TakeInput()
    {
        Player player = GetComponent<Player>();
        return player && player.TakeInput();
    }
}

// Builds the scene the host starts with.
public static class World
{
    public const long DayLength = 1200;

    static readonly string[] SkyProperties =
    {
        "_StarFieldTex", "_MoonTex", "_StarExposure", "_MoonColor", "_MoonSize", "_SunSize", "_SunDisk", "_Exposure", "_SkyTint",
        "_AtmosphereThickness", "_GroundColor", "_AuroraA", "_AuroraD", "_MainStructureSize", "_StriationsSize", "_TotalHeight",
        "_FogHeightMin", "_FogHeightMax",
    };

    // graphics: a local player with camera, console and menus; without it a headless server world.
    public static List<GameObject> Create(bool graphics)
    {
        RegisterShaders();
        var roots = new List<GameObject>();
        var sun = new GameObject("Sun");
        Light light = sun.AddComponent<Light>();
        light.type = LightType.Directional;
        RenderSettings.sun = light;
        RenderSettings.skybox = Skybox();
        roots.Add(sun);

        var gradient = new Texture2D(32, 1, TextureFormat.RGBA32, false) { name = "Native aurora gradient" };
        var colors = new Color[32];
        for (int i = 0; i < colors.Length; i++) colors[i] = Color.Lerp(new Color(0.2f, 1f, 0.5f, 1f), new Color(0.5f, 0.3f, 1f, 1f), i / 31f);
        gradient.SetPixels(colors);
        gradient.Apply();
        Shader.SetGlobalTexture("_AuroraGradientCurrent", gradient);
        Shader.SetGlobalTexture("_AuroraGradientNext", gradient);
        Shader.SetGlobalFloat("_AuroraGradientBlend", 0f);

        var env = new GameObject("EnvMan");
        Layer(env.transform, "Clouds/offset", "Custom/Clouds");
        Layer(env.transform, "CloudCylinder/cylinder", "Custom/SkyObject");
        Layer(env.transform, "Distant_fog_planes", "Custom/LitParticles");
        Layer(env.transform, "FollowPlayer/FogClouds/cloud", "Custom/LitParticles");
        Layer(env.transform, "FollowPlayer/GroundMist/fog_ball", "Lux Lit Particles/ Bumped");
        Layer(env.transform, "YggdrasilBranch", "Custom/Yggdrasil");
        env.AddComponent<EnvMan>();
        roots.Add(env);
        roots.Add(new GameObject("ZoneSystem", typeof(ZoneSystem)));
        roots.Add(new GameObject("RandEventSystem", typeof(RandEventSystem)));
        if (!graphics) return roots;

        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>().farClipPlane = 4000f;
        SunShafts shafts = camera.AddComponent<SunShafts>();
        shafts.sunTransform = sun.transform;
        shafts.sunShaftsShader = Shader.Find("Hidden/SunShaftsComposite");
        camera.AddComponent<GameCamera>();
        roots.Add(camera);
        var player = new GameObject("Player");
        player.transform.position = new Vector3(0f, 31f, 0f);
        player.AddComponent<Player>();
        player.AddComponent<PlayerController>();
        roots.Add(player);
        roots.Add(new GameObject("GUI", typeof(Console), typeof(Chat), typeof(Menu), typeof(InventoryGui)));
        return roots;
    }

    // Clears what outlives the scene's objects, so the next host starts fresh.
    public static void Reset()
    {
        Terminal.commands.Clear();
        Terminal.m_terminalInitialized = false;
        Terminal.m_cheat = false;
        Localization.instance = new Localization();
        RenderSettings.skybox = null;
        RenderSettings.sun = null;
    }

    static void RegisterShaders()
    {
        EngineLoop.RegisterShader("Custom/SkyboxProcedural", 1, SkyProperties);
        EngineLoop.RegisterShader("Custom/Clouds", 1);
        EngineLoop.RegisterShader("Custom/SkyObject", 1);
        EngineLoop.RegisterShader("Custom/LitParticles", 1);
        EngineLoop.RegisterShader("Lux Lit Particles/ Bumped", 2);
        EngineLoop.RegisterShader("Custom/Yggdrasil", 1);
        EngineLoop.RegisterShader("Hidden/SunShaftsComposite", 5, "_SunPosition", "_SunThreshold", "_BlurRadius4", "_SunColor", "_ColorBuffer");
    }

    static Material Skybox()
    {
        var sky = new Material(Shader.Find("Custom/SkyboxProcedural")) { name = "SkyboxProcedural" };
        sky.SetTexture("_StarFieldTex", new Cubemap(4, TextureFormat.RGBA32, false) { name = "Native star field" });
        sky.SetTexture("_MoonTex", new Texture2D(4, 4) { name = "Native moon" });
        sky.SetFloat("_StarExposure", 1f);
        sky.SetColor("_MoonColor", Color.white);
        sky.SetFloat("_MoonSize", 0.06f);
        sky.SetFloat("_SunSize", 0.04f);
        sky.SetFloat("_SunDisk", 2f);
        sky.SetFloat("_Exposure", 1.3f);
        sky.SetColor("_SkyTint", new Color(0.5f, 0.5f, 0.5f, 1f));
        sky.SetFloat("_AtmosphereThickness", 1f);
        sky.SetColor("_GroundColor", new Color(0.37f, 0.35f, 0.34f, 1f));
        sky.SetTexture("_AuroraA", new Texture2D(4, 4) { name = "Native aurora structure" });
        sky.SetTexture("_AuroraD", new Texture2D(4, 4) { name = "Native aurora striations" });
        sky.SetFloat("_MainStructureSize", 1f);
        sky.SetFloat("_StriationsSize", 1f);
        sky.SetFloat("_TotalHeight", 1f);
        sky.SetFloat("_FogHeightMin", 0f);
        sky.SetFloat("_FogHeightMax", 1f);
        sky.EnableKeyword("_SUNDISK_HIGH_QUALITY");
        return sky;
    }

    // A renderer at root/path whose one material uses the named shader.
    static void Layer(Transform root, string path, string shader)
    {
        Transform node = root;
        foreach (string part in path.Split('/'))
        {
            Transform child = node.Find(part);
            if (!child)
            {
                child = new GameObject(part).transform;
                child.SetParent(node, false);
            }
            node = child;
        }
        node.gameObject.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find(shader)) { name = node.name } };
    }
}

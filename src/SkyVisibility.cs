/*
 * Hides chosen environment layer renderers for each game or VR camera according to settings, and
 * puts them back after that camera renders. Update restores anything still hidden, then rescans at
 * most every five seconds, or when the environment component changes, collecting renderers under
 * fixed child paths whose materials all use the expected shader. Before, hooked to
 * Camera.onPreCull, saves each target's forceRenderingOff, sets it for disabled layers and pushes
 * a Frame; After, on onPostRender, pops that Frame and restores it when the camera matches. Frames
 * are pooled for reuse, and Dispose unhooks both callbacks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AstralSkies
{
    // Weather systems alternate fields such as material.mainTexture and material.color each frame.
    // Guard with the stable public shaders used by the composite sky layers, not by texture/colour.
    internal sealed class SkyVisibility : IDisposable
    {
        public SkyVisibility(Settings c, GameApi a, Action<string> logger)
        { config = c; api = a; log = logger; Camera.onPreCull += Before; Camera.onPostRender += After; }

        readonly Settings config;
        readonly GameApi api;
        readonly Action<string> log;
        Component environment;
        float scanAt;
        /// <summary>
        /// One counter caps all diagnostic lines: 16 for summaries and rejections, 24 for verified
        /// keys. It only advances when diagnostics are on.
        /// </summary>
        int reports;
        bool failed;
        readonly List<Target> targets = new List<Target>();
        /// <summary>
        /// Frames pair Before and After in last-in, first-out order for nested camera renders.
        /// </summary>
        readonly Stack<Frame> frames = new Stack<Frame>();
        readonly Stack<Frame> pool = new Stack<Frame>();
        readonly HashSet<string> diagnosticSeen = new HashSet<string>();

        public void Update()
        {
            // Runs first, so no renderer stays forced off if an After callback never matched.
            RestoreAll();
            Component current = api.Instance("EnvMan") as Component;
            if (!config.Enabled.Value || !api.HasPlayer || !current)
            { targets.Clear(); environment = null; return; }
            if (current == environment && Time.unscaledTime < scanAt) return;
            environment = current; scanAt = Time.unscaledTime + 5;
            targets.Clear();
            Transform root = current.transform;
            // The kind codes are 1 high, 2 horizon, 4 low and 3 tree; in Before, any kind other
            // than 1, 2 or 4 follows HideTree.
            Add(root.Find("Clouds/offset"), 1, "Custom/Clouds");
            Add(root.Find("CloudCylinder/cylinder"), 2, "Custom/SkyObject");
            Add(root.Find("Distant_fog_planes"), 4, "Custom/LitParticles");
            Add(root.Find("FollowPlayer/FogClouds/cloud"), 4, "Custom/LitParticles");
            Add(root.Find("FollowPlayer/GroundMist/fog_ball"), 4, "Lux Lit Particles/ Bumped");
            Add(root.Find("YggdrasilBranch"), 3, "Custom/Yggdrasil");
            if (config.EnvironmentDiagnostics.Value && reports++ < 16)
                log("Native environment adapter: " + targets.Count + " isolated layer renderers; high=Clouds/offset, horizon=CloudCylinder/cylinder, low=Distant_fog_planes/FogClouds/GroundMist. Atmospheric fog, precipitation and Mistlands mist stay native.");
        }

        void Add(Transform root, int kind, string shader)
        {
            if (!root) return;
            // Inactive children are included. A renderer qualifies only if it has at least one
            // material and every material's shader name matches exactly; all others are left
            // untouched.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                bool verified = materials.Length > 0;
                foreach (Material material in materials)
                    if (!material || !material.shader || material.shader.name != shader) verified = false;
                if (verified)
                {
                    targets.Add(new Target { renderer = renderer, kind = kind });
                    if (config.EnvironmentDiagnostics.Value)
                        foreach (Material material in materials)
                        {
                            string key = kind + " " + renderer.name + " shader=" + material.shader.name
                                + " queue=" + material.renderQueue + " passes=" + material.passCount;
                            if (diagnosticSeen.Add(key) && reports++ < 24)
                                log("Verified layer target: " + key);
                        }
                }
                else if (config.EnvironmentDiagnostics.Value && reports++ < 16)
                    log("Layer adapter preserved mixed/unknown renderer: " + root.name + "/" + renderer.name);
            }
        }

        void Before(Camera camera)
        {
            // Scene-view and preview cameras are skipped. Cameras that return here push no Frame,
            // so their After finds nothing to pop.
            if (failed || !camera || !config.Enabled.Value || !api.HasPlayer || targets.Count == 0
                || (camera.cameraType != CameraType.Game && camera.cameraType != CameraType.VR))
                return;
            Frame frame = pool.Count > 0 ? pool.Pop() : new Frame();
            frame.camera = camera; frames.Push(frame);
            try
            {
                foreach (Target target in targets)
                {
                    Renderer renderer = target.renderer;
                    bool layerEnabled = target.kind == 1 ? config.ShowHighClouds.Value
                        : target.kind == 2 ? config.ShowHorizonClouds.Value
                        : target.kind == 4 ? config.ShowLowClouds.Value : !config.HideTree.Value;
                    if (!renderer || layerEnabled) continue;
                    // Only renderers of disabled layers are changed, and their earlier value is
                    // kept for Restore.
                    frame.saved.Add(new Saved { renderer = renderer, previous = renderer.forceRenderingOff });
                    renderer.forceRenderingOff = true;
                }
            }
            catch (Exception error)
            {
                // Any error puts renderers back and sets `failed`, so Before does nothing for the
                // rest of this object's life.
                RestoreAll(); failed = true;
                log("Layer adapter stopped; native renderers restored: " + error.GetBaseException().Message);
            }
        }

        void After(Camera camera)
        {
            // Pops only when the top frame belongs to this camera; otherwise the frame waits for
            // Update's RestoreAll.
            if (frames.Count > 0 && frames.Peek().camera == camera) Restore(frames.Pop());
        }

        void Restore(Frame frame)
        {
            // Restores in reverse order, and only while the renderer is still forced off, so a
            // renderer that was turned back on in the meantime is left alone; destroyed renderers
            // are skipped.
            for (int i = frame.saved.Count - 1; i >= 0; i--)
            {
                Saved s = frame.saved[i];
                if (s.renderer && s.renderer.forceRenderingOff) s.renderer.forceRenderingOff = s.previous;
            }
            frame.saved.Clear(); frame.camera = null; pool.Push(frame);
        }

        void RestoreAll() { while (frames.Count > 0) Restore(frames.Pop()); }

        public void Dispose()
        {
            Camera.onPreCull -= Before; Camera.onPostRender -= After; RestoreAll();
            targets.Clear(); pool.Clear();
        }

        sealed class Frame { public Camera camera; public readonly List<Saved> saved = new List<Saved>(); }
        struct Saved { public Renderer renderer; public bool previous; }
        struct Target { public Renderer renderer; public int kind; }
    }
}

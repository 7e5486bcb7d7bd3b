// Stand-in only: the engine's player loop (frames, messages, coroutines, camera pass, OnGUI passes), driven by the host
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine;

/// <summary>
/// Frames run only when the host calls Frame, with the delta time it passes, rather than on a clock
/// of their own. Each frame runs Start, Update, coroutines, LateUpdate, the camera pass, the OnGUI
/// passes and end-of-frame coroutines, in that order.
/// </summary>
public static class EngineLoop
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    static readonly List<Behaviour> behaviours = new();
    static readonly List<Coroutine> routines = new();
    static readonly Dictionary<(Type, string), MethodInfo> methods = new();
    static readonly List<KeyCode> pressed = new();
    static List<GuiControl> lastControls = new();
    static RenderTexture source, destination;

    static EngineLoop() => RuntimeHelpers.RunClassConstructor(typeof(Shader).TypeHandle);

    public static GraphicsDeviceType GraphicsDevice { get; set; } = GraphicsDeviceType.OpenGLCore;
    public static IReadOnlyList<GuiControl> Controls => lastControls;
    public static void PressKey(KeyCode key) => pressed.Add(key);
    public static void Click(string label, string value = null) => GuiRecorder.Pending.Add(new GuiRecorder.PendingClick { Label = label, Value = value });
    public static Shader RegisterShader(string name, int passCount, params string[] properties) => Shader.Register(name, passCount, properties);

    internal static void Register(Behaviour b) => behaviours.Add(b);

    static MethodInfo Find(Type t, string name)
    {
        lock (methods)
        {
            if (methods.TryGetValue((t, name), out var m)) return m;
            for (var k = t; k != null && k != typeof(MonoBehaviour) && k != typeof(Behaviour) && m == null; k = k.BaseType)
                m = k.GetMethods(Any).FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0 && !x.IsGenericMethodDefinition);
            return methods[(t, name)] = m;
        }
    }

    internal static void Send(Behaviour b, string message)
    {
        if (b is not MonoBehaviour) return;
        var m = Find(b.GetType(), message);
        if (m == null) return;
        Invoke(b, m, null);
    }

    static void Invoke(Behaviour b, MethodInfo m, object[] args)
    {
        try
        {
            if (m.Invoke(b, args) is IEnumerator e && b is MonoBehaviour mb && mb.go is not null && mb.go.activeInHierarchy) mb.StartCoroutine(e);
        }
        catch (TargetInvocationException e) when (e.InnerException is ExitGUIException) { }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        catch (Exception e) { Debug.LogException(e); }
    }

    static List<Behaviour> Live()
    {
        behaviours.RemoveAll(b => b.destroyed);
        return behaviours.OrderBy(b => b.order).ThenBy(b => b.creation).ToList();
    }

    public static void Frame(float deltaTime)
    {
        Time.Advance(deltaTime);
        var keys = pressed.ToList();
        pressed.Clear();
        Input.BeginFrame(keys);

        foreach (var b in Live())
            if (!b.destroyed && !b.started && b.isActiveAndEnabled && b is MonoBehaviour) { b.started = true; Send(b, "Start"); }
        foreach (var b in Live())
            if (b.started && b.isActiveAndEnabled) Send(b, "Update");
        StepRoutines(false);
        foreach (var b in Live())
            if (b.started && b.isActiveAndEnabled) Send(b, "LateUpdate");

        if (GraphicsDevice != GraphicsDeviceType.Null) RenderCameras();

        foreach (var k in keys) GuiPass(new Event(EventType.KeyDown) { keyCode = k }, false);
        // Queued clicks arrive as a mouse-up event after its layout pass, as a click does between the frame's other passes.
        if (GuiRecorder.Pending.Count > 0)
        {
            GuiPass(new Event(EventType.Layout), false);
            GuiPass(new Event(EventType.MouseUp), false);
        }
        GuiPass(new Event(EventType.Layout), false);
        GuiPass(new Event(EventType.Repaint), true);
        Event.current = new Event(EventType.Layout);

        StepRoutines(true);
        foreach (var c in GuiRecorder.Pending) Debug.LogWarning($"Click: no enabled control \"{c.Label}\" was drawn this frame.");
        GuiRecorder.Pending.Clear();
    }

    static void RenderCameras()
    {
        int w = Screen.width, h = Screen.height;
        if (!source || source.width != w || source.height != h)
        {
            source = new RenderTexture(w, h, 24, RenderTextureFormat.DefaultHDR) { name = "CameraSource", hideFlags = HideFlags.HideAndDontSave };
            destination = new RenderTexture(w, h, 0, RenderTextureFormat.DefaultHDR) { name = "CameraTarget", hideFlags = HideFlags.HideAndDontSave };
        }
        foreach (var cam in Camera.allCameras)
        {
            if (!cam.isActiveAndEnabled) continue;
            try { Camera.onPreCull?.Invoke(cam); } catch (Exception e) { Debug.LogException(e); }
            foreach (var mb in cam.GetComponents<MonoBehaviour>())
            {
                if (!mb.isActiveAndEnabled) continue;
                var m = FindRenderImage(mb.GetType());
                // Every image effect on a camera gets the same source and destination here. Unity
                // instead chains the effects, feeding each one's output to the next.
                if (m != null) Invoke(mb, m, new object[] { source, destination });
            }
            try { Camera.onPostRender?.Invoke(cam); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    static MethodInfo FindRenderImage(Type t)
    {
        lock (methods)
        {
            if (methods.TryGetValue((t, "OnRenderImage"), out var m)) return m;
            for (var k = t; k != null && k != typeof(MonoBehaviour) && m == null; k = k.BaseType)
                m = k.GetMethods(Any).FirstOrDefault(x => x.Name == "OnRenderImage" && x.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(RenderTexture), typeof(RenderTexture) }));
            return methods[(t, "OnRenderImage")] = m;
        }
    }

    static void GuiPass(Event e, bool repaint)
    {
        Event.current = e;
        GuiRecorder.BeginPass();
        foreach (var b in Live())
        {
            if (!b.started || !b.isActiveAndEnabled || b is not MonoBehaviour) continue;
            var m = Find(b.GetType(), "OnGUI");
            if (m == null) continue;
            GUI.ResetState();
            if (e.type == EventType.Used && e.rawType != EventType.Layout && e.rawType != EventType.Repaint) continue;
            Invoke(b, m, null);
        }
        if (repaint) lastControls = GuiRecorder.Current;
    }

    internal static void StartRoutine(Coroutine c)
    {
        routines.Add(c);
        c.YieldFrame = Time.frameCount;
        Advance(c);
    }

    static bool Ready(Coroutine c, bool endOfFrame)
    {
        if (c.Waiting is WaitForEndOfFrame) return endOfFrame;
        if (endOfFrame) return false;
        // Any other yielded value resumes at the next step, possibly in the same frame, without
        // waiting for time. In Unity, a WaitForSeconds, for example, waits for scaled time to
        // pass.
        return c.Waiting switch
        {
            null => Time.frameCount > c.YieldFrame,
            Coroutine other => other.Done,
            _ => true,
        };
    }

    static void StepRoutines(bool endOfFrame)
    {
        foreach (var c in routines.ToList())
        {
            if (c.Done) continue;
            // Only a destroyed owner stops its routines here. Unity also stops them when the
            // owner's GameObject is deactivated.
            if (c.Owner.destroyed) { c.Stop(); continue; }
            if (Ready(c, endOfFrame)) Advance(c);
        }
        routines.RemoveAll(c => c.Done);
    }

    static void Advance(Coroutine c)
    {
        while (!c.Done && c.Stack.Count > 0)
        {
            var top = c.Stack.Peek();
            bool moved;
            try { moved = top.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); Finish(c); return; }
            if (c.Done) return;
            if (!moved)
            {
                c.Stack.Pop();
                if (c.Stack.Count == 0) { Finish(c); return; }
                continue;
            }
            object y = top.Current;
            c.Waiting = y;
            c.YieldFrame = Time.frameCount;
            switch (y)
            {
                case Coroutine other: if (other.Done) continue; return;
                case IEnumerator nested: c.Waiting = null; c.Stack.Push(nested); continue;
                default: return;
            }
        }
    }

    static void Finish(Coroutine c)
    {
        c.Stop();
        c.Owner.routines.Remove(c);
    }
}

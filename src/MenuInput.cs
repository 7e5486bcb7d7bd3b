/*
 * Opens and closes the F8 panel. While its state is blocked, Harmony hooks deny local player and
 * controller input, report a modal text input as visible, skip camera mouse capture and game menu
 * updates, and report the game menu as visible inside camera and inventory updates. Tick runs each
 * frame to drive opening, closing and the cursor. Blocking lasts past closing until the click or
 * key that closed the panel is released. The static current instance lets the static hooks reach
 * the active panel. If any hook target is missing, every patch is removed and Ready stays false.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AstralSkies {
internal sealed class MenuInput : IDisposable {
    /// <summary>
    /// The static hooks read this field. The constructor sets it, and Dispose clears it only if it
    /// still points to the same instance.
    /// </summary>
    private static MenuInput current;

    private readonly GameApi api;
    private readonly Settings config;
    private readonly Action<string> log;
    private readonly Harmony harmony = new Harmony("com.ellavex.astralskies.menu");
    private readonly MenuInputState state = new MenuInputState();
    private bool savedCursor, cursorVisible;
    private CursorLockMode cursorLock;

    public bool Ready { get; private set; }
    public bool Open { get { return state.Open; } }
    /// <summary>
    /// False when there is no instance, so hooks still attached act as pass-throughs.
    /// </summary>
    private static bool Blocked { get { return current != null && current.state.Blocked; } }

    public MenuInput(GameApi a, Settings settings, Action<string> logger) {
        api = a; config = settings; log = logger; current = this;
        try {
            Patch("Player", "TakeInput", typeof(bool), "DenyPlayer");
            Patch("PlayerController", "TakeInput", typeof(bool), "DenyInput");
            Patch("TextInput", "IsVisible", typeof(bool), "ModalVisible");
            Patch("GameCamera", "UpdateMouseCapture", typeof(void), "MouseCapture", true);
            Patch("Menu", "Update", typeof(void), "AllowGameMenu", true);
            Patch("Menu", "IsVisible", typeof(bool), "ScopedMenuVisible", false);
            PatchConsumer("GameCamera", "UpdateCamera");
            PatchConsumer("InventoryGui", "Update");
            Ready = true; log("F8 input protection installed: player, camera, cursor and closing-click guard.");
        } catch (Exception e) {
            // Removes any patches already applied, so a partial install never stays active.
            harmony.UnpatchSelf();
            log("F8 panel unavailable: input protection could not be installed: " + e.GetBaseException());
        }
    }

    /// <summary>
    /// Hooks every non-generic overload with the given name and return type. A prefix takes
    /// Priority.First so it runs before other prefixes; a postfix takes Priority.Last so its forced
    /// result is the final one. Throws if nothing matched.
    /// </summary>
    private void Patch(string type, string method, Type result, string handler, bool prefix = false) {
        Type target = api.Type(type); bool found = false;
        if (target != null) foreach (MethodInfo m in target.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            if (m.Name == method && m.ReturnType == result && !m.IsGenericMethod) {
                HarmonyMethod hook = new HarmonyMethod(typeof(MenuInput), handler, null) { priority = prefix ? Priority.First : Priority.Last };
                harmony.Patch(m, prefix ? hook : null, prefix ? null : hook);
                found = true;
            }
        if (!found) throw new MissingMethodException(type, method);
    }

    private void PatchConsumer(string type, string method) {
        MethodInfo target = AccessTools.Method(api.Type(type), method);
        if (target == null) throw new MissingMethodException(type, method);
        // The finalizer runs even when the method throws, so the depth count can't be left raised.
        harmony.Patch(target, prefix: new HarmonyMethod(typeof(MenuInput), "EnterConsumer", null) { priority = Priority.First }, finalizer: new HarmonyMethod(typeof(MenuInput), "ExitConsumer", null) { priority = Priority.Last });
    }

    /// <summary>
    /// __state records that this prefix ran, so the finalizer leaves only a scope that was entered.
    /// </summary>
    private static void EnterConsumer(out bool __state) { __state = true; MenuConsumerScope.Enter(); }
    /// <summary>
    /// Returning __exception passes the original exception on unchanged.
    /// </summary>
    private static Exception ExitConsumer(Exception __exception, bool __state) { if (__state) MenuConsumerScope.Exit(); return __exception; }
    private static void ScopedMenuVisible(ref bool __result) { __result = MenuConsumerScope.Visible(__result, Blocked); }
    /// <summary>
    /// Only the local player is denied. Other Player instances keep their result.
    /// </summary>
    private static void DenyPlayer(object __instance, ref bool __result) { if (Blocked && __instance == current.api.LocalPlayer) __result = false; }
    private static void DenyInput(ref bool __result) { if (Blocked) __result = false; }
    private static void ModalVisible(ref bool __result) { if (Blocked) __result = true; }
    /// <summary>
    /// Returning false from the prefix skips Menu.Update while blocked, so the game menu can't
    /// react to the same keys.
    /// </summary>
    private static bool AllowGameMenu() { return !Blocked; }
    /// <summary>
    /// Skips the camera's own mouse capture and frees the cursor instead.
    /// </summary>
    private static bool MouseCapture() { if (!Blocked) return true; ReleaseMouse(); return false; }

    private static void ReleaseMouse() {
        // The cursor is left alone while the application is unfocused.
        if (!Application.isFocused) return;
        Cursor.lockState = current != null && current.config.ConfineCursor.Value ? CursorLockMode.Confined : CursorLockMode.None;
        Cursor.visible = true;
    }

    public void Tick() {
        if (!Ready) return;
        // Leaving the world, or losing the player, clears all panel state and restores the cursor.
        if (!api.InWorld || !api.HasPlayer) { Reset(); return; }
        if (!Application.isFocused) return;
        if (Input.GetKeyDown(KeyCode.F8)) {
            if (Open) Close();
            else if (!state.Blocked && !OtherMenu()) {
                cursorVisible = Cursor.visible; cursorLock = Cursor.lockState; savedCursor = true;
                state.Show(Time.frameCount);
            }
        } else if (Open && Input.GetKeyDown(KeyCode.Escape)) Close();
        // Any held mouse button, F8 or Escape counts as held and keeps input blocked after
        // closing.
        state.Tick(Time.frameCount, Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2) || Input.GetKey(KeyCode.F8) || Input.GetKey(KeyCode.Escape));
        // While blocked, the cursor is freed again every frame. Once released, the saved cursor is
        // restored a single time.
        if (state.Blocked) ReleaseMouse(); else RestoreCursor();
    }

    private bool OtherMenu() {
        foreach (string name in new[] { "Menu", "Console", "TextInput", "InventoryGui" }) {
            // A null or non-bool result counts as not visible.
            object value = api.Call(api.Type(name), "IsVisible"); if (value is bool && (bool)value) return true;
        }
        object focus = api.Call(api.Instance("Chat"), "HasFocus"); return focus is bool && (bool)focus;
    }

    public void Close() { state.Close(Time.frameCount); }
    /// <summary>
    /// Refuses to close on the frame the panel opened, so the key press that opened it can't also
    /// close it.
    /// </summary>
    public bool CloseKey() { return state.CloseKey(Time.frameCount); }
    public void KeepCursor() { if (state.Blocked) ReleaseMouse(); }

    private void RestoreCursor() {
        // The saved state is dropped either way. If another menu is open, its cursor setup is kept
        // rather than overwritten.
        if (!savedCursor) return; savedCursor = false; if (OtherMenu()) return;
        Cursor.lockState = cursorLock; Cursor.visible = cursorVisible;
    }

    public void Reset() { state.Reset(); RestoreCursor(); }

    /// <summary>
    /// Resets before unpatching, so the cursor is restored while this instance is still current.
    /// </summary>
    public void Dispose() { Reset(); harmony.UnpatchSelf(); if (current == this) current = null; }
}
}

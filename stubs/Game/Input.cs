// Stand-in for the game's menus and camera whose input the F8 guard patches: Menu, InventoryGui, TextInput, GameCamera (game not available here)
using System.Runtime.CompilerServices;
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;
    internal bool m_visible;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance && instance.m_visible;

    // Escape opens and closes the game menu.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) m_visible = !m_visible;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    internal bool m_visible;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance && instance.m_visible;

    // Tab opens and closes the inventory; an open menu closes it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (Menu.IsVisible()) m_visible = false;
        else if (Input.GetKeyDown(KeyCode.Tab)) m_visible = !m_visible;
    }
}

public class TextInput : MonoBehaviour
{
    // No text prompt (sign, rename) opens here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => false;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    internal bool m_freeLook;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
        UpdateMouseCapture();
    }

    // The camera sits at the local player's eyes and turns with the mouse while no menu is open.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player) transform.position = player.transform.position + Vector3.up * 1.8f;
        m_freeLook = !Menu.IsVisible() && !InventoryGui.IsVisible();
    }

    // The game locks and hides the cursor while no menu needs it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMouseCapture()
    {
        bool capture = !Menu.IsVisible() && !InventoryGui.IsVisible() && !Console.IsVisible() && !TextInput.IsVisible();
        Cursor.lockState = capture ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !capture;
    }
}

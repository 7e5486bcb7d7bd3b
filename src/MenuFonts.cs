/*
 * Picks a UI font that has every probe glyph for the current translation language. It tries the
 * caller's fallback first, then any loaded font, then preferred OS-installed fonts. The choice is
 * cached per language. A failed search waits five seconds before retrying and warns once per
 * language. Fonts it creates stay owned here until Dispose destroys them and clears every cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AstralSkies {
internal static class MenuFonts {
    internal static Action<string> Warn;
    private static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();
    private static readonly Dictionary<string, float> retryAfter = new Dictionary<string, float>();
    private static readonly HashSet<string> warned = new HashSet<string>();
    private static readonly List<Font> owned = new List<Font>();

    /// <summary>
    /// A font must contain every one of these characters. Languages other than Chinese and Russian
    /// are checked against the accented Latin set.
    /// </summary>
    private static string Probe(string language) {
        return language == "Chinese" ? "中文天空星座月亮银河日食蚀αβγδε" : (language == "Russian" ? "ЯяЖжЁёЙйДдЮюЫыαβγδε" : "éèêàùçœÉ");
    }

    private static bool Supports(Font font, string language) {
        return font && Probe(language).All(font.HasCharacter);
    }

    internal static Font Resolve(Font fallback) {
        string language = Translations.Language;
        Font selected;
        // A cached font is used only while its Unity object still exists. A destroyed font falls
        // through to a fresh search.
        if (fonts.TryGetValue(language, out selected) && selected) return selected;
        float retry;
        // After a failed search the fallback is returned with no new search until the window set
        // below expires. Unscaled time keeps a paused game from stretching the wait.
        if (retryAfter.TryGetValue(language, out retry) && Time.unscaledTime < retry) return fallback;
        if (Supports(fallback, language)) return fonts[language] = fallback;
        // Searches every Font object Unity has loaded, including hidden ones. Fonts found this way
        // are not added to owned, so Dispose never destroys them.
        selected = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(f => Supports(f, language));
        if (!selected) {
            string[] candidates = language == "Chinese"
                ? new[] { "Microsoft YaHei UI", "Microsoft YaHei", "Noto Sans CJK SC", "Noto Sans SC", "PingFang SC", "WenQuanYi Zen Hei", "SimHei", "SimSun", "Arial Unicode MS" }
                : new[] { "Arial", "Segoe UI", "Noto Sans", "DejaVu Sans", "Liberation Sans" };
            string[] installed = Font.GetOSInstalledFontNames();
            // Only candidates whose names match an installed font, ignoring case, are created, and
            // they are tried in the list's order of preference.
            foreach (string candidate in candidates.Where(p => installed.Any(n => string.Equals(n, p, StringComparison.OrdinalIgnoreCase)))) {
                Font created = Font.CreateDynamicFontFromOSFont(candidate, 16);
                if (Supports(created, language)) {
                    created.hideFlags = HideFlags.HideAndDontSave;
                    created.name = "AstralSkies " + language + " font";
                    // Recording the font in owned lets Dispose destroy it later, since
                    // HideAndDontSave keeps Unity from unloading it.
                    owned.Add(created); selected = created; break;
                }
                // A created font that lacks the glyphs is destroyed at once, so failed candidates
                // don't pile up.
                if (created) UnityEngine.Object.Destroy(created);
            }
        }
        if (selected) fonts[language] = selected;
        else {
            retryAfter[language] = Time.unscaledTime + 5f;
            // warned.Add returns false for a language already reported, so the message is logged
            // once per language until Dispose.
            if (warned.Add(language)) Warn?.Invoke("No UI font covers " + language + " glyphs. Install Noto Sans / Noto Sans CJK SC and reopen the menu. Game language selection is unchanged.");
        }
        return selected ? selected : fallback;
    }

    internal static void Apply(GUISkin skin) {
        Font selected = Resolve(skin.font);
        // Returns without change when both the skin's font and the search come up empty, leaving
        // the skin's styles untouched.
        if (!selected) return;
        skin.font = selected;
        foreach (GUIStyle style in new[] { skin.label, skin.button, skin.box, skin.window, skin.toggle, skin.textField, skin.textArea }) style.font = selected;
    }

    internal static void Apply(GUIStyle style) {
        // A style with no font of its own is resolved against the current GUI skin's font.
        Font selected = Resolve(style.font ? style.font : GUI.skin.font);
        if (selected) style.font = selected;
    }

    internal static void Dispose() {
        // Only fonts created here are destroyed. Clearing the caches makes the next Resolve search
        // again from scratch.
        foreach (Font font in owned) if (font) UnityEngine.Object.Destroy(font);
        owned.Clear(); fonts.Clear(); retryAfter.Clear(); warned.Clear();
    }
}
}

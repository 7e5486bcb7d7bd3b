/*
 * Hooks a native sun-shaft image effect, found by reflection and patched with Harmony, so that a
 * per-camera policy can pass solar rays through, suppress them, or draw moon beams in their place.
 * It also loads translated UI strings with an English fallback, turns engine rotations into
 * double-precision math and back, and exports, previews and applies visual presets stored as JSON.
 * The static Harmony callbacks reach their instance only through `current`. Begin hands a
 * SunRayFrame to End, which restores it even when rendering throws. Preview must come before
 * Apply, and Apply refuses if the configuration changed in between.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace AstralSkies
{
    internal sealed class SunShaftsPatch : IDisposable
    {
        /// <summary>
        /// The static prefix and finalizer can only reach instance state through this field; it
        /// points at the newest instance whose installation did not fail.
        /// </summary>
        private static SunShaftsPatch current;
        private readonly Func<Camera, SunRayPolicy> policy;
        private readonly Action<string> log;
        private NativeShaftAccess access;
        private Transform ownedTarget;
        /// <summary>
        /// One-shot flags: warned, reported and moonWarned each allow a single log line. Failed
        /// switches the guard off after any error in Begin, while lunarFailed switches off only the
        /// moon beams.
        /// </summary>
        private bool warned;
        private bool reported;
        private bool failed;
        private bool lunarFailed;
        private bool moonWarned;
        /// <summary>
        /// Turns false after a failure, or once a newer instance has replaced this one in current.
        /// </summary>
        internal bool Supported { get { return current == this && access != null && !failed; } }
        internal bool MoonSupported { get { return Supported && !lunarFailed; } }
        private readonly Harmony harmony = new Harmony("com.ellavex.astralskies.bloodshafts");
        private readonly LunarBeamFilter lunarBeams = new LunarBeamFilter();

        internal SunShaftsPatch(Func<Camera, SunRayPolicy> shaftPolicy, Action<string> logger)
        {
            policy = shaftPolicy; log = logger;
            try
            {
                // Takes the first loaded assembly that defines the type; GetType with throwOnError
                // false returns null instead of throwing.
                Type type = null; foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) { type = assembly.GetType("UnityStandardAssets.ImageEffects.SunShafts", false); if (type != null) break; }
                if (type == null) throw new MissingMemberException("Native SunShafts API unavailable");
                access = new NativeShaftAccess(type);
                // Needs an instance OnRenderImage(RenderTexture, RenderTexture) that returns void;
                // any other shape aborts installation through the catch.
                MethodInfo render = type.GetMethod("OnRenderImage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(RenderTexture), typeof(RenderTexture) }, null);
                if (render == null || render.ReturnType != typeof(void)) throw new MissingMemberException("Native SunShafts.OnRenderImage / sunShaftIntensity API unavailable");
                // Set before patching so the prefix sees this instance as soon as the patch is
                // live; the catch clears it again if any later step throws.
                current = this;
                GameObject targetObject = new GameObject("AstralSkies image-effect direction"); targetObject.hideFlags = HideFlags.HideAndDontSave; ownedTarget = targetObject.transform;
                // Priority.Last runs this prefix after the others, so __runOriginal already holds
                // their decision. As a finalizer, End runs even when the original throws.
                harmony.Patch(render, prefix: new HarmonyMethod(typeof(SunShaftsPatch), "Begin") { priority = Priority.Last }, finalizer: new HarmonyMethod(typeof(SunShaftsPatch), "End") { priority = Priority.Last });
                log("Night/eclipses native sun-shaft guard installed (image-effect scope).");
            }
            catch (Exception e) { harmony.UnpatchSelf(); if (ownedTarget) UnityEngine.Object.Destroy(ownedTarget.gameObject); if (current == this) current = null; Warn(e); }
        }

        /// <summary>
        /// Returning true lets the native effect run; returning false skips it, which happens only
        /// when moon beams were already drawn into destination. __state starts as default, so End
        /// still gets a value to restore on every early return.
        /// </summary>
        private static bool Begin(object __instance, RenderTexture source, RenderTexture destination, bool __runOriginal, out SunRayFrame __state)
        {
            __state = default(SunRayFrame); SunShaftsPatch patch = current;
            // Does nothing if another prefix has already cancelled the original, no instance is
            // active, or the guard has failed.
            if (!__runOriginal || patch == null || patch.failed) return true;
            try
            {
                Component component = __instance as Component; if (!component) return true; Camera camera = component.GetComponent<Camera>();
                SunRayPolicy state = patch.policy(camera);
                Shader observedComposite = patch.access.Shader.Get(__instance);
                if (state.TargetMoon)
                {
                    // Moon beams need depth enabled on the effect and a composite shader named
                    // exactly as checked. Otherwise the frame falls back to full suppression
                    // (Suppression 1).
                    if (!patch.access.Depth.Get(__instance) || !observedComposite || observedComposite.name != "Hidden/SunShaftsComposite")
                        state = new SunRayPolicy { Suppression = 1f };
                }
                if (state.TargetMoon)
                {
                    try
                    {
                        // A true result means the beams were rendered and the native pass is
                        // skipped. A false result or an exception sets lunarFailed for good, so
                        // later frames go straight to suppression.
                        if (!patch.lunarFailed && patch.lunarBeams.Render(source, destination, camera, state, observedComposite, patch.access.Intensity.Get(__instance))) return false;
                        patch.lunarFailed = true;
                        if (!patch.moonWarned) { patch.moonWarned = true; patch.log("Optional Moon beams unavailable; night guard retained: " + patch.lunarBeams.Status); }
                    }
                    catch (Exception moonError) { patch.lunarFailed = true; patch.Warn(moonError); }
                    state = new SunRayPolicy { Suppression = 1f };
                }
                // Whatever SunRayFrame.Begin captures comes back to End through Harmony's __state.
                __state = SunRayFrame.Begin(__instance, patch.access, patch.ownedTarget, camera, state);
                if (state.Suppression > 0f && !patch.reported) { patch.reported = true; patch.log("Night/eclipse native sun-shaft guard active: prevent bright celestial points from feeding radial beams; retain daytime solar rays."); }
            }
            catch (Exception e) { patch.failed = true; patch.Warn(e); }
            return true;
        }
        /// <summary>
        /// Returns the original exception unchanged so Harmony rethrows it; a failure inside
        /// Restore is only logged.
        /// </summary>
        private static Exception End(Exception __exception, SunRayFrame __state) { try { __state.Restore(); } catch (Exception e) { current?.Warn(e); } return __exception; }
        /// <summary>
        /// Logs at most once per instance, whichever path failed first.
        /// </summary>
        private void Warn(Exception e) { if (!warned) { warned = true; log("Native sun-shaft guard unavailable; other sky rendering continues: " + e.GetBaseException().Message); } }
        public void Dispose()
        {
            harmony.UnpatchSelf();
            lunarBeams.Dispose();
            if (ownedTarget) UnityEngine.Object.Destroy(ownedTarget.gameObject);
            // Clears current only if it still points here, so disposing an older instance cannot
            // unhook a newer one.
            if (current == this) current = null;
        }
    }

    internal static class Translations
    {
        /// <summary>
        /// A file in Translations/AstralSkies beside the assembly takes priority over the embedded
        /// resource of the same language.
        /// </summary>
        private static readonly TranslationStore Store = new TranslationStore(
            Path.Combine(Path.GetDirectoryName(typeof(Translations).Assembly.Location), "Translations", "AstralSkies"),
            delegate(string language) { return typeof(Translations).Assembly.GetManifestResourceStream("AstralSkies.Translations." + language + ".json"); });
        /// <summary>
        /// Stays English until Refresh reads the game's selected language.
        /// </summary>
        internal static string Language { get; private set; } = "English";
        internal static void Refresh() { Language = TranslationStore.LanguageName(GameLocalization.SelectedLanguage()); }
        internal static string Get(string key) { return Store.Get(Language, key); }
        internal static string Format(string key, params object[] args) { return Store.Format(Language, key, args); }
        internal static string Value(string category, string identifier)
        {
            // Builds the key from its parts: Value("planet", "Mars") looks up "as_planet_mars". If
            // Get returns the key itself, meaning the key is missing, the raw identifier is
            // returned instead.
            string key = "as_" + category + "_" + (identifier ?? "").ToLowerInvariant().Replace(' ', '_');
            string value = Get(key); return value == key ? identifier : value;
        }
        internal static string[] PlanetNames()
        {
            // Six fixed positions; position 2 is an empty string rather than a lookup.
            return new[] { Get("as_planet_mercury"), Get("as_planet_venus"), "", Get("as_planet_mars"), Get("as_planet_jupiter"), Get("as_planet_saturn") };
        }
    }
    /// <summary>
    /// Caches one merged dictionary per language; every language is filled out with English
    /// entries.
    /// </summary>
    internal sealed class TranslationStore
    {
        private readonly string directory;
        private readonly Func<string, Stream> embedded;
        private readonly Dictionary<string, Dictionary<string, string>> loaded = new Dictionary<string, Dictionary<string, string>>();
        internal TranslationStore(string path, Func<string, Stream> resources) { directory = path; embedded = resources; }
        internal static string LanguageName(string value)
        {
            // Null, unknown and differently cased values all map to English, so "fr" and "French"
            // share one cache entry.
            switch ((value ?? "").Trim().ToLowerInvariant())
            {
                case "french": case "fr": return "French"; case "ru": case "russian": return "Russian";
                case "zh": case "chinese": case "zh-hans": case "chinese_simplified": case "chinese (simplified)": case "zh-cn": return "Chinese"; default: return "English";
            }
        }
        /// <summary>
        /// A null stream yields an empty dictionary. If any key fails ^as_[a-z0-9_]+$, the whole
        /// file is rejected with a FormatException.
        /// </summary>
        private static Dictionary<string, string> Read(Stream stream)
        {
            if (stream == null) return new Dictionary<string, string>();
            using (stream)
            using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8, true))
            {
                string content = reader.ReadToEnd();
                // Re-encodes the text as UTF-8 after the reader has handled any byte-order mark,
                // so the serializer gets plain UTF-8.
                using (MemoryStream buffer = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content)))
                {
                    Dictionary<string, string> domain = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(Dictionary<string, string>), new System.Runtime.Serialization.Json.DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }).ReadObject(buffer) as Dictionary<string, string>;
                    if (domain == null) throw new FormatException("Expected a translation dictionary.");
                    if (Array.Exists(new List<string>(domain.Keys).ToArray(), delegate(string k) { return !System.Text.RegularExpressions.Regex.IsMatch(k, "^as_[a-z0-9_]+$"); })) throw new FormatException("Translation keys must be stable as_ ASCII identifiers.");
                    return domain;
                }
            }
        }
        /// <summary>
        /// Gathers placeholders such as {0} or {1:N2}, color tags and b/i tags, then sorts them
        /// ordinally and joins them with '|'. "&lt;b&gt;{1}&lt;/b&gt; {0}" gives
        /// "&lt;/b&gt;|&lt;b&gt;|{0}|{1}", so translations may reorder markup but not add or drop
        /// any.
        /// </summary>
        private static string Signature(string value) { return string.Join("|", System.Text.RegularExpressions.Regex.Matches(value ?? "", @"\{[0-9]+(?:[^{}]*)\}|</?color(?:=[^>]*)?>|</?[bi]>").Cast<System.Text.RegularExpressions.Match>().Select(delegate(System.Text.RegularExpressions.Match m) { return m.Value; }).OrderBy(delegate(string v) { return v; }, StringComparer.Ordinal)); }
        private static bool Usable(string value, string reference)
        {
            if (string.IsNullOrWhiteSpace(value) || Signature(value) != Signature(reference)) return false;
            // Formatting with 16 null arguments rejects malformed braces and indices of 16 or
            // more.
            try { string.Format(CultureInfo.InvariantCulture, value, new object[16]); return true; } catch (FormatException) { return false; }
        }
        private Dictionary<string, string> Load(string language)
        {
            // Normalises first so that aliases hit the same cache slot.
            language = LanguageName(language);
            Dictionary<string, string> domain;
            if (loaded.TryGetValue(language, out domain)) return domain;
            try
            {
                string path = Path.Combine(directory, language + ".json");
                // A file on disk beats the embedded resource. A read or parse error leaves an
                // empty dictionary, which the English merge then fills completely.
                domain = File.Exists(path) ? Read(File.OpenRead(path)) : Read(embedded(language));
            }
            catch { domain = new Dictionary<string, string>(); }
            // English is merged against its embedded resource, other languages against the cached
            // English. Entries that are missing, blank or differ in signature are replaced by the
            // English text.
            foreach (KeyValuePair<string, string> fallback in language == "English" ? Read(embedded("English")) : Load("English"))
                if (!domain.TryGetValue(fallback.Key, out string value) || !Usable(value, fallback.Value)) domain[fallback.Key] = fallback.Value;
            loaded[language] = domain; return domain;
        }
        internal string Get(string language, string key)
        {
            // A missing key returns the key itself, which Value relies on to spot an untranslated
            // identifier.
            return Load(language).TryGetValue(key, out string value) ? value : key;
        }
        internal string Format(string language, string key, params object[] args)
        {
            // If the translated template fails with these arguments, the English template is
            // tried; a failure there propagates to the caller.
            try { return string.Format(CultureInfo.InvariantCulture, Get(language, key), args); }
            catch (FormatException) { return string.Format(CultureInfo.InvariantCulture, Get("English", key), args); }
        }
    }

    /// <summary>
    /// Bridges float engine types to the double-precision RotationMath. The returned bool reports
    /// validity, and result is assigned either way.
    /// </summary>
    internal static class UnityRotation
    {
        private static Astronomy.Vector V(Vector3 v) { return new Astronomy.Vector(v.x, v.y, v.z); }
        public static bool Normalize(Quaternion value, out Quaternion result)
        {
            double x, y, z, w;
            bool valid = RotationMath.Quaternion(value.x, value.y, value.z, value.w, out x, out y, out z, out w);
            result = new Quaternion((float)x, (float)y, (float)z, (float)w);
            return valid;
        }
        public static bool Look(Vector3 forward, out Quaternion result)
        {
            double x, y, z, w;
            // The up reference is fixed to world +Y.
            bool valid = RotationMath.Look(V(forward), new Astronomy.Vector(0, 1, 0), out x, out y, out z, out w);
            result = new Quaternion((float)x, (float)y, (float)z, (float)w);
            return valid;
        }
        /// <summary>
        /// Builds a matrix whose columns are right×scale, up×scale, the normal, and a translation
        /// of −normal×distance; distance 100 places the origin 100 units along −normal. The basis
        /// comes from −direction. It rejects non-finite or non-positive sizes and leaves identity
        /// on failure.
        /// </summary>
        public static bool Billboard(Vector3 direction, Vector3 up, float distance, float scale, out Matrix4x4 result)
        {
            result = Matrix4x4.identity; Astronomy.Vector right, newUp, normal;
            if (!RotationMath.Finite(distance) || !RotationMath.Finite(scale) || distance <= 0 || scale <= 0 || !RotationMath.Basis(V(-direction), V(up), out right, out newUp, out normal)) return false;
            result.SetColumn(0, new Vector4((float)right.x * scale, (float)right.y * scale, (float)right.z * scale, 0));
            result.SetColumn(1, new Vector4((float)newUp.x * scale, (float)newUp.y * scale, (float)newUp.z * scale, 0));
            result.SetColumn(2, new Vector4((float)normal.x, (float)normal.y, (float)normal.z, 0));
            result.SetColumn(3, new Vector4(-(float)normal.x * distance, -(float)normal.y * distance, -(float)normal.z * distance, 1)); return true;
        }
    }

    internal sealed class VisualExchange
    {
        [System.Runtime.Serialization.DataContract]
        internal sealed class Document
        {
            /// <summary>
            /// Preview accepts only this schema string and versions from 0.5.8 to 0.6.2 inclusive.
            /// </summary>
            [System.Runtime.Serialization.DataMember] public string schema = "AstralSkies.Visual/1";
            [System.Runtime.Serialization.DataMember] public string version = "0.6.2"; [System.Runtime.Serialization.DataMember] public string name; [System.Runtime.Serialization.DataMember] public string snapshot;
        }
        /// <summary>
        /// Holds the configuration revision captured by the last successful Preview, which Apply
        /// compares against.
        /// </summary>
        private readonly Settings settings; private long previewRevision;
        public VisualExchange(Settings value) { settings = value; }
        public string Folder { get { return Path.Combine(settings.ConfigDirectory, "AstralSkiesPresets"); } }
        public string PendingFilename { get; private set; } public Document Pending { get; private set; }
        private string Resolve(string filename)
        {
            // Accepts only a bare file name of at most 128 characters with a .json extension.
            // Exception messages are translation keys.
            if (string.IsNullOrWhiteSpace(filename) || filename.Length > 128 || filename != Path.GetFileName(filename) || filename.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !filename.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("as_ui_import_filename_invalid");
            return Path.Combine(Folder, filename);
        }
        public string Export(string name) { return Export(name, DateTime.Now); }
        internal string Export(string name, DateTime timestamp)
        {
            name = string.IsNullOrWhiteSpace(name) ? "Personal sky" : name.Trim(); if (Array.Exists(name.ToCharArray(), char.IsControl)) throw new InvalidDataException("as_ui_rename_error");
            // Cuts to 64 characters, or to 63 when character 63 is a high surrogate, so a
            // surrogate pair is never split.
            if (name.Length > 64) name = name.Substring(0, char.IsHighSurrogate(name[63]) ? 63 : 64);
            char[] chars = name.ToCharArray(); for (int i = 0; i < chars.Length; i++) if ("<>:\"/\\|?*".IndexOf(chars[i]) >= 0) chars[i] = '_';
            // "a/b." becomes "a_b" after replacing reserved characters and trimming spaces and
            // dots. An empty result becomes "Sky", and the timestamp is appended.
            string stem = new string(chars).Trim(' ', '.'); if (stem.Length == 0) stem = "Sky"; stem += "-" + timestamp.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
            Directory.CreateDirectory(Folder);
            Document document = new Document { name = name, snapshot = settings.CreateVisualSnapshot() };
            for (int attempt = 0; attempt < 100; attempt++)
            {
                // Tries stem.json, then stem-02.json up to stem-100.json.
                string path = Resolve(stem + (attempt == 0 ? "" : "-" + (attempt + 1).ToString("D2", CultureInfo.InvariantCulture)) + ".json"); FileStream stream;
                // CreateNew fails when the file exists, so that case moves to the next suffix; any
                // other IO error is rethrown.
                try { stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write); } catch (IOException) { if (File.Exists(path)) continue; throw; }
                using (stream) new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(Document)).WriteObject(stream, document);
                return path;
            }
            throw new IOException("as_ui_export_collision");
        }
        public void OpenFolder() { Directory.CreateDirectory(Folder); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = Path.GetFullPath(Folder), UseShellExecute = true }); }
        public string[] Files()
        {
            if (!Directory.Exists(Folder)) return new string[0];
            // Newest first by last write time, with ties broken by name in descending order; at
            // most 32 names are returned.
            FileInfo[] files = new DirectoryInfo(Folder).GetFiles("*.json"); Array.Sort(files, delegate(FileInfo a, FileInfo b) { int time = b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc); return time == 0 ? StringComparer.OrdinalIgnoreCase.Compare(b.Name, a.Name) : time; });
            int count = Math.Min(32, files.Length); string[] names = new string[count]; for (int i = 0; i < count; i++) names[i] = files[i].Name; return names;
        }
        public Document Preview(string filename)
        {
            // Cleared first so a failed preview leaves nothing pending.
            Pending = null; PendingFilename = null;
            // Rejects files over 512 KiB and any document failing the schema, name, version or
            // snapshot checks. Only then does it record Pending and the current revision.
            using (FileStream stream = File.OpenRead(Resolve(filename))) { if (stream.Length > 512 * 1024) throw new InvalidDataException("as_ui_import_oversized"); Document document = (Document)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(Document)).ReadObject(stream); Version parsed; if (document == null || document.schema != "AstralSkies.Visual/1" || document.name == null || document.name.Length > 64 || Array.Exists(document.name.ToCharArray(), char.IsControl) || document.version == null || document.version.Length > 32 || !Version.TryParse(document.version, out parsed) || parsed < new Version(0, 5, 8) || parsed > new Version("0.6.2") || !settings.ValidateVisualImport(document.snapshot)) throw new InvalidDataException("as_ui_import_invalid"); Pending = document; PendingFilename = filename; previewRevision = settings.ConfigurationRevision; return document; }
        }
        public bool Apply()
        {
            if (Pending == null) return false; Document selected = Pending;
            // If settings changed after the preview, the pending import is dropped and a
            // stale-preview error is thrown.
            if (settings.ConfigurationRevision != previewRevision) { Cancel(); throw new InvalidDataException("as_ui_import_preview_stale"); }
            // When applying fails, Pending is kept so the caller can retry or cancel.
            if (!settings.ApplyVisualImport(selected.snapshot, selected.name)) return false;
            Cancel();
            return true;
        }
        public void Cancel() { Pending = null; PendingFilename = null; }
    }
}

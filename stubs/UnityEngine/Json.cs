// Stand-in for UnityEngine's JsonUtility: public and [SerializeField] fields, [NonSerialized] skipped, invariant numbers (engine not available here)
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine;

public static class JsonUtility
{
    const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    public static string ToJson(object obj) => ToJson(obj, false);
    public static string ToJson(object obj, bool prettyPrint)
    {
        if (obj == null) return "";
        var sb = new StringBuilder();
        WriteObject(sb, obj, prettyPrint, 0);
        return sb.ToString();
    }

    public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
    /// <summary>
    /// Unity exposes a public FromJson(string, Type) overload and a public
    /// FromJsonOverwrite(string, object). In this stub the Type-taking overload is private, and the
    /// overwrite logic in Overwrite can only be reached through FromJson&lt;T&gt;. That path always
    /// fills a newly created instance rather than an existing object.
    /// </summary>
    static object FromJson(string json, Type type)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        if (type.IsAbstract || typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
        var target = Activator.CreateInstance(type, true);
        Overwrite(json, ref target);
        return target;
    }
    static void Overwrite(string json, ref object target)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
            ReadInto(doc.RootElement, ref target);
        }
    }

    static IEnumerable<FieldInfo> Serialized(Type t)
    {
        var chain = new List<Type>();
        for (var k = t; k != null && k != typeof(object) && k != typeof(Object) && k != typeof(MonoBehaviour) && k != typeof(ScriptableObject); k = k.BaseType) chain.Insert(0, k);
        foreach (var k in chain)
            foreach (var f in k.GetFields(Fields | BindingFlags.DeclaredOnly))
            {
                if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false) || f.Name.Contains('<')) continue;
                if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                if (!Supported(f.FieldType)) continue;
                yield return f;
            }
    }

    static bool Supported(Type t)
    {
        if (t.IsPrimitive || t == typeof(string) || t.IsEnum || t == typeof(decimal)) return true;
        if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && Supported(t.GetElementType());
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Supported(t.GetGenericArguments()[0]);
        if (typeof(Object).IsAssignableFrom(t)) return false;
        if (t.Namespace == "UnityEngine" && t.IsValueType) return true;
        return t.IsDefined(typeof(SerializableAttribute), false) && !t.IsGenericTypeDefinition && !typeof(IEnumerable).IsAssignableFrom(t);
    }

    static void WriteObject(StringBuilder sb, object obj, bool pretty, int depth)
    {
        sb.Append('{');
        bool first = true;
        foreach (var f in Serialized(obj.GetType()))
        {
            if (!first) sb.Append(',');
            first = false;
            if (pretty) sb.Append('\n').Append(' ', (depth + 1) * 4);
            WriteString(sb, f.Name);
            sb.Append(pretty ? ": " : ":");
            WriteValue(sb, f.GetValue(obj), f.FieldType, pretty, depth + 1);
        }
        if (pretty && !first) sb.Append('\n').Append(' ', depth * 4);
        sb.Append('}');
    }

    static void WriteValue(StringBuilder sb, object v, Type t, bool pretty, int depth)
    {
        var ci = CultureInfo.InvariantCulture;
        if (t == typeof(string)) { WriteString(sb, (string)v ?? ""); return; }
        if (t == typeof(bool)) { sb.Append((bool)v ? "true" : "false"); return; }
        if (t == typeof(float)) { sb.Append(Number((float)v, ((float)v).ToString("R", ci))); return; }
        if (t == typeof(double)) { sb.Append(Number((double)v, ((double)v).ToString("R", ci))); return; }
        if (t == typeof(char)) { sb.Append((int)(char)v); return; }
        if (t.IsEnum) { sb.Append(Convert.ToInt64(v, ci).ToString(ci)); return; }
        if (t.IsPrimitive || t == typeof(decimal)) { sb.Append(Convert.ToString(v, ci)); return; }
        if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
        {
            var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
            sb.Append('[');
            bool first = true;
            foreach (var e in (IEnumerable)v ?? Array.Empty<object>())
            {
                if (!first) sb.Append(',');
                first = false;
                WriteValue(sb, e, et, pretty, depth);
            }
            sb.Append(']');
            return;
        }
        WriteObject(sb, v ?? Activator.CreateInstance(t, true), pretty, depth);
    }

    static string Number(double d, string s) => double.IsNaN(d) ? "NaN" : double.IsPositiveInfinity(d) ? "Infinity" : double.IsNegativeInfinity(d) ? "-Infinity" : s;

    static void WriteString(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (char c in s)
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default: if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); break;
            }
        sb.Append('"');
    }

    static void ReadInto(JsonElement e, ref object target)
    {
        var byName = Serialized(target.GetType()).GroupBy(f => f.Name).ToDictionary(g => g.Key, g => g.Last());
        foreach (var p in e.EnumerateObject())
        {
            if (!byName.TryGetValue(p.Name, out var f)) continue;
            object current = f.GetValue(target);
            if (TryRead(p.Value, f.FieldType, current, out var v)) f.SetValue(target, v);
        }
    }

    static bool TryRead(JsonElement e, Type t, object current, out object value)
    {
        var ci = CultureInfo.InvariantCulture;
        value = null;
        try
        {
            if (t == typeof(string))
            {
                if (e.ValueKind == JsonValueKind.String) { value = e.GetString(); return true; }
                if (e.ValueKind == JsonValueKind.Null) { value = ""; return true; }
                value = e.GetRawText(); return true;
            }
            if (t == typeof(bool))
            {
                if (e.ValueKind is JsonValueKind.True or JsonValueKind.False) { value = e.GetBoolean(); return true; }
                if (e.ValueKind == JsonValueKind.Number) { value = e.GetDouble() != 0; return true; }
                return false;
            }
            if (t.IsEnum || t.IsPrimitive || t == typeof(decimal))
            {
                double d;
                if (e.ValueKind == JsonValueKind.Number) d = e.GetDouble();
                else if (e.ValueKind == JsonValueKind.String) d = e.GetString() switch { "NaN" => double.NaN, "Infinity" => double.PositiveInfinity, "-Infinity" => double.NegativeInfinity, var s => double.Parse(s, ci) };
                else return false;
                if (t == typeof(float)) value = (float)d;
                else if (t == typeof(double)) value = e.ValueKind == JsonValueKind.Number ? double.Parse(e.GetRawText(), ci) : d;
                else if (t == typeof(long) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out long l)) value = l;
                else if (t == typeof(ulong) && e.ValueKind == JsonValueKind.Number && e.TryGetUInt64(out ulong ul)) value = ul;
                else if (t.IsEnum) value = Enum.ToObject(t, (long)d);
                else if (t == typeof(char)) value = (char)(int)d;
                else value = Convert.ChangeType(Math.Truncate(d), t, ci);
                return true;
            }
            if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
            {
                if (e.ValueKind != JsonValueKind.Array) return false;
                var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var items = new List<object>();
                foreach (var item in e.EnumerateArray())
                    items.Add(TryRead(item, et, null, out var v) ? v : (et.IsValueType ? Activator.CreateInstance(et) : null));
                if (t.IsArray)
                {
                    var arr = Array.CreateInstance(et, items.Count);
                    for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                    value = arr;
                }
                else
                {
                    var list = (IList)Activator.CreateInstance(t);
                    foreach (var i in items) list.Add(i);
                    value = list;
                }
                return true;
            }
            if (e.ValueKind != JsonValueKind.Object) return false;
            object obj = current ?? Activator.CreateInstance(t, true);
            ReadInto(e, ref obj);
            value = obj;
            return true;
        }
        catch (Exception x) when (x is FormatException or OverflowException or InvalidCastException or InvalidOperationException)
        {
            return false;
        }
    }
}

// Stand-in for BepInEx's TomlTypeConverter (loader not available here)
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration;

public static class TomlTypeConverter
{
    // Throws FormatException, OverflowException or ArgumentException on text that does not parse.
    public static object ConvertToValue(string value, Type valueType)
    {
        if (value == null) throw new ArgumentNullException(nameof(value));
        if (valueType == typeof(string)) return Unescape(value);
        if (valueType == typeof(bool)) return bool.Parse(value);
        if (valueType == typeof(int)) return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        if (valueType == typeof(float)) return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        // BepInEx also converts enums, the other number types and Unity colours and vectors; this
        // stub supports only these four types.
        throw new ArgumentException("Unsupported setting type " + valueType.Name, nameof(valueType));
    }

    public static string ConvertToString(object value, Type valueType)
    {
        if (valueType == typeof(string)) return Escape((string)value ?? "");
        if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
        if (valueType == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
        if (valueType == typeof(float)) return ((float)value).ToString(NumberFormatInfo.InvariantInfo);
        throw new ArgumentException("Unsupported setting type " + valueType.Name, nameof(valueType));
    }

    // Strings are kept on one line of the .cfg file: backslash, tab and line breaks are escaped.
    static string Escape(string text) =>
        text.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");

    static string Unescape(string text)
    {
        if (text.IndexOf('\\') < 0) return text;
        var builder = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c != '\\' || i + 1 == text.Length) { builder.Append(c); continue; }
            char next = text[++i];
            builder.Append(next switch { 't' => '\t', 'r' => '\r', 'n' => '\n', _ => next });
        }
        return builder.ToString();
    }
}

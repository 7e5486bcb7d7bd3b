/*
 * Gives an RGB ink colour in 0..1 from a theme preset. It uses custom hex text instead, skipping
 * its first character, when custom is set and AuroraMemory.ValidHex accepts it.
 */
using System.Globalization;

namespace AstralSkies {
internal static class ObjectNameInk {
    internal static void Resolve(string theme, bool custom, string text, out double r, out double g, out double b) {
        bool bronze = theme == "Nordic Bronze", red = theme == "Blood Moon";
        r = bronze ? .88 : red ? .94 : .54;
        g = bronze ? .72 : red ? .63 : .8;
        b = bronze ? .47 : red ? .6 : .85;
        if (custom && AuroraMemory.ValidHex(text)) {
            uint rgb = uint.Parse(text.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            // Bytes are unpacked from high to low. Example: FF8000 gives r 1, g about .502 and b
            // 0.
            r = ((rgb >> 16) & 0xff) / 255d; g = ((rgb >> 8) & 0xff) / 255d; b = (rgb & 0xff) / 255d;
        }
    }
}
}

/*
 * Stores per-design aurora settings and converts them to and from a compact semicolon-separated
 * text form. It also turns stored hex colours into Unity colours for a gradient of one to three
 * stops. TryParse accepts three header versions: AP1 with four fields per design, AP2 with eleven
 * and AP3 with twelve. Serialize always writes AP3, so an older string that is loaded and saved
 * again comes back in the newest form. Both directions walk the Designs array, which fixes the set
 * of keys, and Serialize expects an entry for every design, as Defaults and a successful TryParse
 * provide. AuroraPalette reuses ValidHex and reads colours as display sRGB.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace AstralSkies {
	internal static class AuroraMemory {
		/// <summary>
		/// TryParse requires exactly one row per entry here, so adding a name changes the expected
		/// chunk count, and Serialize writes rows in this order.
		/// </summary>
		internal static readonly string[] Designs = { "Vanilla", "Custom", "Curtains", "Arcs" };
		internal struct Value {
			internal bool enabled;
			internal float intensity, hue, saturation, width, height, density, brightness;
			internal int colors;
			internal string color1, color2, color3;
			/// <summary>
			/// Only the first four fields come from arguments. Width, height, density and
			/// brightness start at 1, colors at 0, and the three hex colours at fixed defaults,
			/// which an AP1 string keeps.
			/// </summary>
			internal Value(bool enabled, float intensity, float hue, float saturation) {
				this.enabled = enabled; this.intensity = intensity; this.hue = hue; this.saturation = saturation;
				width = height = density = brightness = 1f; colors = 0; color1 = "#32FF80"; color2 = "#36CBDD"; color3 = "#BA70FF";
			}
		}
		/// <summary>
		/// Accepts only '#' followed by exactly six hex digits of either case; shorthand such as
		/// "#3F8" and an alpha channel are rejected.
		/// </summary>
		internal static bool ValidHex(string text) {
			if (text == null || text.Length != 7 || text[0] != '#') return false;
			for (int i = 1; i < 7; i++) if (!Uri.IsHexDigit(text[i])) return false;
			return true;
		}
		internal static bool Supported(string design) => Array.IndexOf(Designs, design) >= 0;
		internal static Dictionary<string, Value> Defaults() {
			var values = new Dictionary<string, Value>(StringComparer.Ordinal);
			// Every design starts enabled with intensity 1, hue 0 and saturation 1.
			foreach (string name in Designs) values.Add(name, new Value(true, 1f, 0f, 1f));
			return values;
		}
		/// <summary>
		/// Parsing with the invariant culture means a comma decimal separator is never accepted.
		/// NaN and infinities, which float.TryParse can return for text such as "NaN", are
		/// rejected, and both bounds are inclusive.
		/// </summary>
		static bool Number(string text, float min, float max, out float value) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && !float.IsInfinity(value) && value >= min && value <= max;
		internal static bool TryParse(string text, out Dictionary<string, Value> result) {
			result = null;
			// The 2048-character cap limits the work spent on oversized input before any
			// splitting.
			if (string.IsNullOrEmpty(text) || text.Length > 2048) return false;
			string[] chunks = text.Split(';');
			// A valid string is a header plus one chunk per design, e.g.
			// "AP1;Vanilla:true,1,0,1;Custom:...;Curtains:...;Arcs:..." splits into five chunks.
			if (chunks.Length != Designs.Length + 1 || (chunks[0] != "AP1" && chunks[0] != "AP2" && chunks[0] != "AP3")) return false;
			bool advanced = chunks[0] != "AP1", gradient = chunks[0] == "AP3";
			var values = new Dictionary<string, Value>(StringComparer.Ordinal);
			for (int i = 1; i < chunks.Length; i++) {
				string[] row = chunks[i].Split(':');
				// Unknown names and repeats are rejected, so together with the chunk count every
				// design appears exactly once, in any order.
				if (row.Length != 2 || !Supported(row[0]) || values.ContainsKey(row[0])) return false;
				string[] parts = row[1].Split(',');
				// bool.TryParse accepts "true" or "false" in any letter case.
				if (parts.Length != (gradient ? 12 : advanced ? 11 : 4) || !bool.TryParse(parts[0], out bool enabled) ||
					!Number(parts[1], 0f, 3f, out float intensity) ||
					!Number(parts[2], -180f, 180f, out float hue) ||
					!Number(parts[3], 0f, 2f, out float saturation)) return false;
				var value = new Value(enabled, intensity, hue, saturation);
				if (advanced) {
					// Values are parsed straight into the struct, and any failure abandons the
					// whole parse, so a partly filled value is never stored. colors must be 0 to
					// 3.
					if (!Number(parts[4], .25f, 3f, out value.width) ||
						!Number(parts[5], .25f, 2f, out value.height) ||
						!Number(parts[6], 0f, 3f, out value.density) ||
						!int.TryParse(parts[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out value.colors) ||
						value.colors < 0 || value.colors > 3 ||
						!ValidHex(parts[8]) || !ValidHex(parts[9]) || !ValidHex(parts[10])) return false;
					value.color1 = parts[8]; value.color2 = parts[9]; value.color3 = parts[10];
				}
				// Only AP3 carries brightness; AP1 and AP2 keep the constructor's 1.
				if (gradient && !Number(parts[11], 0f, 2f, out value.brightness)) return false;
				values.Add(row[0], value);
			}
			// result is set only after every row succeeds, so any failure leaves it null.
			result = values; return true;
		}
		internal static string Serialize(Dictionary<string, Value> values) {
			var text = new StringBuilder("AP3");
			foreach (string name in Designs) {
				// A design missing from the dictionary makes the indexer throw
				// KeyNotFoundException.
				Value r = values[name];
				// The "R" format keeps each float precise enough to parse back to the same value.
				// No ranges are checked here, so TryParse accepts the output only while every
				// field stays within its limits.
				text.Append(';').Append(name).Append(':')
					.Append(r.enabled ? "true" : "false").Append(',')
					.Append(r.intensity.ToString("R", CultureInfo.InvariantCulture)).Append(',')
					.Append(r.hue.ToString("R", CultureInfo.InvariantCulture)).Append(',')
					.Append(r.saturation.ToString("R", CultureInfo.InvariantCulture)).Append(',')
					.Append(r.width.ToString("R", CultureInfo.InvariantCulture)).Append(',')
					.Append(r.height.ToString("R", CultureInfo.InvariantCulture)).Append(',')
					.Append(r.density.ToString("R", CultureInfo.InvariantCulture)).Append(',')
					.Append(r.colors.ToString(CultureInfo.InvariantCulture)).Append(',')
					.Append(r.color1).Append(',').Append(r.color2).Append(',').Append(r.color3).Append(',')
					.Append(r.brightness.ToString("R", CultureInfo.InvariantCulture));
			}
			return text.ToString();
		}
	}
	internal static class AuroraPalette {
		internal struct Gradient {
			internal int count;
			internal Color first, second, third;
			// Interpolate in Unity's working colour space; the result is always opaque.
			internal Color Evaluate(double position) {
				// Position is limited to 0..1. With three stops each half is rescaled: 0.75
				// becomes 0.5 between second and third, and 0.25 becomes 0.5 between first and
				// second.
				float p = (float)Math.Max(0, Math.Min(1, position));
				Color start = first;
				if (count == 1) return start;
				Color next = second;
				if (count == 3) {
					if (p > .5f) { start = next; next = third; p = (p - .5f) * 2f; }
					else p *= 2f;
				}
				return new Color(start.r + (next.r - start.r) * p, start.g + (next.g - start.g) * p,
					start.b + (next.b - start.b) * p, 1f);
			}
		}
		static Color Read(string hex) {
			// Validation runs first so uint.Parse only ever sees six hex digits.
			if (!AuroraMemory.ValidHex(hex)) throw new FormatException("Invalid aurora gradient colour");
			uint value = uint.Parse(hex.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			// Splits the 24-bit value into red, green and blue bytes scaled to 0..1, e.g. #FF8000
			// gives 1, 128/255 (about 0.502) and 0.
			var color = new Color((value >> 16 & 255) / 255f, (value >> 8 & 255) / 255f, (value & 255) / 255f, 1f);
			// In a linear project Color.linear converts the value, so Evaluate interpolates linear
			// values.
			return QualitySettings.activeColorSpace == ColorSpace.Linear ? color.linear : color;
		}
		// Colours are stored in display sRGB and converted to the active colour space when read.
		internal static Gradient Create(int count, string first, string second, string third) {
			// Stops beyond count stay default and are never read by Evaluate.
			if (count < 1 || count > 3) throw new ArgumentOutOfRangeException("count");
			return new Gradient { count = count, first = Read(first),
				second = count > 1 ? Read(second) : default(Color), third = count > 2 ? Read(third) : default(Color) };
		}
	}
}

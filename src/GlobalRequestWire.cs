/*
 * Encodes and decodes a global event request as "id|kind|seconds" using invariant digits.
 */
using System;
using System.Globalization;

namespace AstralSkies;

internal static class GlobalRequestWire
{
	internal static bool Read(string payload, out long id, out int kind, out int seconds)
	{
		id = 0L;
		kind = 0;
		seconds = 0;
		// Payloads over 64 characters are rejected before splitting.
		if (payload == null || payload.Length > 64)
		{
			return false;
		}
		string[] parts = payload.Split('|');
		// The id must be positive and unsigned, kind may carry a sign within −1..3, and seconds
		// takes digits only.
		if (parts.Length == 3 && long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > 0 && int.TryParse(parts[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out kind) && kind >= -1 && kind <= 3 && int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out seconds))
		{
			// Positive kinds need 5 to 600 seconds, and others need exactly 0; for example,
			// "42|2|30" is accepted and "42|0|5" is rejected.
			if (kind > 0)
			{
				return seconds >= 5 && seconds <= 600;
			}
			return seconds == 0;
		}
		return false;
	}

	internal static string Write(long id, int kind, int seconds)
	{
		return id.ToString(CultureInfo.InvariantCulture) + "|" + kind.ToString(CultureInfo.InvariantCulture) + "|" + seconds.ToString(CultureInfo.InvariantCulture);
	}
}

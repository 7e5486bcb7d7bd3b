/*
 * Holds one forced sky event, with Kind 0 meaning none and 1 to 3 selecting an event, an end time,
 * and a Revision that grows on every start or stop. Start checks a request against the clock, the
 * time of day, raids and the celestial direction, and returns a status word. Apply writes the
 * event into a SkyState, and Reconcile counts down and ends an event held in a received state.
 */
using System;

namespace AstralSkies;

internal sealed class GlobalEventState
{
	private double until;

	internal int Kind { get; private set; }

	internal long Revision { get; private set; }

	internal static bool Parse(string[] words, out int kind, out int seconds)
	{
		if (words != null && words.Length == 2 && string.Equals(words[1], "status", StringComparison.OrdinalIgnoreCase))
		{
			// A second word of "status" parses as kind −1 with no duration.
			kind = -1;
			seconds = 0;
			return true;
		}
		return SkyPreview.Parse(words, out kind, out seconds);
	}

	internal string Start(int kind, int seconds, double now, bool night, bool raid, double fraction, double latitude)
	{
		if (kind < 0 || kind > 3 || double.IsNaN(now) || double.IsInfinity(now))
		{
			return "invalid";
		}
		if (kind == 0)
		{
			Stop();
			return "stopped";
		}
		if (seconds < 5 || seconds > 600)
		{
			return "invalid";
		}
		// Kinds 1 and 2 are refused during a raid, kind 1 is refused at night, and kinds 2 and 3
		// are refused by day.
		if (kind < 3 & raid)
		{
			return "raid";
		}
		if (kind == 1 & night)
		{
			return "day";
		}
		if (kind != 1 && !night)
		{
			return "night";
		}
		// The body at phase offset 0 for kind 1, or 0.5 otherwise, needs a direction y of at least
		// 0.08.
		if (double.IsNaN(fraction) || double.IsInfinity(fraction) || SolarLunar.Direction(fraction, (kind == 1) ? 0.0 : 0.5, latitude).y < 0.08)
		{
			return "horizon";
		}
		Kind = kind;
		until = now + seconds;
		Revision++;
		return "started";
	}

	internal void Stop()
	{
		Kind = 0;
		until = 0.0;
		Revision++;
	}

	internal void Reset()
	{
		Kind = 0;
		until = 0.0;
		Revision = 0L;
	}

	internal void Apply(SkyState state, double now)
	{
		// The event ends on a bad clock, on expiry, on a clock more than the 600-second maximum
		// before the end, on the wrong time of day, or when a raid starts under kind 1 or 2.
		if (Kind != 0 && (double.IsNaN(now) || double.IsInfinity(now) || now >= until || now < until - 600.0 || ((Kind == 1) ? state.night : (!state.night)) || (Kind < 3 && state.blood)))
		{
			Stop();
		}
		state.globalApi = 1;
		state.raidBlood = state.blood;
		state.forcedKind = Kind;
		state.forcedSeconds = ((Kind == 0) ? 0f : ((float)Math.Max(0.0, until - now)));
		state.forcedRevision = Revision;
		// Kind 3 forces blood, after raidBlood has already recorded the real raid flag.
		if (Kind == 3)
		{
			state.blood = true;
		}
	}

	internal static void Reconcile(SkyState state, double elapsed)
	{
		if (state.globalApi == 1)
		{
			// A negative elapsed time never adds seconds back.
			state.forcedSeconds = (float)Math.Max(0.0, state.forcedSeconds - Math.Max(0.0, elapsed));
			if (state.forcedSeconds <= 0f || ((state.forcedKind == 1) ? state.night : (!state.night)) || (state.forcedKind < 3 && state.raidBlood))
			{
				state.forcedKind = 0;
				state.forcedSeconds = 0f;
			}
			// Blood shows only at night, from a raid or a kind 3 event.
			state.blood = state.night && (state.raidBlood || state.forcedKind == 3);
		}
	}
}

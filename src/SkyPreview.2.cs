/*
 * Runs a timed, local-only sky preview of a solar, lunar or blood appearance. Parse turns command
 * arguments into a kind (1 solar, 2 lunar, 3 blood) and a duration. Start records the kind, an
 * absolute expiry and the world object it belongs to. Apply is then given each incoming SkyState
 * and returns either that state or a marked copy. Apply calls Stop itself once the preview no
 * longer fits, so callers need only Start and Apply.
 */
using System;
using System.Globalization;

namespace AstralSkies
{
    internal sealed class SkyPreview
    {
        private double until;
        private object world;

        internal int Kind { get; private set; }

        /// <summary>
        /// args[1] is the mode, matched case-insensitively, and an optional args[2] is the
        /// duration. "off" succeeds only without a duration and leaves kind at 0. For example,
        /// "lunar 90" gives kind 2 and 90 seconds, while "lunar 3" fails the 5–600 range.
        /// </summary>
        internal static bool Parse(string[] args, out int kind, out int seconds)
        {
            kind = 0;
            seconds = 60;
            if (args == null || args.Length < 2 || args.Length > 3) return false;
            switch (args[1].ToLowerInvariant())
            {
                case "solar": kind = 1; break;
                case "lunar": kind = 2; break;
                case "blood": kind = 3; break;
                case "off": return args.Length == 2;
                default: return false;
            }
            return args.Length == 2 || (int.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out seconds) && seconds >= 5 && seconds <= 600);
        }

        internal void Start(int kind, int seconds, double now, object currentWorld)
        {
            // Rejects the same ranges Parse enforces, but by throwing. until is absolute, on the
            // same clock as the now passed to Apply.
            if (kind < 1 || kind > 3 || seconds < 5 || seconds > 600 || currentWorld == null || double.IsNaN(now) || double.IsInfinity(now)) throw new ArgumentException("Invalid preview");
            Kind = kind;
            until = now + seconds;
            world = currentWorld;
        }

        internal void Stop()
        {
            Kind = 0;
            world = null;
            until = 0.0;
        }

        internal SkyState Apply(SkyState source, double now, object currentWorld, bool permitted)
        {
            if (Kind == 0) return source;
            // The preview ends when it is not permitted, when a server-forced kind is active, or
            // when the world reference changes. It also ends on expiry, or when now is over 600 s
            // before until, meaning the clock went backwards. It ends as well when solar meets
            // night, when lunar or blood meets day, or when a non-blood preview meets a real blood
            // moon.
            if (!permitted || source == null || source.forcedKind != 0 || world != currentWorld || now >= until || now < until - 600.0 || double.IsNaN(now) || double.IsInfinity(now) ||
                (Kind == 1 ? source.night : !source.night) || (Kind != 3 && source.blood))
            {
                Stop();
                return source;
            }
            // Edits a copy so the caller's received state is never marked with the preview.
            var preview = source.LocalCopy();
            preview.previewKind = Kind;
            preview.blood = Kind == 3;
            preview.stormSea = false;
            return preview;
        }

        /// <summary>
        /// Rounds up, so 2.1 s left shows 3, and clamps to 0 after expiry.
        /// </summary>
        internal int Remaining(double now) { return (int)Math.Max(0.0, Math.Ceiling(until - now)); }
        internal static string NameKey(int kind)
        {
            // Every kind other than 1 or 2, including 0, yields the blood key.
            switch (kind) { case 2: return "as_preview_lunar"; case 1: return "as_preview_solar"; default: return "as_preview_blood"; }
        }
    }
}

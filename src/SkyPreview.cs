/*
 * Client-side eclipse and blood-moon sky previews with a time limit: a command is parsed into a
 * kind and a length, Start or StartProgress arms the preview, and Apply overlays it on each
 * resolved sky until it lapses. Apply calls Stop itself when the preview expires, the world
 * changes or the sky no longer fits. Solar previews started with StartProgress also track a 0–1
 * progress value that Pause, Resume and Seek adjust.
 */
using System;
using System.Globalization;

namespace AstralSkies
{
    // Visual previews: forces a local, client-only visualization for a bounded time,
    // kept apart from game state management.
    internal sealed class SkyPreview
    {
        internal int Kind { get; private set; }
        private double until; // 0 = off
        private object world;
        internal bool Progressive { get; private set; }
        internal bool Paused { get; private set; }
        private double duration, resumedAt, heldProgress;
        /// <summary>
        /// Returns -1 for non-progressive previews; otherwise held progress plus elapsed running
        /// time, clamped. For example, duration 60 with 0.25 held and 15 seconds since resuming
        /// gives 0.5.
        /// </summary>
        internal double Progress(double now)
        {
            return Progressive ? SkyMath.Clamp(heldProgress + (Paused ? 0.0 : Math.Max(0, now - resumedAt) / duration), 0, 1) : -1;
        }
        internal static bool Parse(string[] args, out int kind, out int seconds)
        {
            // args[0] is never read; the seconds defaults to 60 when args[2] is absent.
            kind = 0; seconds = 60;
            if (args == null || args.Length < 2 || args.Length > 3) return false;
            switch (args[1].ToLowerInvariant())
            {
            case "solar":
                kind = 1;
                break;
            case "lunar":
                kind = 2;
                break;
            case "blood":
                kind = 3;
                break;
            case "off":
                // A successful "off" leaves kind at 0, and any third argument makes it fail.
                return args.Length == 2;
            default:
                return false;
            }
            // NumberStyles.None accepts only digits, so signs and spaces fail as well.
            return args.Length == 2 || (int.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out seconds) && seconds >= 5 && seconds <= 600);
        }
        internal void Start(int kind, int seconds, double now, object currentWorld)
        {
            if (kind < 1 || kind > 3 || seconds < 5 || seconds > 600 || currentWorld == null || double.IsNaN(now) || double.IsInfinity(now)) throw new ArgumentException("Invalid preview");
            Kind = kind; until = now + seconds; world = currentWorld; Progressive = Paused = false;
            duration = seconds; resumedAt = now; heldProgress = 0;
        }
        internal void StartProgress(int seconds, double now, object currentWorld)
        {
            // Progressive is set after Start because Start clears it.
            Start(1, seconds, now, currentWorld); Progressive = true;
        }
        internal bool Pause(double now)
        {
            if (!Progressive || Kind != 1 || Paused) return false;
            // While paused the deadline is pushed 600 seconds ahead so that Apply keeps the
            // preview alive.
            heldProgress = Progress(now); Paused = true; until = now + 600; return true;
        }
        internal bool Resume(double now)
        {
            if (!Progressive || Kind != 1 || !Paused) return false;
            // The deadline covers only the unplayed part, e.g. 0.5 held over 60 seconds gives now
            // + 30.
            resumedAt = now; Paused = false; until = now + (1 - heldProgress) * duration; return true;
        }
        internal bool Seek(double progress, double now)
        {
            if (!Progressive || Kind != 1 || double.IsNaN(progress) || double.IsInfinity(progress) || progress < 0 || progress > 1) return false;
            heldProgress = progress; resumedAt = now; until = now + (Paused ? 600 : (1 - progress) * duration); return true;
        }
        internal void Stop()
        {
            Kind = 0; world = null; until = 0; Progressive = Paused = false; duration = resumedAt = heldProgress = 0;
        }
        // Runtime, client-only application after the sky is resolved. Stands down as soon as the
        // preview period ends, the sky's world changes, or game override rules engage.
        // Never decides or announces world state.
        internal SkyState Apply(SkyState source, double now, object currentWorld, bool permitted)
        {
            if (Kind == 0) return source;
            // until is always set at most 600 seconds ahead, so now < until - 600 means the clock
            // went backwards. Solar needs day, the other kinds need night, and only kind 3 may
            // show on a blood sky.
            if (!permitted || source == null || source.forcedKind != 0 || world != currentWorld || now >= until || now < until - 600 || double.IsNaN(now) || double.IsInfinity(now) || (Kind == 1 ? source.night : !source.night) || (Kind != 3 && source.blood)) { Stop(); return source; }
            SkyState preview = source.LocalCopy();
            preview.previewKind = Kind;
            preview.previewProgress = Progressive ? Progress(now) : -1;
            preview.blood = Kind == 3;
            preview.stormSea = false;
            return preview;
        }
        internal int Remaining(double now)
        {
            // Rounds up, so 4.2 seconds left reads as 5, and a passed deadline reads as 0.
            return (int)Math.Max(0, Math.Ceiling(until - now));
        }
        internal static string NameKey(int kind)
        {
            switch (kind)
            {
            case 2:
                return "as_preview_lunar";
            case 1:
                return "as_preview_solar";
            // Any kind besides 1 and 2, including 0, gets the blood key.
            default:
                return "as_preview_blood";
            }
        }
    }
}

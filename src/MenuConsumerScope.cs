/*
 * Counts, per thread, how deeply calls are nested inside patched consumer methods, so a blocked
 * menu is reported visible only inside them.
 */
using System;

namespace AstralSkies {
internal static class MenuConsumerScope {
    [ThreadStatic] private static int depth;
    public static void Enter() { depth++; }
    public static void Exit() { depth = Math.Max(0, depth - 1); }
    public static bool Visible(bool original, bool blocked) { return original || (depth > 0 && blocked); }
}
}

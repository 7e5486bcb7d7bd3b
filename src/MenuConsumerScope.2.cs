/*
 * Tracks per-thread consumer nesting; while nested and blocked, menu visibility reads as true.
 */
using System;

namespace AstralSkies;
internal static class MenuConsumerScope{
 [ThreadStatic]static int depth;
 public static void Enter()=>depth++;
 public static void Exit()=>depth=Math.Max(0,depth-1);
 public static bool Visible(bool original,bool blocked)=>original||(depth>0&&blocked);
}

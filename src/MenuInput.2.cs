/*
 * Blocks player, camera and cursor input while an F8 panel is open, by Harmony-patching game
 * methods that are looked up by name. The constructor sets the static current instance that the
 * static handlers read. If any lookup fails, it removes every patch and leaves Ready false. Tick
 * must run each frame: it opens or closes the panel through MenuInputState, then frees the cursor
 * while input is blocked or restores the cursor saved at open.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AstralSkies;
internal sealed class MenuInput : IDisposable{const BindingFlags Flags=BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static;static MenuInput current;readonly Harmony harmony=new Harmony("com.ellavex.astralskies.menu");readonly GameApi api;readonly Action<string> log;readonly MenuInputState state=new();bool savedCursor,visible;CursorLockMode cursorLock;public bool Ready{get;private set;}public bool Open=>state.Open;static bool Blocked=>current!=null&&current.state.Blocked;public MenuInput(GameApi a,Action<string> logger){api=a;log=logger;current=this;try{Patch("Player","TakeInput",typeof(bool),"DenyPlayer");Patch("PlayerController","TakeInput",typeof(bool),"DenyInput");Patch("TextInput","IsVisible",typeof(bool),"ModalVisible");Patch("GameCamera","UpdateMouseCapture",typeof(void),"MouseCapture",true);Patch("Menu","Update",typeof(void),"AllowGameMenu",true);Patch("Menu","IsVisible",typeof(bool),"ScopedMenuVisible");PatchConsumer("GameCamera","UpdateCamera");PatchConsumer("InventoryGui","Update");Ready=true;log("F8 input protection installed: player, camera, cursor and closing-click guard.");}catch(Exception e){harmony.UnpatchSelf();log("F8 panel unavailable: input protection could not be installed: "+e.GetBaseException());}}
 /// <summary>
 /// Patches every non-generic overload with the exact return type. Postfixes run at Priority.Last
 /// and prefixes at Priority.First, and a missing type or no match throws.
 /// </summary>
 void Patch(string type,string method,Type result,string handler,bool prefix=false){var t=api.Type(type);var done=false;if(t!=null)foreach(var m in t.GetMethods(Flags))if(m.Name==method&&m.ReturnType==result&&!m.IsGenericMethod){var h=new HarmonyMethod(typeof(MenuInput),handler){priority=prefix?Priority.First:Priority.Last};harmony.Patch(m,prefix?h:null,prefix?null:h);done=true;}if(!done)throw new MissingMethodException(type,method);}
 /// <summary>
 /// The finalizer runs even when the original throws, so the consumer depth stays balanced.
 /// </summary>
 void PatchConsumer(string type,string method){var m=AccessTools.Method(api.Type(type),method)??throw new MissingMethodException(type,method);harmony.Patch(m,prefix:new HarmonyMethod(typeof(MenuInput),nameof(EnterConsumer)){priority=Priority.First},finalizer:new HarmonyMethod(typeof(MenuInput),nameof(ExitConsumer)){priority=Priority.Last});}
 static void EnterConsumer(out bool __state){__state=true;MenuConsumerScope.Enter();}
 /// <summary>
 /// Returning the incoming exception leaves it propagating unchanged, and null means nothing was
 /// thrown.
 /// </summary>
 static Exception ExitConsumer(Exception __exception,bool __state){if(__state)MenuConsumerScope.Exit();return __exception;}
 static void ScopedMenuVisible(ref bool __result)=>__result=MenuConsumerScope.Visible(__result,Blocked);
 /// <summary>
 /// Only the local player's input is denied; other Player instances keep their result.
 /// </summary>
 static void DenyPlayer(object __instance,ref bool __result){if(Blocked&&__instance==current.api.LocalPlayer)__result=false;}
 static void DenyInput(ref bool __result){if(Blocked)__result=false;}
 static void ModalVisible(ref bool __result){if(Blocked)__result=true;}
 static bool AllowGameMenu()=>!Blocked;
 /// <summary>
 /// While blocked, the original capture update is skipped and the cursor is freed instead.
 /// </summary>
 static bool MouseCapture(){if(!Blocked)return true;ReleaseMouse();return false;}
 static void ReleaseMouse(){Cursor.lockState=CursorLockMode.None;Cursor.visible=true;}
 /// <summary>
 /// F8 opens the panel only when nothing is still blocked and no other menu is showing, and the
 /// cursor is saved first. Held mouse buttons, F8 or Escape keep the block alive after closing, so
 /// the key or click that closed the panel does not reach the game.
 /// </summary>
 public void Tick(){if(!Ready)return;if(!api.InWorld||!api.HasPlayer){Reset();return;}if(Input.GetKeyDown(KeyCode.F8)){if(Open)Close();else if(!state.Blocked&&!OtherMenu()){visible=Cursor.visible;cursorLock=Cursor.lockState;savedCursor=true;state.Show();}}else if(Open&&Input.GetKeyDown(KeyCode.Escape))Close();state.Tick(Time.frameCount,Input.GetMouseButton(0)||Input.GetMouseButton(1)||Input.GetMouseButton(2)||Input.GetKey(KeyCode.F8)||Input.GetKey(KeyCode.Escape));if(state.Blocked){ReleaseMouse();return;}RestoreCursor();}
 /// <summary>
 /// A null or non-bool result counts as not visible.
 /// </summary>
 bool OtherMenu(){foreach(var name in new[]{"Menu","Console","TextInput","InventoryGui"})if(api.Call(api.Type(name),"IsVisible") is true)return true;var chat=api.Instance("Chat");return api.Call(chat,"HasFocus") is true;}
 public void Close()=>state.Close(Time.frameCount);
 public void KeepCursor(){if(state.Blocked)ReleaseMouse();}
 /// <summary>
 /// Saved cursor state is used once; if another menu is open by then, its cursor settings are left
 /// alone.
 /// </summary>
 void RestoreCursor(){if(!savedCursor)return;savedCursor=false;if(OtherMenu())return;Cursor.lockState=cursorLock;Cursor.visible=visible;}
 public void Reset(){state.Reset();RestoreCursor();}
 /// <summary>
 /// current is cleared only if it still points here, so a newer instance stays active.
 /// </summary>
 public void Dispose(){Reset();harmony.UnpatchSelf();if(current==this)current=null;}
}

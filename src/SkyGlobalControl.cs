/*
 * Carries global sky event commands between clients and the server through per-peer direct RPC
 * handlers, and pushes sky state to clients that announce support. Update is polled: it resets
 * everything when the ZNet instance changes, times out a waiting request, and about once a second
 * binds handlers to new peers and unbinds departed ones. The server receives requests, rate-limits
 * them, checks admin rights and duplicate ids, runs sync.CommandGlobal, and replies with a code
 * plus the current forced kind and seconds. A client's Execute keeps at most one request
 * outstanding, and OnReply matches the reply id before reporting through the stored say action.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace AstralSkies {
internal sealed class SkyGlobalControl : IDisposable {
 const string Request="Ellavex.AstralSkies.GlobalRequest.v1",Reply="Ellavex.AstralSkies.GlobalReply.v1",Hello="Ellavex.AstralSkies.DirectHello.v1",Snapshot="Ellavex.AstralSkies.DirectState.v1";
 /// <summary>
 /// A client drops any reply whose code is not listed; Describe maps each code to the key
 /// as_global_ followed by the code.
 /// </summary>
 static readonly string[] Codes={"started","stopped","status","denied","duplicate","busy","unavailable","invalid","raid","day","night","horizon"};
 /// <summary>
 /// All per-peer collections are keyed by the RPC object and cleared together in Unbind;
 /// lastRequest holds the highest accepted id per peer and lastTime the time of its last counted
 /// request.
 /// </summary>
 GameApi api;SkySync sync;Action<string> log;HashSet<object> bound=new HashSet<object>(),subscribers=new HashSet<object>();Dictionary<object,long> lastRequest=new Dictionary<object,long>();Dictionary<object,float> lastTime=new Dictionary<object,float>();
 /// <summary>
 /// pending is the id of the single outstanding client request, 0 when none; counter only
 /// increments, so ids never repeat within this instance.
 /// </summary>
 object net,serverRpc;bool disposed;float scanAt,deadline,nextRequest,nextHello;long counter,pending;Action<string> response;
 internal SkyGlobalControl(GameApi a,SkySync s,Action<string> logger){api=a;sync=s;log=logger;}
 internal void Update()
 {if(disposed)return;object current=api.Instance("ZNet");if(net!=current){Clear();net=current;scanAt=0f;}
  if(pending!=0&&UnityEngine.Time.unscaledTime>=deadline)Complete("as_global_timeout");
  if(!api.InWorld||UnityEngine.Time.unscaledTime<scanAt)return;scanAt=UnityEngine.Time.unscaledTime+1f;
  // On the server every peer RPC is a candidate; on a client only the server peer's m_rpc, which
  // also becomes serverRpc.
  object[] peers=api.IsServer?api.PeerRpcs():new[]{api.Get(api.Call(net,"GetServerPeer"),"m_rpc")};serverRpc=api.IsServer?null:peers.FirstOrDefault();
  foreach(object old in bound.Where(x=>!peers.Contains(x)).ToArray())Unbind(old);
  // The server binds request and hello handlers, a client binds reply and snapshot handlers; a
  // failure unbinds the peer and postpones the next scan by 10 seconds.
  foreach(object peer in peers)if(peer!=null&&!bound.Contains(peer)){try{api.RegisterDirect(peer,api.IsServer?Request:Reply,api.IsServer?(Action<object,string>)OnRequest:OnReply);api.RegisterDirect(peer,api.IsServer?Hello:Snapshot,api.IsServer?(Action<object,string>)OnHello:sync.AcceptDirectState);bound.Add(peer);}catch(Exception e){Unbind(peer);log("Global event transport unavailable: "+e.GetBaseException().Message);scanAt=UnityEngine.Time.unscaledTime+10f;}}
  // The server resends the exported state to every subscriber on each scan, about once a second,
  // ignoring send failures; a client repeats its hello every 10 seconds while sync advertises
  // global support.
  if(api.IsServer&&subscribers.Count>0){string snapshot=sync.ExportDirectState();if(snapshot!=null)foreach(object peer in subscribers.ToArray())try{api.SendDirect(peer,Snapshot,snapshot);}catch{}}
  else if(!api.IsServer&&sync.AdvertisesGlobal&&serverRpc!=null&&bound.Contains(serverRpc)&&UnityEngine.Time.unscaledTime>=nextHello){nextHello=UnityEngine.Time.unscaledTime+10f;try{api.SendDirect(serverRpc,Hello,"1");}catch{}}
 }
 void OnHello(object transport,string version)
 {if(disposed||!api.IsServer||version!="1"||!bound.Contains(transport)||!api.PeerRpcs().Contains(transport))return;
  if(subscribers.Add(transport)){string snapshot=sync.ExportDirectState();if(snapshot!=null)try{api.SendDirect(transport,Snapshot,snapshot);}catch{}}
 }
 internal void Execute(string[] words,Action<string> say)
 {if(disposed)return;int kind,seconds;if(!GlobalEventState.Parse(words,out kind,out seconds)){say(Translations.Get("as_global_help"));return;}
  if(kind<=0)seconds=0;
  if(!api.InWorld){say(Translations.Get("as_global_unavailable"));return;}
  // A host with a local player runs the command directly; a server without one is denied.
  if(api.IsServer){if(!api.HasPlayer){say(Translations.Get("as_global_denied"));return;}string result=sync.CommandGlobal(kind,seconds);say(Describe(result,sync.Current()));log("Local host global sky command: kind="+kind+"; seconds="+seconds+"; result="+result);return;}
  // A client needs synced state advertising globalApi 1 and a bound server RPC before sending.
  SkyState state=sync.Current();if(!sync.Synced||state==null||state.globalApi!=1||serverRpc==null||!bound.Contains(serverRpc)){say(Translations.Get("as_global_unavailable"));return;}
  if(pending!=0||UnityEngine.Time.unscaledTime<nextRequest){say(Translations.Get("as_global_busy"));return;}
  // For example, with counter at 4 the request gets id 5, times out after 10 seconds, and blocks
  // another send for 1 second.
  pending=++counter;response=say;deadline=UnityEngine.Time.unscaledTime+10f;nextRequest=UnityEngine.Time.unscaledTime+1f;
  try{api.SendDirect(serverRpc,Request,GlobalRequestWire.Write(pending,kind,seconds));say(Translations.Get("as_global_sent"));}catch{Complete("as_global_unavailable");}
 }
 void OnRequest(object transport,string payload)
 {if(disposed||!api.IsServer||!bound.Contains(transport))return;long id;int kind,seconds;if(!GlobalRequestWire.Read(payload,out id,out kind,out seconds))return;
  // Requests arriving less than a second after the peer's last counted one are dropped silently;
  // any request passing this check resets the timer, even if it is then denied.
  float last;if(lastTime.TryGetValue(transport,out last)&&UnityEngine.Time.unscaledTime-last<1f)return;lastTime[transport]=UnityEngine.Time.unscaledTime;
  string who;if(!PeerAdmin.Check(api.Instance("ZNet"),transport,out who)){Respond(transport,id,"denied");return;}
  // Ids must strictly increase per peer; the id is recorded before the command runs, so a failing
  // command still consumes it.
  long previous;if(lastRequest.TryGetValue(transport,out previous)&&id<=previous){Respond(transport,id,"duplicate");return;}lastRequest[transport]=id;
  try{string result=sync.CommandGlobal(kind,seconds);log("Admin global sky command: connection="+who+"; kind="+kind+"; seconds="+seconds+"; result="+result);Respond(transport,id,result);}catch(Exception e){log("Global sky command failed: "+e.GetBaseException().Message);Respond(transport,id,"unavailable");}
 }
 void Respond(object transport,long id,string code)
 {SkyState state=sync.Current();int kind=state==null?0:state.forcedKind;int seconds=(int)Math.Ceiling(state==null?0.0:state.forcedSeconds);
  try{api.SendDirect(transport,Reply,id.ToString(CultureInfo.InvariantCulture)+"|"+code+"|"+kind.ToString(CultureInfo.InvariantCulture)+"|"+seconds.ToString(CultureInfo.InvariantCulture));}catch{}
 }
 void OnReply(object transport,string payload)
 {if(disposed||api.IsServer||pending==0||transport!=serverRpc||transport!=api.Get(api.Call(api.Instance("ZNet"),"GetServerPeer"),"m_rpc")||payload==null||payload.Length>128)return;
  string[] parts=payload.Split(new[]{'|'});long id;int kind,seconds;
  // A malformed or mismatched reply is ignored, leaving the request to time out; valid kind is 0
  // to 3 and seconds 0 to 600.
  if(parts.Length!=4||!long.TryParse(parts[0],NumberStyles.None,CultureInfo.InvariantCulture,out id)||id!=pending||!int.TryParse(parts[2],out kind)||kind<0||kind>3||!int.TryParse(parts[3],out seconds)||seconds<0||seconds>600)return;
  string code=parts[1];if(!Codes.Contains(code))return;Action<string> say=response;pending=0;response=null;
  if(say!=null)say(Describe(code,new SkyState{forcedKind=kind,forcedSeconds=seconds}));
 }
 static string Describe(string code,SkyState state)
 {Translations.Refresh();if(code=="started"||code=="status"){if(state==null||state.forcedKind==0)return Translations.Get("as_global_none");return Translations.Format(code=="started"?"as_global_started":"as_global_status",Translations.Get(SkyPreview.NameKey(state.forcedKind)),(int)Math.Ceiling(state.forcedSeconds));}
  return Translations.Get("as_global_"+code);
 }
 void Complete(string key){Action<string> say=response;pending=0;response=null;if(say!=null)say(Translations.Get(key));}
 /// <summary>
 /// Unregister failures are ignored; the peer's tracking state is removed regardless.
 /// </summary>
 void Unbind(object transport){try{api.UnregisterDirect(transport,Request);api.UnregisterDirect(transport,Reply);api.UnregisterDirect(transport,Hello);api.UnregisterDirect(transport,Snapshot);}catch{}bound.Remove(transport);subscribers.Remove(transport);lastRequest.Remove(transport);lastTime.Remove(transport);}
 /// <summary>
 /// Throttle times are reset so the next session can send and hello at once.
 /// </summary>
 void Clear(){foreach(object peer in bound.ToArray())Unbind(peer);if(pending!=0)Complete("as_global_unavailable");serverRpc=null;nextRequest=0f;nextHello=0f;}
 public void Dispose(){disposed=true;Clear();net=null;}
}
}

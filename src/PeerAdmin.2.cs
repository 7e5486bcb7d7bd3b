/*
 * Returns the admin identity of the server peer that owns an RPC, using reflection on private
 * members. A missing member, a mismatch or any exception gives false with a null identity.
 */
using System;
using System.Collections;
using System.Reflection;

namespace AstralSkies;
internal static class PeerAdmin{const BindingFlags Flags=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic;
 static object Field(object o,string name)=>o?.GetType().GetField(name,Flags)?.GetValue(o);
 static object Call(object o,string name)=>o?.GetType().GetMethod(name,Flags,null,Type.EmptyTypes,null)?.Invoke(o,null);
 /// <summary>
 /// The first peer whose m_rpc matches decides the result. The RPC's socket must be the peer's own
 /// socket before its host name is checked as an admin.
 /// </summary>
 internal static bool Check(object net,object rpc,out string identity){identity=null;try{if(net==null||rpc==null||Call(net,"IsServer") is not true)return false;if(Call(net,"GetPeers") is not IEnumerable peers)return false;foreach(var peer in peers){if(Field(peer,"m_rpc")!=rpc)continue;if(Call(peer,"IsReady") is not true)return false;var socket=Call(rpc,"GetSocket");if(socket==null||socket!=Field(peer,"m_socket"))return false;if(Call(socket,"GetHostName") is not string authenticatedIdentity||string.IsNullOrWhiteSpace(authenticatedIdentity))return false;if(net.GetType().GetMethod("IsAdmin",Flags,null,new[]{typeof(string)},null)?.Invoke(net,new object[]{authenticatedIdentity}) is not true)return false;identity=authenticatedIdentity;return true;}}catch{} return false;}
}

/*
 * Reaches the networking objects through reflection by member name. Any missing member, a return
 * value that is not the expected type, or any exception gives false.
 */
using System;
using System.Collections;
using System.Reflection;

namespace AstralSkies {
// On a server, confirm that an RPC belongs to a ready peer whose socket host
// name is listed as admin.
internal static class PeerAdmin {
  private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
  private static object Field(object o, string name) { return o == null ? null : o.GetType().GetField(name, Flags)?.GetValue(o); }
  private static object Call(object o, string name) { return o == null ? null : o.GetType().GetMethod(name, Flags, null, Type.EmptyTypes, null)?.Invoke(o, null); }

  internal static bool Check(object net, object rpc, out string identity) {
    identity = null;
    try {
      object value = Call(net, "IsServer");
      if (!(value is bool) || !(bool)value || rpc == null) return false;
      IEnumerable peers = Call(net, "GetPeers") as IEnumerable;
      if (peers == null) return false;
      // The first peer whose m_rpc is this exact rpc object decides the result. If no peer
      // matches, the loop ends and false is returned.
      foreach (object peer in peers) {
        if (!ReferenceEquals(Field(peer, "m_rpc"), rpc)) continue;
        value = Call(peer, "IsReady");
        if (!(value is bool) || !(bool)value) return false;
        object socket = Call(rpc, "GetSocket");
        // The rpc's socket must be the very object stored on that peer, not merely an equal one.
        if (socket == null || !ReferenceEquals(socket, Field(peer, "m_socket")))
          return false;
        string host = Call(socket, "GetHostName") as string;
        if (string.IsNullOrWhiteSpace(host)) return false;
        value = net.GetType().GetMethod("IsAdmin", Flags, null, new Type[] { typeof(string) }, null)?.Invoke(net, new object[] { host });
        if (!(value is bool) || !(bool)value) return false;
        // identity is set only here and stays null on every path that returns false.
        identity = host;
        return true;
      }
    } catch {}
    return false;
  }
}
}

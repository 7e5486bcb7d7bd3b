/*
 * Reaches game types and members by name through reflection, caching each resolved type and
 * member, including misses, so repeated lookups skip the search. Get, Call and Has accept either
 * an instance or a Type, which means static access, and return null or false instead of throwing
 * when the target or member is absent. The properties and Try methods build on these to read
 * network, environment, player and raid state, mostly through singletons found by Instance. Routed
 * and direct RPC helpers register, send and remove string-payload handlers, and Validate reports
 * which required members are absent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace AstralSkies;

internal sealed class GameApi
{
	/// <summary>
	/// This covers instance and static members, both public and non-public.
	/// </summary>
	private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

	/// <summary>
	/// A null result is cached as well, so an unknown name is not searched again.
	/// </summary>
	private readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

	/// <summary>
	/// Fields and properties are keyed "Type.name", while methods are keyed "Type::name/argcount",
	/// so the two kinds never share a slot.
	/// </summary>
	private readonly Dictionary<string, MemberInfo> members = new Dictionary<string, MemberInfo>();

	public Type Type(string name)
	{
		if (!types.TryGetValue(name, out var value))
		{
			// The type comes from the first loaded assembly that defines the name.
			value = AppDomain.CurrentDomain.GetAssemblies().Select((Assembly a) => a.GetType(name, throwOnError: false)).FirstOrDefault((Type x) => x != null);
			types[name] = value;
		}
		return value;
	}

	public object Get(object target, string name)
	{
		if (target == null)
		{
			return null;
		}
		// A Type passed as the target selects static access, and the instance passed on becomes
		// null.
		Type type = target as Type ?? target.GetType();
		string key = type.FullName + "." + name;
		if (!members.TryGetValue(key, out var value))
		{
			// A field wins over a property with the same name.
			value = type.GetField(name, All) ?? ((MemberInfo)type.GetProperty(name, All));
			members[key] = value;
		}
		object instance = (target is Type) ? null : target;
		if (value is FieldInfo fieldInfo)
		{
			return fieldInfo.GetValue(instance);
		}
		if (value is PropertyInfo propertyInfo)
		{
			return propertyInfo.GetValue(instance, null);
		}
		return null;
	}

	public object Instance(string name)
	{
		Type type = Type(name);
		// Three common singleton member names are tried in order.
		object instance = Get(type, "instance") ?? Get(type, "s_instance") ?? Get(type, "m_instance");
		// A destroyed Unity object converts to false, so it yields null here, while values that
		// are not Unity objects pass through unchanged.
		if (!(instance is UnityEngine.Object unityObject) || unityObject)
		{
			return instance;
		}
		return null;
	}

	public object Call(object target, string name, params object[] args)
	{
		if (target == null)
		{
			return null;
		}
		Type type = target as Type ?? target.GetType();
		// The key holds only the argument count, so the method chosen on the first call is reused
		// for later calls with the same name and count.
		string key = type.FullName + "::" + name + "/" + args.Length;
		if (!members.TryGetValue(key, out var value))
		{
			// A null argument matches any parameter type, and generic methods are skipped.
			value = (from x in type.GetMethods(All)
				where x.Name == name && !x.IsGenericMethod && x.GetParameters().Length == args.Length && x.GetParameters().Select((ParameterInfo p, int i) => args[i] == null || p.ParameterType.IsInstanceOfType(args[i])).All((bool a) => a)
				select x).FirstOrDefault();
			members[key] = value;
		}
		// A missing method yields null, while an exception thrown inside the invoked method still
		// propagates.
		return (value as MethodInfo)?.Invoke((target is Type) ? null : target, args);
	}

	public bool Has(object target, string name)
	{
		if (target == null)
		{
			return false;
		}
		Type type = target as Type ?? target.GetType();
		if (type.GetField(name, All) == null && type.GetProperty(name, All) == null)
		{
			// Methods are matched by name alone, whatever their parameters.
			return type.GetMethods(All).Any((MethodInfo m) => m.Name == name);
		}
		return true;
	}

	public bool IsServer
	{
		get
		{
			if (Call(Instance("ZNet"), "IsServer") is bool result)
			{
				return result;
			}
			return false;
		}
	}

	public long ServerId
	{
		get
		{
			object peer = Call(Instance("ZNet"), "GetServerPeer");
			// With no server peer, Get receives null and the id falls back to 0.
			if (Get(peer, "m_uid") is long result)
			{
				return result;
			}
			return 0L;
		}
	}

	public bool ReadyPeer(long id)
	{
		object peer = Call(Instance("ZNet"), "GetPeer", id);
		if (peer != null && Call(peer, "IsReady") is bool result)
		{
			return result;
		}
		return false;
	}

	public bool InWorld => Instance("ZNet") != null && Instance("EnvMan") != null;

	public object LocalPlayer => Get(Type("Player"), "m_localPlayer") ?? Get(Type("Player"), "s_localPlayer");

	public bool HasPlayer
	{
		get
		{
			// The implicit Unity bool conversion reports a destroyed player as absent.
			if ((Get(Type("Player"), "m_localPlayer") ?? Get(Type("Player"), "s_localPlayer")) is UnityEngine.Object player)
			{
				return player;
			}
			return false;
		}
	}

	public bool IsSeated
	{
		get
		{
			// Asks the local player itself; no player, or no answer, is not seated.
			if (Call(LocalPlayer, "IsSitting") is bool result)
			{
				return result;
			}
			return false;
		}
	}

	public bool TryWaterLevel(out float level)
	{
		// The world's sea level; false while no zone system or level is known.
		object value = Get(Instance("ZoneSystem"), "m_waterLevel");
		level = (value is float number) ? number : float.NaN;
		// A non-float, NaN or infinite level reports false.
		return value is float && !float.IsNaN(level) && !float.IsInfinity(level);
	}

	public bool IsDeepNorth
	{
		get
		{
			object biome = Call(Instance("EnvMan"), "GetCurrentBiome");
			// This requires a local player, and it matches the biome by enum type name and member
			// name rather than by value.
			return HasPlayer && biome is Enum && biome.GetType().FullName == "Heightmap+Biome" && Enum.GetName(biome.GetType(), biome) == "DeepNorth";
		}
	}

	public bool TryDayFraction(out double value)
	{
		object envMan = Instance("EnvMan");
		// GetDayFraction is preferred, and the smoothed field is the fallback.
		object fraction = Call(envMan, "GetDayFraction") ?? Get(envMan, "m_smoothDayFraction");
		// Anything that is not a float or a double becomes NaN and reports false.
		value = ((fraction is float || fraction is double) ? Convert.ToDouble(fraction) : double.NaN);
		if (!double.IsNaN(value))
		{
			return !double.IsInfinity(value);
		}
		return false;
	}

	public float StarVisibility(float twilightLength = 1.8f)
	{
		object envMan = Instance("EnvMan");
		if (envMan == null)
		{
			return 0f;
		}
		object fraction = Call(envMan, "GetDayFraction") ?? Get(envMan, "m_smoothDayFraction");
		if (fraction is float || fraction is double)
		{
			return (float)SkyMath.NightVisibility(Convert.ToDouble(fraction), twilightLength);
		}
		// With no fraction available, IsNight alone gives full or zero visibility.
		return (Call(envMan, "IsNight") is bool result && result) ? 1 : 0;
	}

	public bool TryClock(out double seconds, out double dayLength, out bool night)
	{
		// These defaults (time 0, a 1800-second day, daytime) stay in the outputs whenever the
		// method returns false.
		seconds = 0.0;
		dayLength = 1800.0;
		night = false;
		object envMan = Instance("EnvMan");
		object zNet = Instance("ZNet");
		if (envMan == null || zNet == null)
		{
			return false;
		}
		object time = Call(zNet, "GetTimeSeconds");
		object isNight = Call(envMan, "IsNight");
		if (time == null || !(isNight is bool))
		{
			return false;
		}
		seconds = Convert.ToDouble(time);
		object length = Get(envMan, "m_dayLengthSec");
		if (length != null)
		{
			// Day length is kept at one second or more.
			dayLength = Math.Max(1.0, Convert.ToDouble(length));
		}
		night = (bool)isNight;
		if (!double.IsNaN(seconds) && !double.IsInfinity(seconds))
		{
			// A negative time reports false even though the outputs are already filled.
			return seconds >= 0.0;
		}
		return false;
	}

	public bool TryRaid(out string name)
	{
		name = "";
		object events = Instance("RandEventSystem");
		// Checking for the field first separates a missing member, which gives false, from no
		// running event, which gives true with an empty name.
		if (events == null || !Has(events, "m_randomEvent"))
		{
			return false;
		}
		object current = Get(events, "m_randomEvent");
		if (current != null)
		{
			name = Get(current, "m_name") as string ?? "";
		}
		return true;
	}

	public void Register(object rpc, string name, Action<long, string> callback)
	{
		// The first generic Register taking one type argument and two parameters is used,
		// instantiated for string payloads.
		MethodInfo methodInfo = rpc.GetType().GetMethods(All).FirstOrDefault((MethodInfo m) => m.Name == "Register" && m.IsGenericMethodDefinition && m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 2);
		if (methodInfo == null)
		{
			throw new MissingMethodException("ZRoutedRpc.Register<T>(string, Action<long,T>)");
		}
		methodInfo.MakeGenericMethod(typeof(string)).Invoke(rpc, new object[2] { name, callback });
	}

	public void Send(long target, string name, string payload)
	{
		object routed = Instance("ZRoutedRpc");
		// A zero target id sends nothing.
		if (routed != null && target != 0L)
		{
			// The payload is wrapped in an object array, which becomes the routed call's argument
			// list.
			Call(routed, "InvokeRoutedRPC", target, name, new object[1] { payload });
		}
	}

	public object[] PeerRpcs()
	{
		if (!(Call(Instance("ZNet"), "GetPeers") is IEnumerable peers))
		{
			return new object[0];
		}
		List<object> rpcs = new List<object>();
		foreach (object peer in peers)
		{
			// Only ready peers with a non-null m_rpc are collected.
			if (Call(peer, "IsReady") is bool result && result)
			{
				object rpc = Get(peer, "m_rpc");
				if (rpc != null)
				{
					rpcs.Add(rpc);
				}
			}
		}
		return rpcs.ToArray();
	}

	public void RegisterDirect(object rpc, string name, Action<object, string> callback)
	{
		MethodInfo methodInfo = rpc.GetType().GetMethods(All).FirstOrDefault((MethodInfo m) => m.Name == "Register" && m.IsGenericMethodDefinition && m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 2);
		if (methodInfo == null)
		{
			throw new MissingMethodException("ZRpc.Register<T>");
		}
		MethodInfo generic = methodInfo.MakeGenericMethod(typeof(string));
		// The callback's target and method are rebound to the delegate type that Register's second
		// parameter expects, because the Action itself is not of that type.
		Delegate handler = Delegate.CreateDelegate(generic.GetParameters()[1].ParameterType, callback.Target, callback.Method);
		generic.Invoke(rpc, new object[2] { name, handler });
	}

	public void SendDirect(object rpc, string name, string payload)
	{
		// Only an Invoke taking exactly (string, object[]) is accepted.
		MethodInfo method = rpc.GetType().GetMethod("Invoke", All, null, new Type[2]
		{
			typeof(string),
			typeof(object[])
		}, null);
		if (method == null)
		{
			throw new MissingMethodException("ZRpc.Invoke");
		}
		method.Invoke(rpc, new object[2] { name, new object[1] { payload } });
	}

	public void UnregisterDirect(object rpc, string name)
	{
		Call(rpc, "Unregister", name);
	}

	public void Unregister(object rpc, string name)
	{
		// The handler is removed straight from m_functions, keyed by the name's stable hash;
		// nothing happens if the dictionary or the key is absent.
		if (!(Get(rpc, "m_functions") is IDictionary functions))
		{
			return;
		}
		Type type = Type("StringExtensionMethods");
		object hash = Call(type, "GetStableHashCode", name);
		if (hash != null && functions.Contains(hash))
		{
			functions.Remove(hash);
		}
	}

	public string Validate()
	{
		List<string> missing = new List<string>();
		// Each entry is "Type.Member", and the result is a comma-separated list that is empty when
		// every entry is found.
		string[] required = new string[11]
		{
			"ZNet.GetTimeSeconds", "ZNet.IsServer", "ZNet.GetServerPeer", "ZNet.GetPeer", "ZNetPeer.m_uid", "ZRoutedRpc.InvokeRoutedRPC", "ZRoutedRpc.Register", "EnvMan.IsNight", "EnvMan.m_dayLengthSec", "RandEventSystem.m_randomEvent",
			"RandomEvent.m_name"
		};
		foreach (string member in required)
		{
			string[] parts = member.Split('.');
			// An unresolved type reaches Has as null and is reported as missing.
			if (!Has(Type(parts[0]), parts[1]))
			{
				missing.Add(member);
			}
		}
		return string.Join(", ", missing.ToArray());
	}
}

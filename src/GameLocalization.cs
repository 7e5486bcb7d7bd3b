/*
 * Reads the game's selected language through reflection, caching the Localization type and its
 * parameterless GetSelectedLanguage method once found. Every failure, whether a missing type,
 * method or instance, a non-string result or an exception, yields "English".
 */
using System;
using System.Reflection;

namespace AstralSkies;

internal static class GameLocalization
{
	/// <summary>
	/// This is assigned only on success, so while the type is absent every call searches the
	/// assemblies again.
	/// </summary>
	private static Type type;

	private static MethodInfo method;

	private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

	internal static string SelectedLanguage()
	{
		try
		{
			if (type == null)
			{
				foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
				{
					type = assembly.GetType("Localization");
					if (type != null)
					{
						break;
					}
				}
			}
			if (type == null)
			{
				return "English";
			}
			if (method == null)
			{
				method = type.GetMethod("GetSelectedLanguage", Flags, null, Type.EmptyTypes, null);
			}
			if (method == null)
			{
				return "English";
			}
			object target = null;
			if (!method.IsStatic)
			{
				// For an instance method, the target is taken from an "instance" field, then from
				// a property.
				object instance = type.GetField("instance", Flags)?.GetValue(null);
				if (instance == null)
				{
					instance = type.GetProperty("instance", Flags)?.GetValue(null, null);
				}
				target = instance;
				if (target == null)
				{
					return "English";
				}
			}
			return method.Invoke(target, null) as string ?? "English";
		}
		catch
		{
			return "English";
		}
	}
}

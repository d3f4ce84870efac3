// Stand-in for the BepInEx loader's plug-in attribute, base class and config file. The host's part sets
// Paths.ConfigPath; a plug-in's config is the file "<GUID>.cfg" there.
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BepInPlugin : Attribute
	{
		public BepInPlugin(string guid, string name, string version) => GUID = guid;
		public string GUID { get; }
	}

	public static class Paths
	{
		public static string ConfigPath { get; set; } = "config";
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		private ConfigFile config;
		protected ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));
	}
}

namespace BepInEx.Configuration
{
	// Reads "Key = value" lines under "[Section]"; a missing key, or a value that can't be read, keeps the default.
	public sealed class ConfigFile
	{
		private readonly Dictionary<(string, string), string> values = new Dictionary<(string, string), string>();

		public ConfigFile(string path)
		{
			var section = "";
			foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>())
			{
				var text = line.Trim();
				var equals = text.IndexOf('=');
				if (text.StartsWith('[') && text.EndsWith(']')) section = text[1..^1].Trim();
				else if (equals > 0 && !text.StartsWith('#')) values[(section, text[..equals].Trim())] = text[(equals + 1)..].Trim();
			}
		}

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
		{
			var value = defaultValue;
			try
			{
				if (values.TryGetValue((section, key), out var text)) value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
			}
			catch (Exception exception) when (exception is FormatException or OverflowException) { }
			return new ConfigEntry<T>(value);
		}
	}

	public sealed class ConfigEntry<T>
	{
		internal ConfigEntry(T value) => Value = value;
		public T Value { get; }
	}
}

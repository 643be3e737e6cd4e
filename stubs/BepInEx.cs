/*
 * Stand-in for BepInEx 5 (not served on NuGet): only the members that src/ calls. ConfigFile.Bind
 * reads the plug-in's BepInEx/config/<GUID>.cfg under the working folder ([Section], Key = Value,
 * # comments), and ManualLogSource prints to the console as BepInEx does.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BepInPlugin : Attribute
	{
		public string GUID { get; }
		public string Name { get; }
		public string Version { get; }

		public BepInPlugin(string GUID, string Name, string Version)
		{
			this.GUID = GUID;
			this.Name = Name;
			this.Version = Version;
		}
	}

	/// <summary>The base of a plug-in: its log source and its config file, named by its BepInPlugin.</summary>
	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected ManualLogSource Logger { get; }
		public ConfigFile Config { get; }

		protected BaseUnityPlugin()
		{
			var info = GetType().GetCustomAttribute<BepInPlugin>();
			Logger = new ManualLogSource(info.Name);
			Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
		}
	}
}

namespace BepInEx.Configuration
{
	/// <summary>The values of one .cfg file; a missing file or key keeps the default.</summary>
	public class ConfigFile
	{
		private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

		public ConfigFile(string path)
		{
			if (!File.Exists(path))
			{
				return;
			}
			string section = "";
			foreach (string raw in File.ReadAllLines(path))
			{
				string line = raw.Trim();
				int eq = line.IndexOf('=');
				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					section = line.Substring(1, line.Length - 2).Trim();
				}
				else if (!line.StartsWith("#") && eq > 0)
				{
					_values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
				}
			}
		}

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
		{
			return Bind(section, key, defaultValue, new ConfigDescription(description));
		}

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
		{
			T value = defaultValue;
			if (_values.TryGetValue(section + "." + key, out string text))
			{
				value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
			}
			if (configDescription.AcceptableValues != null)
			{
				value = (T)configDescription.AcceptableValues.Clamp(value);
			}
			return new ConfigEntry<T> { Value = value };
		}
	}

	public sealed class ConfigEntry<T>
	{
		public T Value { get; set; }
	}

	public class ConfigDescription
	{
		public string Description { get; }
		public AcceptableValueBase AcceptableValues { get; }

		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
		{
			Description = description;
			AcceptableValues = acceptableValues;
		}
	}

	public abstract class AcceptableValueBase
	{
		public abstract object Clamp(object value);
	}

	/// <summary>Clamps a value into MinValue..MaxValue.</summary>
	public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		public T MinValue { get; }
		public T MaxValue { get; }

		public AcceptableValueRange(T minValue, T maxValue)
		{
			MinValue = minValue;
			MaxValue = maxValue;
		}

		public override object Clamp(object value)
		{
			return MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
		}
	}
}

namespace BepInEx.Logging
{
	/// <summary>A named log that prints "[Level  :Name] message" lines to the console.</summary>
	public class ManualLogSource
	{
		public string SourceName { get; }

		public ManualLogSource(string sourceName)
		{
			SourceName = sourceName;
		}

		public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
		public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
	}
}

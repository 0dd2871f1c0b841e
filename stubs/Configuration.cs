// Stand-in for the maker's Torritix.Obviria.Configuration library (not served by any registry):
// only the members this project calls. Settings come from the program's .config appSettings under
// the key "<handler type name>.<setting name>", for example "Client.OpenTimeout"; a missing key
// gives the caller's default. The service state is a counter kept in the registry.
using System;
using System.ComponentModel;
using System.Configuration;
using Microsoft.Win32;

namespace Torritix.Obviria.Configuration
{
	public static class ConfigManager
	{
		public static ConfigHandler GetHandler(Type type)
		{
			return new ConfigHandler(type.Name);
		}
	}

	public sealed class ConfigHandler
	{
		private readonly string _Section;

		internal ConfigHandler(string section)
		{
			_Section = section;
		}

		public ConfigValue<T> Get<T>(T defaultValue, string name, string valueName)
		{
			string text = ConfigurationManager.AppSettings[_Section + "." + name] ?? ConfigurationManager.AppSettings[_Section + "." + valueName];
			if (text == null)
				return new ConfigValue<T>(defaultValue);
			return new ConfigValue<T>((T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text));
		}
	}

	public struct ConfigValue<T>
	{
		public T Value { get; }

		public ConfigValue(T value)
		{
			Value = value;
		}

		public static implicit operator T(ConfigValue<T> configValue)
		{
			return configValue.Value;
		}

		public override string ToString()
		{
			return Convert.ToString(Value);
		}
	}

	/// <summary>
	/// The persisted service state: the factory-invalidation generation that the worker host
	/// advances each time it starts.
	/// </summary>
	public sealed class ServiceStateMonitor
	{
		private const string KeyPath = @"SOFTWARE\TORRITIX\UpdateService\Service";
		private const string GenerationValueName = "FactoryInvalidationGeneration";

		public bool CanRead()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath))
				return key != null;
		}

		public long FactoryInvalidationGeneration
		{
			get
			{
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath))
					return Convert.ToInt64(key?.GetValue(GenerationValueName) ?? 0L);
			}
			set
			{
				using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
					key.SetValue(GenerationValueName, value, RegistryValueKind.QWord);
			}
		}
	}

	public static class StateMonitorFactory
	{
		private static readonly ServiceStateMonitor _Instance = new ServiceStateMonitor();

		public static ServiceStateMonitor GetInstance()
		{
			return _Instance;
		}
	}
}

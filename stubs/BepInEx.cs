// Stand-in for BepInEx, the plugin loader: the plugin attribute, the plugin base class with its
// Logger, and a log source that writes each line to the console with its level and source name.
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		/// <summary>Only the name is kept: it names the plugin's log source.</summary>
		public BepInPlugin(string GUID, string Name, string Version) => this.Name = Name;

		public string Name { get; }
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);

		protected ManualLogSource Logger { get; }
	}
}

namespace BepInEx.Logging
{
	public class ManualLogSource
	{
		public ManualLogSource(string sourceName) => SourceName = sourceName;

		public string SourceName { get; }

		public void LogInfo(object data) => Log("Info", data);

		public void LogWarning(object data) => Log("Warning", data);

		public void LogError(object data) => Log("Error", data);

		private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
	}
}

/*
 * Checks that the host has loaded the plugin. It looks for the load line in the log, the plugin as
 * the static Instance, the security handler on the plugin's own object and the three Harmony
 * postfixes owned by the mod's GUID.
 */
using HarmonyLib;
using Xunit;

namespace MadeInAPeak.Tests;

public class LoadTests : GameTest
{
	[Fact]
	public void TheHostLoadsThePluginWithItsHandlerAndPatches()
	{
		Assert.Contains("[Info   :MadeInAPeak Mod] MadeInAPeak v2.4.2.0 loaded successfully.", Log.ToString());
		Assert.Same(Plugin, AbyssCurseModBase.Instance);
		// The plugin's object outlives the scene each test loads.
		Assert.Same(Plugin.gameObject.GetComponent<LobbySecurityHandler>(), UnityEngine.Object.FindFirstObjectByType<LobbySecurityHandler>());
		foreach (string method in new[] { "Character:Update", "GlobalEvents:TriggerSoulFreed", "MapHandler:InitializeMap" })
			Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(method)).Postfixes, p => p.owner == AbyssCurseModBase.ModGUID);
	}
}

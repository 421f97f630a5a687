using System;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Zorro.Core;
using static CharacterAfflictions;

// The plugin keeps static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MadeInAPeak.Tests;

/// <summary>
/// The plugin is loaded once, as the host loads it. Each test starts in a new scene, out of any
/// room and without Final Ascent, on a freshly laid Tropics/Roots map, with a local climber standing at 0 m.
/// </summary>
public abstract class GameTest
{
	protected static readonly StringWriter Log = new StringWriter();
	protected static readonly AbyssCurseModBase Plugin;
	protected readonly Character climber;

	static GameTest()
	{
		Console.SetOut(Log);
		Plugin = new GameObject("BepInEx_Manager").AddComponent<AbyssCurseModBase>();
	}

	protected GameTest()
	{
		SceneManager.LoadScene("Test");
		PhotonNetwork.LeaveRoom();
		PhotonNetwork.RaisedEvents.Clear();
		TrueFinalAscent.FinalAscent.Active = false;
		TrueFinalAscent.FinalAscentSegments.CurrentStage = null;
		VoidBiome.VoidBiomeActive = false;
		AbyssCurseModBase.localMaxHeight = float.MinValue;
		AbyssCurseModBase.reviveGraceTimer = 0f;
		LayMap(Segment.Tropics, BiomeType.Roots);
		climber = new GameObject("Climber").AddComponent<Character>();
		climber.IsLocal = true;
		climber.player = new Peak.Player();
	}

	protected static void LayMap(Segment segment, BiomeType biome) =>
		(Singleton<MapHandler>.Instance ?? new GameObject("Map").AddComponent<MapHandler>()).InitializeMap(segment, biome);

	/// <summary>Runs frames of 0.1 s for the given time.</summary>
	protected static void Run(float seconds)
	{
		for (int i = (int)Math.Round(seconds / 0.1f); i > 0; i--) Engine.Frame(0.1f);
	}

	/// <summary>Puts the climber at a height and runs one frame, or frames for the given time.</summary>
	protected void At(float height, float seconds = 0.1f)
	{
		climber.transform.position = new Vector3(0f, height, 0f);
		Run(seconds);
	}

	/// <summary>A 12 m fall: the first frame at 30 m seeds the max, the next at 18 m drops.</summary>
	protected void Fall()
	{
		At(30f);
		At(18f);
	}

	protected float Status(STATUSTYPE type) => climber.refs.afflictions.GetCurrentStatus(type);

	/// <summary>What is laid on the climber: statuses, afflictions, RPCs on its view and thorns.</summary>
	protected string Laid()
	{
		CharacterAfflictions afflictions = climber.refs.afflictions;
		return string.Join(", ", afflictions.statuses.Where(s => s.Value != 0f).Select(s => $"{s.Key} {s.Value:0.###}")
			.Concat(afflictions.afflictionList.Select(a => $"{a.GetType().Name} {a.totalTime}"))
			.Concat(climber.refs.view.sentRpcs.Select(r => $"{r.method} {r.parameters[0]}"))
			.Concat(afflictions.thorns > 0 ? new[] { $"thorns {afflictions.thorns}" } : new string[0]));
	}
}

// Stand-in for the game's own classes that the plugin uses: the climber with its data and refs,
// statuses and afflictions kept as plain amounts and lists, the map, the events the plugin
// patches, and the items, ghost and dynamite. No game rules run here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

/// <summary>
/// Keeps the game's state as bare fields for the plugin to change and the host's part to read.
/// Statuses sit in a dictionary where an absent type reads as 0, so AddStatus on a fresh climber
/// starts from zero, while SubtractStatus clamps at 0 and ignores its two flags. MapHandler only
/// stores and returns the segment and biome it was laid with. Singleton, DayNightManager and
/// GhostBallSpawner look their instance up in the scene on every access rather than storing one.
/// </summary>
public class Character : MonoBehaviour
{
	public bool IsLocal;
	public bool isBot;
	public bool IsGhost;
	public Peak.Player player;
	public CharacterData data = new CharacterData();
	public CharacterRefs refs = new CharacterRefs();

	public static Character localCharacter => Engine.Live<Character>().FirstOrDefault(c => c.IsLocal);

	public Vector3 Center => transform.position;

	/// <summary>The game's per-frame update; the host's part moves the character itself.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Update() { }
}

public class CharacterData
{
	public bool dead;
	public bool isSkeleton;
	public Item currentItem;

	public void SetSkeleton(bool skeleton) => isSkeleton = skeleton;
}

public class CharacterRefs
{
	public CharacterAfflictions afflictions = new CharacterAfflictions();
	public CharacterItems items = new CharacterItems();
	public PhotonView view = new PhotonView();
}

public class CharacterAfflictions
{
	public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Crab, Curse, Drowsy, Hot, Web, Spores, Petrify = 13 }

	public readonly Dictionary<STATUSTYPE, float> statuses = new Dictionary<STATUSTYPE, float>();
	public readonly List<Affliction> afflictionList = new List<Affliction>();
	public int thorns;

	public float GetCurrentStatus(STATUSTYPE statusType) => statuses.TryGetValue(statusType, out float amount) ? amount : 0f;

	public void SetStatus(STATUSTYPE statusType, float amount) => statuses[statusType] = amount;

	public void AddStatus(STATUSTYPE statusType, float amount) => SetStatus(statusType, GetCurrentStatus(statusType) + amount);

	/// <summary>An amount never goes below zero.</summary>
	public void SubtractStatus(STATUSTYPE statusType, float amount, bool fromRpc = false, bool decreasedNaturally = false) =>
		SetStatus(statusType, Math.Max(0f, GetCurrentStatus(statusType) - amount));

	public void AddThorns(int index, int count) => thorns += count;

	public void AddAffliction(Affliction affliction) => afflictionList.Add(affliction);
}

public class CharacterItems
{
	public Optionable<byte> currentSelectedSlot;
	public PhotonView photonView = new PhotonView();

	public void EquipSlot(Optionable<byte> slot) => currentSelectedSlot = slot;
}

public class Item : MonoBehaviour
{
	public ItemUIData UIData = new ItemUIData();
}

public class ItemUIData
{
	public bool canDrop = true;
}

public class ItemSlot
{
	public Item prefab;
	public ItemInstanceData data = new ItemInstanceData();
}

public class ItemInstanceData { }

public class AmbienceAudio : MonoBehaviour
{
	public bool playedTropicsOrRoots;
	public bool playedAlpineOrMesa;
	public bool playedCalderaOrGloom;
}

public class DayNightManager : MonoBehaviour
{
	public static DayNightManager instance => FindFirstObjectByType<DayNightManager>();

	public float isDay;
}

public class MountainProgressHandler : Singleton<MountainProgressHandler>
{
	public float peakHeight = float.MaxValue;

	public bool IsAtPeak(Vector3 position) => position.y >= peakHeight;
}

public enum Segment { Beach, Tropics, Alpine, Caldera, TheKiln, Peak, Void }

public enum BiomeType { Shore, Tropics, Roots, Alpine, Mesa, Volcano, Gloom, Citadel, Void }

public class MapHandler : Singleton<MapHandler>
{
	private Segment segment;
	private BiomeType biome;

	/// <summary>Lays the map; the host's part names the segment and biome the climber is in.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void InitializeMap(Segment segment, BiomeType biome)
	{
		this.segment = segment;
		this.biome = biome;
	}

	public Segment GetCurrentSegment() => segment;

	public BiomeType GetCurrentBiome() => biome;
}

public static class GlobalEvents
{
	/// <summary>Raised by the game when a soul is freed in the given phase.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public static void TriggerSoulFreed(int phase) { }
}

public class GhostBall : MonoBehaviour
{
	public float maxHeight;
	public float chaseHeight;
}

public class GhostBallSpawner : MonoBehaviour
{
	public static GhostBallSpawner Instance => FindFirstObjectByType<GhostBallSpawner>();

	public GameObject ghostBallPrefab;
	public Transform maxHeightTransform;
	public Transform chaseHeightTransform;
}

public class Dynamite : MonoBehaviour
{
	public bool lit;

	public void LightFlare() => lit = true;
}

namespace Peak
{
	public class Player
	{
		public ItemSlot[] itemSlots = new ItemSlot[3];

		public ItemSlot GetItemSlot(byte slotID) => slotID < itemSlots.Length ? itemSlots[slotID] : null;
	}
}

namespace Peak.Afflictions
{
	public class Affliction
	{
		public float totalTime;
	}

	public class Affliction_Numb : Affliction { }

	public class Affliction_Blind : Affliction { }
}

namespace Zorro.Core
{
	public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
	{
		public static T Instance => FindFirstObjectByType<T>();
	}

	public struct Optionable<T>
	{
		public bool IsSome { get; private set; }
		public T Value { get; private set; }

		public static Optionable<T> None => default;

		public static Optionable<T> Some(T value) => new Optionable<T> { IsSome = true, Value = value };
	}
}

/*
 * Follows what certain area curses do after they are laid: the Shore crab is taken back on a
 * timer, the Void makes the climber a skeleton for a while, the Citadel drops the held item over
 * the network, the Gloom ghost has a cooldown and the Mesa checks the time of day and throws
 * dynamite.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Zorro.Core;
using static CharacterAfflictions;

namespace MadeInAPeak.Tests;

public class CurseTests : GameTest
{
	[Fact]
	public void ShoreCrabIsTakenBackAfterFiveSeconds()
	{
		LayMap(Segment.Beach, BiomeType.Shore);
		Fall();

		// The runs of 4.8 s and then 0.4 s fall on either side of the five-second mark. The crab
		// is still 0.15 at 4.8 s and is gone by 5.2 s.
		Run(4.8f);
		Assert.Equal(0.15f, Status(STATUSTYPE.Crab));
		Run(0.4f);
		Assert.Equal(0f, Status(STATUSTYPE.Crab));
	}

	[Fact]
	public void VoidMakesASkeletonForTwelveSecondsAndKeepsTheCurse()
	{
		LayMap(Segment.Void, BiomeType.Void);
		GlobalEvents.TriggerSoulFreed(0);
		Fall();

		Assert.Equal("Curse 0.1, Injury 0.15, Affliction_Blind 5, RPCA_Fall 1.5", Laid());
		// In the same way, 11.8 s and 12.2 s fall on either side of twelve seconds. The Curse
		// amount of 0.1 remains after the skeleton ends.
		Run(11.8f);
		Assert.True(climber.data.isSkeleton);
		Run(0.4f);
		Assert.False(climber.data.isSkeleton);
		Assert.Equal(0.1f, Status(STATUSTYPE.Curse));
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void VoidLeavesASkeletonItDidNotMakeOrWhoseOwnerDied(bool alreadySkeleton)
	{
		LayMap(Segment.Void, BiomeType.Void);
		GlobalEvents.TriggerSoulFreed(0);
		// Both cases should still be skeletons after 12.5 s. In one the climber was already a
		// skeleton before the fall. In the other the fall made the skeleton, but dead is set right
		// after.
		climber.data.isSkeleton = alreadySkeleton;
		Fall();
		climber.data.dead = !alreadySkeleton;

		Run(12.5f);

		Assert.True(climber.data.isSkeleton);
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void TheCitadelDropsTheHeldItemUnlessItCannotBeDropped(bool canDrop)
	{
		var slot = new ItemSlot { prefab = new Item() };
		slot.prefab.UIData.canDrop = canDrop;
		climber.player.itemSlots[1] = slot;
		climber.data.currentItem = new GameObject("Rope").AddComponent<Item>();
		climber.refs.items.EquipSlot(Optionable<byte>.Some(1));
		LayMap(Segment.TheKiln, BiomeType.Citadel);

		Fall();

		// A droppable item in slot 1 should clear the selected slot and send exactly one
		// DropItemRpc to all. Parameter 1 of that RPC carries the slot index and parameter 5
		// carries the slot's own ItemInstanceData.
		var rpcs = climber.refs.items.photonView.sentRpcs;
		Assert.Equal(!canDrop, climber.refs.items.currentSelectedSlot.IsSome);
		Assert.Equal(canDrop ? 1 : 0, rpcs.Count);
		if (!canDrop) return;
		Assert.Equal(("DropItemRpc", RpcTarget.All), (rpcs[0].method, rpcs[0].target));
		Assert.Equal((byte)1, rpcs[0].parameters[1]);
		Assert.Same(slot.data, rpcs[0].parameters[5]);
	}

	[Fact]
	public void GloomCallsAGhostBehindAtMostEveryTwentySeconds()
	{
		LayMap(Segment.Caldera, BiomeType.Gloom);
		Fall();
		Assert.Equal(new Vector3(0f, 18.5f, -4.5f), Object.FindFirstObjectByType<GhostBall>().transform.position);

		// Once in a room as a non-master client, a Gloom fall within twenty seconds of the last
		// ghost raises no event. After 20 s, the next fall raises one event with code 189.
		PhotonNetwork.JoinRoom(false);
		Fall();
		Assert.Empty(PhotonNetwork.RaisedEvents);
		Run(20f);
		Fall();
		Assert.Equal(new byte[] { 189 }, PhotonNetwork.RaisedEvents.Select(e => e.code));
	}

	[Fact]
	public void MesaHeatsOnlyByDayAndPricksOnlyTheLiving()
	{
		DayNightManager dayNight = new GameObject("DayNight").AddComponent<DayNightManager>();
		// The day threshold lies between isDay 0.4 and 0.5. At 0.4 no Hot is added, but the
		// dynamite is still placed at y 17.2 and lit.
		dayNight.isDay = 0.4f;
		climber.data.isSkeleton = true;
		LayMap(Segment.Alpine, BiomeType.Mesa);

		Fall();
		Assert.Equal("", Laid());
		Dynamite dynamite = Object.FindFirstObjectByType<Dynamite>();
		Assert.Equal(new Vector3(0f, 17.2f, 0f), dynamite.transform.position);
		Assert.True(dynamite.lit);

		dayNight.isDay = 0.5f;
		Fall();
		// Even by day, the skeleton gets Hot but no thorns.
		Assert.Equal("Hot 0.15", Laid());
	}
}

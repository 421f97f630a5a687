/*
 * Checks the hooks on freeing a soul and on laying the map. Only phase 0 turns on the Void curse,
 * and joining a room afterwards leaves it off. Laying the map again ends the thermal shock's cold
 * phase and the Void curse.
 */
using Photon.Pun;
using Xunit;

namespace MadeInAPeak.Tests;

public class GameEventTests : GameTest
{
	public GameEventTests() => LayMap(Segment.Void, BiomeType.Void);

	[Fact]
	public void FreeingNadirsSoulTurnsTheVoidCurseOnFromWhereTheClimberIs()
	{
		At(40f);
		At(35f);
		// The soul is freed at 35 after a high of 40, so the curse counts from 35. At 28 the
		// climber is only 7 m below and nothing is laid; at 25 the drop reaches 10 m and the curse
		// is laid.
		GlobalEvents.TriggerSoulFreed(0);

		At(28f);
		Assert.Equal("", Laid());
		At(25f);
		Assert.Equal("Curse 0.1, Injury 0.15, Affliction_Blind 5, RPCA_Fall 1.5", Laid());
	}

	[Fact]
	public void OtherPhasesAndJoiningARoomLeaveTheVoidCurseOff()
	{
		GlobalEvents.TriggerSoulFreed(1);
		Fall();
		Assert.Equal("", Laid());

		GlobalEvents.TriggerSoulFreed(0);
		PhotonNetwork.JoinRoom(true);
		Fall();
		Assert.Equal("", Laid());
	}

	[Fact]
	public void LayingTheMapStopsTheShockAndEndsTheColdPhaseAndTheVoidCurse()
	{
		LayMap(Segment.Caldera, BiomeType.Volcano);
		Fall();
		Run(6f);
		GlobalEvents.TriggerSoulFreed(0);

		LayMap(Segment.Caldera, BiomeType.Volcano);
		Fall();
		// The totals add up to this: the second lay's fall adds heat rather than cold and a second
		// 0.05 of hunger. The 0.225 of cold from the earlier shock stays.
		Assert.Equal("Hunger 0.1, Hot 0.15, Cold 0.225", Laid());

		LayMap(Segment.Void, BiomeType.Void);
		Fall();
		Run(20f);
		// After the Void lay, neither the shock nor the Void curse changes the totals over 20 s.
		Assert.Equal("Hunger 0.1, Hot 0.15, Cold 0.225", Laid());
	}
}

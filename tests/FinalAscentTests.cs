/*
 * Checks how the area is chosen while Final Ascent is on. The current stage's segment and chain
 * indices come first, then the stage title, then the map itself. It also checks that the Void
 * biome flag and the room's FA property take part.
 */
using Photon.Pun;
using TrueFinalAscent;
using Xunit;

namespace MadeInAPeak.Tests;

/// <summary>The map stays Tropics/Roots; while Final Ascent is on, its stage names the area.</summary>
public class FinalAscentTests : GameTest
{
	[Fact]
	public void FinalAscentsStageAndVoidBiomeNameTheArea()
	{
		FinalAscent.Active = true;
		FinalAscentSegments.CurrentStage = new FinalAscentStage { SegmentIndex = 4, ChainIndex = 2 };
		Fall();
		Assert.Equal("Injury 0.1, Curse 0.03, Petrify 0.075, Crab 0.8, Affliction_Numb 10, RPCA_Fall 1", Laid());

		VoidBiome.VoidBiomeActive = true;
		GlobalEvents.TriggerSoulFreed(0);
		Fall();
		Assert.Contains("Affliction_Blind 5", Laid());
	}

	/// <summary>
	/// Segment 4 splits by chain: chain 0 gives the Kiln's Volcano curse, chain 1 the Gloom's and
	/// chain 2 (see the first test) the Citadel's. Segment 7 names no area, so the title decides,
	/// and with no title the map's Roots curse applies. StartsWith allows for effects laid after
	/// the first ones.
	/// </summary>
	[Theory]
	[InlineData(0, 0, "", "Crab 0.15")]
	[InlineData(1, 1, "", "Spores 0.1")]
	[InlineData(2, 0, "", "Cold 0.15")]
	[InlineData(3, 0, "", "Hunger 0.05")]
	[InlineData(4, 0, "", "Injury 0.1, Curse 0.03, Hot 0.2")]
	[InlineData(4, 1, "", "Drowsy 0.2")]
	[InlineData(7, 0, "THE MESA", "Hot 0.15")]
	[InlineData(7, 0, "", "Spores 0.1")]
	public void TheStagesIndicesThenItsTitleThenTheMapNameTheArea(int segmentIndex, int chainIndex, string title, string curse)
	{
		FinalAscent.Active = true;
		FinalAscentSegments.CurrentStage = new FinalAscentStage { SegmentIndex = segmentIndex, ChainIndex = chainIndex, Title = title };

		Fall();

		Assert.StartsWith(curse, Laid());
	}

	[Fact]
	public void TheRoomsFAPropertyAloneTurnsFinalAscentOn()
	{
		// FinalAscent.Active is left false, so the stage is ignored until the room's FA property
		// is set to true. Joining as master changes nothing by itself.
		FinalAscentSegments.CurrentStage = new FinalAscentStage { SegmentIndex = 2, ChainIndex = 1 };
		PhotonNetwork.JoinRoom(true);
		Fall();
		Assert.Equal("Spores 0.1, Affliction_Numb 10", Laid());

		PhotonNetwork.CurrentRoom.CustomProperties["FA"] = true;
		Fall();
		Assert.Contains("Hot 0.15", Laid());
	}
}

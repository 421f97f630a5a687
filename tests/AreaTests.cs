/*
 * Checks which curse a fall lays for each segment and biome, including the ambience-stinger rule
 * for the middle areas and the no-curse cases at the peak and in an unknown segment. Each test
 * lays the map, falls once and compares the laid effects, given as comma-separated names with
 * amounts.
 */
using Xunit;

namespace MadeInAPeak.Tests;

public class AreaTests : GameTest
{
	/// <summary>
	/// Tropics with Shore still gives the Shore crab, so in that segment the biome picks the curse.
	/// Peak with Volcano gives nothing, so Peak wins over the biome.
	/// </summary>
	[Theory]
	[InlineData(Segment.Beach, BiomeType.Shore, "Crab 0.15")]
	[InlineData(Segment.Tropics, BiomeType.Shore, "Crab 0.15")]
	[InlineData(Segment.Tropics, BiomeType.Tropics, "Poison 0.05, RPCA_Fall 0.05")]
	[InlineData(Segment.Tropics, BiomeType.Roots, "Spores 0.1, Affliction_Numb 10")]
	[InlineData(Segment.Alpine, BiomeType.Alpine, "Cold 0.15, Drowsy 0.1, Affliction_Blind 10")]
	[InlineData(Segment.Alpine, BiomeType.Mesa, "Hot 0.15, thorns 2")]
	[InlineData(Segment.Caldera, BiomeType.Volcano, "Hunger 0.05, Hot 0.15")]
	[InlineData(Segment.Caldera, BiomeType.Gloom, "Drowsy 0.2, Affliction_Numb 20")]
	[InlineData(Segment.TheKiln, BiomeType.Volcano, "Injury 0.1, Curse 0.03, Hot 0.2, Petrify 0.05, Web 0.3")]
	[InlineData(Segment.TheKiln, BiomeType.Citadel, "Injury 0.1, Curse 0.03, Petrify 0.075, Crab 0.8, Affliction_Numb 10, RPCA_Fall 1")]
	[InlineData(Segment.Void, BiomeType.Void, "")]
	[InlineData(Segment.Peak, BiomeType.Volcano, "")]
	public void EachAreaLaysItsCurse(Segment segment, BiomeType biome, string curse)
	{
		LayMap(segment, biome);

		Fall();

		Assert.Equal(curse, Laid());
	}

	[Theory]
	[InlineData(Segment.Tropics, BiomeType.Roots, "playedTropicsOrRoots")]
	[InlineData(Segment.Alpine, BiomeType.Alpine, "playedAlpineOrMesa")]
	[InlineData(Segment.Caldera, BiomeType.Gloom, "playedCalderaOrGloom")]
	[InlineData(Segment.Beach, BiomeType.Shore, null)]
	[InlineData(Segment.TheKiln, BiomeType.Citadel, null)]
	public void MiddleAreasCurseOnlyOnceTheirStingerHasPlayed(Segment segment, BiomeType biome, string flag)
	{
		LayMap(segment, biome);
		// With an AmbienceAudio present and all three flags false, the first fall should curse
		// only in Shore and the Citadel.
		AmbienceAudio ambience = new UnityEngine.GameObject("Ambience").AddComponent<AmbienceAudio>();

		Fall();
		Assert.Equal(flag == null, Laid() != "");

		if (flag == null) return;
		// The flag is looked up by name through reflection. A flag name that is not a public field
		// of AmbienceAudio gives a null field here, and the test then fails at run time.
		typeof(AmbienceAudio).GetField(flag).SetValue(ambience, true);
		Fall();
		Assert.NotEqual("", Laid());
	}

	[Fact]
	public void AtThePeakNoCurseIsLaid()
	{
		new UnityEngine.GameObject("Progress").AddComponent<MountainProgressHandler>().peakHeight = 15f;

		Fall();

		Assert.Equal("", Laid());
	}

	[Fact]
	public void AnUnknownSegmentSetsTheMaxToMinusOne()
	{
		// The value 99 matches no named Segment. The test expects localMaxHeight to be -1 and
		// nothing to be laid.
		LayMap((Segment)99, BiomeType.Tropics);

		Fall();

		Assert.Equal(-1f, AbyssCurseModBase.localMaxHeight);
		Assert.Equal("", Laid());
	}
}

/*
 * Checks when a drop in height lays the area curse. The drop must reach ten metres below the
 * latest high. Reaching 4 m or lower, resting near the anchor, or a recent death resets the
 * tracking, and only the local climber that is not a bot is tracked.
 */
using Xunit;

namespace MadeInAPeak.Tests;

public class FallTrackingTests : GameTest
{
	[Fact]
	public void AFallOfTenMetresLaysTheAreaCurse()
	{
		Fall();

		Assert.Equal("Spores 0.1, Affliction_Numb 10", Laid());
		Assert.Equal(18f, AbyssCurseModBase.localMaxHeight);
	}

	[Fact]
	public void OnlyADropOfTenMetresBelowTheLatestHighCurses()
	{
		At(30f);
		// From 30 to 20.5 is a drop of only 9.5 m. From 40 to 30 is exactly ten and does curse, so
		// the ten-metre bound counts as reached.
		At(20.5f);
		Assert.Equal("", Laid());

		At(40f);
		At(30f);
		Assert.Equal("Spores 0.1, Affliction_Numb 10", Laid());
	}

	[Fact]
	public void AtOrBelowFourMetresEverythingReanchors()
	{
		At(14f);
		At(4f);

		Assert.Equal("", Laid());
	}

	[Fact]
	public void RestingNearTheLedgeAnchorSlidesTheMaxDown()
	{
		At(30f);
		At(21f);
		// Resting 2.25 s at 21 lowers the max from 30 to about 28.5. A later position of 19 is
		// then only 9.5 m below it.
		At(21f, 2.25f);
		Assert.Equal(28.5f, AbyssCurseModBase.localMaxHeight, 0.05f);

		At(19f);
		Assert.Equal("", Laid());
	}

	[Fact]
	public void DeathReanchorsAndGivesThreeSecondsOfGrace()
	{
		At(30f);
		climber.data.dead = true;
		At(30f);
		climber.data.dead = false;
		At(18f, 2.8f);
		Assert.Equal("", Laid());

		At(18f, 0.3f);
		At(8f);
		Assert.Equal("Spores 0.1, Affliction_Numb 10", Laid());
	}

	[Theory]
	[InlineData(false, false)]
	[InlineData(true, true)]
	public void RemoteCharactersAndBotsAreNotTracked(bool isLocal, bool isBot)
	{
		climber.IsLocal = isLocal;
		climber.isBot = isBot;

		Fall();

		Assert.Equal("", Laid());
	}
}

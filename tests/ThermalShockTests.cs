/*
 * Follows the thermal shock that a Caldera fall sets off. About five seconds after the fall, the
 * heat turns into cold. Twelve seconds later the cold turns back into heat. A ten-second cooldown
 * follows, during which falls only heat, and death stops the shock.
 */
using UnityEngine;
using Xunit;
using static CharacterAfflictions;

namespace MadeInAPeak.Tests;

public class ThermalShockTests : GameTest
{
	public ThermalShockTests() => LayMap(Segment.Caldera, BiomeType.Volcano);

	[Fact]
	public void TheShockTurnsHeatToColdAndBackThenRestsTenSeconds()
	{
		Camera camera = new GameObject("Main Camera").AddComponent<Camera>();
		Fall();
		Run(4.5f);
		Assert.Equal(0.15f, Status(STATUSTYPE.Hot));
		Assert.NotEqual(default, camera.transform.position);

		// At the flip, 0.15 of heat becomes 0.225 of cold, one and a half times as much.
		Run(1f);
		Assert.Equal(0f, Status(STATUSTYPE.Hot));
		Assert.Equal(0.225f, Status(STATUSTYPE.Cold), 0.001f);

		// The cold phase: a Caldera fall adds cold instead of heat.
		Fall();
		Assert.Equal(0.375f, Status(STATUSTYPE.Cold), 0.001f);
		Run(10f);
		Assert.Equal(0.375f, Status(STATUSTYPE.Cold), 0.001f);
		// Twelve seconds after the first flip, the 0.375 of cold becomes 0.9375 of heat, two and a
		// half times as much.
		Run(2f);
		Assert.Equal(0f, Status(STATUSTYPE.Cold));
		Assert.Equal(0.9375f, Status(STATUSTYPE.Hot), 0.001f);

		// Within the cooldown a fall only heats.
		Fall();
		Run(6f);
		Assert.Equal(1.0875f, Status(STATUSTYPE.Hot), 0.001f);

		// By now the cooldown has run out, so this fall starts a new shock, which clears the heat
		// 6 s later.
		Run(4f);
		Fall();
		Run(6f);
		Assert.Equal(0f, Status(STATUSTYPE.Hot));
	}

	[Fact]
	public void WithoutHeatOrCameraTheShockAddsBaseColdOnTime()
	{
		Fall();
		climber.refs.afflictions.SetStatus(STATUSTYPE.Hot, 0f);

		Run(4.5f);
		Assert.Equal(0f, Status(STATUSTYPE.Cold));
		Run(1f);
		// With no heat to turn, the flip sets a base cold of 0.1. Twelve seconds later that
		// becomes 0.25 of heat by the same factor of 2.5. The missing camera does not stop it.
		Assert.Equal(0.1f, Status(STATUSTYPE.Cold));
		Run(12f);
		Assert.Equal(0.25f, Status(STATUSTYPE.Hot), 0.001f);
	}

	[Fact]
	public void DeathStopsTheShock()
	{
		Fall();
		climber.data.dead = true;
		At(18f);
		climber.data.dead = false;

		Run(20f);

		// After 20 s only the first fall's amounts remain, because the shock never flipped.
		Assert.Equal("Hunger 0.05, Hot 0.15", Laid());
	}
}

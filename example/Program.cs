// The host's part, and no more: like BepInEx it puts the plugin on a new GameObject, then it lays
// the map, puts a local climber holding an item on it, climbs to one height and falls to the other,
// and prints what the plugin laid on the climber, then again 20 s later.
// Usage: dotnet run --project example -- <segment> <biome> <climb to (m)> <fall to (m)>
using System.Globalization;
using MadeInAPeak;
using UnityEngine;
using Zorro.Core;

string[] a = args.Length == 4 ? args : ["Tropics", "Roots", "30", "18"];
float top = float.Parse(a[2], CultureInfo.InvariantCulture), bottom = float.Parse(a[3], CultureInfo.InvariantCulture);

new GameObject("BepInEx_Manager").AddComponent<AbyssCurseModBase>();
new GameObject("Map").AddComponent<MapHandler>().InitializeMap(Enum.Parse<Segment>(a[0]), Enum.Parse<BiomeType>(a[1]));

var climber = new GameObject("Climber").AddComponent<Character>();
climber.IsLocal = true;
climber.player = new Peak.Player();
climber.player.itemSlots[0] = new ItemSlot();
climber.data.currentItem = new GameObject("Rope").AddComponent<Item>();
climber.refs.items.EquipSlot(Optionable<byte>.Some(0));

Console.WriteLine($"Climbing to {top} m in {a[0]} / {a[1]}, then falling to {bottom} m.");
Move(top, 0.5f);
Move(bottom, 2f);
Report("after the fall");
for (int i = 0; i < 200; i++) Engine.Frame(0.1f);
Report("20 s later");

// Moves the climber one step of `step` metres a frame (0.1 s) until it reaches the height.
void Move(float height, float step)
{
	do
	{
		float y = climber.Center.y;
		climber.transform.position = new Vector3(0f, Math.Abs(height - y) <= step ? height : y + Math.Sign(height - y) * step, 0f);
		Engine.Frame(0.1f);
	}
	while (climber.Center.y != height);
}

void Report(string when)
{
	CharacterAfflictions afflictions = climber.refs.afflictions;
	Console.WriteLine($"-- {when} (t = {Time.time:0.0} s, height {climber.Center.y} m)");
	foreach (var (type, amount) in afflictions.statuses) Console.WriteLine($"status {type} {amount:0.###}");
	foreach (var affliction in afflictions.afflictionList) Console.WriteLine($"affliction {affliction.GetType().Name} {affliction.totalTime} s");
	foreach (var rpc in climber.refs.view.sentRpcs.Concat(climber.refs.items.photonView.sentRpcs))
		Console.WriteLine($"rpc {rpc.method} to {rpc.target}: {string.Join(", ", rpc.parameters)}");
	Console.WriteLine($"thorns {afflictions.thorns}, skeleton {climber.data.isSkeleton}, holding a slot {climber.refs.items.currentSelectedSlot.IsSome}");
	if (UnityEngine.Object.FindFirstObjectByType<GhostBall>() is GhostBall ghost) Console.WriteLine($"ghost at {ghost.transform.position}");
	if (UnityEngine.Object.FindFirstObjectByType<Dynamite>() is Dynamite dynamite) Console.WriteLine($"dynamite at {dynamite.transform.position}, lit {dynamite.lit}");
}

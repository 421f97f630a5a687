// Stand-in for the Final Ascent mod, as it would sit beside the plugin when installed: the types and
// members that CharacterHeightPatch.InitReflection looks up by name.
namespace TrueFinalAscent
{
	public static class FinalAscent
	{
		public static bool Active { get; set; }
	}

	public static class FinalAscentSegments
	{
		public static FinalAscentStage CurrentStage { get; set; }
	}

	public class FinalAscentStage
	{
		public int SegmentIndex;
		public int ChainIndex;
		public string Title;
	}
}

public static class VoidBiome
{
	public static bool VoidBiomeActive;
}

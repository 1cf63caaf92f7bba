namespace Inversion2D
{
	/// <summary>
	/// Render layer indices (0-255, drawn back to front) named by the game code.
	/// </summary>
	public enum RenderLayers
	{
		Background = 0,
		Arena = 247,
		Effect = 248,
		ParticleDistortion = 249,
		Debug = 254,
		HUD = 255,
	}

	/// <summary>
	/// Sort orders inside a layer.
	/// </summary>
	public static class ArenaSortOrder
	{
		public const int BlockStatic = 0;
	}

	public static class DebugSortOrder
	{
		public const int ArenaBlocks = 8388607;
	}

	public static class GraphicsConstants
	{
		/// <summary>
		/// Scenes draw in ascending SortIndex; the debug scene comes after the UI (100).
		/// </summary>
		public const int DEBUG_SCENE_INDEX = 1000;
	}
}

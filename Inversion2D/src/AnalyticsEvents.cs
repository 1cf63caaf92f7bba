namespace Inversion2D
{
	/// <summary>
	/// Importance levels of fighter analytics events (see AnalyticsSystem.RecordFighterEvent).
	/// </summary>
	public static class AnalyticsEvents
	{
		public enum EventType
		{
			AnalyticsGroundStateChange = 1,
		}

		public static class EventOrigin
		{
			public const int SpawnCameraCharacter = 5;
			public const int GamePlay = 10;
		}
	}
}

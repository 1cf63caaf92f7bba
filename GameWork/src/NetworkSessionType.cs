namespace GameWork
{
    /// <summary>
    /// We can't use the existing network session type internally, since it is sealed. We will emulate the network session type
    /// in order to respond to events without concerning ourselves with the concrete implementation(s) (will be mapped to astract interface).
    /// </summary>
	public enum NetworkSessionType
	{
		/// <summary>
		/// Mirrors the platform session type so code does not depend on the sealed original.
		/// </summary>
		Local,
		LocalWithLeaderboards,
		SystemLink,
		PlayerMatch,
		Ranked
	}
}

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Values of the int PrivacySetting kept in user settings and profiles; anything above Public
	/// hides the profile.
	/// </summary>
	public static class PlayerPrivacySetting
	{
		public const int Public = 0;
		public const int Private = 1;
	}
}

namespace Moona
{
	/// <summary>
	/// An MObject with a known playing time, such as a voice line.
	/// </summary>
	public abstract class MPlayable : MObject
	{
		/// <summary>
		/// Seconds one play lasts at normal pitch.
		/// </summary>
		public abstract float Length { get; }
	}
}

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Settings holder for the clear UI effects; FxParams names it through its alias Sett and reads
	/// nothing from it yet.
	/// </summary>
	public static class ClearUiFxUnitySettings
	{
	}
}

namespace BrisaTec.Ccg {
	/// <summary>
	/// Which tournaments a schedule request asks for.
	/// </summary>
	public enum TournamentFilter {
		All = 0,
	}
}

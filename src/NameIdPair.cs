namespace BrisaTec.Ccg
{
	/// <summary>
	/// A player's account id with the name shown for it.
	/// </summary>
	public class NameIdPair
	{
		public DBID AccountId;
		public string Name;

		private NameIdPair()
		{
		}

		public NameIdPair(DBID accountId, string name)
		{
			AccountId = accountId;
			Name = name;
		}

		public override string ToString()
		{
			return string.Format("{0}[{1}]", Name, AccountId);
		}
	}
}

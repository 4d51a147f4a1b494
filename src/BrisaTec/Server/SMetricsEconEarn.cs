using BrisaTec;
using BrisaTec.Ccg;

namespace BrisaTec.Server
{
	/// <summary>
	/// The account earned something: a currency, or another asset (experience, cards, items...),
	/// with the asset's GUID when it has one; the amount, and what gave it.
	/// </summary>
	public class SMetricsEconEarn : SMetricsRecord
	{
		public readonly string Asset;
		public readonly GUID AssetGuid;
		public readonly int Amount;
		public readonly string Source;

		public SMetricsEconEarn(DBID accountId, Currency currency, int amount, string source)
			: this(accountId, currency.ToString(), GUID.Invalid, amount, source) { }

		public SMetricsEconEarn(DBID accountId, NonCurrencyAsset asset, int amount, string source)
			: this(accountId, asset.ToString(), GUID.Invalid, amount, source) { }

		public SMetricsEconEarn(DBID accountId, NonCurrencyAsset asset, GUID assetGuid, int amount, string source)
			: this(accountId, asset.ToString(), assetGuid, amount, source) { }

		SMetricsEconEarn(DBID accountId, string asset, GUID assetGuid, int amount, string source) : base(accountId)
		{
			Asset = asset;
			AssetGuid = assetGuid;
			Amount = amount;
			Source = source;
		}

		public override string ToString()
		{
			return string.Format("{0} Asset={1} Guid={2} Amount={3} Source={4}", base.ToString(), Asset, AssetGuid, Amount, Source);
		}
	}
}

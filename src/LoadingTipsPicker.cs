using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg {
	public class LoadingTipData {
		// Localization key of the tip
		public string StringKey;
		public int Weight = 1;
		// Eval expression the player must pass for the tip to show; empty for everyone
		public string Condition;
	}

	/// <summary>
	/// Picks loading screen tips at random by weight from the tips database, never the same tip
	/// twice in a row when there is another.
	/// </summary>
	public class LoadingTipsPicker : MTSingleton<LoadingTipsPicker>, ISingleton {
		[OmitFromChecksum]
		const string filename = "LoadingTipsDb";

		public List<LoadingTipData> Tips = new List<LoadingTipData>();

		readonly List<LoadingTipData> eligible = new List<LoadingTipData>();
		LoadingTipData last;

		public ISingleton Init() {
			var db = Util.Json.FromJsonResouceFile<LoadingTipsPicker>(filename, false);
			return db ?? this;
		}

		/// <summary>
		/// Keeps the tips whose condition the player the context describes passes; a condition
		/// that does not parse drops its tip.
		/// </summary>
		public void Initialize(ref SActivationContext context) {
			eligible.Clear();
			foreach (LoadingTipData tip in Tips) {
				if (tip == null || tip.Weight <= 0 || string.IsNullOrEmpty(tip.StringKey))
					continue;
				if (!string.IsNullOrEmpty(tip.Condition)) {
					IEval<long> eval;
					string error;
					if (!XDebug.Verify(EvalParser.TryParse(tip.Condition, out eval, out error), "Loading tip {0}: {1}", tip.StringKey, error))
						continue;
					if (eval.Evaluate(ref context) == 0)
						continue;
				}
				eligible.Add(tip);
			}
		}

		public LoadingTipData Pick() {
			int total = 0;
			foreach (LoadingTipData tip in eligible) {
				if (tip != last || eligible.Count == 1)
					total += tip.Weight;
			}
			if (total <= 0)
				return null;
			int pick = Random.Range(0, total);
			foreach (LoadingTipData tip in eligible) {
				if (tip == last && eligible.Count > 1)
					continue;
				pick -= tip.Weight;
				if (pick < 0) {
					last = tip;
					return tip;
				}
			}
			return null;
		}
	}
}

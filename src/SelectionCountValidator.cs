using System;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Follows a card wheel's selection and says whether its size is within [min, max]: IsValid
	/// (for the wheel's Okay button), IsValidChanged when that changes, and CanAdd / CanTarget to
	/// refuse picks past the maximum. Dispose detaches it from the wheel.
	/// </summary>
	public class SelectionCountValidator : IDisposable
	{
		private CardWheel wheel;
		private bool isValid;

		public int SelectionMin { get; }
		public int SelectionMax { get; }

		public event EventHandler IsValidChanged;

		public SelectionCountValidator(CardWheel wheel, int selectionMin, int selectionMax)
		{
			this.wheel = wheel;
			SelectionMin = selectionMin;
			SelectionMax = selectionMax;
			isValid = computeIsValid();
			wheel.SelectionChanged += onSelectionChanged;
		}

		private int Count => wheel != null ? wheel.InternalSelectedCardCount : 0;

		public bool IsValid => wheel != null ? computeIsValid() : isValid;

		public bool CanAdd => Count < SelectionMax;

		/// <summary>
		/// For CardWheel.CanTarget: null when the card may be picked, else the message why not. A
		/// single-choice wheel replaces its pick, so it never refuses.
		/// </summary>
		public string CanTarget(Card card)
		{
			if (CanAdd || (wheel != null && wheel.TargetingMode == TargetingMode.Single))
				return null;
			return Localization.Get("MaxCardsSelected");
		}

		private bool computeIsValid()
		{
			int count = Count;
			return count >= SelectionMin && count <= SelectionMax;
		}

		private void onSelectionChanged(object sender, CardWheelSelectionChangedArgs args)
		{
			bool valid = computeIsValid();
			if (valid != isValid)
			{
				isValid = valid;
				IsValidChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public void Dispose()
		{
			if (wheel != null)
			{
				wheel.SelectionChanged -= onSelectionChanged;
				wheel = null;
			}
		}
	}
}

/*
 * Carries the details of one card wheel selection change as event arguments. The three static
 * factories are the only public way to build one, and each fills the slots it does not use with
 * null and -1.
 */
using System;

namespace BrisaTec.Ccg
{
	[Serializable]
	public class CardWheelSelectionChangedArgs : EventArgs
	{
		public CardWheelSelectionChangedType ChangeType;

		public Card NewItem;

		public int NewIndex;

		public Card OldItem;

		public int OldIndex;

		/// <summary>
		/// Protected, so outside code gets instances from Add, Remove or Reset. Add fills only the
		/// new slot, Remove fills only the old slot, and Reset fills neither.
		/// </summary>
		protected CardWheelSelectionChangedArgs(CardWheelSelectionChangedType changeType, Card newItem, int newIndex, Card oldItem, int oldIndex)
		{
			this.ChangeType = changeType;
			this.NewItem = newItem;
			this.NewIndex = newIndex;
			this.OldItem = oldItem;
			this.OldIndex = oldIndex;
		}

		public static CardWheelSelectionChangedArgs Add(Card item, int index)
		{
			return new CardWheelSelectionChangedArgs(CardWheelSelectionChangedType.Add, item, index, null, -1);
		}

		public static CardWheelSelectionChangedArgs Remove(Card item, int index)
		{
			return new CardWheelSelectionChangedArgs(CardWheelSelectionChangedType.Remove, null, -1, item, index);
		}

		public static CardWheelSelectionChangedArgs Reset()
		{
			return new CardWheelSelectionChangedArgs(CardWheelSelectionChangedType.Reset, null, -1, null, -1);
		}
	}
}

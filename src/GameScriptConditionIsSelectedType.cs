/*
 * Tests the front player's current selection against the configured ActionTarget type. Most types
 * are a plain runtime type check, and None requires an empty selection. Brand, Path and Power also
 * check the card data type, so a PlayerModifier whose card is not a Brand fails the Brand test.
 * Unlisted types return false.
 */
namespace BrisaTec.Ccg
{
	public class GameScriptConditionIsSelectedType : IGameScriptCondition
	{
		public ActionTarget.Type Type;

		public void Initialize(GameScriptTrigger trigger) { }

		public bool Evaluate(ref GameScriptContext context)
		{
			// Read from the static front player's selection, not from the passed context, which
			// this method never uses.
			ISelectableObject selected = SelectionController.FrontPlayer.SelectedObject;
			switch (Type)
			{
				// These is checks also accept subclasses of the named class, and all of them are
				// false for a null selection.
				case ActionTarget.Type.Card:
					return (selected is Card);
				case ActionTarget.Type.Creature:
					return (selected is Creature);
				case ActionTarget.Type.Lane:
					return (selected is Lane);
				case ActionTarget.Type.LaneEnchantment:
					return (selected is LaneEnchantment);
				case ActionTarget.Type.None:
					return (selected == null);
				case ActionTarget.Type.Player:
					return (selected is Player);
				case ActionTarget.Type.PlayerModifier:
					return (selected is PlayerModifier);
				case ActionTarget.Type.PlayerModifierSlot:
					return (selected is PlayerModifierSlot);
				case ActionTarget.Type.Brand:
					{
						if (!(selected is PlayerModifier))
						{
							return false;
						}

						PlayerModifier player = selected as PlayerModifier;
						// The is check above already excludes null, so here the null test only
						// guards the cast.
						return player != null && player.CardData.type == CardType.Brand;
					}
				case ActionTarget.Type.Path:
					{
						if (!(selected is PathObject))
						{
							return false;
						}

						PathObject player = selected as PathObject;
						return player != null && player.CardData.type == CardType.Path;
					}
				case ActionTarget.Type.Power:
					{
						if (!(selected is PowerObject))
						{
							return false;
						}

						PowerObject player = selected as PowerObject;
						return player != null && player.CardData.type == CardType.Power;
					}
				case ActionTarget.Type.Library:
					return (selected is Library);
				case ActionTarget.Type.Graveyard:
					return (selected is Graveyard);
				default:
					return false;
			}
		}
	}
}

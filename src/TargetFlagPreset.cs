/*
 * Holds shared TargetFlagSet presets for zones, card kinds, relations and redirects. Most are
 * built from TargetFlag lists, and some are unions of other presets made with |. Static field
 * initializers run in textual order, so a preset built from other presets must stay below them;
 * otherwise it would combine default values. The range presets and PlayerCard have no initializer
 * here, so they hold default(TargetFlagSet), the same value as None, until something assigns them.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public static class TargetFlagPreset
	{
		public static TargetFlagSet None = default( TargetFlagSet );
		/// <summary>
		/// Without an initializer, this field and the other Range fields below equal None until
		/// assigned.
		/// </summary>
		public static TargetFlagSet RangeUnlimited;
		public static TargetFlagSet Range0;
		public static TargetFlagSet Range1;
		public static TargetFlagSet Range2;
		public static TargetFlagSet Range3;
		public static TargetFlagSet Range4;
		public static TargetFlagSet Range5;
		public static TargetFlagSet Range6;

		/// <summary>
		/// Like the Range fields, the MinRange fields start as default(TargetFlagSet).
		/// </summary>
		public static TargetFlagSet MinRange1;
		public static TargetFlagSet MinRange2;
		public static TargetFlagSet MinRange3;
		public static TargetFlagSet MinRange4;
		public static TargetFlagSet MinRange5;
		public static TargetFlagSet MinRange6;

		/// <summary>
		/// Also has no initializer, so it starts equal to None.
		/// </summary>
		public static TargetFlagSet PlayerCard;

		/// <summary>
		/// This preset includes the Library and Graveyard flags themselves, but none of the
		/// per-card InLibrary, InGraveyard or InHand flags. Those per-card flags are grouped in the
		/// presets that follow.
		/// </summary>
		public static TargetFlagSet EntitiesInPlay = new TargetFlagSet( TargetFlag.Creature
														, TargetFlag.Lane
														, TargetFlag.LaneEnchantment
														, TargetFlag.Player
														, TargetFlag.Library
														, TargetFlag.Graveyard
														, TargetFlag.PlayerModifier
														, TargetFlag.PlayerModifierSlot
														, TargetFlag.Brand
														, TargetFlag.Path
														, TargetFlag.Power
		                                                );

		public static TargetFlagSet CardsInLibrary = new TargetFlagSet( TargetFlag.CreatureInLibrary
		                                              				  , TargetFlag.SpellInLibrary
		                                              				  , TargetFlag.LaneEnchantmentInLibrary
		                                              				  , TargetFlag.PlayerModifierInLibrary
		                                              );

		public static TargetFlagSet CardsInGraveyard = new TargetFlagSet( TargetFlag.CreatureInGraveyard
		                                                 , TargetFlag.LaneEnchantmentInGraveyard
		                                                 , TargetFlag.SpellInGraveyard
		                                                 , TargetFlag.PlayerModifierInGraveyard
		                                );

		public static TargetFlagSet CardsInHand = new TargetFlagSet( TargetFlag.CreatureInHand
		                                        , TargetFlag.LaneEnchantmentInHand
		                                        , TargetFlag.SpellInHand
		                                        , TargetFlag.PlayerModifierInHand
		                                );

		/// <summary>
		/// Union of the library, graveyard and hand sets, so a flag added to any of those three
		/// appears here as well. It must stay below all three.
		/// </summary>
		public static TargetFlagSet CardsOutOfPlay = CardsInLibrary | CardsInGraveyard | CardsInHand;

		/// <summary>
		/// Each AnyZone set pairs one in-play flag with the matching library, graveyard and hand
		/// flags.
		/// </summary>
		public static TargetFlagSet CreatureInAnyZone = new TargetFlagSet( TargetFlag.Creature
		                                                          , TargetFlag.CreatureInLibrary
		                                                          , TargetFlag.CreatureInGraveyard
		                                                          , TargetFlag.CreatureInHand
		);

		/// <summary>
		/// The in-play member of this set is TargetFlag.Card, while its other three members are the
		/// Spell zone flags.
		/// </summary>
		public static TargetFlagSet SpellInAnyZone = new TargetFlagSet( TargetFlag.Card
			                                                       , TargetFlag.SpellInLibrary
			                                                       , TargetFlag.SpellInGraveyard
			                                                       , TargetFlag.SpellInHand
		);

		public static TargetFlagSet LaneEnchantmentInAnyZone = new TargetFlagSet( TargetFlag.LaneEnchantment
		                                                                , TargetFlag.LaneEnchantmentInLibrary
		                                                                , TargetFlag.LaneEnchantmentInGraveyard
		                                                                , TargetFlag.LaneEnchantmentInHand
		);

		public static TargetFlagSet PlayerModifierInAnyZone = new TargetFlagSet( TargetFlag.PlayerModifier
		                                                               , TargetFlag.PlayerModifierInLibrary
		                                                               , TargetFlag.PlayerModifierInGraveyard
		                                                               , TargetFlag.PlayerModifierInHand
		);

		public static TargetFlagSet Owner = new TargetFlagSet( TargetFlag.Owner );
		public static TargetFlagSet Ally = new TargetFlagSet( TargetFlag.Ally );
		public static TargetFlagSet Opponent = new TargetFlagSet( TargetFlag.Opponent );
		public static TargetFlagSet OpponentAlly = new TargetFlagSet( TargetFlag.OpponentAlly );
		
		/// <summary>
		/// Friendly and Enemy split the four relation flags of AnyRelation into two pairs.
		/// </summary>
		public static TargetFlagSet Friendly = new TargetFlagSet( TargetFlag.Owner, TargetFlag.Ally );
		public static TargetFlagSet Enemy = new TargetFlagSet( TargetFlag.Opponent, TargetFlag.OpponentAlly );

		public static TargetFlagSet AnyRelation = new TargetFlagSet( TargetFlag.Owner
		                                                     , TargetFlag.Ally
		                                                     , TargetFlag.Opponent
		                                                     , TargetFlag.OpponentAlly
		                                                     );

		/// <summary>
		/// The | here takes a single TargetFlag rather than a set, adding Player to the four
		/// relation flags.
		/// </summary>
		public static TargetFlagSet AnyPlayer = AnyRelation | TargetFlag.Player;
		public static TargetFlagSet Being = new TargetFlagSet( TargetFlag.Player, TargetFlag.Creature );
		/// <summary>
		/// Relation flags plus Player and Creature. It relies on AnyRelation and Being already
		/// being initialized above it.
		/// </summary>
		public static TargetFlagSet AnyBeing = AnyRelation | Being;

		/// <summary>
		/// Groups eleven flags, from InheritTarget to OccupyingLaneEnchantment. Activator is among
		/// them and also has its own single-flag preset below.
		/// </summary>
		public static TargetFlagSet RedirectFlags = new TargetFlagSet( TargetFlag.InheritTarget
		                                                               , TargetFlag.EffectController
		                                                               , TargetFlag.OpposingPlayer
																	   , TargetFlag.Activator
		                                                               , TargetFlag.AbilitySource
		                                                               , TargetFlag.TargetController
																	   , TargetFlag.TargetOpposingController
		                                                               , TargetFlag.ActivatorLane
		                                                               , TargetFlag.TargetLane
		                                                               , TargetFlag.OccupyingCreature
		                                                               , TargetFlag.OccupyingLaneEnchantment );

		public static TargetFlagSet Activator = new TargetFlagSet( TargetFlag.Activator );
		
		/// <summary>
		/// Built straight from BitSet64.All rather than from a list of TargetFlag values.
		/// </summary>
		public static TargetFlagSet Any = new TargetFlagSet( BitSet64.All );
		/// <summary>
		/// The complement of the set holding only Deprecated, so combining another set with it
		/// using &amp; keeps everything except Deprecated.
		/// </summary>
		public static TargetFlagSet NonDeprecated = ~new TargetFlagSet( TargetFlag.Deprecated );
	}
}

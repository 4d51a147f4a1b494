using System.Collections.Generic;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// A pair of before-state and after-state <see cref="SGame"/>s.
	/// This facilitates previewing an action's effects before/after it takes place.
	/// </summary>
	/// <remarks>The given PoV acting player <b>(should)</b> only have <b>known</b> information
	/// in his before and after <c>SPlayers</c>'s hands, decks, and boards.</remarks>
	public class GameActionPreview
	{
		/// <summary>Not enough information to determine preview value.</summary>
		public const string UnknownText = "CombatPreviewUnknown";

		public readonly SGame BeforeSGame, AfterSGame;

		/// <summary>
		/// The before and after <see cref="SPlayer"/>s corresponding to the given player.
		/// </summary>
		readonly List<STuple<Player, SPlayer, SPlayer>> BeforeAfterPlayers =
			new List<STuple<Player, SPlayer, SPlayer>>();

		/// <summary>
		/// The before and after <see cref="SCreature"/>s corresponding to the given creature.
		/// </summary>
		readonly List<STuple<Creature, SCreature, SCreature>> BeforeAfterCreatures =
			new List<STuple<Creature, SCreature, SCreature>>();

		/// <summary>
		/// The before and after <see cref="SPlayerModifier"/>s corresponding to the given player modifier.
		/// </summary>
		readonly List<STuple<PlayerModifier, SPlayerModifier, SPlayerModifier>> BeforeAfterPlayerModifiers =
			new List<STuple<PlayerModifier, SPlayerModifier, SPlayerModifier>>();

		/// <summary>The specific before and after <see cref="SPlayer"/>s.</summary>
		readonly List<STuple<Player, SPlayer, SPlayer>> SpecificBeforeAfterPlayers =
			new List<STuple<Player, SPlayer, SPlayer>>();

		/// <summary>The specific before and after <see cref="SCreature"/>s.</summary>
		readonly List<STuple<Creature, SCreature, SCreature>> SpecificBeforeAfterCreatures =
			new List<STuple<Creature, SCreature, SCreature>>();

		public GameAction? Action;
		public int ActingPlayer, TargetIndex;
		public bool SpecificOnly, ShowPositive, StealthCreatureExists;

		public GameActionPreview(SGame initialSGame, int povPlayer, int targetIndex, bool showPositive = true, bool specificOnly = false)
		{
			ShowPositive = showPositive;
			SpecificOnly = specificOnly;
			BeforeSGame = initialSGame;
			// Make a duplicate of the before state to use as the after state.
			AfterSGame = BeforeSGame.Clone(simulation: true, limitedInformation: true, povPlayer, cloneLookupEntities: false);

			// These flags mark the copy as a simulated, partial-knowledge state, so code that
			// reads them can treat it differently from the live game.
			AfterSGame.IsPreview = true;
			AfterSGame.IsNonOmniscient = true;

			TargetIndex = targetIndex;
		}

		/// <summary>Apply an action to <see cref="AfterSGame"/> before showing.</summary>
		/// <returns>An error message (if any).</returns>
		public string ApplyAction(int actingPlayer, GameAction action)
		{
			ActingPlayer = actingPlayer;
			Action = action;

			string errMsg = GameSimulator.ApplyAction(AfterSGame, ActingPlayer, action, false, null);

			// If the simulation fails, the pair lists keep whatever they held from an earlier
			// call, and Show would display those.
			if (errMsg != null)
			{
				return errMsg;
			}

			StealthCreatureExists = false;

			// Only the before state is scanned, so a stealth unit that appears only after the
			// action does not set this. The break leaves only the current team's lane loop, and
			// other teams are still scanned.
			foreach (STeam team in BeforeSGame.teams)
			{
				for (int i = 0; i < team.lanes.Count; i++)
				{
					SCreature sc = team.GetCreatureFromLane(i);

					if (sc != null && Card.GetHasStealthAndIdentityHidden(sc.CardData, sc.Abilities, sc.RevealedStealth))
					{
						StealthCreatureExists = true;
						break;
					}
				}
			}

			// The lists are rebuilt on each call, so applying a new action replaces the earlier
			// pairs. The Specific lists are not cleared here and keep growing across calls.
			BeforeAfterPlayers.Clear();
			BeforeAfterPlayerModifiers.Clear();
			BeforeAfterCreatures.Clear();
			for (int pi = 0; pi < BeforeSGame.players.Count; pi++)
			{
				Player player = GameController.GetPlayer(pi);
				SPlayer before_SPlayer = BeforeSGame.GetPlayer(pi);
				STeam before_team = before_SPlayer.Team;

				SPlayer after_SPlayer = AfterSGame.GetPlayer(pi);
				STeam after_team = after_SPlayer.Team;

				BeforeAfterPlayers.Add(STuple.Create(player, before_SPlayer, after_SPlayer));

				for (int i = 0; i < before_SPlayer.PlayerModifiers.Length; i++)
				{
					// The scene player's modifier slots are indexed in step with the simulated
					// player's slots, so both arrays must keep the same order. A slot is kept only
					// when both sides are non-null.
					PlayerModifier pm = player.PlayerModifiers[i];
					SPlayerModifier spmBefore = before_SPlayer.PlayerModifiers[i];

					if (pm != null && spmBefore != null)
					{
						// The modifier is looked up by Iid rather than by slot, so it still pairs
						// correctly if the action reorders modifiers in the after state.
						SPlayerModifier spmAfter = AfterSGame.GetEntity<SPlayerModifier>(spmBefore.Iid);

						BeforeAfterPlayerModifiers.Add(STuple.Create(pm, spmBefore, spmAfter));
					}
				}

				for (int i = 0; i < before_team.lanes.Count; i++)
				{
					// The scene creature is read from the same lane index as the before creature,
					// so scene lanes and simulated lanes must line up.
					Creature creature = player.Team.GetCreatureInLaneByIndex(i);
					SCreature scBeforeCreature = before_team.GetCreatureFromLane(i);

					if (scBeforeCreature != null)
					{
						// If the creature no longer exists in the after state, use whatever occupies its lane.
						SCreature scAfterCreature = AfterSGame.GetEntity<SCreature>(scBeforeCreature.Iid);

						// A creature that dies or leaves in the simulation has no entity with its
						// Iid in the after state. Its lane's new occupant, or null if the lane is
						// empty, then stands in as the after value.
						scAfterCreature = scAfterCreature ?? after_team.GetCreatureFromLane(i);

						BeforeAfterCreatures.Add(STuple.Create(creature, scBeforeCreature, scAfterCreature));
					}
				}
			}

			return null;
		}

		/// <returns>If the creature is original to the state.</returns>
		public bool AddSpecific(Creature creature)
		{
			if (creature != null)
			{
				foreach (STuple<Creature, SCreature, SCreature> beforeAfterCreature in BeforeAfterCreatures)
				{
					if (beforeAfterCreature.Item1 == creature)
					{
						SpecificBeforeAfterCreatures.Add(beforeAfterCreature);
						return true;
					}
				}
			}

			return false;
		}

		/// <returns>If the player is original to the state.</returns>
		public bool AddSpecific(Player player)
		{
			if (player != null)
			{
				foreach (STuple<Player, SPlayer, SPlayer> beforeAfterPlayer in BeforeAfterPlayers)
				{
					if (beforeAfterPlayer.Item1 == player)
					{
						SpecificBeforeAfterPlayers.Add(beforeAfterPlayer);
						return true;
					}
				}
			}

			return false;
		}

		/// <returns>If the custom target is originally a creature or player.</returns>
		public bool AddSpecific(IEntity entity)
		{
			if (entity != null)
			{
				switch (entity.ActionTargetType)
				{
					// A type that doesn't match its cast yields null, and the overload then
					// returns false.
					case ActionTarget.Type.Creature:
						// Try to get the specific before-after creature.
						return AddSpecific(entity as Creature);

					case ActionTarget.Type.Player:
						// Try to get the specific before-after player.
						return AddSpecific(entity as Player);
				}
			}

			return false;
		}

		/// <summary>Create the preview.</summary>
		public void Show()
		{
			List<STuple<Player, SPlayer, SPlayer>> beforeAfterPlayers = BeforeAfterPlayers;
			List<STuple<Creature, SCreature, SCreature>> beforeAfterCreatures = BeforeAfterCreatures;
			List<STuple<PlayerModifier, SPlayerModifier, SPlayerModifier>> beforeAfterPlayerModifiers = BeforeAfterPlayerModifiers;

			// With a hidden unit present, only entries added through AddSpecific are shown and
			// player modifiers are skipped entirely. A full before/after diff could expose what
			// the hidden unit is.
			if (SpecificOnly || StealthCreatureExists)
			{
				beforeAfterPlayers = SpecificBeforeAfterPlayers;
				beforeAfterCreatures = SpecificBeforeAfterCreatures;
				beforeAfterPlayerModifiers = null;
			}

			foreach (var t in beforeAfterPlayers)
			{
				t.Item1.ShowCombatPreview(t.Item2, t.Item3, StealthCreatureExists);
			}

			if (beforeAfterPlayerModifiers != null)
			{
				foreach (var t in beforeAfterPlayerModifiers)
				{
					if (t.Item1 != null)
					{
						t.Item1.ShowCombatPreview(BeforeSGame, t.Item2, AfterSGame, t.Item3, ShowPositive, StealthCreatureExists);
					}
				}
			}

			foreach (var t in beforeAfterCreatures)
			{
				if (t.Item1 != null)
				{
					t.Item1.ShowCombatPreview(ActingPlayer, Action, TargetIndex, BeforeSGame, t.Item2, AfterSGame, t.Item3, ShowPositive, StealthCreatureExists);
				}
			}
		}

		/// <summary>
		/// This clears every player, modifier and creature in the scene, not only the ones a given
		/// preview showed.
		/// </summary>
		public static void Hide()
		{
			foreach (Player player in SceneSingleton<GameController>.Instance.Players)
			{
				player.HideCombatPreview();

				foreach (PlayerModifier pm in player.PlayerModifiers)
				{
					if (pm != null)
					{
						pm.HideCombatPreview();
					}
				}
			}

			foreach (Team team in SceneSingleton<GameController>.Instance.Teams)
			{
				foreach (Creature creature in team.Lanes.Creatures)
				{
					creature.HideCombatPreview();
				}
			}

			// Remove new preview keyed persistent FXs.
			SceneSingleton<GameController>.Instance.RemoveKeyedPersistentFx((string key) =>
				key.StartsWith("$preview_"));
		}
	}
}

/*
 * Builds the per-event input of a scenario script: each static factory picks a GameScriptEvent and
 * decides which entity becomes the actor and which the target, and it passes Amount only for
 * damage and health events. The private constructor is the only way in, so every context comes
 * from one of these factories. The variable store is attached when SActivationContext is read, not
 * when the context is built, because KeyValueStore is still null at construction.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// One game event as the scenario script sees it: which event, the game, the presentation the
	/// script's steps go into, and an activation context whose actor is the entity that acted and
	/// whose target the entity the event is about (what a trigger's Eval conditions and values
	/// read; EvalCanTarget checks the target). Amount is the damage or health of the event, 0 when
	/// it has none. KeyValueStore is the script's variable store; FireEvent fills it in.
	/// </summary>
	public struct GameScriptContext
	{
		public GameScriptEvent Event;
		public SGame SGame;
		public Presentation Presentation;
		public int Amount;
		public IDictionary<string, object> KeyValueStore;

		/// <summary>
		/// Built once in the constructor and never reassigned; only the SActivationContext getter
		/// reads it.
		/// </summary>
		SActivationContext activationContext;

		/// <summary>
		/// The event's activation context; Evals read the script's variables through its value
		/// store.
		/// </summary>
		public SActivationContext SActivationContext
		{
			get
			{
				// The store is attached only when the activation context has none, so a ValueStore
				// it already carries is kept over KeyValueStore.
				var context = activationContext;
				if (context.ValueStore == null)
					context.ValueStore = KeyValueStore;
				return context;
			}
		}

		/// <summary>
		/// Private: a null actor or target becomes NullSEntity.Instance, so Evals never read a null
		/// entity, and amount defaults to 0 for events without damage or health.
		/// </summary>
		GameScriptContext(GameScriptEvent gameEvent, SGame sgame, Presentation presentation, ISEntity actor, ISEntity target, int amount = 0)
		{
			Event = gameEvent;
			SGame = sgame;
			Presentation = presentation;
			Amount = amount;
			KeyValueStore = null;
			// TriggerSet.None is passed because the context feeds script conditions, not a card
			// ability's trigger.
			activationContext = new SActivationContext(sgame, actor ?? NullSEntity.Instance, TriggerSet.None, target ?? NullSEntity.Instance);
		}

		public static GameScriptContext None(SGame sgame, Presentation presentation)
		{
			// Actor and target are both NullSEntity here, and the same holds for BeginGame and
			// EndGame.
			return new GameScriptContext(GameScriptEvent.None, sgame, presentation, null, null);
		}

		public static GameScriptContext BeginGame(SGame sgame, Presentation presentation)
		{
			return new GameScriptContext(GameScriptEvent.BeginGame, sgame, presentation, null, null);
		}

		public static GameScriptContext EndGame(SGame sgame, Presentation presentation)
		{
			return new GameScriptContext(GameScriptEvent.EndGame, sgame, presentation, null, null);
		}

		public static GameScriptContext WinMatch(SGame sgame, SPlayer winner, Presentation presentation)
		{
			// The winner is both actor and target, so a condition on either side reads the same
			// player.
			return new GameScriptContext(GameScriptEvent.WinMatch, sgame, presentation, winner, winner);
		}

		public static GameScriptContext BeginTurn(SGame sgame, SPlayer player, Presentation presentation)
		{
			// A turn's start is reported as the BeginPlayPhase event, and EndTurn below as
			// EndPlayPhase.
			return new GameScriptContext(GameScriptEvent.BeginPlayPhase, sgame, presentation, player, player);
		}

		public static GameScriptContext EndTurn(SGame sgame, SPlayer player, Presentation presentation)
		{
			return new GameScriptContext(GameScriptEvent.EndPlayPhase, sgame, presentation, player, player);
		}

		public static GameScriptContext Burn(SGame sgame, SPlayer player, SCard scard, Presentation presentation)
		{
			// The player is the actor and the burned card is the target. PlayCard pairs them the
			// same way.
			return new GameScriptContext(GameScriptEvent.Burn, sgame, presentation, player, scard);
		}

		public static GameScriptContext PlayCard(SGame sgame, SPlayer player, SCard scard, Presentation presentation)
		{
			return new GameScriptContext(GameScriptEvent.PlayCard, sgame, presentation, player, scard);
		}

		public static GameScriptContext Summon(SGame sgame, SCard scard, SCreature screature, Presentation presentation)
		{
			// The summoned creature is both actor and target, so conditions read it on either
			// side; the card parameter is not placed in the context.
			return new GameScriptContext(GameScriptEvent.Summon, sgame, presentation, screature, screature);
		}

		public static GameScriptContext PreCombatAttack(SGame sgame, ISEntity attacker, ISEntity defender, Presentation presentation)
		{
			return new GameScriptContext(GameScriptEvent.PreCombatAttack, sgame, presentation, attacker, defender);
		}

		public static GameScriptContext DealDamage(SGame sgame, ISEntity dealer, ISEntity target, int amount, Presentation presentation)
		{
			// The dealer acts and the damaged entity is the target, and amount carries the damage.
			// For example, 3 damage gives Amount 3.
			return new GameScriptContext(GameScriptEvent.DealDamage, sgame, presentation, dealer, target, amount);
		}

		public static GameScriptContext TakeDamage(SGame sgame, ISEntity target, int amount, Presentation presentation)
		{
			// The damaged entity is both actor and target, unlike DealDamage, which keeps the
			// dealer as the actor.
			return new GameScriptContext(GameScriptEvent.TakeDamage, sgame, presentation, target, target, amount);
		}

		public static GameScriptContext DealCombatDamageToPlayer(SGame sgame, ISEntity attacker, SPlayer player, int amount, Presentation presentation)
		{
			// The attacker is the actor and the hit player is the target.
			return new GameScriptContext(GameScriptEvent.DealCombatDamageToPlayer, sgame, presentation, attacker, player, amount);
		}

		public static GameScriptContext DealCombatDamageToCreature(SGame sgame, ISEntity dealer, ISEntity creature, int amount, Presentation presentation)
		{
			return new GameScriptContext(GameScriptEvent.DealCombatDamageToCreature, sgame, presentation, dealer, creature, amount);
		}

		public static GameScriptContext TakeCombatDamage(SGame sgame, ISEntity target, int amount, Presentation presentation)
		{
			return new GameScriptContext(GameScriptEvent.TakeCombatDamage, sgame, presentation, target, target, amount);
		}

		public static GameScriptContext HealthGained(SGame sgame, SPlayer player, int amount, Presentation presentation)
		{
			// Amount is the health gained, and the player is on both sides.
			return new GameScriptContext(GameScriptEvent.HealthGained, sgame, presentation, player, player, amount);
		}

		public static GameScriptContext Death(SGame sgame, ISEntity dead, Presentation presentation)
		{
			// The dead entity is both actor and target, so its own properties can be checked
			// either way.
			return new GameScriptContext(GameScriptEvent.Death, sgame, presentation, dead, dead);
		}

		public static GameScriptContext CombatKill(SGame sgame, ISEntity killer, ISEntity killed, Presentation presentation)
		{
			// The killer acts and the killed entity is the target.
			return new GameScriptContext(GameScriptEvent.CombatKill, sgame, presentation, killer, killed);
		}

		public static GameScriptContext SelectionChanged(SGame sgame, SPlayer player, ISEntity selected, Presentation presentation)
		{
			// The player acts on the selected entity, and BeginDrag and EndDrag pair the player
			// with the dragged entity in the same way.
			return new GameScriptContext(GameScriptEvent.SelectionChanged, sgame, presentation, player, selected);
		}

		public static GameScriptContext BeginDrag(SGame sgame, SPlayer player, ISEntity dragged, Presentation presentation)
		{
			return new GameScriptContext(GameScriptEvent.BeginDrag, sgame, presentation, player, dragged);
		}

		public static GameScriptContext EndDrag(SGame sgame, SPlayer player, ISEntity dragged, Presentation presentation)
		{
			return new GameScriptContext(GameScriptEvent.EndDrag, sgame, presentation, player, dragged);
		}
	}
}

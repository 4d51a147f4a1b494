/*
 * Grants several mutations to a card by calling grantRandomMutation against a table this class
 * builds. GenerateMutationTable fills the table through the base class's AddMutationToTable.
 * Activate calls grantRandomMutation MutationCount times, sharing one set of used indices across
 * the calls. Preview games get a bare Success with nothing granted.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class GodsporeMushroomEffect : GrantRandomMutationEffect
    {
        public const string Name = "GodsporeMushroomEffect";
        public override string ToString()
        {
            return Name;
        }
        private const int MutationCount = 3; // how many mutations apply to this card each time it is played
        protected override void GenerateMutationTable()
        {
            // Most entries use this expiry flag. The Frailty and Blast entries pass
            // SCardAbility.Flags.None instead, as does the final transform entry.
            SCardAbility.Flags duration = SCardAbility.Flags.ExpiresAtBeginningOfTurn;

            //augmentations (columns for +/-attack and +/-health)
            AddMutationToTable(false, 0, "TemporaryAttackHealthModifier", 1, duration, new AbilityValue(-2), new AbilityValue(0));
            AddMutationToTable(false, 0, "TemporaryAttackHealthModifier", 3, duration, new AbilityValue(-1), new AbilityValue(0));
            AddMutationToTable(false, 0, "TemporaryAttackHealthModifier", 6, duration, new AbilityValue(3), new AbilityValue(0));
            AddMutationToTable(false, 0, "TemporaryAttackHealthModifier", 8, duration, new AbilityValue(2), new AbilityValue(2));
            AddMutationToTable(false, 0, "TemporaryAttackHealthModifier", 12, duration, new AbilityValue(2), new AbilityValue(1));
            AddMutationToTable(false, 0, "TemporaryAttackHealthModifier", 12, duration, new AbilityValue(1), new AbilityValue(2));
            AddMutationToTable(false, 0, "TemporaryAttackHealthModifier", 12, duration, new AbilityValue(1), new AbilityValue(1));

            //bonus
            AddMutationToTable(true, -1, "Invulnerable", 1, duration);

            //buff
            AddMutationToTable(true, 5, "Backline", 4, duration);
            AddMutationToTable(true, 5, "Defender", 4, duration);
            AddMutationToTable(true, -1, "Agile", 4, duration);
            AddMutationToTable(true, -1, "Warded", 4, duration);

            //damager and protection
            AddMutationToTable(true, 4, "DamageReduction", 3, duration, new AbilityValue(1));
            // DamageReduction, Frailty, Regenerate, Focused, Slayer and Blast each appear more
            // than once, with different AbilityValue arguments and different fourth arguments.
            AddMutationToTable(true, 4, "DamageReduction", 2, duration, new AbilityValue(2));

            AddMutationToTable(true, 4, "Frailty", 2, SCardAbility.Flags.None, new AbilityValue(1));
            AddMutationToTable(true, 4, "Frailty", 1, SCardAbility.Flags.None, new AbilityValue(2));

            //movement
            AddMutationToTable(true, 7, "Swift", 4, duration);
            AddMutationToTable(true, 7, "Immobile", 4, duration);

            //strike
            AddMutationToTable(true, -1, "FirstStrike", 3, duration);
            AddMutationToTable(true, -1, "DoubleStrike", 2, duration);
            AddMutationToTable(true, -1, "Overrun", 6, duration);
            AddMutationToTable(true, -1, "DeathTouch", 3, duration);
            AddMutationToTable(true, -1, "Piercing", 5, duration);

            //bolster
            AddMutationToTable(true, 3, "Regenerate", 5, duration, new AbilityValue(1));
            AddMutationToTable(true, 3, "Regenerate", 2, duration, new AbilityValue(2));

            //attacker
            AddMutationToTable(true, 2, "Focused", 3, duration, new AbilityValue(1));
            AddMutationToTable(true, 2, "Focused", 3, duration, new AbilityValue(2));
            AddMutationToTable(true, 2, "Focused", 2, duration, new AbilityValue(3));
            AddMutationToTable(true, 1, "Slayer", 3, duration, new AbilityValue(1));
            AddMutationToTable(true, 1, "Slayer", 3, duration, new AbilityValue(2));
            AddMutationToTable(true, 1, "Slayer", 2, duration, new AbilityValue(3));

            //support
            AddMutationToTable(true, -1, "LifeLink", 5, duration);
            AddMutationToTable(true, 7, "Teleport", 4, duration);
            AddMutationToTable(true, 6, "Blast", 4, SCardAbility.Flags.None, new AbilityValue(1));
            AddMutationToTable(true, 6, "Blast", 2, SCardAbility.Flags.None, new AbilityValue(2));

            // This entry passes a string AbilityValue rather than a number. Apart from the
            // attack/health rows, it is the only entry with false as its first argument.
            AddMutationToTable(false, -1, "GodsporeMushroomTransform", 1, SCardAbility.Flags.None, new AbilityValue("YanaFungus"));
        }

        public override ActivationResult Activate(
           ref SActivationContext context,
           SCardAbility ability,
           int effectIndex)
        {
            // The method returns before any mutation is rolled, so a preview grants nothing and
            // never touches usedIndices.
            if (context.sgame.IsPreview)
            {
                return new ActivationResult(ActivationResultType.Success, null);
            }

            // One set is shared by all MutationCount calls and is passed into grantRandomMutation
            // on each one.
            HashSet<int> usedIndices = new HashSet<int>();
            // With MutationCount at 3, the loop makes calls for count 0, 1 and 2.
            for (int count = 0; count < MutationCount; ++count)
            {
                ActivationResult missingMutationOrError = grantRandomMutation(ref context, ability, effectIndex, usedIndices);
                // Only an Error stops the loop and is returned. Any other result is ignored, and
                // the next call still happens.
                if (missingMutationOrError.Error != null)
                {
                    return missingMutationOrError;
                }
            }

            // After all three calls, the effect reports Success whatever each call returned, as
            // long as none had an Error.
            return new ActivationResult(ActivationResultType.Success, null);

        }
    }
}

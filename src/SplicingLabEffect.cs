/*
 * Grants a random mutation to the target through the inherited grantRandomMutation logic. It draws
 * from a table that this class fills with stat changes, keyword abilities and one transform entry.
 * During a preview nothing is rolled.
 */
namespace BrisaTec.Ccg
{
    public class SplicingLabEffect : GrantRandomMutationEffect
    {
        public const string Name = "SplicingLabEffect";

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Every row passes -1 and SCardAbility.Flags.None. The rows differ in the leading boolean,
        /// the ability name, the integer after the name and any AbilityValue arguments.
        /// </summary>
        protected override void GenerateMutationTable()
        {
            // The four AttackHealthModifier rows carry the value pairs (1,1), (2,0), (0,2) and
            // (-1,-1), with the integers 24, 16, 16 and 18.
            AddMutationToTable(false, -1, "AttackHealthModifier", 24, SCardAbility.Flags.None, new AbilityValue(1L), new AbilityValue(1L));
            AddMutationToTable(false, -1, "AttackHealthModifier", 16, SCardAbility.Flags.None, new AbilityValue(2L), new AbilityValue(0L));
            AddMutationToTable(false, -1, "AttackHealthModifier", 16, SCardAbility.Flags.None, new AbilityValue(0L), new AbilityValue(2L));
            AddMutationToTable(false, -1, "AttackHealthModifier", 18, SCardAbility.Flags.None, new AbilityValue(-1L), new AbilityValue(-1L));

            // The keyword rows pass true as the first argument, except Swift, which passes false
            // like the stat and transform rows.
            AddMutationToTable(true, -1, "Invulnerable", 2, SCardAbility.Flags.None);
            AddMutationToTable(true, -1, "Defender", 4, SCardAbility.Flags.None);
            AddMutationToTable(true, -1, "Agile", 6, SCardAbility.Flags.None);
            AddMutationToTable(true, -1, "Warded", 4, SCardAbility.Flags.None);
            AddMutationToTable(true, -1, "DamageReduction", 2, SCardAbility.Flags.None, new AbilityValue(1L));
            AddMutationToTable(true, -1, "Frailty", 4, SCardAbility.Flags.None, new AbilityValue(1L));
            AddMutationToTable(false, -1, "Swift", 4, SCardAbility.Flags.None);
            AddMutationToTable(true, -1, "FirstStrike", 5, SCardAbility.Flags.None);
            AddMutationToTable(true, -1, "DoubleStrike", 2, SCardAbility.Flags.None);
            AddMutationToTable(true, -1, "Overrun", 6, SCardAbility.Flags.None);
            AddMutationToTable(true, -1, "DeathTouch", 3, SCardAbility.Flags.None);
            AddMutationToTable(true, -1, "Piercing", 4, SCardAbility.Flags.None);
            AddMutationToTable(true, -1, "Regenerate", 6, SCardAbility.Flags.None, new AbilityValue(1L));
            AddMutationToTable(true, -1, "Focused", 4, SCardAbility.Flags.None, new AbilityValue(1L));
            AddMutationToTable(true, -1, "Slayer", 4, SCardAbility.Flags.None, new AbilityValue(2L));
            AddMutationToTable(true, -1, "LifeLink", 4, SCardAbility.Flags.None);
            AddMutationToTable(true, -1, "Teleport", 3, SCardAbility.Flags.None);
            AddMutationToTable(true, -1, "Immobile", 2, SCardAbility.Flags.None);
            AddMutationToTable(true, -1, "Blast", 4, SCardAbility.Flags.None, new AbilityValue(1L));
            // The transform row takes a string AbilityValue, and its integer, 1, is the smallest
            // in the table.
            AddMutationToTable(false, -1, "SplicingLabTransform", 1, SCardAbility.Flags.None, new AbilityValue("Grundlefly"));
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            // In a preview nothing is granted and Success is returned at once, so no mutation is
            // picked.
            if (context.sgame.IsPreview)
                return new ActivationResult(ActivationResultType.Success, null);

            // null is passed as the final argument to the inherited method.
            return grantRandomMutation(ref context, ability, effectIndex, null);
        }
    }
}

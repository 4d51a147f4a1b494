using System;
using BrisaTec;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Queue entry that copies an ability's data, card, flags, source, values and stealth value
    /// when it is created, then rebuilds and runs that ability when Activate is called.
    /// </summary>
    public class TriggerQueueNodeActivateAbility : TriggerQueueNode
    {
        public CardAbilityData Data { get; private set; }
        public SCardAbility.Flags Flags { get; private set; }
        public AbilityValue[] Values { get; private set; }
        public GUID CardGuid { get; private set; }
        public IID Source { get; private set; }
        public uint RevealedStealth { get; private set; }

        public TriggerQueueNodeActivateAbility(SActivationContext context, SCardAbility ability) :
            base(Type.ActivateAbility, context)
        {
            this.context = context;

            Data = ability.Data;
            CardGuid = ability.CardGuid;
            Flags = ability.AbilityFlags;
            Source = ability.Source;
            // Copying the array means later writes to the original ability's Values array don't
            // change what this node activates with; a null array stays null.
            Values = ability.Values != null ? (AbilityValue[]) ability.Values.Clone() : null;
            RevealedStealth = ability.revealedStealth;
        }

        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendFormat(
                $"SScheduledTriggerAbility(Ability={Data}; source={Source}; flags={Flags}; revealedStealth={RevealedStealth} values=");
            if (Values != null)
            {
                var first = true;
                foreach (var value in Values)
                {
                    // The separator goes before every value but the first, so three values print
                    // as "a, b, c", and an empty array prints nothing between "values=" and ")".
                    if (!first)
                        sb.Append(", ");
                    sb.Append(value.ToString());
                    first = false;
                }
            }
            else
                sb.Append("null");

            sb.Append(')');
            return sb.ToString();
        }

        /// <summary>
        /// Returns null both when activation is skipped and when it succeeds; a non-null string is
        /// an error from activation or removal.
        /// </summary>
        public string Activate()
        {
            SCreature activator = null;
            // Only creature actors are checked for destruction or ability presence; other actor
            // types go straight to activation.
            if (XDebug.Verify(context.sactor != null) && context.sactor.ActionTargetType == ActionTarget.Type.Creature)
            {
                activator = context.sactor as SCreature;
                if (activator.Destroyed)
                {
                    if (context.sgame.IsPresentation)
                        XDebug.Log(
                            $"Skip ability activation for destroyed creature. creature={activator.Name};  iid={activator.Iid}  ability={Data.name};");
                    return null;
                }
            }

            // With this flag set, a creature that has lost its card or this ability since the node
            // was built is skipped.
            if (activator != null && (Data.abilityFlags & CardAbilityData.Flags.CheckAbilityPresentOnActivate) != 0)
            {
                if (!activator.HasCard)
                {
                    if (context.sgame.IsPresentation)
                        XDebug.Log(
                            $"Skip ability activation for creature with no card.  iid={activator.Iid}  ability={Data.name};");
                    return null;
                }

                // Check activator has ability
                var abilities = activator.Abilities.GetAbilities(activator.CardData);
                // If GetAbilities returns null, the presence check is not applied and activation
                // goes ahead.
                if (abilities != null)
                {
                    var found = false;
                    foreach (var ability in abilities)
                    {
                        // Matches on the same ability data and also requires that instance to
                        // still be alive.
                        if (ability.Data == Data && ability.IsAlive)
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        if (context.sgame.IsPresentation)
                            XDebug.Log(
                                $"Skip ability activation for creature no longer has ability.  creature={activator.Name};  iid={activator.Iid}  ability={Data.name};");
                        return null;
                    }
                }
            }

            // The ability is rebuilt from the copied fields rather than reusing the original
            // object.
            SCardAbility ability_sc =
                new SCardAbility(Data, CardGuid, null, Flags, Values, Source, IID.Invalid, RevealedStealth);

            // Assigned before Activate so the activation can reach this ability through the
            // context.
            context.Ability = ability_sc;
            bool removed;
            var error = ability_sc.Activate(context, out removed);
            if (error != null)
                return error;

            // When activation reports the ability as removed, it is removed from its source by its
            // data, and any error from that step is returned the same way.
            if (removed)
            {
                error = GameSimulator.RemoveAbility(ref context, Data, ability_sc.Source);
                if (error != null)
                    return error;
            }

            return null;
        }
    }
}

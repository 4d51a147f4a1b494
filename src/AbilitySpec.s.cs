/*
 * Holds one ability's data: a GUID, an optional cost and up to four string values, with the cost
 * remapped through the card ability database after loading.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Serializable]
    public class AbilitySpec
    {
        public GUID guid;
        public SCardAbilityCost cost;
        public string[] value = null;

        public AbilitySpec() : this(GUID.Invalid)
        { }
        public AbilitySpec(GUID _guid)
        {
            guid = _guid;
            value = new string[4];
        }

        public AbilitySpec(GUID _guid, IEnumerable<string> values) : this(_guid)
        {
            var enumerator = values.GetEnumerator();
            // Copies at most four items; extra ones are ignored and missing slots stay null.
            for (int i = 0; i < value.Length && enumerator.MoveNext(); ++i)
            {
                value[i] = enumerator.Current;
            }
        }

        public void PostProcess()
        {
            if (cost != null)
            {
                cost = MTSingleton<CardAbilityDatabase>.Instance.MapAbilityCost(cost, true);
            }
        }
    }
}

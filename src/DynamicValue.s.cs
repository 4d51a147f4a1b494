/*
 * Maps each DynamicValueType to the function that combines two values of that type, with Attack
 * and Health combined by addition. The static constructor sizes the table from the enum's name
 * count and registers each type at the index of its numeric value. Get therefore works only when
 * the values run from zero without gaps, and the assertion flags any slot left unregistered.
 */
namespace BrisaTec.Ccg
{
    using System;
    using UnityEngine;

    public struct DynamicValue
    {
        public static readonly DynamicValue[] Values;
        public readonly DynamicValueType DynamicValueType;
        public readonly Func<int, int, int> AggregationFn;

        static DynamicValue()
        {
            Values = new DynamicValue[Enum.GetNames(typeof(DynamicValueType)).Length];
            Register(DynamicValueType.None, AssertFalse);
            Register(DynamicValueType.Attack, Sum);
            Register(DynamicValueType.Health, Sum);

            for (int i = 0; i < Values.Length; i++)
                Debug.Assert(Values[i].DynamicValueType == (DynamicValueType)i,
                             $"DynamicValue {Enum.GetName(typeof(DynamicValueType), i)} not setup correctly.");
        }

        private DynamicValue(DynamicValueType type, Func<int, int, int> aggregationFn)
        {
            this.DynamicValueType = type;
            AggregationFn = aggregationFn;
        }

        public static DynamicValue Get(DynamicValueType type)
        {
            return Values[(int)type];
        }

        private static void Register(DynamicValueType type, Func<int, int, int> aggregationFn)
        {
            Values[(int)type] = new DynamicValue(type, aggregationFn);
        }

        /// <summary>
        /// Registered for None, so combining values of that type trips a debug assertion and yields
        /// 0.
        /// </summary>
        static int AssertFalse(int a, int b)
        {
            Debug.Assert(false, "Called an Assert method");
            return 0;
        }

        static int Sum(int a, int b)
        {
            return a + b;
        }
    }
}

/*
 * Wraps one ability parameter given as text, a number or an expression, and evaluates it as a
 * long, int, string or GUID against an activation context. Text that starts with the eval prefix
 * is parsed into an expression, otherwise it is read as a long constant when possible; the raw
 * text is kept in String in every case. Equality, hashing and ToString use only that text.
 */
using System;

namespace BrisaTec.Ccg
{
    public struct AbilityValue : IEquatable<AbilityValue>
    {
        public IEval<long> EvalLong;
        public IEval<string> EvalString;
        [OmitIfDefault]
        public string String;

        public AbilityValue(string value)
        {
            String = value;
            EvalLong = null;
            EvalString = null;

            // The parsed expression is kept under whichever of the long and string interfaces it
            // implements; on parse failure both stay null and only a warning is logged, so
            // evaluation later falls back to 0 or the raw text.
            if (EvalParser.IsEvalPrefix(value))
            {
                string error;
                IEval evalValue;
                if (EvalParser.TryParse(value, out evalValue, out error))
                {
                    EvalLong = evalValue as IEval<long>;
                    EvalString = evalValue as IEval<string>;
                    if (EvalLong == null && EvalString == null)
                    {
                        XDebug.LogWarning("Expected eval of long or string: {0}", value);
                    }
                }
                else
                {
                    XDebug.LogWarning("Failed to parse eval: {0} error: {1}", value, error);
                }
            }
            else if (!string.IsNullOrEmpty(value))
            {
                EvalParser.TryParseLongConstant(value, out EvalLong);
            }
        }

        public AbilityValue(long value)
        {
            String = value.ToString();
            EvalLong = new EvalConstant<long>(value);
            EvalString = new EvalConstant<string>(String);
        }

        public AbilityValue(IEval<long> value)
        {
            EvalConstant<long> constEvalValue = value as EvalConstant<long>;
            SActivationContext context = default(SActivationContext);
            // A constant is evaluated with an empty context to get its text, so new
            // EvalConstant<long>(7) gives "7"; any other expression uses its own ToString.
            String = (constEvalValue != null) ? constEvalValue.Evaluate(ref context).ToString() : value.ToString();
            EvalLong = value;
            EvalString = new EvalConstant<string>(String);
        }

        public int EvaluateInteger(ref SActivationContext context)
        {
            // The cast keeps only the low 32 bits of the long result.
            return (int)EvaluateLong(ref context);
        }

        public long EvaluateLong(ref SActivationContext context)
        {
            return (EvalLong != null) ? EvalLong.Evaluate(ref context) : 0;
        }

        public string EvaluateString(ref SActivationContext context)
        {
            return (EvalString != null) ? EvalString.Evaluate(ref context) : String;
        }

        public GUID EvaluateGuid(ref SActivationContext context)
        {
            // Reinterprets the long bits as unsigned, so -1 becomes the GUID with value
            // ulong.MaxValue.
            return new GUID((ulong)EvaluateLong(ref context));
        }

        public static bool operator ==(AbilityValue a, AbilityValue b)
        {
            return a.String == b.String;
        }

        public bool IsConstant
        {
            get
            {
                // A missing expression counts as constant.
                bool longIsConstant = (EvalLong == null || EvalLong is EvalConstant<long>);
                bool stringIsConstant = (EvalString == null || EvalString is EvalConstant<string>);
                return longIsConstant && stringIsConstant;
            }
        }

        public static bool operator !=(AbilityValue a, AbilityValue b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is AbilityValue && Equals((AbilityValue)other);
        }

        public bool Equals(AbilityValue other)
        {
            return String == other.String;
        }

        public override int GetHashCode()
        {
            return (String == null) ? 0 : String.GetHashCode();
        }

        public uint Checksum(uint crc, ChecksumFlags checksumFlags)
        {
            // Returns crc unchanged, so a value adds nothing to the checksum.
            return crc;
        }

        public override string ToString()
        {
            return String;
        }
    }
}

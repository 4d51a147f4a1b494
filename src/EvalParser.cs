using System;
using System.Collections.Generic;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Instances are single-use: every parse method advances the same lexer position, and nothing
    /// rewinds it, so a parser cannot be reused or restarted.
    /// </summary>
    public class EvalParser
    {
        /// <summary>
        /// The full source string. It is used in error messages and in the plain-number fallback of
        /// TryParseLong, which reads it again from the start.
        /// </summary>
        private string Text;
        /// <summary>
        /// Holds the one-token lookahead: Lexer.Token is the token every Accept and Expect
        /// inspects, and MoveNext advances past it.
        /// </summary>
        private EvalLexer Lexer;

        /// <summary>
        /// The common shape of the three entry helpers, so that the single wrapper
        /// TryParse&lt;TEval&gt; can create the parser and handle exceptions for all of them.
        /// </summary>
        private delegate bool TryParseDelegate<TEval>(EvalParser parser, out TEval eval, out string error);

        /// <summary>
        /// Private, so parsers come only from the static wrapper. This constructor does not call
        /// MoveNext; TryParseInternal does that before any token is read.
        /// </summary>
        private EvalParser(string expression)
        {
            Text = expression;
            Lexer = new EvalLexer(expression);
        }

        /// <summary>
        /// A plain string check that does not use the lexer. Null yields false, and only the exact
        /// leading characters count, so leading whitespace also makes it false.
        /// </summary>
        public static bool IsEvalPrefix(string expression)
        {
            return null != expression && expression.StartsWith(":=");
        }

        /// <summary>
        /// Untyped entry: succeeds with whatever result type the expression has. A null or empty
        /// string succeeds with a null eval and a null error, as handled in TryParse&lt;TEval&gt;.
        /// </summary>
        public static bool TryParse(string expression, out IEval eval, out string error)
        {
            return TryParse(expression, out eval, out error, TryParseHelper);
        }

        /// <summary>
        /// Long entry: unlike TryParse&lt;long&gt;, this path goes through TryParseLong, so a plain
        /// number without the eval prefix, such as "42" or "0x1F", also succeeds as a constant.
        /// </summary>
        public static bool TryParse(string expression, out IEval<long> eval, out string error)
        {
            return TryParseGeneric(expression, out eval, out error, TryParseHelperLong);
        }

        // fire and forget version of TryParse
        public static bool TryParse(string value, out IEval<long> eval)
        {
            string error;
            return TryParse(value, out eval, out error);
        }

        /// <summary>
        /// Typed entry: parses as for the untyped overload, then requires the whole tree to
        /// implement IEval&lt;TResult&gt; through an as-cast. No numeric or string conversion is
        /// applied, and there is no plain-number fallback.
        /// </summary>
        public static bool TryParse<TResult>(string expression, out IEval<TResult> eval, out string error)
        {
            return TryParseGeneric(expression, out eval, out error, TryParseHelperGeneric);
        }

        private static bool TryParseHelper(EvalParser parser, out IEval eval, out string error)
        {
            return parser.TryParseInternal(out eval, out error);
        }

        /// <summary>
        /// Adapts the static delegate shape to the instance methods of the freshly built parser.
        /// </summary>
        private static bool TryParseHelperLong(EvalParser parser, out IEval<long> eval, out string error)
        {
            return parser.TryParseLong(out eval, out error);
        }

        private static bool TryParseHelperGeneric<TResult>(EvalParser parser, out IEval<TResult> eval, out string error)
        {
            return parser.TryParseInternal(out eval, out error);
        }

        /// <summary>
        /// Tries the eval syntax with its number fallback first, then the constant parser directly.
        /// A null or empty string already succeeds in the first call with a null eval, so callers
        /// get true with eval null.
        /// </summary>
        public static bool TryGetEvalOrLongConstant(string expression, out IEval<long> eval)
        {
            return TryParse(expression, out eval) || TryParseLongConstant(expression, out eval);
        }

        /// <summary>
        /// Decimal text is tried first, so "-5" becomes -5. Otherwise a 0x prefix selects hex
        /// digits read as unsigned 64 bits and stored as long: "0x10" gives 16 and
        /// "0xFFFFFFFFFFFFFFFF" gives -1. The XDebug.Verify checks gate on non-empty input and
        /// non-empty hex digits; any other failure returns false with a null eval.
        /// </summary>
        public static bool TryParseLongConstant(string expression, out IEval<long> eval)
        {
            if (XDebug.Verify(!string.IsNullOrEmpty(expression)))
            {
                long valueLong;
                if (long.TryParse(expression, out valueLong))
                {
                    eval = new EvalConstant<long>(valueLong);
                    return true;
                }
                else if (expression.StartsWith("0x"))
                {
                    // Only a lowercase 0x is recognised here. The prefix is stripped because
                    // NumberStyles.HexNumber does not accept it.
                    string hexDigits = expression.Substring("0x".Length);

                    ulong valueUlong;
                    if (XDebug.Verify(!string.IsNullOrEmpty(hexDigits)) && ulong.TryParse(hexDigits, System.Globalization.NumberStyles.HexNumber, null, out valueUlong))
                    {
                        // In the default unchecked context this cast keeps the bit pattern, so
                        // values above long.MaxValue wrap to negative numbers.
                        eval = new EvalConstant<long>((long)valueUlong);
                        return true;
                    }
                }
            }
            eval = null;
            return false;
        }

        /// <summary>
        /// Instance fallback for the long entry. It first tries the full eval grammar; if that
        /// returns false (no eval prefix, or no tokens), the original Text is tried as a constant.
        /// Exceptions thrown by the grammar are not caught here, so a malformed eval expression
        /// never reaches the constant fallback.
        /// </summary>
        bool TryParseLong(out IEval<long> eval, out string error)
        {
            if (TryParseInternal(out eval, out error) || TryParseLongConstant(Text, out eval))
            {
                return true;
            }
            // Reached only when both readings failed, so this replaces any prefix error from
            // TryParseInternal with a message that covers both.
            error = $"Did not begin with eval prefix and is not a basic number: {Text}";
            return false;
        }

        /// <summary>
        /// Shared wrapper. Null or empty input means "no expression" and succeeds with default
        /// (null) and a null error, so callers must check eval for null. An EvalParserException, or
        /// any subclass, thrown anywhere during the descent becomes a false return with its message
        /// as the error; other exception types propagate to the caller.
        /// </summary>
        private static bool TryParse<TEval>(string expression, out TEval eval, out string error, TryParseDelegate<TEval> tryParseHelper)
        {
            error = null;
            if (string.IsNullOrEmpty(expression))
            {
                eval = default;
                return true;
            }

            try
            {
                // A new parser per call, so no lexer state carries over between parses.
                var parser = new EvalParser(expression);
                return tryParseHelper(parser, out eval, out error);
            }
            catch (EvalParserException e)
            {
                error = e.Message;
                XDebug.Log("Eval parsing error: {0} in {1}", e.Message, expression);
                eval = default;
            }
            return false;
        }

        private static bool TryParseGeneric<TResult>(string expression, out IEval<TResult> eval, out string error, TryParseDelegate<IEval<TResult>> tryParseHelper)
        {
            return TryParse<IEval<TResult>>(expression, out eval, out error, tryParseHelper);
        }

        /// <summary>
        /// Primes the lexer with the first token; if the input yields no token, it returns false
        /// with a null error. The first token must be the eval prefix, after which the rest is
        /// parsed as a statement list.
        /// </summary>
        bool TryParseInternal(out IEval eval, out string error)
        {
            eval = null;
            error = null;
            if (Lexer.MoveNext())
            {
                if (Accept(TokenType.Eval))
                {
                    // Errors inside the body are thrown, not returned. They propagate to the
                    // TryParse wrapper, which catches EvalParserException.
                    eval = ParseExpressions();
                    return true;
                }
                else
                {
                    error = $"Did not begin with eval prefix: {Text}";
                }
            }
            return false;
        }

        /// <summary>
        /// Example: ":= 1 + 2" builds an EvalAdd. Asking for TResult long succeeds when that node
        /// implements IEval&lt;long&gt;; asking for string fails with the "Cannot convert" error
        /// and a null eval.
        /// </summary>
        bool TryParseInternal<TResult>(out IEval<TResult> eval, out string error)
        {
            eval = null;
            IEval innerEval;
            if (TryParseInternal(out innerEval, out error))
            {
                eval = innerEval as IEval<TResult>;
                if (null != eval)
                {
                    return true;
                }
                else
                {
                    error = $"Cannot convert {innerEval} to IEval<{typeof(TResult)}>";
                }
            }
            return false;
        }

        /// <summary>
        /// Statement list: expressions separated by ';'. A single expression is returned unwrapped.
        /// Two or more become one EvalStatements holding the first and the rest in order; for
        /// example "x = 1; x + 2" gives first = the store and rest = [the add]. A trailing ';'
        /// makes the parser demand another expression, which then throws in ParseAtom.
        /// </summary>
        IEval ParseExpressions()
        {
            var first = ParseExpression();
            var rest = new List<IEval>();
            while (Accept(TokenType.Semicolon))
            {
                rest.Add(ParseExpression());
            }
            if (rest.Count > 0) // reduce to single statement
            {
                var reduced = new EvalStatements(first, rest);
                return reduced;
            }
            return first;
        }

        /// <summary>
        /// Lowest-precedence forms, chosen by the current token: if/then/else, a store when the
        /// expression starts with a String token, and otherwise an operator expression. The
        /// branches and the stored value are parsed with ParseExpression, so they may be
        /// conditionals or stores themselves. ';' lists are only accepted at the top level.
        /// </summary>
        IEval ParseExpression()
        {
            IEval ret;
            Token ifToken = default;
            Token nameToken;
            if (Accept(TokenType.If, out ifToken))
            {
                // The condition is an operator expression, so a bare store or a nested if must be
                // parenthesised there. Its type is not checked at this point.
                var conditional = ParseBoolOr();
                Expect(TokenType.Then);
                var consequent = ParseExpression();
                Expect(TokenType.Else);
                var alternative = ParseExpression();

                // Both branches must have the same result type, found by reflection, because the
                // node is built as EvalIfThenElse<T> with a single T. For example, "then 1 else 2"
                // gives T = long for both, while branches of different result types throw
                // EvalTypeException.
                var consequentType = GetResultType(consequent);
                var alternativeType = GetResultType(alternative);
                if (consequentType != alternativeType)
                {
                    throw new EvalTypeException($"{consequent} (type {consequentType}) and {alternative} (type {alternativeType} must have same type in {ifToken}");
                }
                // Built through reflection because T is known only at runtime. The argument array
                // must match the constructor of EvalIfThenElse<T> in count and order.
                ret = CreateEval(typeof(EvalIfThenElse<>), new Type[] { consequentType }, new object[] { conditional, consequent, alternative });
            }
            else if (Accept(TokenType.String, out nameToken))
            {
                // A String token followed by '=' is a store: the value's result type selects
                // EvalStore<T>, so "x = 3" makes an EvalStore<long> named x. A String token
                // without '=' fails in Expect rather than being read as a variable; values are
                // read with the Load forms in ParseAtom.
                var name = nameToken.Text;
                Expect(TokenType.Equals);
                var lhs = ParseExpression();
                ret = CreateEval(typeof(EvalStore<>), new Type[] { GetResultType(lhs) }, new object[] { name, lhs });
            }
            else
            {
                ret = ParseBoolOr();
            }
            return ret;
        }

        /// <summary>
        /// The '||' level, left-associative: "a || b || c" builds BoolOr(BoolOr(a, b), c). Both
        /// operands must be IEval&lt;long&gt;, and argument 1 or 2 in the error names the failing
        /// side.
        /// </summary>
        private IEval ParseBoolOr()
        {
            var lhs = ParseBoolAnd();
            while (Accept(TokenType.BoolOr))
            {
                var rhs = ParseBoolAnd();
                lhs = new EvalBoolOr(
                    DynamicCastOrThrow<IEval<long>>(TokenType.BoolOr, 1, lhs),
                    DynamicCastOrThrow<IEval<long>>(TokenType.BoolOr, 2, rhs));
            }
            return lhs;
        }

        /// <summary>
        /// '&amp;&amp;' binds tighter than '||', so "a || b &amp;&amp; c" becomes BoolOr(a,
        /// BoolAnd(b, c)). Operands are long-valued, as above.
        /// </summary>
        private IEval ParseBoolAnd()
        {
            var lhs = ParseEquality();
            while (Accept(TokenType.BoolAnd))
            {
                var rhs = ParseEquality();
                lhs = new EvalBoolAnd(
                    DynamicCastOrThrow<IEval<long>>(TokenType.BoolAnd, 1, lhs),
                    DynamicCastOrThrow<IEval<long>>(TokenType.BoolAnd, 2, rhs));
            }
            return lhs;
        }

        /// <summary>
        /// Picks the comparison family once, from the type of the leftmost operand. String and
        /// ISEntity evals use their own node creators, and anything else is compared as long. Every
        /// right operand must then match that family, so a string-valued left side compared with 1
        /// fails when converting argument 2.
        /// </summary>
        IEval ParseEquality()
        {
            var lhs = ParseRelation();
            if (lhs is IEval<string>)
            {
                return ParseEquality<string>(lhs, EvalEqualsEqualsString.Create, EvalNotEqualsString.Create);
            }
            else if (lhs is IEval<ISEntity>)
            {
                // Entities compare as the same entity or not, for == and != alike.
                return ParseEquality<ISEntity>(lhs, EvalEqualsEqualsSEntity.Create, EvalNotEqualsSEntity.Create);
            }
            else
            {
                return ParseEquality<long>(lhs, EvalEqualsEquals.Create, EvalNotEquals.Create);
            }
        }

        /// <summary>
        /// Loops over '==' and '!=' from left to right with the same creators; for example "a == b
        /// != c" gives NotEquals(Equals(a, b), c). After the first operator, lhs is the comparison
        /// node, which must still cast to IEval&lt;TResult&gt; for any further operator. The
        /// operands come from ParseRelation, so "a &lt; b == c" reads as (a &lt; b) == c.
        /// </summary>
        IEval ParseEquality<TResult>(IEval lhs, Func<IEval<TResult>, IEval<TResult>, IEval> createEquals, Func<IEval<TResult>, IEval<TResult>, IEval> createNotEquals)
        {
            var keepGoing = true;
            while (keepGoing)
            {
                keepGoing = false;
                if (Accept(TokenType.EqualsEquals))
                {
                    var rhs = ParseRelation();
                    lhs = createEquals(DynamicCastOrThrow<IEval<TResult>>(TokenType.EqualsEquals, 1, lhs), DynamicCastOrThrow<IEval<TResult>>(TokenType.EqualsEquals, 2, rhs));
                    keepGoing = true;
                }
                else if (Accept(TokenType.NotEquals))
                {
                    var rhs = ParseRelation();
                    lhs = createNotEquals(DynamicCastOrThrow<IEval<TResult>>(TokenType.NotEquals, 1, lhs), DynamicCastOrThrow<IEval<TResult>>(TokenType.NotEquals, 2, rhs));
                    keepGoing = true;
                }
            }
            return lhs;
        }

        /// <summary>
        /// Relational operators on long operands, looped from left to right. "1 &lt; 2 &lt; 3"
        /// parses as (1 &lt; 2) &lt; 3, which compares the first result with 3.
        /// </summary>
        IEval ParseRelation()
        {
            var lhs = ParseAddSubtract();
            var keepGoing = true;
            while (keepGoing)
            {
                keepGoing = false;
                if (Accept(TokenType.LessThan))
                {
                    var rhs = ParseAddSubtract();
                    lhs = new EvalLessThan(
                        DynamicCastOrThrow<IEval<long>>(TokenType.LessThan, 1, lhs),
                        DynamicCastOrThrow<IEval<long>>(TokenType.LessThan, 2, rhs));
                    keepGoing = true;
                }
                else if (Accept(TokenType.LessThanEqual))
                {
                    var rhs = ParseAddSubtract();
                    lhs = new EvalLessThanEquals(
                        DynamicCastOrThrow<IEval<long>>(TokenType.LessThanEqual, 1, lhs),
                        DynamicCastOrThrow<IEval<long>>(TokenType.LessThanEqual, 2, rhs));
                    keepGoing = true;
                }
                else if (Accept(TokenType.GreaterThan))
                {
                    var rhs = ParseAddSubtract();
                    lhs = new EvalGreaterThan(
                        DynamicCastOrThrow<IEval<long>>(TokenType.GreaterThan, 1, lhs),
                        DynamicCastOrThrow<IEval<long>>(TokenType.GreaterThan, 2, rhs));
                    keepGoing = true;
                }
                else if (Accept(TokenType.GreaterThanEqual))
                {
                    var rhs = ParseAddSubtract();
                    lhs = new EvalGreaterThanEquals(
                        DynamicCastOrThrow<IEval<long>>(TokenType.GreaterThanEqual, 1, lhs),
                        DynamicCastOrThrow<IEval<long>>(TokenType.GreaterThanEqual, 2, rhs));
                    keepGoing = true;
                }
            }
            return lhs;
        }

        /// <summary>
        /// '+' and '-' on long operands, left-associative: "10 - 3 - 2" becomes
        /// Subtract(Subtract(10, 3), 2), which is 5 rather than 9.
        /// </summary>
        IEval ParseAddSubtract()
        {
            var lhs = ParseFactor();
            var keepGoing = true;
            while (keepGoing)
            {
                keepGoing = false;
                if (Accept(TokenType.Plus))
                {
                    var rhs = ParseFactor();
                    lhs = new EvalAdd(
                        DynamicCastOrThrow<IEval<long>>(TokenType.Plus, 1, lhs),
                        DynamicCastOrThrow<IEval<long>>(TokenType.Plus, 2, rhs));
                    keepGoing = true;
                }
                else if (Accept(TokenType.Minus))
                {
                    var rhs = ParseFactor();
                    lhs = new EvalSubtract(
                        DynamicCastOrThrow<IEval<long>>(TokenType.Minus, 1, lhs),
                        DynamicCastOrThrow<IEval<long>>(TokenType.Minus, 2, rhs));
                    keepGoing = true;
                }
            }
            return lhs;
        }

        /// <summary>
        /// '*', '/' and '%' bind tighter than '+': "1 + 2 * 3" becomes Add(1, Multiply(2, 3)). The
        /// operands come from ParseAtom, so unary '-' and '!' apply first; for example "-a * b" is
        /// Multiply(UnaryMinus(a), b).
        /// </summary>
        IEval ParseFactor()
        {
            var lhs = ParseAtom();
            var keepGoing = true;
            while (keepGoing)
            {
                keepGoing = false;
                if (Accept(TokenType.Star))
                {
                    var rhs = ParseAtom();
                    lhs = new EvalMultiply(
                        DynamicCastOrThrow<IEval<long>>(TokenType.Star, 1, lhs),
                        DynamicCastOrThrow<IEval<long>>(TokenType.Star, 2, rhs));
                    keepGoing = true;
                }
                else if (Accept(TokenType.Slash))
                {
                    var rhs = ParseAtom();
                    lhs = new EvalDivide(
                        DynamicCastOrThrow<IEval<long>>(TokenType.Slash, 1, lhs),
                        DynamicCastOrThrow<IEval<long>>(TokenType.Slash, 2, rhs));
                    keepGoing = true;
                }
                else if (Accept(TokenType.Percent))
                {
                    var rhs = ParseAtom();
                    lhs = new EvalModulo(
                        DynamicCastOrThrow<IEval<long>>(TokenType.Percent, 1, lhs),
                        DynamicCastOrThrow<IEval<long>>(TokenType.Percent, 2, rhs));
                    keepGoing = true;
                }
            }
            return lhs;
        }

        /// <summary>
        /// The highest level, where one token decides the form. Literals, enum keywords and
        /// platform keywords become constants fixed at parse time; Windows yields 1 and the other
        /// platforms 0, whatever system runs the code. Context keywords become leaf nodes. Entity,
        /// ability and collection keywords continue into their '.' chains. Function-style keywords
        /// parse their own parenthesised, '|'-separated arguments. No match throws
        /// ExpectedTokenException.
        /// </summary>
        IEval ParseAtom()
        {
            IEval ret;
            Token token;
            // Parentheses restart at ParseExpression, so an if or a store may appear inside them,
            // but not a ';' list.
            if (Accept(TokenType.ParenthesisOpen))
            {
                ret = ParseExpression();
                Expect(TokenType.ParenthesisClose);
            }
            else if (Accept(TokenType.LoadLong))
            {
                // The Load forms take a name token in parentheses rather than an expression, so
                // the name is fixed at parse time.
                Token name;
                Expect(TokenType.ParenthesisOpen);
                Expect(TokenType.String, out name);
                Expect(TokenType.ParenthesisClose);
                ret = new EvalLoadLong(name.Text);
            }
            else if (Accept(TokenType.LoadString))
            {
                Token name;
                Expect(TokenType.ParenthesisOpen);
                Expect(TokenType.String, out name);
                Expect(TokenType.ParenthesisClose);
                ret = new EvalLoadString(name.Text);
            }
            else if (Accept(TokenType.LoadEntity))
            {
                Token name;
                Expect(TokenType.ParenthesisOpen);
                Expect(TokenType.String, out name);
                Expect(TokenType.ParenthesisClose);
                ret = new EvalLoadEntity(name.Text);
            }
            else if (Accept(TokenType.Integer, out token))
            {
                // Integer tokens go through long.Parse, which throws OverflowException for digits
                // beyond long.MaxValue; that exception is not an EvalParserException.
                ret = new EvalConstant<long>(long.Parse(token.Text));
            }
            else if (Accept(TokenType.HexInteger, out token))
            {
                // The 0x prefix is stripped before parsing. With HexNumber, a value written with
                // 16 digits is read as two's complement, so 0xFFFFFFFFFFFFFFFF yields -1.
                ret = new EvalConstant<long>(long.Parse(token.Text.Substring("0x".Length), System.Globalization.NumberStyles.HexNumber));
            }
            else if (Accept(TokenType.ActorOccupied))
            {
                ret = new EvalActorOccupied();
            }
            else if (Accept(TokenType.TurnNumber))
            {
                ret = new EvalTurnNumber();
            }
            else if (Accept(TokenType.Minus))
            {
                // An integer directly after the minus is folded into a negative constant, so "-5"
                // becomes constant -5. Any other atom, including a parenthesised one, is wrapped
                // in EvalUnaryMinus. The digits are parsed before negation, so 9223372036854775808
                // overflows even though its negative fits in a long.
                Token value;
                if (Accept(TokenType.Integer, out value))
                {
                    ret = new EvalConstant<long>(-long.Parse(value.Text));
                }
                else
                {
                    var arg = ParseAtom();
                    ret = new EvalUnaryMinus(DynamicCastOrThrow<IEval<long>>(arg, $"Failed to convert {arg} to {typeof(IEval<long>)} for unary minus"));
                }
            }
            else if (Accept(TokenType.Exclamation))
            {
                // Not applies to one atom only, so "!a == b" compares (!a) with b.
                var arg = ParseAtom();
                ret = new EvalNot(DynamicCastOrThrow<IEval<long>>(arg, $"Failed to convert {arg} to {typeof(IEval<long>)} for !"));
            }
            else if (Accept(TokenType.Actor))
            {
                // Entity keywords hand their leaf to ParseEntity, which returns the entity itself
                // when no '.' follows.
                ret = ParseEntity(new EvalActor());
            }
            else if (Accept(TokenType.Target))
            {
                ret = ParseEntity(new EvalTarget());
            }
            else if (Accept(TokenType.SrcLane))
            {
                ret = new EvalSrcLane();
            }
            else if (Accept(TokenType.DstLane))
            {
                ret = new EvalDstLane();
            }
            else if (Accept(TokenType.OriginalSourceLane))
            {
                ret = new EvalOriginalSourceLane();
            }
            else if (Accept(TokenType.OriginalTargetLane))
            {
                ret = new EvalOriginalTargetLane();
            }
            else if (Accept(TokenType.OriginalTarget))
            {
                ret = ParseEntity(new EvalOriginalTarget());
            }
            else if (Accept(TokenType.AbilitySource))
            {
                ret = ParseEntity(new EvalAbilitySource());
            }
            else if (Accept(TokenType.ActivatingAbility))
            {
                // The activating ability has its own chain, which allows only .AbilityValues.
                ret = ParseAbility(new EvalActivatingAbility());
            }
            else if (Accept(TokenType.OccupyingCreature))
            {
                ret = ParseEntity(new EvalOccupyingCreature());
            }
            else if (Accept(TokenType.Creatures))
            {
                // Collection keywords go to ParseCollection for '.' filters and an optional
                // [index].
                ret = ParseCollection(new EvalCreatures());
            }
            else if (Accept(TokenType.LaneEnchantments))
            {
                ret = ParseCollection(new EvalLaneEnchantments());
            }
            else if (Accept(TokenType.PlayerModifiers))
            {
                ret = ParseCollection(new EvalPlayerModifiers());
            }
            else if (Accept(TokenType.Graveyard))
            {
                ret = ParseCollection(new EvalGraveyard());
            }
            else if (Accept(TokenType.Hand))
            {
                ret = ParseCollection(new EvalHand());
            }
            else if (Accept(TokenType.Players))
            {
                ret = ParseCollection(new EvalPlayers());
            }
            else if (Accept(TokenType.StartingTeam))
            {
                ret = new EvalStartingTeam();
            }
            else if (Accept(TokenType.LaneCount))
            {
                ret = new EvalLaneCount();
            }
            else if (Accept(TokenType.ManaColorBlue)) { ret = new EvalConstant<long>((long)ManaUtil.ManaColor.Blue); }
            else if (Accept(TokenType.ManaColorRed)) { ret = new EvalConstant<long>((long)ManaUtil.ManaColor.Red); }
            else if (Accept(TokenType.ManaColorYellow)) { ret = new EvalConstant<long>((long)ManaUtil.ManaColor.Yellow); }
            else if (Accept(TokenType.ManaColorGreen)) { ret = new EvalConstant<long>((long)ManaUtil.ManaColor.Green); }
            else if (Accept(TokenType.ManaColorOrange)) { ret = new EvalConstant<long>((long)ManaUtil.ManaColor.Orange); }
            else if (Accept(TokenType.ManaColorPurple)) { ret = new EvalConstant<long>((long)ManaUtil.ManaColor.Purple); }
            else if (Accept(TokenType.MatchType))
            {
                ret = new EvalMatchType();
            }
            else if (Accept(TokenType.MatchTypeNone))
                ret = new EvalConstant<long>((long)SCardMatch.MatchType.None);
            else if (Accept(TokenType.CardTypeCreature))
                ret = new EvalConstant<long>((long)VCardFamily.Type.Creature);
            else if (Accept(TokenType.CardTypeSpell))
                ret = new EvalConstant<long>((long)VCardFamily.Type.Spell);
            else if (Accept(TokenType.CardTypeLaneEnchantment))
                ret = new EvalConstant<long>((long)VCardFamily.Type.LaneEnchantment);
            else if (Accept(TokenType.CardTypeArtifact))
                ret = new EvalConstant<long>((long)VCardFamily.Type.Artifact);
            else if (Accept(TokenType.CardTypeItem))
                ret = new EvalConstant<long>((long)VCardFamily.Type.Item);
            else if (Accept(TokenType.CardTypePath))
                ret = new EvalConstant<long>((long)VCardFamily.Type.Path);
            else if (Accept(TokenType.CardTypePower))
                ret = new EvalConstant<long>((long)VCardFamily.Type.Power);
            else if (Accept(TokenType.CardTypePlayer))
                ret = new EvalConstant<long>((long)VCardFamily.Type.Player);
            else if (Accept(TokenType.CardTypeBrand))
                ret = new EvalConstant<long>((long)VCardFamily.Type.Brand);
            else if (Accept(TokenType.CardTypeWild))
                ret = new EvalConstant<long>((long)VCardFamily.Type.Wild);
            else if (Accept(TokenType.TargetZoneInPlay))
                ret = new EvalConstant<long>((long)TargetedCardZone.Zone.InPlay);
            else if (Accept(TokenType.TargetZoneHand))
                ret = new EvalConstant<long>((long)TargetedCardZone.Zone.Hand);
            else if (Accept(TokenType.TargetZoneGraveyard))
                ret = new EvalConstant<long>((long)TargetedCardZone.Zone.Graveyard);
            else if (Accept(TokenType.TargetZoneLibrary))
                ret = new EvalConstant<long>((long)TargetedCardZone.Zone.Library);
            else if (Accept(TokenType.IsPlatformWindows)) { ret = new EvalConstant<long>(1); }
            else if (Accept(TokenType.IsPlatformOsx)) { ret = new EvalConstant<long>(0); }
            else if (Accept(TokenType.IsPlatformWeb)) { ret = new EvalConstant<long>(0); }
            else if (Accept(TokenType.IsPlatformAndroid)) { ret = new EvalConstant<long>(0); }
            else if (Accept(TokenType.IsPlatformiOS)) { ret = new EvalConstant<long>(0); }

            else if (Accept(TokenType.SelectedEntity))
            {
                ret = new EvalSelectedEntity();
            }
            else if (Accept(TokenType.GetGameObject))
            {
                Expect(TokenType.ParenthesisOpen);
                var eval = ParseExpression();
                // The single argument must be IEval<IEntity> (IEntity rather than ISEntity),
                // reported as argument 1 on failure.
                ret = new EvalGetGameObject(DynamicCastOrThrow<IEval<IEntity>>(TokenType.GetGameObject, 1, eval));
                Expect(TokenType.ParenthesisClose);
            }
            else if (Accept(TokenType.Min))
            {
                // Min and Max take one or more '|'-separated long arguments: "Min(a|b|c)" gives
                // first = a and rest = [b, c].
                Expect(TokenType.ParenthesisOpen);
                IEval<long> subexpression0;
                List<IEval<long>> subexpressions;
                ParseMinMaxArguments(TokenType.Min, out subexpression0, out subexpressions);
                ret = new EvalMin(subexpression0, subexpressions);
                Expect(TokenType.ParenthesisClose);
            }
            else if (Accept(TokenType.Max))
            {
                Expect(TokenType.ParenthesisOpen);
                IEval<long> subexpression0;
                List<IEval<long>> subexpressions;
                ParseMinMaxArguments(TokenType.Max, out subexpression0, out subexpressions);
                ret = new EvalMax(subexpression0, subexpressions);
                Expect(TokenType.ParenthesisClose);
            }
            else if (Accept(TokenType.Clamp))
            {
                // Clamp requires exactly three '|'-separated long arguments, numbered 1 to 3 in
                // errors.
                Expect(TokenType.ParenthesisOpen);
                var arg0 = ParseExpression();
                Expect(TokenType.Pipe);
                var arg1 = ParseExpression();
                Expect(TokenType.Pipe);
                var arg2 = ParseExpression();
                ret = new EvalClamp(
                    DynamicCastOrThrow<IEval<long>>(TokenType.Clamp, 1, arg0),
                    DynamicCastOrThrow<IEval<long>>(TokenType.Clamp, 2, arg1),
                    DynamicCastOrThrow<IEval<long>>(TokenType.Clamp, 3, arg2));
                Expect(TokenType.ParenthesisClose);
            }
            else if (Accept(TokenType.RandomInt))
            {
                // RandomInt accepts four shapes. () uses 0 and long.MaxValue; (a) uses 0 and a;
                // (a|b) uses a and b; (a|b|n) also passes n. The third constructor argument is 0
                // unless n is given.
                Expect(TokenType.ParenthesisOpen);
                if (Accept(TokenType.ParenthesisClose))
                {
                    ret = new EvalRandomInt(new EvalConstant<long>(0), new EvalConstant<long>(long.MaxValue), 0);
                }
                else
                {
                    var arg0 = DynamicCastOrThrow<IEval<long>>(TokenType.RandomInt, 0, ParseExpression());
                    if (Accept(TokenType.Pipe))
                    {
                        var arg1 = DynamicCastOrThrow<IEval<long>>(TokenType.RandomInt, 1, ParseExpression());
                        if (Accept(TokenType.Pipe))
                        {
                            Token maxReportedValueToken;
                            // The third argument must be an integer literal rather than an
                            // expression, and it must fit in an int. For example, 3000000000 is a
                            // valid Integer token but fails Int32.TryParse and throws
                            // ArgumentException.
                            Expect(TokenType.Integer, out maxReportedValueToken);
                            int maxReportedValue;
                            if (!Int32.TryParse(maxReportedValueToken.Text, out maxReportedValue))
                            {
                                throw new ArgumentException($"Unhandled integer value: {maxReportedValueToken.Text}");
                            }
                            ret = new EvalRandomInt(arg0, arg1, maxReportedValue);
                        }
                        else
                        {
                            ret = new EvalRandomInt(arg0, arg1, 0);
                        }
                    }
                    else
                    {
                        ret = new EvalRandomInt(new EvalConstant<long>(0), arg0, 0);
                    }
                    Expect(TokenType.ParenthesisClose);
                }
            }
            else if (Accept(TokenType.VisualRandomInt))
            {
                // The same argument shapes as RandomInt, without the third value.
                Expect(TokenType.ParenthesisOpen);
                if (Accept(TokenType.ParenthesisClose))
                {
                    ret = new EvalVisualRandomInt(new EvalConstant<long>(0), new EvalConstant<long>(long.MaxValue));
                }
                else
                {
                    var arg0 = DynamicCastOrThrow<IEval<long>>(TokenType.RandomInt, 0, ParseExpression());
                    if (Accept(TokenType.Pipe))
                    {
                        var arg1 = DynamicCastOrThrow<IEval<long>>(TokenType.RandomInt, 1, ParseExpression());
                        ret = new EvalVisualRandomInt(arg0, arg1);
                    }
                    else
                    {
                        ret = new EvalVisualRandomInt(new EvalConstant<long>(0), arg0);
                    }
                    Expect(TokenType.ParenthesisClose);
                }
            }
            else if (Accept(TokenType.IsNull))
            {
                Expect(TokenType.ParenthesisOpen);
                // IsNull accepts an expression of any result type; no cast is applied.
                ret = new EvalIsNull(ParseExpression());
                Expect(TokenType.ParenthesisClose);
            }
            else if (Accept(TokenType.SlowFindGameObjectByName))
            {
                Expect(TokenType.ParenthesisOpen);
                Token arg;
                // Takes a literal name token, not an expression.
                Expect(TokenType.String, out arg);
                ret = new EvalSlowFindGameObjectByName(arg.Text);
                Expect(TokenType.ParenthesisClose);
            }

            else if (Accept(TokenType.Count))
            {
                // Count needs an expression whose result type, as found by GetResultType, is
                // exactly IEnumerable<T> for some T; other enumerable types fail the
                // generic-definition test. The collection is wrapped in EvalEnumerableAdapater<T>,
                // built by reflection. A collection typed IEval<IEnumerable<ISEntity>> gives T =
                // ISEntity, while a subscripted element such as Creatures[0] throws
                // EvalTypeException for argument 1.
                Expect(TokenType.ParenthesisOpen);
                var subexpression = ParseExpression();
                IEval<System.Collections.IEnumerable> collection = subexpression as IEval<System.Collections.IEnumerable>;
                var subexpressionType = GetResultType(subexpression);
                if (subexpressionType.IsGenericType && subexpressionType.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                {
                    collection = CreateEval(typeof(EvalEnumerableAdapater<>), subexpressionType.GetGenericArguments(), new object[] { subexpression }) as IEval<System.Collections.IEnumerable>;
                }
                else
                {
                    throw new EvalTypeException(FormatDynamicCastFailure(TokenType.Count, 1, subexpression, typeof(IEval<System.Collections.IEnumerable>)));
                }
                ret = new EvalCount(collection);
                Expect(TokenType.ParenthesisClose);
            }

            else if (Accept(TokenType.Guid))
            {
                Expect(TokenType.ParenthesisOpen);
                Token arg;
                // Guid takes a hex literal. Convert.ToUInt64 with base 16 accepts the 0x prefix,
                // so the token text is passed whole. This branch returns directly instead of going
                // through ret.
                Expect(TokenType.HexInteger, out arg);
                Expect(TokenType.ParenthesisClose);
                return new EvalConstant<GUID>(new GUID(Convert.ToUInt64(arg.Text, 16)));
            }
            else
            {
                // Reached for any token that cannot start an atom, including the end of input
                // after an operator.
                throw new ExpectedTokenException("something", Lexer.Token);
            }
            return ret;
        }

        /// <summary>
        /// Restricted entity grammar for the first argument of HasRelation: one of six entity
        /// keywords with no '.' chain, because a ',' is expected right after it.
        /// </summary>
        IEval<ISEntity> ParseEntity()
        {
            IEval<ISEntity> entity;
            if (Accept(TokenType.LoadEntity))
            {
                Expect(TokenType.ParenthesisOpen);
                Token name;
                Expect(TokenType.String, out name);
                Expect(TokenType.ParenthesisClose);
                entity = new EvalLoadEntity(name.Text);
            }
            else if (Accept(TokenType.Actor))
            {
                entity = new EvalActor();
            }
            else if (Accept(TokenType.Target))
            {
                entity = new EvalTarget();
            }
            else if (Accept(TokenType.OriginalTarget))
            {
                entity = new EvalOriginalTarget();
            }
            else if (Accept(TokenType.AbilitySource))
            {
                entity = new EvalAbilitySource();
            }
            else if (Accept(TokenType.OccupyingCreature))
            {
                entity = new EvalOccupyingCreature();
            }
            else
            {
                throw new ExpectedTokenException("something", Lexer.Token);
            }
            return entity;
        }

        /// <summary>
        /// Property chain after an entity. Without '.', the entity is returned unchanged; after
        /// '.', exactly one property keyword must follow. Properties that yield another entity
        /// recurse, so "Actor.Controller.Health" reads the controller's health. Properties that
        /// yield values end the chain, and those that yield collections continue in
        /// ParseCollection.
        /// </summary>
        IEval ParseEntity(IEval<ISEntity> entity)
        {
            if (Accept(TokenType.Period))
            {
                if (Accept(TokenType.IsAlive))
                {
                    return new EvalIsAlive(entity);
                }
                else if (Accept(TokenType.Attack))
                {
                    return new EvalPropertyAttack(entity);
                }
                else if (Accept(TokenType.Energy))
                {
                    return new EvalPropertyEnergy(entity);
                }
                else if (Accept(TokenType.Health))
                {
                    return new EvalPropertyHealth(entity);
                }
                else if (Accept(TokenType.HealthMax))
                {
                    return new EvalPropertyHealthMax(entity);
                }
                else if (Accept(TokenType.CastingCost))
                {
                    return new EvalPropertyCastingCost(entity);
                }
                else if (Accept(TokenType.BurnColor))
                {
                    return new EvalPropertyBurnColor(entity);
                }
                else if (Accept(TokenType.HasTags))
                {
                    // One or more tags separated by '|', kept in order as an array. Duplicates are
                    // not removed, unlike in the collection filter, which uses a set.
                    Expect(TokenType.ParenthesisOpen);
                    Token token;
                    ExpectTag(out token);
                    var tags = new List<string>();
                    tags.Add(token.Text);
                    while (Accept(TokenType.Pipe))
                    {
                        ExpectTag(out token);
                        tags.Add(token.Text);
                    }
                    Expect(TokenType.ParenthesisClose);
                    return new EvalPropertyHasTags(entity, tags.ToArray());
                }
                else if (Accept(TokenType.EffectCache))
                {
                    Token name;
                    Expect(TokenType.ParenthesisOpen);
                    Expect(TokenType.String, out name);
                    // The name must match a CardEffect.EffectCache member through
                    // EnumUtil.TryParse, so an unknown name fails during parsing rather than
                    // during evaluation.
                    var cache = ParseEffectCache(name);
                    Expect(TokenType.ParenthesisClose);
                    return new EvalPropertyEffectCache(entity, cache);
                }
                else if (Accept(TokenType.Lane))
                {
                    // Lane has two forms. A bare .Lane yields the lane property directly with no
                    // further chain. .Lane(expr) takes a long argument and yields an entity that
                    // can be chained, e.g. Actor.Lane(1).OccupyingCreature.
                    if (!Accept(TokenType.ParenthesisOpen))
                    {
                        return new EvalPropertyLane(entity);
                    }

                    var eval = DynamicCastOrThrow<IEval<long>>(TokenType.Lane, 0, ParseExpression());
                    Expect(TokenType.ParenthesisClose);
                    return ParseEntity(new EvalPropertyGetLane(entity, eval));
                }
                else if (Accept(TokenType.LaneIid))
                {
                    return new EvalPropertyLaneIid(entity);
                }
                else if (Accept(TokenType.OpposingPlayer))
                {
                    return ParseEntity(new EvalPropertyOpposingPlayer(entity));
                }
                else if (Accept(TokenType.CreaturesInRange))
                {
                    Expect(TokenType.ParenthesisOpen);
                    var eval = ParseExpression();
                    Expect(TokenType.ParenthesisClose);
                    // The range argument is checked as long once the parentheses close, and the
                    // result continues as a filterable collection.
                    return ParseCollection(new EvalCreaturesInRange(entity, DynamicCastOrThrow<IEval<long>>(TokenType.CreaturesInRange, 1, eval)));
                }
                else if (Accept(TokenType.IsCurrentTurn))
                {
                    return new EvalPropertyIsCurrentTurn(entity);
                }
                else if (Accept(TokenType.Creatures))
                {
                    return ParseCollection(new EvalPropertyCreatures(entity));
                }
                else if (Accept(TokenType.LaneEnchantments))
                {
                    return ParseCollection(new EvalPropertyLaneEnchantments(entity));
                }
                else if (Accept(TokenType.PlayerModifiers))
                {
                    return ParseCollection(new EvalPropertyPlayerModifiers(entity));
                }
                else if (Accept(TokenType.Graveyard))
                {
                    return ParseCollection(new EvalPropertyGraveyard(entity));
                }
                else if (Accept(TokenType.Hand))
                {
                    return ParseCollection(new EvalPropertyHand(entity));
                }
                else if (Accept(TokenType.Library))
                {
                    return ParseCollection(new EvalPropertyLibrary(entity));
                }
                else if (Accept(TokenType.Zone))
                {
                    return new EvalPropertyZone(entity);
                }
                else if (Accept(TokenType.IsInGraveyard))
                {
                    return new EvalPropertyIsInGraveyard(entity);
                }
                else if (Accept(TokenType.GraveyardCardsAbove))
                {
                    return ParseCollection(new EvalPropertyGraveyardCardsAbove(entity));
                }
                else if (Accept(TokenType.HasCreatureInLane))
                {
                    return new EvalPropertyHasCreatureInLane(entity);
                }
                else if (Accept(TokenType.HasLaneEnchantment))
                {
                    return new EvalPropertyHasLaneEnchantment(entity);
                }
                else if (Accept(TokenType.LaneEnchantment))
                {
                    return ParseEntity(new EvalPropertyLaneEnchantment(entity));
                }
                else if (Accept(TokenType.Lanes))
                {
                    return ParseCollection(new EvalPropertyLanes(entity));
                }
                else if (Accept(TokenType.TeamLanes))
                {
                    return ParseCollection(new EvalPropertyTeamLanes(entity));
                }
                else if (Accept(TokenType.Controller))
                {
                    return ParseEntity(new EvalPropertyController(entity));
                }
                else if (Accept(TokenType.Path))
                {
                    return ParseEntity(new EvalPropertyPath(entity));
                }
                else if (Accept(TokenType.Power))
                {
                    return ParseEntity(new EvalPropertyPower(entity));
                }
                else if (Accept(TokenType.OccupyingCreature))
                {
                    return ParseEntity(new EvalOccupyingCreatureOfEntity(entity));
                }
                else if (Accept(TokenType.HasCreatureKilledDuringOpponentsTurn))
                {
                    return new EvalPropertyHasCreatureKilledDuringOpponentsTurn(entity);
                }
                else if (Accept(TokenType.TurnCreated))
                {
                    return new EvalPropertyTurnCreated(entity);
                }
                else if (Accept(TokenType.CreaturesCreatedThisTurnCount))
                {
                    return new EvalPropertyCreaturesCreatedThisTurnCount(entity);
                }
                else if (Accept(TokenType.MovedThisTurn))
                {
                    return new EvalPropertyMovedThisTurn(entity);
                }
                else if (Accept(TokenType.AttackedThisTurn))
                {
                    return new EvalPropertyAttackedThisTurn(entity);
                }
                else if (Accept(TokenType.LibraryCardTop))
                {
                    return ParseEntity(new EvalPropertyLibraryCardTop(entity));
                }
                else if (Accept(TokenType.LibraryCardTopCardData))
                {
                    return ParseCardData(new EvalPropertyLibraryCardTopCardData(entity));
                }
                else if (Accept(TokenType.HasRelation))
                {
                    // Form: HasRelation(entity, Name|Name...). The first argument uses the
                    // restricted ParseEntity() grammar. Each name is turned into a flag set and
                    // the sets are OR'd together, so (Target, Enemy|Friendly) combines both
                    // presets.
                    Expect(TokenType.ParenthesisOpen);
                    var otherEntityValue = ParseEntity();
                    Expect(TokenType.Comma);
                    Token token;
                    Expect(TokenType.String, out token);
                    var relationFlags = ParseRelation(token);
                    while (Accept(TokenType.Pipe))
                    {
                        Expect(TokenType.String, out token);
                        relationFlags |= ParseRelation(token);
                    }
                    Expect(TokenType.ParenthesisClose);
                    return new EvalPropertyHasRelation(entity, otherEntityValue, relationFlags);
                }
                else if (Accept(TokenType.IsGuid))
                {
                    Expect(TokenType.ParenthesisOpen);
                    Token guidString;
                    // The GUID is a hex literal decoded at parse time; the base-16 conversion
                    // accepts the 0x prefix, as in IsEquivGuid below.
                    Expect(TokenType.HexInteger, out guidString);
                    Expect(TokenType.ParenthesisClose);
                    return new EvalPropertyIsGuid(entity, new GUID(Convert.ToUInt64(guidString.Text, 16)));
                }
                else if (Accept(TokenType.IsEquivGuid))
                {
                    Expect(TokenType.ParenthesisOpen);
                    Token guidString;
                    Expect(TokenType.HexInteger, out guidString);
                    Expect(TokenType.ParenthesisClose);
                    return new EvalPropertyIsEquivGuid(entity, new GUID(Convert.ToUInt64(guidString.Text, 16)));
                }
                else if (Accept(TokenType.Level))
                {
                    return new EvalPropertyLevel(entity);
                }
                else if (Accept(TokenType.AbilityValue))
                {
                    throw new EvalParserException("AbilityValue");
                }
                else if (Accept(TokenType.ManaCount))
                {
                    Expect(TokenType.ParenthesisOpen);
                    // ManaCount and ManaGemCount each take one long expression selecting the mana
                    // kind, such as a ManaColor constant.
                    var arg = ParseExpression();
                    var eval = new EvalManaCount(entity, DynamicCastOrThrow<IEval<long>>(arg, $"Failed to convert {arg} to {typeof(IEval<long>)} for ManaType in EvalManaCount"));
                    Expect(TokenType.ParenthesisClose);
                    return eval;
                }
                else if (Accept(TokenType.ManaGemCount))
                {
                    Expect(TokenType.ParenthesisOpen);
                    var arg = ParseExpression();
                    var eval = new EvalManaGemCount(entity, DynamicCastOrThrow<IEval<long>>(arg, $"Failed to convert {arg} to {typeof(IEval<long>)} for ManaType in EvalManaGemCount"));
                    Expect(TokenType.ParenthesisClose);
                    return eval;
                }
                else if (Accept(TokenType.Mana))
                {
                    return new EvalPropertyMana(entity);
                }

                else if (Accept(TokenType.PlayerIndex))
                {
                    return new EvalPropertyPlayerIndex(entity);
                }
                else if (Accept(TokenType.IsPlayer))
                {
                    return new EvalIsPlayer(entity);
                }

                else if (Accept(TokenType.CardArt))
                {
                    return new EvalPropertyCardArt(entity);
                }
                else if (Accept(TokenType.DisplayName))
                {
                    return new EvalPropertyDisplayName(entity);
                }
                else if (Accept(TokenType.EquivGuid))
                {
                    return new EvalPropertyEquivGuid(entity);
                }
                else if (Accept(TokenType.Guid))
                {
                    return new EvalPropertyGuid(entity);
                }
                else if (Accept(TokenType.Iid))
                {
                    return new EvalPropertyIid(entity);
                }
                else if (Accept(TokenType.IsBurned))
                {
                    return new EvalPropertyIsBurned(entity);
                }
                else if (Accept(TokenType.IsStartingTeam))
                {
                    return new EvalPropertyIsStartingTeam(entity);
                }
                else if (Accept(TokenType.HasBrokenStealth))
                {
                    return new EvalPropertyHasBrokenStealth(entity);
                }
                else if (Accept(TokenType.Depletion))
                {
                    return new EvalPropertyDepletion(entity);
                }
                else if (Accept(TokenType.CardType))
                {
                    return new EvalPropertyCardType(entity);
                }
                else if (Accept(TokenType.LoadValueStoreLong))
                {
                    // Value-store access on an entity. LoadValueStoreLong(name) reads by a literal
                    // name. StoreValueStoreLong(name, expr) takes a literal name, a comma and a
                    // long expression.
                    Expect(TokenType.ParenthesisOpen);
                    Token token;
                    Expect(TokenType.String, out token);
                    Expect(TokenType.ParenthesisClose);
                    return new EvalLoadEntityValueStoreLong(entity, token.Text);
                }
                else if (Accept(TokenType.StoreValueStoreLong))
                {
                    Expect(TokenType.ParenthesisOpen);
                    Token nameToken;
                    Expect(TokenType.String, out nameToken);
                    Expect(TokenType.Comma);
                    var lhs = ParseExpression();
                    var lhsLong = DynamicCastOrThrow<IEval<long>>(lhs, $"Failed to convert {lhs} to long expression in StoreValueStoreLong");
                    Expect(TokenType.ParenthesisClose);
                    return new EvalStoreEntityValueStoreLong(entity, nameToken.Text, lhsLong);
                }

                // Any token after '.' that is not one of the listed properties ends here, so a '.'
                // with nothing valid after it is an error.
                throw new ExpectedTokenException("Property", Lexer.Token);
            }
            return entity;
        }

        /// <summary>
        /// Ability chain: only .AbilityValues is allowed, and it leads to a collection of
        /// AbilityValue. Without '.', the ability itself is returned.
        /// </summary>
        IEval ParseAbility(IEval<SCardAbility> ability)
        {
            if (Accept(TokenType.Period))
            {
                if (Accept(TokenType.AbilityValues))
                {
                    return ParseCollection(new EvalPropertyAbilityValues(ability));
                }
                throw new ExpectedTokenException("Property", Lexer.Token);
            }
            return ability;
        }

        /// <summary>
        /// Card data chain: only .HasTags(...) is allowed, with the same tag-list rules as on
        /// entities.
        /// </summary>
        IEval ParseCardData(IEval<CardData> cardData)
        {
            if (Accept(TokenType.Period))
            {
                if (Accept(TokenType.HasTags))
                {
                    Expect(TokenType.ParenthesisOpen);
                    Token token;
                    ExpectTag(out token);
                    var tags = new List<string>();
                    tags.Add(token.Text);
                    while (Accept(TokenType.Pipe))
                    {
                        ExpectTag(out token);
                        tags.Add(token.Text);
                    }
                    Expect(TokenType.ParenthesisClose);
                    return new EvalCardDataPropertyHasTags(cardData, tags.ToArray());
                }
                else
                {
                    throw new ExpectedTokenException("Property", Lexer.Token);
                }
            }
            return cardData;
        }

        /// <summary>
        /// Element access on an AbilityValue collection must pick a view: [i].String or [i].Long.
        /// Unlike the other chains, the '.' is mandatory here.
        /// </summary>
        IEval ParseAbilityValue(IEval<AbilityValue> value)
        {
            Expect(TokenType.Period);
            if (Accept(TokenType.StringKeyword))
            {
                return new EvalAbilityValueString(value);
            }
            else if (Accept(TokenType.LongKeyword))
            {
                return new EvalAbilityValueLong(value);
            }
            throw new ExpectedTokenException("ValueType", Lexer.Token);
        }

        /// <summary>
        /// Reads the arguments after the opening parenthesis. Error indices start at 1 for the
        /// first argument and count up, so a bad third argument of Max(a|b|c) reports index 3.
        /// </summary>
        void ParseMinMaxArguments(TokenType tokenType, out IEval<long> subexpression0, out List<IEval<long>> subexpressions)
        {
            subexpression0 = DynamicCastOrThrow<IEval<long>>(tokenType, 1, ParseExpression());
            subexpressions = new List<IEval<long>>();
            while (Accept(TokenType.Pipe))
            {
                subexpressions.Add(DynamicCastOrThrow<IEval<long>>(tokenType, subexpressions.Count + 2, ParseExpression()));
            }
        }

        /// <summary>
        /// Applies zero or more '.' filters in order, each wrapping the previous collection, then
        /// an optional [index]. Every '.' here must be followed by a filter, so entity properties
        /// such as Health are reachable only after indexing, e.g. Creatures.HasTags(X)[0].Health.
        /// </summary>
        IEval ParseCollection(IEval<IEnumerable<ISEntity>> collection)
        {
            while (Accept(TokenType.Period))
            {
                Token token;
                if (Accept(TokenType.HasTags))
                {
                    Expect(TokenType.ParenthesisOpen);
                    // A set here, so repeated tags collapse to one.
                    var tags = new HashSet<string>();
                    ExpectTag(out token);
                    tags.Add(token.Text);
                    while (Accept(TokenType.Pipe))
                    {
                        ExpectTag(out token);
                        tags.Add(token.Text);
                    }
                    Expect(TokenType.ParenthesisClose);
                    collection = new EvalHasTags(collection, tags);
                }
                else if (Accept(TokenType.IsGuid))
                {
                    Expect(TokenType.ParenthesisOpen);
                    Expect(TokenType.HexInteger, out token);
                    Expect(TokenType.ParenthesisClose);
                    collection = new EvalIsGuid(collection, new GUID(Convert.ToUInt64(token.Text, 16)));
                }
                else if (Accept(TokenType.IsEquivGuid))
                {
                    Expect(TokenType.ParenthesisOpen);
                    Expect(TokenType.HexInteger, out token);
                    Expect(TokenType.ParenthesisClose);
                    collection = new EvalIsEquivGuid(collection, new GUID(Convert.ToUInt64(token.Text, 16)));
                }
                else if (Accept(TokenType.RelationKeyword) || Accept(TokenType.HasRelation))
                {
                    // Relation and HasRelation are interchangeable here. Unlike the entity form,
                    // there is no entity argument, only flag names joined by '|'.
                    Expect(TokenType.ParenthesisOpen);
                    Expect(TokenType.String, out token);
                    var flags = ParseRelation(token);
                    while (Accept(TokenType.Pipe))
                    {
                        Expect(TokenType.String, out token);
                        flags |= ParseRelation(token);
                    }
                    collection = new EvalRelation(collection, flags);
                    Expect(TokenType.ParenthesisClose);
                }
                else if (Accept(TokenType.Exclude))
                {
                    Expect(TokenType.ParenthesisOpen);
                    var arg = ParseExpression();
                    // Exclude takes any entity-valued expression and wraps the collection together
                    // with that entity.
                    IEval<ISEntity> eval = DynamicCastOrThrow<IEval<ISEntity>>(arg, $"Exclude expected an ISEntity eval, but got {arg}");
                    Expect(TokenType.ParenthesisClose);
                    collection = new EvalExcludeEntity(collection, eval);
                }
                else
                {
                    throw new ExpectedTokenException("function", Lexer.Token);
                }
            }
            // After the filters, elements of an entity collection continue into the entity
            // property chain.
            return ParseCollectionGeneric(collection, ParseEntity);
        }

        IEval ParseCollection(IEval<IEnumerable<AbilityValue>> collection)
        {
            return ParseCollectionGeneric(collection, ParseAbilityValue);
        }

        /// <summary>
        /// Optional subscript: [expr] with a long index wraps the collection in
        /// EvalSubscript&lt;T&gt; and hands that element to parseElement. Without '[', the
        /// collection itself is returned.
        /// </summary>
        IEval ParseCollectionGeneric<T>(IEval<IEnumerable<T>> collection, Func<IEval<T>, IEval> parseElement)
        {
            IEval ret = collection;
            if (Accept(TokenType.SquareBracketOpen))
            {
                var arg = ParseExpression();
                var subscript = new EvalSubscript<T>(collection, DynamicCastOrThrow<IEval<long>>(TokenType.SquareBracketOpen, 1, arg));
                Expect(TokenType.SquareBracketClose);
                ret = parseElement(subscript);
            }
            return ret;
        }

        /// <summary>
        /// Finds T by scanning the runtime type's interfaces for IEval&lt;T&gt; and taking the
        /// first match. Reflection returns interfaces in no defined order, so for a type
        /// implementing IEval&lt;T&gt; for two different T, the answer is not predictable. Throws
        /// when the eval implements no IEval&lt;T&gt; at all.
        /// </summary>
        private static Type GetResultType(IEval eval)
        {
            var intfs = eval.GetType().GetInterfaces();
            foreach (var intf in intfs)
            {
                if (intf.IsGenericType && intf.GetGenericTypeDefinition() == typeof(IEval<>))
                {
                    return intf.GetGenericArguments()[0];
                }
            }
            throw new InternalEvalParseException($"Failed to get eval result type out of {eval}");
        }

        /// <summary>
        /// Closes the generic type over the given arguments and calls whichever constructor matches
        /// constructorArgs at runtime. A mismatch throws from Activator, not as an
        /// EvalParserException.
        /// </summary>
        private static IEval CreateEval(Type genericEval, Type[] genericArguments, object[] constructorArgs)
        {
            return (IEval)Activator.CreateInstance(genericEval.MakeGenericType(genericArguments), constructorArgs);
        }

        /// <summary>
        /// Uses as, so only reference conversions through classes and interfaces succeed. A
        /// long-valued node never becomes IEval&lt;string&gt;, and a null value also throws
        /// EvalTypeException.
        /// </summary>
        private static TResult DynamicCastOrThrow<TResult>(object o, string message) where TResult : class
        {
            var ret = o as TResult;
            if (null == ret)
            {
                throw new EvalTypeException(message);
            }
            return ret;
        }

        private static TResult DynamicCastOrThrow<TResult>(TokenType op, int argIdx, object value) where TResult : class
        {
            return DynamicCastOrThrow<TResult>(value, FormatDynamicCastFailure(op, argIdx, value, typeof(TResult)));
        }

        /// <summary>
        /// The standard message: the argument index, the operator as formatted by EvalLexer, the
        /// offending node and the expected type.
        /// </summary>
        private static string FormatDynamicCastFailure(TokenType op, int argIdx, object value, Type expectedType)
        {
            return string.Format("Cannot convert argument {0} of {1} from {2} to {3}", argIdx, EvalLexer.Format(op), value, expectedType);
        }

        /// <summary>
        /// Each name yields a flag set. A TargetFlag member name gives a set holding that one flag.
        /// Otherwise Enemy, Friendly and AnyRelation, compared ignoring case, map to presets; a
        /// TargetFlag name takes precedence over a preset with the same spelling.
        /// </summary>
        TargetFlagSet ParseRelation(Token token)
        {
            TargetFlag value;
            if (EnumUtil.TryParse(token.Text, out value))
            {
                return new TargetFlagSet(value);
            }
            else if (string.Compare(token.Text, "Enemy", true) == 0)
            {
                return TargetFlagPreset.Enemy;
            }
            else if (string.Compare(token.Text, "Friendly", true) == 0)
            {
                return TargetFlagPreset.Friendly;
            }
            else if (string.Compare(token.Text, "AnyRelation", true) == 0)
            {
                return TargetFlagPreset.AnyRelation;
            }
            throw new ExpectedTokenException("Owner, Ally or Enemy", Lexer.Token);
        }

        CardEffect.EffectCache ParseEffectCache(Token token)
        {
            CardEffect.EffectCache ret;
            if (EnumUtil.TryParse(token.Text, out ret))
            {
                return ret;
            }
            throw new ExpectedTokenException("Expected effect cache", Lexer.Token);
        }

        /// <summary>
        /// One-token lookahead: consumes the token and returns true only when it matches. Otherwise
        /// the lexer is left untouched so the caller can try the next alternative, which means the
        /// order of Accept calls in a chain decides which alternative wins.
        /// </summary>
        bool Accept(TokenType tokenType)
        {
            Token token;
            return Accept(tokenType, out token);
        }

        bool Accept(TokenType tokenType, out Token token)
        {
            token = default;
            if (Lexer.Token.TokenType == tokenType)
            {
                token = Lexer.Token;
                Lexer.MoveNext();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tags are permissive: any token except the listed operators, punctuation, Lane and Count
        /// is accepted and its text used. Keyword tokens and numbers can therefore serve as tag
        /// names too.
        /// </summary>
        bool AcceptTag(out Token token)
        {
            token = default;
            switch (Lexer.Token.TokenType)
            {
                case TokenType.Eval:
                case TokenType.Exclamation:
                case TokenType.Period:
                case TokenType.ParenthesisOpen:
                case TokenType.ParenthesisClose:
                case TokenType.Comma:
                case TokenType.Pipe:
                case TokenType.Slash:
                case TokenType.Star:
                case TokenType.Plus:
                case TokenType.Minus:
                case TokenType.Percent:
                case TokenType.EqualsEquals:
                case TokenType.Equals:
                case TokenType.BoolAnd:
                case TokenType.BoolOr:
                case TokenType.LessThan:
                case TokenType.LessThanEqual:
                case TokenType.GreaterThan:
                case TokenType.GreaterThanEqual:
                case TokenType.NotEquals:
                case TokenType.Semicolon:
                case TokenType.SquareBracketOpen:
                case TokenType.SquareBracketClose:
                case TokenType.Lane:
                case TokenType.Count:
                    return false;
                default:
                    break;
            }
            token = Lexer.Token;
            Lexer.MoveNext();
            return true;
        }

        void Expect(TokenType tokenType)
        {
            Token token;
            Expect(tokenType, out token);
        }

        /// <summary>
        /// The mandatory counterpart of Accept: a mismatch throws ExpectedTokenException naming the
        /// expected type and the actual current token.
        /// </summary>
        void Expect(TokenType tokenType, out Token token)
        {
            if (Lexer.Token.TokenType == tokenType)
            {
                token = Lexer.Token;
                Lexer.MoveNext();
                return;
            }
            throw new ExpectedTokenException(tokenType, Lexer.Token);
        }

        void ExpectTag(out Token token)
        {
            // Throws when the current token is one of the kinds AcceptTag rejects; for example,
            // HasTags() with no tag fails on the closing parenthesis.
            if (!AcceptTag(out token))
                throw new ExpectedTokenException("tag", Lexer.Token);
        }
    }
}

using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg {
    /// <summary>
    /// <c>EvalLexer</c> lexes the Eval language.
    /// </summary>
    public class EvalLexer {
        /// <summary>
        /// The input text to lex.
        /// </summary>
        private string Text;

        /// <summary>
        /// The current line number.  Incremented for each '\n' character encountered.
        /// </summary>
        private int LineNumber;

        /// <summary>
        /// The current offset of the start of the line.  Updated for each '\n' character encountered.
        /// </summary>
        private int LineStart;

        /// <summary>
        /// The current position.
        /// </summary>
        private int Position;

        /// <summary>
        /// The current token.
        /// </summary>
        public Token Token;

        /// <summary>
        /// If the eval prefix is detected at the start of the input text, return a token and process that prefix; as starting with this prefix is a valid eval scenario.
        /// </summary>
        public const string EvalPrefix = ":=";

        /// <summary>
        /// AtEnd is true once every character has been consumed, including for empty text. Every
        /// Parse* helper except ParseSingleChar checks it before indexing Text.
        /// </summary>
        public bool AtEnd {
            get { return (Position >= Text.Length); }
        }

        /// <summary>
        /// Creates an EvalLexer with the given input text.
        /// </summary>
        /// <param name="text"></param>
        public EvalLexer(string text) {
            // Text must not be null, because AtEnd and MoveNext read its Length. LineNumber,
            // LineStart and Position all start at 0, so reported lines and columns are zero-based.
            Text = text;
        }

        /// <summary>
        /// Finds and returns the next token in the input.
        /// </summary>
        /// <remarks>
        /// This does some in-order basic parsing - the LL() rules are enforced by how we examine tokens, instead of by the token parsing.  
        /// 
        /// For example, when checking a two-char operator such as '==', we check this before checking for single-char operators.
        /// </remarks>
        /// <returns>True if a token was found.  False at the end of the string or on parse error (invalid token)</returns>
        public bool MoveNext() {
            // The ":=" prefix is only recognised at offset 0 and before any whitespace. Once
            // consumed, Position is past 0, so later calls never match it again. " :=" with a
            // leading space lexes as Equals-less tokens instead (a ':' is unknown here).
            if (Position == 0 && Text.StartsWith(EvalPrefix)) {
                // The Eval token's text is exactly ":=". Its length is EvalPrefix.Length, so
                // changing the constant keeps the token and the skip in step.
                SetToken(TokenType.Eval, 0, EvalPrefix.Length);
                Position += EvalPrefix.Length;
                return true;
            }

            // Newlines are only counted here. A '\n' inside a token never occurs because no token
            // accepts it, so Line and OffsetInLine stay correct.
            SkipWhitespace();

            // Every ParseSingleChar below indexes Text[Position] without its own bounds check, so
            // this AtEnd guard must stay in front of the whole chain.
            if (!AtEnd) {
                // The order is significant. Each two-char operator is tried before its one-char
                // prefix, so "<=" is not read as '<' then '='. Likewise "!=" before '!', "||"
                // before '|', and "-=" before '-'. Hex must come before ParseInteger, or "0x1f"
                // would lex as Integer "0" followed by String "x1f". ParseString must stay last,
                // because it accepts any identifier and would shadow every keyword.
                if (
                    ParseOperator("==", TokenType.EqualsEquals) ||
                    ParseOperator("!=", TokenType.NotEquals) ||
                    ParseOperator("<=", TokenType.LessThanEqual) ||
                    ParseOperator(">=", TokenType.GreaterThanEqual) ||
                    ParseSingleChar('<', TokenType.LessThan) ||
                    ParseSingleChar('>', TokenType.GreaterThan) ||
                    ParseOperator("&&", TokenType.BoolAnd) ||
                    ParseOperator("||", TokenType.BoolOr) ||
                    ParseOperator("+=", TokenType.PlusEquals) ||
                    ParseOperator("-=", TokenType.MinusEquals) ||
                    ParseOperator("*=", TokenType.StarEquals) ||
                    ParseOperator("/=", TokenType.SlashEquals) ||
                    ParseOperator("%=", TokenType.PercentEquals) ||
                    ParseSingleChar('-', TokenType.Minus) ||
                    ParseSingleChar('+', TokenType.Plus) ||
                    ParseSingleChar('*', TokenType.Star) ||
                    ParseSingleChar('/', TokenType.Slash) ||
                    ParseSingleChar('%', TokenType.Percent) ||
                    ParseSingleChar('=', TokenType.Equals) ||
                    ParseSingleChar('!', TokenType.Exclamation) ||
                    ParseSingleChar(',', TokenType.Comma) ||
                    ParseSingleChar(';', TokenType.Semicolon) ||
                    ParseSingleChar('.', TokenType.Period) ||
                    ParseSingleChar('|', TokenType.Pipe) ||
                    ParseSingleChar('"', TokenType.DoubleQuote) ||
                    ParseSingleChar('(', TokenType.ParenthesisOpen) ||
                    ParseSingleChar(')', TokenType.ParenthesisClose) ||
                    ParseSingleChar('[', TokenType.SquareBracketOpen) ||
                    ParseSingleChar(']', TokenType.SquareBracketClose) ||
                    ParseHexInteger() ||
                    ParseInteger() ||
                    ParseKeyword("LoadLong", TokenType.LoadLong) ||
                    ParseKeyword("LoadString", TokenType.LoadString) ||
                    ParseKeyword("LoadEntity", TokenType.LoadEntity) ||
                    ParseKeyword("If", TokenType.If) ||
                    ParseKeyword("Then", TokenType.Then) ||
                    ParseKeyword("Else", TokenType.Else) ||
                    ParseKeyword("Count", TokenType.Count) ||
                    ParseKeyword("Min", TokenType.Min) ||
                    ParseKeyword("Max", TokenType.Max) ||
                    ParseKeyword("Clamp", TokenType.Clamp) ||
                    ParseKeyword("RandomInt", TokenType.RandomInt) ||
                    ParseKeyword("VisualRandomInt", TokenType.VisualRandomInt) ||
                    ParseKeyword("Relation", TokenType.RelationKeyword) ||
                    ParseKeyword("HasRelation", TokenType.HasRelation) ||
                    ParseKeyword("HasTags", TokenType.HasTags) ||
                    ParseKeyword("EffectCache", TokenType.EffectCache) ||
                    ParseKeyword("AbilityValue", TokenType.AbilityValue) ||
                    ParseKeyword("IsGuid", TokenType.IsGuid) ||
                    ParseKeyword("CreaturesCreatedThisTurnCount", TokenType.CreaturesCreatedThisTurnCount) ||
                    ParseKeyword("Creatures", TokenType.Creatures) ||
                    ParseKeyword("LaneEnchantments", TokenType.LaneEnchantments) ||
                    ParseKeyword("PlayerModifiers", TokenType.PlayerModifiers) ||
                    ParseKeyword("Graveyard", TokenType.Graveyard) ||
                    ParseKeyword("Library", TokenType.Library) ||
                    ParseKeyword("Target", TokenType.Target) ||
                    ParseKeyword("SrcLane", TokenType.SrcLane) ||
                    ParseKeyword("DstLane", TokenType.DstLane) ||
                    ParseKeyword("OriginalTargetLane", TokenType.OriginalTargetLane) ||
                    ParseKeyword("OriginalSourceLane", TokenType.OriginalSourceLane) ||
                    ParseKeyword("OriginalTarget", TokenType.OriginalTarget) ||
                    ParseKeyword("Actor", TokenType.Actor) ||
                    ParseKeyword("ActivatingAbility", TokenType.ActivatingAbility) ||
                    ParseKeyword("AbilitySource", TokenType.AbilitySource) ||
                    ParseKeyword("LaneEnchantment", TokenType.LaneEnchantment) ||
                    ParseKeyword("OpposingPlayer", TokenType.OpposingPlayer) ||
                    ParseKeyword("Players", TokenType.Players) ||
                    ParseKeyword("PlayerIndex", TokenType.PlayerIndex) ||
                    ParseKeyword("IsPlayer", TokenType.IsPlayer) ||
                    ParseKeyword("CardArt", TokenType.CardArt) ||
                    ParseKeyword("DisplayName", TokenType.DisplayName) ||
                    ParseKeyword("TeamLanes", TokenType.TeamLanes) ||
                    ParseKeyword("Lanes", TokenType.Lanes) ||
                    ParseKeyword("LaneIid", TokenType.LaneIid) ||
                    ParseKeyword("LaneCount", TokenType.LaneCount) ||
                    ParseKeyword("Lane", TokenType.Lane) ||
                    ParseKeyword("SelectedEntity", TokenType.SelectedEntity) ||
                    ParseKeyword("OccupyingCreature", TokenType.OccupyingCreature) ||
                    ParseKeyword("TurnNumber", TokenType.TurnNumber) ||
                    ParseKeyword("StartingTeam", TokenType.StartingTeam) ||
                    ParseKeyword("IsAlive", TokenType.IsAlive) ||
                    ParseKeyword("Attack", TokenType.Attack) ||
                    ParseKeyword("CastingCost", TokenType.CastingCost) ||
                    ParseKeyword("Energy", TokenType.Energy) ||
                    ParseKeyword("Health", TokenType.Health) ||
                    ParseKeyword("HealthMax", TokenType.HealthMax) ||
                    ParseKeyword("Level", TokenType.Level) ||
                    ParseKeyword("ManaColorBlue", TokenType.ManaColorBlue) ||
                    ParseKeyword("ManaColorRed", TokenType.ManaColorRed) ||
                    ParseKeyword("ManaColorYellow", TokenType.ManaColorYellow) ||
                    ParseKeyword("ManaColorGreen", TokenType.ManaColorGreen) ||
                    ParseKeyword("ManaColorPurple", TokenType.ManaColorPurple) ||
                    ParseKeyword("ManaColorOrange", TokenType.ManaColorOrange) ||
                    ParseKeyword("MatchType", TokenType.MatchType) ||
                    ParseKeyword("MatchTypeNone", TokenType.MatchTypeNone) ||
                    ParseKeyword("ManaCount", TokenType.ManaCount) ||
                    ParseKeyword("ManaGemCount", TokenType.ManaGemCount) ||
                    ParseKeyword("Mana", TokenType.Mana) ||
                    ParseKeyword("BurnColor", TokenType.BurnColor) ||
                    ParseKeyword("CardTypeCreature", TokenType.CardTypeCreature) ||
                    ParseKeyword("CardTypeSpell", TokenType.CardTypeSpell) ||
                    ParseKeyword("CardTypeLaneEnchantment", TokenType.CardTypeLaneEnchantment) ||
                    ParseKeyword("CardTypeArtifact", TokenType.CardTypeArtifact) ||
                    ParseKeyword("CardTypeItem", TokenType.CardTypeItem) ||
                    ParseKeyword("CardTypePath", TokenType.CardTypePath) ||
                    ParseKeyword("CardTypePower", TokenType.CardTypePower) ||
                    ParseKeyword("CardTypePlayer", TokenType.CardTypePlayer) ||
                    ParseKeyword("CardTypeBrand", TokenType.CardTypeBrand) ||
                    ParseKeyword("CardTypeWild", TokenType.CardTypeWild) ||
                    ParseKeyword("TargetZoneInPlay", TokenType.TargetZoneInPlay) ||
                    ParseKeyword("TargetZoneHand", TokenType.TargetZoneHand) ||
                    ParseKeyword("TargetZoneGraveyard", TokenType.TargetZoneGraveyard) ||
                    ParseKeyword("TargetZoneLibrary", TokenType.TargetZoneLibrary) ||
                    ParseKeyword("IsCurrentTurn", TokenType.IsCurrentTurn) ||
                    ParseKeyword("Zone", TokenType.Zone) ||
                    ParseKeyword("IsInGraveyard", TokenType.IsInGraveyard) ||
                    ParseKeyword("GraveyardCardsAbove", TokenType.GraveyardCardsAbove) ||
                    ParseKeyword("HasCreatureInLane", TokenType.HasCreatureInLane) ||
                    ParseKeyword("HasLaneEnchantment", TokenType.HasLaneEnchantment) ||
                    ParseKeyword("Occupied", TokenType.ActorOccupied) ||
                    ParseKeyword("Controller", TokenType.Controller) ||
                    ParseKeyword("Path", TokenType.Path) ||
                    ParseKeyword("Power", TokenType.Power) ||
                    ParseKeyword("AttackedThisTurn", TokenType.AttackedThisTurn) ||
                    ParseKeyword("MovedThisTurn", TokenType.MovedThisTurn) ||
                    ParseKeyword("LibraryCardTopCardData", TokenType.LibraryCardTopCardData) ||
                    ParseKeyword("LibraryCardTop", TokenType.LibraryCardTop) ||
                    ParseKeyword("CreaturesInRange", TokenType.CreaturesInRange) ||
                    ParseKeyword("Hand", TokenType.Hand) ||
                    ParseKeyword("HasCreatureKilledDuringOpponentsTurn", TokenType.HasCreatureKilledDuringOpponentsTurn) ||
                    ParseKeyword("TurnCreated", TokenType.TurnCreated) ||
                    ParseKeyword("SlowFindGameObjectByName", TokenType.SlowFindGameObjectByName) ||
                    ParseKeyword("GetGameObject", TokenType.GetGameObject) ||
                    ParseKeyword("IsPlatformWindows", TokenType.IsPlatformWindows) ||
                    ParseKeyword("IsPlatformOsx", TokenType.IsPlatformOsx) ||
                    ParseKeyword("IsPlatformWeb", TokenType.IsPlatformWeb) ||
                    ParseKeyword("IsPlatformAndroid", TokenType.IsPlatformAndroid) ||
                    ParseKeyword("IsPlatformiOS", TokenType.IsPlatformiOS) ||
                    ParseKeyword("Values", TokenType.AbilityValues) ||
                    ParseKeyword("Guid", TokenType.Guid) ||
                    ParseKeyword("Iid", TokenType.Iid) ||
                    ParseKeyword("IsBurned", TokenType.IsBurned) ||
                    ParseKeyword("EquivGuid", TokenType.EquivGuid) ||
                    ParseKeyword("IsEquivGuid", TokenType.IsEquivGuid) ||
                    ParseKeyword("HasBrokenStealth", TokenType.HasBrokenStealth) ||
                    ParseKeyword("CardType", TokenType.CardType) ||
                    ParseKeyword("Depletion", TokenType.Depletion) ||
                    ParseKeyword("IsStartingTeam", TokenType.IsStartingTeam) ||
                    ParseKeyword("Long", TokenType.LongKeyword) ||
                    ParseKeyword("String", TokenType.StringKeyword) ||
                    ParseKeyword("IsNull", TokenType.IsNull) ||
                    ParseKeyword("Exclude", TokenType.Exclude) ||
                    ParseKeyword("LoadValueStoreLong", TokenType.LoadValueStoreLong) ||
                    ParseKeyword("StoreValueStoreLong", TokenType.StoreValueStoreLong) || ParseString()
                ) {
                    // The chain short-circuits on the first helper that returns true. That helper
                    // has already advanced Position and set Token.
                    return true;
                }
            }

            // Reaching here means either the text is exhausted or no rule matched the current
            // character, for example ':' or '#' after offset 0.
            if (!ParseEndOfExpression()) {
                // Because I don't know what we are, set us as an unknown token...
                SetToken(TokenType.Unknown, Position, Math.Min(Position + 16, Text.Length));
            }

            // False is returned both at the end (Token is EndOfExpression) and on an unrecognised
            // character (Token is Unknown). Callers tell them apart by Token.TokenType.
            return false;
        }

        /// <summary>
        /// Parses a non-unary sign positive base-10 integer.  Once we detect a token, we don't move the position back if tokenizing fails.
        /// </summary>
        /// <returns></returns>
        bool ParseInteger() {
            // Only ASCII '0'-'9' are accepted. There is no sign, because '-' is lexed separately
            // as Minus, and no decimal point, because '.' becomes Period. "12.5" therefore lexes
            // as Integer, Period, Integer. The digits are kept as text and never converted here,
            // so an over-long run still becomes one token.
            bool isDigit = true;
            int start = Position;
            while (isDigit && !AtEnd) {
                switch (Text[Position]) {
                    case '0':
                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                        ++Position;
                        break;
                    default:
                        isDigit = false;
                        break;
                }
            }

            // Returning false leaves Position unchanged, because no digit was consumed.
            bool gotInteger = (start != Position);
            if (gotInteger) {
                SetToken(TokenType.Integer, start, Position);
            }

            return gotInteger;
        }

        /// <summary>
        /// Parses a non-unary sign positive base-16 integer encoded in hexdecimal form.  Once we detect a token, we don't move the position back if tokenizing fails.
        /// </summary>
        /// <remarks>
        /// The token will have a prefixed "0x" characters when dereferencing the token.
        /// </remarks>
        /// <returns></returns>
        bool ParseHexInteger() {
            var start = Position;

            // The "0x" prefix needs at least one more character after it, because the test is
            // strict less-than. "0x" at the very end fails here and falls through to ParseInteger
            // and ParseString. Only lowercase 'x' is recognised, so "0X10" lexes as Integer "0"
            // followed by String "X10".
            if (Position+2 < Text.Length && Text[Position] == '0' && Text[Position+1] == 'x') {
                // Once "0x" is seen, the two characters are consumed even if no hex digit follows.
                // "0xg" yields HexInteger "0x" and then String "g".
                ++Position; 
                // Skip the '0x'.
                ++Position;

                bool isHexdecDigit = true;
                while (isHexdecDigit && !AtEnd) {
                    // Only lowercase 'a'-'f' are hex digits. An uppercase letter ends the number,
                    // so "0xAB" gives HexInteger "0x" followed by String "AB".
                    switch (Text[Position]) {
                        case '0':
                        case '1':
                        case '2':
                        case '3':
                        case '4':
                        case '5':
                        case '6':
                        case '7':
                        case '8':
                        case '9':
                        case 'a':
                        case 'b':
                        case 'c':
                        case 'd':
                        case 'e':
                        case 'f':
                            ++Position;
                            break;
                        default:
                            isHexdecDigit = false;
                            break;
                    }
                }
            }

            // The token text includes the "0x" prefix. For example, "0xff" gives Text "0xff", not
            // "ff".
            bool gotHexInteger = (start != Position);
            if (gotHexInteger) {
                SetToken(TokenType.HexInteger, start, Position);
            }

            return gotHexInteger;
        }

        /// <summary>
        /// Parses an ASCII-only sequence that starts with a letter (A to Z or a to z) followed by letters or digits.  Once we detect a token, we don't move the position back if tokenizing fails.
        /// </summary>
        /// <remarks>
        /// We only want to use ASCII letters, because overloading with Unicode accents and such can cause for some interesting or problematic situations.
        /// </remarks>
        /// <returns></returns>
        bool ParseString() {
            bool isAsciiLetter = true;
            int start = Position;

            // The assignment inside the condition records whether the first character is a letter.
            // A leading digit never starts a String, because ParseInteger runs first and consumes
            // it.
            if (!AtEnd && (isAsciiLetter = IsAsciiLetter(Text[Position]))) {
                ++Position;
                // Letters and digits continue the identifier, so "abc12" is one String token. Any
                // other character, including '_', ends it.
                while (isAsciiLetter && !AtEnd && (isAsciiLetter = IsAsciiLetterNumber(Text[Position]))) {
                    ++Position;
                }
            }

            bool gotString = (start != Position);
            if (gotString) {
                SetToken(TokenType.String, start, Position);
            }

            return gotString;
        }

        /// <summary>
        /// Parses a single character token.  Once we detect a token, we don't move the position back if tokenizing fails.
        /// </summary>
        /// <param name="expectedChar"></param>
        /// <param name="tokenType"></param>
        /// <returns></returns>
        bool ParseSingleChar(char expectedChar, TokenType tokenType) {
            // There is no AtEnd check here. MoveNext's guard must already have confirmed Position
            // < Text.Length.
            if (Text[Position] == expectedChar) {
                // tokenStart takes the old Position, then Position moves one past the character.
                // The token text is therefore that single character.
                var tokenStart = Position++;
                SetToken(tokenType, tokenStart, Position);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Parses an operator token.  Once we detect a token, we don't move the position back if tokenizing fails.
        /// </summary>
        /// <param name="expected"></param>
        /// <param name="tokenType"></param>
        /// <returns></returns>
        bool ParseOperator(string expected, TokenType tokenType) {
            // Operators accept any following character, so "==x" gives EqualsEquals and then the
            // next call lexes "x".
            return ParseFixedString(expected, (c) => true, tokenType);
        }

        /// <summary>
        /// Parses a keyword token.  Once we detect a token, we don't move the position back if tokenizing fails.
        /// </summary>
        /// <param name="expected"></param>
        /// <param name="tokenType"></param>
        /// <returns></returns>
        bool ParseKeyword(string expected, TokenType tokenType) {
            // A keyword must not be followed by an ASCII letter. Digits and symbols end it, so
            // "Min(" gives Min then ParenthesisOpen, while "Minimum" falls through to String.
            return ParseFixedString(expected, (c) => !IsAsciiLetter(c), tokenType);
        }

        /// <summary>
        /// Parses a fixed string token using a case-insensitive matching and a terminal character check against the character just after the string was matched.
        /// </summary>
        /// <param name="expected"></param>
        /// <param name="terminal"></param>
        /// <param name="tokenType"></param>
        /// <returns></returns>
        bool ParseFixedString(string expected, Func<char, bool> terminal, TokenType tokenType) {
            // The last argument, true, makes this a case-insensitive comparison. If fewer than
            // expected.Length characters remain, the shorter span compares unequal, so nothing is
            // read past the end.
            if (string.Compare(Text, Position, expected, 0, expected.Length, true) == 0) {
                // Running exactly to the end of the text counts as a valid terminal. That check
                // comes first, so terminal is never called with an out-of-range index.
                if (Text.Length == (Position + expected.Length) || terminal(Text[Position + expected.Length])) {
                    var tokenStart = Position;
                    // Position only moves after both the text and terminal checks pass. A failed
                    // match leaves Position where it was, so the next alternative in the chain
                    // starts from the same character.
                    Position += expected.Length;

                    SetToken(tokenType, tokenStart, Position);

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// If we are at the end of the string this counts as a valid expression termination.
        /// Additional checks must be performed if also parsing if-then-else expressions to detect the end of these clauses.
        /// </summary>
        /// <returns></returns>
        bool ParseEndOfExpression() {
            // EndOfExpression has empty text, with start and end both at Position.
            if (AtEnd) {
                SetToken(TokenType.EndOfExpression, Position, Position);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Set our token.
        /// </summary>
        void SetToken(TokenType type, int start, int end) {
            Token.TokenType = type;
            // end is exclusive. For example, start 3 and end 5 give the two characters at offsets
            // 3 and 4.
            Token.Text = Text.Substring(start, end - start);
            // Line is the count of '\n' characters skipped so far, starting from 0.
            Token.Line = LineNumber;
            Token.OffsetInText = Position;
            // LineStart is the offset just after the last '\n', so this is the column measured
            // within the current line.
            Token.OffsetInLine = Position - LineStart;
        }

        /// <summary>
        /// Skip whitespae
        /// </summary>
        void SkipWhitespace() {
            // '\r' is skipped without counting a line. A "\r\n" pair therefore advances LineNumber
            // once, on the '\n'.
            bool seenWhitespace = true;
            while (seenWhitespace && !AtEnd) {
                char c = Text[Position];
                switch (c) {
                    case ' ':
                    case '\t':
                    case '\v':
                    case '\r':
                        ++Position;
                        break;
                    case '\n':
                        ++Position;
                        // The line counter and line start are updated together, so OffsetInLine
                        // restarts at the character after the newline.
                        ++LineNumber;
                        LineStart = Position;
                        break;
                    default:
                        seenWhitespace = false;
                        break;
                }
            }
        }

        /// <summary>
        /// A check convenience method to determine whether the given character is an ASCII only letter (A to Z or a to z).  
        /// </summary>
        /// <param name="c"></param>
        /// <returns>true if we are an ASCII letter, false otherwise</returns>
        static bool IsAsciiLetter(char c) {
            // The check is restricted to ASCII. Accented or other Unicode letters are not letters
            // here, so they end identifiers and keywords and otherwise produce an Unknown token.
            return ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'));
        }

        /// <summary>
        /// A check convenience method to determine whether the given character is an ASCII only number or letter.  
        /// </summary>
        /// <param name="c"></param>
        /// <returns>true if we are an ASCII letter or number, false otherwise</returns>
        static bool IsAsciiLetterNumber(char c) {
            // This is used only for identifier continuation. The first character must still pass
            // IsAsciiLetter.
            return (IsAsciiLetter(c) || (c >= '0' && c <= '9'));
        }

        /// <summary>
        /// A convenience method to convert the given <c>TokenType</c> to its string representation. 
        /// 
        /// Used by exception handling to produce better error messages.
        /// </summary>
        /// <param name="tokenType"></param>
        /// <returns>The textual test associated with a token type</returns>
        /// <exception>Throws an ArgumentException if the token type is unknown</exception>
        public static string Format(TokenType tokenType) {
            // Every TokenType that can reach an error message needs a case here. Any value without
            // one throws ArgumentException instead of producing the message.
            switch (tokenType) {
                // The Eval token is reported as the prefix text ":=", not as a word.
                case TokenType.Eval: return EvalPrefix;
                case TokenType.Integer: return "integer";
                case TokenType.HexInteger: return "hexinteger";
                case TokenType.String: return "string";
                case TokenType.Plus: return "+";
                case TokenType.Minus: return "-";
                case TokenType.Slash: return "/";
                case TokenType.Star: return "*";
                case TokenType.Percent: return "%";
                case TokenType.Exclamation: return "!";
                case TokenType.Equals: return "=";
                case TokenType.PlusEquals: return "+=";
                case TokenType.MinusEquals: return "-=";
                case TokenType.StarEquals: return "*=";
                case TokenType.SlashEquals: return "/=";
                case TokenType.PercentEquals: return "%=";
                case TokenType.EqualsEquals: return "==";
                case TokenType.NotEquals: return "!=";
                case TokenType.LessThan: return "<";
                case TokenType.LessThanEqual: return "<=";
                case TokenType.GreaterThan: return ">";
                case TokenType.GreaterThanEqual: return ">=";
                case TokenType.BoolAnd: return "&&";
                case TokenType.BoolOr: return "||";
                case TokenType.Comma: return ",";
                case TokenType.Semicolon: return ";";
                case TokenType.Period: return ".";
                case TokenType.Pipe: return "|";
                case TokenType.DoubleQuote: return "\"";
                case TokenType.ParenthesisOpen: return "(";
                case TokenType.ParenthesisClose: return ")";
                case TokenType.SquareBracketOpen: return "[";
                case TokenType.SquareBracketClose: return "]";
                case TokenType.If: return "If";
                case TokenType.Then: return "Then";
                case TokenType.Else: return "Else";
                case TokenType.Creatures: return "Creatures";
                case TokenType.LaneEnchantments: return "LaneEnchantments";
                case TokenType.PlayerModifiers: return "PlayerModifiers";
                case TokenType.Actor: return "Actor";
                case TokenType.Target: return "Target";
                case TokenType.SrcLane: return "SrcLane";
                case TokenType.DstLane: return "DstLane";
                case TokenType.OriginalTarget: return "OriginalTarget";
                case TokenType.OriginalTargetLane: return "OriginalTargetLane";
                case TokenType.OriginalSourceLane: return "OriginalSourceLane";
                case TokenType.ActivatingAbility: return "ActivatingAbility";
                case TokenType.AbilitySource: return "AbilitySource";
                case TokenType.OccupyingCreature: return "OccupyingCreature";
                case TokenType.TurnNumber: return "TurnNumber";
                case TokenType.Graveyard: return "Graveyard";
                case TokenType.Library: return "Library";
                case TokenType.Hand: return "Hand";
                // ActorOccupied is written "Occupied", the same text ParseKeyword matches for it.
                case TokenType.ActorOccupied: return "Occupied";
                case TokenType.Players: return "Players";
                case TokenType.SelectedEntity: return "SelectedEntity";
                case TokenType.Level: return "Level";
                case TokenType.StartingTeam: return "StartingTeam";
                case TokenType.LaneCount: return "LaneCount";
                case TokenType.ManaColorBlue: return "ManaColorBlue";
                case TokenType.ManaColorRed: return "ManaColorRed";
                case TokenType.ManaColorYellow: return "ManaColorYellow";
                case TokenType.ManaColorGreen: return "ManaColorGreen";
                case TokenType.ManaColorPurple: return "ManaColorPurple";
                case TokenType.ManaColorOrange: return "ManaColorOrange";
                case TokenType.MatchType: return "MatchType";
                case TokenType.MatchTypeNone: return "MatchTypeNone";
                case TokenType.CardTypeCreature: return "CardTypeCreature";
                case TokenType.CardTypeSpell: return "CardTypeSpell";
                case TokenType.CardTypeLaneEnchantment: return "CardTypeLaneEnchantment";
                case TokenType.CardTypeArtifact: return "CardTypeArtifact";
                case TokenType.CardTypeItem: return "CardTypeItem";
                case TokenType.CardTypePath: return "CardTypePath";
                case TokenType.CardTypePower: return "CardTypePower";
                case TokenType.CardTypePlayer: return "CardTypePlayer";
                case TokenType.TargetZoneInPlay: return "TargetZoneInPlay";
                case TokenType.TargetZoneHand: return "TargetZoneHand";
                case TokenType.TargetZoneGraveyard: return "TargetZoneGraveyard";
                case TokenType.TargetZoneLibrary: return "TargetZoneLibrary";
                case TokenType.IsPlatformWindows: return "IsPlatformWindows";
                case TokenType.IsPlatformOsx: return "IsPlatformOsx";
                case TokenType.IsPlatformWeb: return "IsPlatformWeb";
                case TokenType.IsPlatformAndroid: return "IsPlatformAndroid";
                case TokenType.IsPlatformiOS: return "IsPlatformiOS";
                case TokenType.Attack: return "Attack";
                case TokenType.CastingCost: return "CastingCost";
                case TokenType.Energy: return "Energy";
                case TokenType.Health: return "Health";
                case TokenType.HealthMax: return "HealthMax";
                case TokenType.Lane: return "Lane";
                case TokenType.LaneIid: return "LaneIid";
                case TokenType.LaneEnchantment: return "LaneEnchantment";
                case TokenType.HasLaneEnchantment: return "HasLaneEnchantment";
                case TokenType.TeamLanes: return "TeamLanes";
                case TokenType.Lanes: return "Lanes";
                case TokenType.IsCurrentTurn: return "IsCurrentTurn";
                case TokenType.Zone: return "Zone";
                case TokenType.IsInGraveyard: return "IsInGraveyard";
                case TokenType.GraveyardCardsAbove: return "GraveyardCardsAbove";
                case TokenType.HasCreatureInLane: return "HasCreatureInLane";
                case TokenType.Controller: return "Controller";
                case TokenType.Path: return "Path";
                case TokenType.Power: return "Power";
                case TokenType.HasCreatureKilledDuringOpponentsTurn: return "HasCreatureKilledDuringOpponentsTurn";
                case TokenType.TurnCreated: return "TurnCreated";
                case TokenType.BurnColor: return "BurnColor";
                case TokenType.CreaturesCreatedThisTurnCount: return "CreaturesCreatedThisTurnCount";
                case TokenType.AttackedThisTurn: return "AttackedThisTurn";
                case TokenType.MovedThisTurn: return "MovedThisTurn";
                case TokenType.LibraryCardTop: return "LibraryCardTop";
                case TokenType.LibraryCardTopCardData: return "LibraryCardTopCardData";
                case TokenType.Mana: return "Mana";
                case TokenType.PlayerIndex: return "PlayerIndex";
                case TokenType.IsPlayer: return "IsPlayer";
                case TokenType.CardArt: return "CardArt";
                case TokenType.DisplayName: return "DisplayName";
                case TokenType.AbilityValues: return "AbilityValues";
                case TokenType.IsStartingTeam: return "IsStartingTeam";
                case TokenType.HasBrokenStealth: return "HasBrokenStealth";
                case TokenType.CardType: return "CardType";
                case TokenType.Depletion: return "Depletion";
                case TokenType.Iid: return "Iid";
                case TokenType.IsBurned: return "IsBurned";
                case TokenType.Exclude: return "Exclude";
                case TokenType.LoadValueStoreLong: return "LoadValueStoreLong";
                case TokenType.StoreValueStoreLong: return "StoreValueStoreLong";
                case TokenType.Count: return "Count";
                case TokenType.HasTags: return "HasTags";
                case TokenType.EffectCache: return "EffectCache";
                case TokenType.IsGuid: return "IsGuid";
                case TokenType.Min: return "Min";
                case TokenType.Max: return "Max";
                case TokenType.Clamp: return "Clamp";
                case TokenType.ManaCount: return "ManaCount";
                case TokenType.ManaGemCount: return "ManaGemCount";
                case TokenType.RandomInt: return "RandomInt";
                case TokenType.VisualRandomInt: return "VisualRandomInt";
                // RelationKeyword is written "Relation", the source text that produces it.
                case TokenType.RelationKeyword: return "Relation";
                case TokenType.HasRelation: return "HasRelation";
                case TokenType.LoadLong: return "LoadLong";
                case TokenType.LoadString: return "LoadString";
                case TokenType.LoadEntity: return "LoadEntity";
                case TokenType.CreaturesInRange: return "CreaturesInRange";
                case TokenType.SlowFindGameObjectByName: return "SlowFindGameObjectByName";
                case TokenType.GetGameObject: return "GetGameObject";
                case TokenType.IsNull: return "IsNull";
                case TokenType.Guid: return "Guid";
                case TokenType.EquivGuid: return "EquivGuid";
                case TokenType.IsEquivGuid: return "IsEquivGuid";
                case TokenType.Unknown: return "Unknown";
                case TokenType.EndOfExpression: return "EndOfExpression";

                default:
                    // An ArgumentException from here escapes from ExpectedTokenException's
                    // constructor instead of the parse error.
                    throw new ArgumentException(string.Format("Unhandled token type: {0}", tokenType));
            }
        }
    }

    /// <summary>
    /// A base <c>EvalParserException</c> class.  Defines the exception handling behoirs.
    /// </summary>
    public class EvalParserException : Exception {
        /// <summary>
        /// The parameterless and inner-exception constructors are protected, so only subclasses can
        /// create an EvalParserException without a message or with a wrapped cause.
        /// </summary>
        protected EvalParserException() {
        }

        /// <summary>
        /// New a new exception using the given message.
        /// </summary>
        /// <param name="message"></param>
        public EvalParserException(string message) : base(message) {
        }

        protected EvalParserException(string message, Exception innerException) : base(message, innerException) {
        }
    }

    /// <summary>
    /// A specific <c>ExpectedTokenException</c> class.  Used when we don't detect the expected token at a given position within the input text.
    /// </summary>
    public class ExpectedTokenException : EvalParserException {
        /// <summary>
        /// The expected token type is turned into text through EvalLexer.Format, so it throws for
        /// any type that Format has no case for.
        /// </summary>
        public ExpectedTokenException(TokenType expectedTokenType, Token actualToken)
            : this(EvalLexer.Format(expectedTokenType), actualToken) {
        }

        /// <summary>
        /// For example, Line 2, OffsetInLine 4, Text "Foo" and expected "Then" produce: Line 2,
        /// Char 4: Unexpected "Foo" Expected "Then". The line and column come from the actual
        /// token's zero-based counters.
        /// </summary>
        public ExpectedTokenException(string expected, Token actualToken)
            : base(string.Format("Line {0}, Char {1}: Unexpected \"{2}\" Expected \"{3}\"", actualToken.Line, actualToken.OffsetInLine, actualToken.Text, expected)) {
        }
    }

    /// <summary>
    /// A specific <c>EvalTypeException</c> class.  A type-safe attempt to convert a value resulting in an invalid cast.
    /// </summary>
    public class EvalTypeException : EvalParserException {
        public EvalTypeException(string message) : base(message) {
        }
    }

    /// <summary>
    /// A specific <c>InternalEvalParseException</c> class.  An internal parsing engine error.
    /// </summary>
    public class InternalEvalParseException : EvalParserException {
        public InternalEvalParseException(string message) : base(message) {
        }

        public InternalEvalParseException(string message, Exception innerException) : base(message, innerException) {
        }
    }

    /// <summary>
    /// A constants file for the the keys <c>IDictionary</c> value store.
    /// </summary>
    static class EvalValueStore {
        /// <summary>
        /// Key used to load and store the amount of damage a given creature or hero has delt.
        /// </summary>
        public const string DamageDealt = "DamageDealt";

        /// <summary>
        /// Key used to load and store the amount of damage a given creature or hero has taken.
        /// </summary>
        public const string DamageTaken = "DamageTaken";

        /// <summary>
        /// A convenience method to create the value.
        /// </summary>
        public static IDictionary<string, object> Create() {
            // Keys use the default string comparer, so lookups are case-sensitive. "DamageDealt"
            // and "damagedealt" are different entries.
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// A convenience method to create the value using another value store.
        /// </summary>
        public static IDictionary<string, object> Create(IDictionary<string, object> other) {
            // The new dictionary copies the entries of other but not the objects they refer to. A
            // null other throws ArgumentNullException, and later changes to either dictionary do
            // not affect the other.
            return new Dictionary<string, object>(other);
        }
    }
}

/*
 * Enumerates the token kinds of a small expression language: literals, operator and punctuation
 * symbols, keywords, and names for game collections, context variables, game and entity properties
 * and built-in functions. Members take implicit values from 0 in declaration order, so inserting
 * or reordering one renumbers every later kind wherever these values are stored or compared
 * numerically.
 */
using System;

namespace BrisaTec.Ccg
{
    public enum TokenType
    {
        /// <summary>
        /// Eval is first, so it is value 0 and is also what a default TokenType holds.
        /// </summary>
        Eval,

        /// <summary>
        /// Literal kinds: two integer forms, strings and Guids.
        /// </summary>
        Integer,
        HexInteger,
        String,
        Guid,

        // Operators
        Plus,
        Minus,
        Slash,
        Star,
        Percent,
        Exclamation,

        // Assignment
        Equals,
        /// <summary>
        /// Each compound assignment pairs Equals with one arithmetic operator above; Exclamation
        /// has no compound form, and Star and Slash appear in swapped order here.
        /// </summary>
        PlusEquals,
        MinusEquals,
        StarEquals,
        SlashEquals,
        PercentEquals,

        // Comparison
        EqualsEquals,
        NotEquals,
        LessThan,
        LessThanEqual,
        GreaterThan,
        GreaterThanEqual,

        // Logic
        BoolAnd,
        BoolOr,

        Comma,
        Semicolon,
        Period,

        Pipe,

        /// <summary>
        /// DoubleQuote is a kind of its own, distinct from a whole String literal token.
        /// </summary>
        DoubleQuote,

        ParenthesisOpen,
        ParenthesisClose,
        SquareBracketOpen,
        SquareBracketClose,

        // Logic
        If,
        Then,
        Else,

        // Vars
        LongKeyword,
        StringKeyword,

        // Entity collections
        Creatures,
        LaneEnchantments,
        PlayerModifiers,
        Graveyard,
        Library,
        Hand,

        // Ephemeral variables
        Actor,
        Target,
        OriginalTarget,
        SrcLane,
        DstLane,
        OriginalTargetLane,
        OriginalSourceLane,
        AbilitySource,
        ActivatingAbility,
        OccupyingCreature,

        TurnNumber,
        ActorOccupied,

        // Game properties
        Players,
        SelectedEntity,
        StartingTeam,
        LaneCount,
        MatchType,
        /// <summary>
        /// Constant names for mana colors, match type, card types and target zones, followed by
        /// platform checks.
        /// </summary>
        ManaColorBlue,
        ManaColorYellow,
        ManaColorRed,
        ManaColorGreen,
        ManaColorOrange,
        ManaColorPurple,
        MatchTypeNone,
        CardTypeCreature,
        CardTypeSpell,
        CardTypeLaneEnchantment,
        CardTypeArtifact,
        CardTypeItem,
        CardTypeBrand,
        CardTypePath,
        CardTypePower,
        CardTypePlayer,
        CardTypeWild,
        TargetZoneInPlay,
        TargetZoneHand,
        TargetZoneGraveyard,
        TargetZoneLibrary,
        IsPlatformWindows,
        IsPlatformOsx,
        IsPlatformiOS,
        IsPlatformAndroid,
        IsPlatformWeb,

        // Entity properties
        IsAlive,
        Attack,
        CastingCost,
        Energy,
        Health,
        HealthMax,
        AbilityValue,
        Lane,
        LaneIid,
        LaneEnchantment,
        BurnColor,
        IsCurrentTurn,
        Zone,
        IsInGraveyard,
        GraveyardCardsAbove,
        HasCreatureInLane,
        HasLaneEnchantment,
        OpposingPlayer,
        TeamLanes,
        Lanes,
        Controller,
        Path,
        Power,
        HasCreatureKilledDuringOpponentsTurn,
        TurnCreated,
        Level,
        CreaturesCreatedThisTurnCount,
        AttackedThisTurn,
        MovedThisTurn,
        LibraryCardTop,
        LibraryCardTopCardData,
        Mana,
        PlayerIndex,
        IsPlayer,
        CardArt,
        DisplayName,
        AbilityValues,
        IsStartingTeam,
        IsEquivGuid,
        EquivGuid,
        HasBrokenStealth,
        CardType,
        Depletion,
        Iid,
        IsBurned,
        Exclude,

        // Value store
        LoadValueStoreLong,
        /// <summary>
        /// Load and store pair for long values kept in a value store.
        /// </summary>
        StoreValueStoreLong,

        Count,
        HasTags,
        EffectCache,

        IsGuid,

        // Math
        Min,
        Max,
        Clamp,

        ManaCount,
        ManaGemCount,

        /// <summary>
        /// RandomInt and VisualRandomInt are separate kinds, so the two draws can be told apart.
        /// </summary>
        RandomInt,
        VisualRandomInt,

        LoadLong,
        LoadString,
        LoadEntity,

        // Relation
        RelationKeyword,
        HasRelation,

        CreaturesInRange,

        SlowFindGameObjectByName,
        GetGameObject,
        IsNull,


        /// <summary>
        /// Unknown and EndOfExpression come last and hold the highest values; adding members before
        /// them raises both.
        /// </summary>
        Unknown,
        EndOfExpression,
    }
}

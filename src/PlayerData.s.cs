/*
 * Holds per-player data types used by the card game. DeckCardback pairs a background with a trim
 * and checks both against the player's unlocks, with a special partner-only case. DeckDigest
 * summarises a deck, and PlayStats counts wins by match type along with a brawl rank and streak.
 * UserSettings stores per-ability tooltip visibility as packed bits and computes a CRC over its
 * persisted fields. The static UserSettings.Init must run before any tooltip lookup, because every
 * tooltip method reads the shared ability-to-bit map it builds.
 */
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace BrisaTec.Ccg
{
    [Readable]
    public struct DeckCardback
    {
        public GUID CardbackBackground;
        public GUID CardbackTrim;

        public static bool operator == (DeckCardback a, DeckCardback b)
        {
            return a.CardbackBackground == b.CardbackBackground && a.CardbackTrim == b.CardbackTrim;
        }

        public static bool operator !=(DeckCardback a, DeckCardback b)
        {
            return a.CardbackBackground != b.CardbackBackground || a.CardbackTrim != b.CardbackTrim;
        }

        public override bool Equals(object obj)
        {
            if(!(obj is DeckCardback))
            {
                return false;
            }
            return this == (DeckCardback)obj;
        }

        public override int GetHashCode()
        {
            // Equal cardbacks XOR the same two hashes, so the hash stays consistent with ==.
            return CardbackBackground.GetHashCode() ^ CardbackTrim.GetHashCode();
        }

        public DeckCardback( GUID background, GUID trim )
        {
            CardbackBackground = background;
            CardbackTrim       = trim;
        }

        /// <summary>
        /// Returns null when the cardback is acceptable and an error message when it is not. It may
        /// also rewrite the caller's cardback through ref.
        /// </summary>
        public static string ValidateCardback( IPlayerData playerData, ref DeckCardback cardback )
        {
            if(playerData == null)
            {
                return "invalid player data";
            }

            var unlockedback = playerData.UnlockedCardbacks;
            if(unlockedback == null)
            {
                return "no unlocked cardbacks";
            }

            var cardbacksDict = WorldDatabase.Instance.GetCardbacks();

            // A partner background is never rejected; for a player without the Partner flag it is
            // reset to Invalid. When no cardback dictionary exists, this branch is skipped and the
            // unlocked-set check applies.
            if(cardbacksDict != null && cardback.CardbackBackground == cardbacksDict.PartnerCardback)
            {
                if(!playerData.Flags.HasFlag( PlayerDataStatusFlags.Partner ))
                {
                    cardback.CardbackBackground = GUID.Invalid;
                }
            }
            else
            {
                // GUID.Invalid, meaning no background, is always accepted. A failure here returns
                // before the trim is checked.
                if(cardback.CardbackBackground != GUID.Invalid && !unlockedback.Contains( cardback.CardbackBackground ))
                {
                    return "Invalid card background";
                }
            }

            if(cardbacksDict != null && cardback.CardbackTrim == cardbacksDict.PartnerCardtrim)
            {
                if(!playerData.Flags.HasFlag( PlayerDataStatusFlags.Partner ))
                {
                    cardback.CardbackTrim = GUID.Invalid;
                }
            }
            else
            {
                if(cardback.CardbackTrim != GUID.Invalid && !unlockedback.Contains( cardback.CardbackTrim ))
                {
                    return "Invalid card trim";
                }
            }

            return null;
        }
    }

    public class DeckDigest
    {
        public DBID Dbid;
        public string Name;
        public GUID Art;
        public uint Count;
        public GUID PathCard;              // not used
        public GUID PowerCard;             // not used
        public uint CardColorFlags;
        public DeckFlags Flags;
        public uint W, L, T;
        public DeckDigest( DBID dbid, string name, GUID art ) { Dbid = dbid; Name = name; Art = art; }

        public bool IsStandardLegal { get { return (Flags & DeckFlags.StandardLegal) != 0; } }
        public bool IsPhantom { get { return (Flags & DeckFlags.Phantom) != 0; } }
        public bool IsFeatured { get { return (Flags & DeckFlags.Featured) != 0; } }
        /// <summary>
        /// Requires standard legality. A phantom deck is equippable only while QModeEnabled is set
        /// on the client controller.
        /// </summary>
        public bool IsEquippable { get { return IsStandardLegal && (!IsPhantom || GlobalSingleton<ClientController>.Instance.QModeEnabled); } }
    }

    /// <summary>
    /// PlayStats is a struct with mutating methods, so RecordWin and the other mutators change only
    /// the copy they are called on.
    /// </summary>
    public struct PlayStats
    {
        // Wins are not decreased when you get demoted or leave the game. this number never decreases
        public Dictionary<MatchType,int> WinsByMatchType;

        /// <summary>
        /// Sums the wins of every match type; it is 0 when no win has been recorded.
        /// </summary>
        public int Wins  { get { int sum=0; if(WinsByMatchType!=null){foreach(int n in WinsByMatchType.Values){sum+=n;}} return sum; } }

        public void RecordWin( MatchType matchType )
        {
            if(WinsByMatchType == null)
            {
                WinsByMatchType = new Dictionary<MatchType, int>();
            }
            int matchTypeWins = WinsByMatchType.GetOrAdd( matchType );
            // The count read through GetOrAdd is incremented and written back. A Brawl win also
            // advances the brawl streak.
            WinsByMatchType[matchType] = matchTypeWins + 1;

            if(matchType == MatchType.Brawl)
            {
                recordBrawlWin();
            }
        }

        public int BrawlS;                      // renamed to avoid confusion with P= Patron , and brawl is displayed as 5-wins not 5-stars
        public int BrawlT;

        public void recordBrawlWin()
        {
            if(BrawlT < 0)
            {
                BrawlT = 0; //If progress goes negative it can't go back up
            }
            // Three wins in a row from a streak of 0 reach MaxBrawlS, which resets the streak and
            // raises BrawlS by one, clamped to the range −8 to 3.
            BrawlT++;
            if(BrawlT == PlayStats.MaxBrawlS)
            {
                BrawlT = 0;
                BrawlS = XMath.Clamp( BrawlS + 1, PlayStats.MinBrawlS, PlayStats.MaxBrawlS );
            }
        }

        public void RecordBrawlLoss()
        {
            if(BrawlT > 0)
            {
                BrawlT = 0; //If progress goes positive it can't go back down
            }
            // A loss always lowers BrawlS by one, down to MinBrawlS, and cuts off any winning
            // streak.
            BrawlS = XMath.Clamp( BrawlS - 1, PlayStats.MinBrawlS, PlayStats.MaxBrawlS );
        }

        public const int MaxBrawlS = 3;
        public const int MinBrawlS = -8;

        public int BrawlLevelModifier { get { return BrawlS; } }
    }

    [Readable]
    public class UserSettings
    {
        /// <summary>
        /// Holds the CRC taken when the settings were received, so a later CalculateCRC result can
        /// be compared with it.
        /// </summary>
        public uint LastSavedCRC { get; set; }
        [OmitIfDefault]
        public Dictionary<int, ulong> Tooltips; // maps bit index to bool
        [OmitIfDefault]
        public bool DisableAutoDeckPrestigeUpgrade;
        [OmitIfDefault]
        public int PrivacySetting;

        private static Dictionary<GUID, int> abilityToFlagLookup;

        public uint CalculateCRC()
        {
            uint hashValue = 0;
            if(Tooltips != null)
            {
                // The count and each key/value pair are fed in dictionary enumeration order,
                // followed by the two scalar fields. A null map adds nothing for tooltips.
                hashValue = CRC32.Add( Tooltips.Count, hashValue );
                foreach(var pair in Tooltips)
                {
                    hashValue = CRC32.Add( pair.Key, hashValue );
                    hashValue = CRC32.Add( pair.Value, hashValue );
                }
            }
            hashValue = CRC32.Add( DisableAutoDeckPrestigeUpgrade, hashValue );
            hashValue = CRC32.Add( PrivacySetting, hashValue );
            return hashValue;
        }

        public void OnReceive()
        {
            LastSavedCRC = CalculateCRC();
        }

        public static void Init( CardAbilityDatabase abilitydb )
        {
            if(!XDebug.Verify( abilitydb != null ))
            {
                return;
            }

            // Replaces the shared map while holding a lock on the database object. Each ability
            // name gets a fixed bit index from 0 to 39, so every index falls in bucket 0.
            lock(abilitydb)
            {
                abilityToFlagLookup = new Dictionary<GUID, int>();

                int maxIndex=0;
                init( abilitydb, abilityToFlagLookup, "Stealth",            0, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Pawn",               1, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Invulnerable",       2, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Defender",           3, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Backline",           4, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Agile",              5, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Warded",             6, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "DamageReduction",    7, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Frailty",            8, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Swift",              9, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Haste",             10, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "FirstStrike",       11, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "DoubleStrike",      12, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Overrun",           13, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "DeathTouch",        14, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Piercing",          15, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Blast",             16, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Slayer",            17, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Regenerate",        18, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "LifeLink",          19, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Teleport",          20, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Immobile",          21, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Stunned",           22, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Focused",           23, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Unsilenceable",     24, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Silenced",          25, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Blight",            26, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Awaken",            27, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Demise",            28, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Banish",            29, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Breach",            30, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Sap",               31, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Empower",           32, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "ActionCost",        33, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Energy",            34, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "RestoreAction",     35, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Divination",        36, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Pursuit",           37, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "Sacrifice",         38, ref maxIndex );
                init( abilitydb, abilityToFlagLookup, "EnergyActionCost",  39, ref maxIndex );
            }
        }

        private static void init( CardAbilityDatabase abilitydb, Dictionary<GUID, int> lookup, string abilityName, int flagIndex, ref int maxIndex )
        {
            var ability = abilitydb.GetByName( abilityName );
            // An ability that is missing or has an invalid guid is skipped, so it gets no tooltip
            // bit. Dictionary.Add throws if two names resolve to the same guid.
            if(XDebug.Verify( ability != null && ability.guid != GUID.Invalid ))
            {
                lookup.Add( ability.guid, flagIndex );
                if(flagIndex > maxIndex)
                {
                    maxIndex = flagIndex;
                }
            }
        }

        public static bool HasShowTooltipSetting( GUID abilityguid )
        {
            // Reads the static map directly, so it requires Init to have run first.
            return abilityToFlagLookup.ContainsKey( abilityguid );
        }

        public void SetShowTooltip( GUID abilityguid, bool value )
        {
            int index = 0;
            if(!XDebug.Verify( abilityToFlagLookup != null && abilityToFlagLookup.TryGetValue( abilityguid, out index ) ))
            {
                return;
            }

            if(Tooltips == null)
            {
                // With no map, every tooltip is already shown, so showing one needs no storage.
                if(value == true)
                {
                    return;
                }
                Tooltips = new Dictionary<int,ulong>();
            }
            // Example: index 39 gives bucket 39 >> 6 = 0 and bit 39 % 64 = 39.
            int bucketIndex = index >> 6;
            int bitIndex = index % 64;
            ulong x;
            if(!Tooltips.TryGetValue( bucketIndex, out x ))       // get bucket containing this bit index
            {
                // A missing bucket already means every tooltip in it is shown, so only hiding
                // needs to add one.
                if(value == false)
                {
                    Tooltips.Add( bucketIndex, 1UL << bitIndex );   // store the boolean (1=false 0=true)!
                }
                return;
            }
            if(value == false)
            {
                Tooltips[bucketIndex] = x | ((1UL) << bitIndex);        // set the boolean (1=false 0=true)!
            }
            else
            {
                Tooltips[bucketIndex] = x & ~((1UL) << bitIndex);       // unset the boolean (1=false 0=true)!
            }
        }

        public bool GetShowTooltip( GUID abilityguid )
        {
            int index;
            // An ability with an equivalent guid shares that ability's bit, so abilities marked as
            // equivalent show or hide together.
            var cardAbilityData = MTSingleton<CardAbilityDatabase>.Instance.GetCardAbilityData(abilityguid);
            if(!XDebug.Verify( cardAbilityData != null ))
            {
                return true;
            }
            if(cardAbilityData.EquivGuid != GUID.Invalid)
            {
                abilityguid = cardAbilityData.EquivGuid;
            }
            
            // Any missing data, whether an unknown ability, no map or no bucket, defaults to
            // showing the tooltip.
            if(!XDebug.Verify( abilityToFlagLookup != null ) || !abilityToFlagLookup.TryGetValue( abilityguid, out index ))
            {
                return true;
            }
            if(Tooltips == null)
            {
                return true;
            }
            int bucketIndex = index >> 6;
            ulong x;
            if(!Tooltips.TryGetValue( bucketIndex, out x ))       // get the bucket containing this bit index
            {
                return true;
            }
            int bitIndex = index % 64;
            return (x & (1UL << bitIndex)) == 0;              // get the bit value because false are stored not true
        }
    }
}


// end of file

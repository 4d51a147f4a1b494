/*
 * Upgrades a player save, held as a string-keyed dictionary, from dataVersion to targetVersion
 * through a fixed series of steps in ascending order. Each step runs only when the data is older
 * than that step and the target reaches it. A step either deletes retired keys or hands a named
 * sub-object or list to another versioner. That call passes the version before the step and the
 * step's own version as the target, so the sub-converter stops there. The dictionary is changed in
 * place, so a failed check that returns false leaves the steps already applied in effect.
 */
using System.Collections.Generic;
using BrisaTec.Util.Versioner;
using BrisaTec;
using System;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Converting base save data.
    /// </summary>
    public static class PlayerSaveDataVersioner
    {
        /// <summary>
        /// Versions without a step, such as 5, 7 to 11 or 13 to 17, need no change, and the running
        /// dataVersion just carries past them. For example, a v20 save with target 27 runs only the
        /// 26 and 27 steps. New steps must stay in ascending order, because each one tests the
        /// running dataVersion.
        /// </summary>
        public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
        {
            // A null dictionary counts as nothing to convert and is reported as success.
            if (data != null)
            {
                // v 1 -> v 2 : inserted lv40 cards into decks
                int newVersion = 2;
                // The collection is converted before the decks, and a failure in either stops the
                // whole upgrade.
                if (dataVersion < newVersion && targetVersion >= newVersion)
                {
                    int datav = dataVersion;
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobject(datav, newVersion, data, "collection", CardListVersioner.Convert)))
                        return false;
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobjectList(datav, newVersion, data, "decks", DeckVersioner.Convert, false)))
                        return false;
                    dataVersion = newVersion;
                }

                // v 2 -> v 3 : inserted lv40 cards into decks (again, oops)
                newVersion = 3;
                if (dataVersion < newVersion && targetVersion >= newVersion)
                {
                    int datav = dataVersion;
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobject(datav, newVersion, data, "collection", CardListVersioner.Convert)))
                        return false;
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobjectList(datav, newVersion, data, "decks", DeckVersioner.Convert, false)))
                        return false;

                    // Version 3 also needs a decks list to be present after conversion, so a save
                    // without one fails here.
                    if (data.GetList<Dictionary<string, object>>("decks") == null)
                        return false;
                    dataVersion = newVersion;
                }

                // v 3 -> v 4 : inserted lv40 cards into decks (again, oops)
                newVersion = 4;
                if (dataVersion < newVersion && targetVersion >= newVersion)
                {
                    int datav = dataVersion;
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobject(datav, newVersion, data, "collection", CardListVersioner.Convert)))
                        return false;
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobjectList(datav, newVersion, data, "decks", DeckVersioner.Convert, false)))
                        return false;
                    dataVersion = newVersion;
                }

                // v 5 -> v 6 : removed tutorMode flags and playerModifiers
                newVersion = 6;
                if (dataVersion < newVersion && targetVersion >= newVersion)
                {
                    // TryDeleteKey lets saves that never had these keys pass through unchanged.
                    data.TryDeleteKey("TutorFlags");
                    data.TryDeleteKey("playerModifiers");
                    dataVersion = newVersion;
                }

                // v 11 -> v 12 : added seasons/leagues/gimmicks
                newVersion = 12;
                if (dataVersion < newVersion && targetVersion >= newVersion)
                {
#pragma warning disable 612
                    // Ranking is optional, so a save without it still passes. A present Ranking
                    // gets only RankingVersioner's version 12 step, because the target passed here
                    // is 12.
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, newVersion, data, "Ranking", RankingVersioner.Convert)))
                        return false;
#pragma warning restore 612
                    dataVersion = newVersion;
                }

                // v 17 -> v 18 : removed trickle gold founds
                newVersion = 18;
                if (dataVersion < newVersion && targetVersion >= newVersion)
                {
#pragma warning disable 612
                    data.TryDeleteKey("TrickleGoldDay");
                    data.TryDeleteKey("TrickleGoldEarnedToday");
#pragma warning restore 612
                    dataVersion = newVersion;
                }

                // v 18 -> v 19 : combined conversions because futureproofing SUCKS
                newVersion = 19;
                if (dataVersion < newVersion && targetVersion >= newVersion)
                {
#pragma warning disable 612
                    // The result of this deck conversion does not gate the step, so DeckIdCounter
                    // is removed either way.
                    VersionerUtil.ConvertSubobjectList(dataVersion, newVersion, data, "decks", DeckVersioner.Convert, false);
                    data.TryDeleteKey("DeckIdCounter");
#pragma warning restore 612
                    dataVersion = newVersion;
                }

                // v 25 -> v 26 : added gauntlet, arena and savedgame states (again because futureproofing SUCKS)
                newVersion = 26;
                if (dataVersion < newVersion && targetVersion >= newVersion)
                {
                    int datav = dataVersion;
                    // Each of the three game-state sub-objects is optional and is converted from
                    // the same pre-step version. The first one that is present and fails stops the
                    // upgrade, and any earlier ones stay converted.
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(datav, newVersion, data, "GauntletState", GauntletStateVersioner.Convert)))
                        return false;
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(datav, newVersion, data, "ArenaState", ArenaStateVersioner.Convert)))
                        return false;
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(datav, newVersion, data, "SavedGameState", SGameVersioner.Convert)))
                        return false;
                    dataVersion = newVersion;
                }

                // v 26 -> v 27 : removed kills (BALANCING KILLS DOES NOTHING)
                newVersion = 27;
                if (dataVersion < newVersion && targetVersion >= newVersion)
                {
                    data.TryDeleteKey("Ka");
                    dataVersion = newVersion;
                }

                // v 27 -> v 28 : added daily missions
                newVersion = 28;
                if (dataVersion < newVersion && targetVersion >= newVersion)
                {
                    // The daily mission collection goes through its versioner twice. A v27 save
                    // with target 40 calls it first as 27 to 28 and later as 30 to 33, because the
                    // v30 step advances the running version in between.
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, newVersion, data, "DailyMissionCollection", DailyMissionCollectionVersioner.Convert)))
                        return false;
                    dataVersion = newVersion;
                }

                // v 29 -> v 30 : removed "day of the month" stuff on daily mission tracking
                newVersion = 30;
                if (dataVersion < newVersion && targetVersion >= newVersion)
                {
                    data.TryDeleteKey("DailyWinsDay");
                    dataVersion = newVersion;
                }

                // v 32 -> v 33 : renamed daily mission definition names
                newVersion = 33;
                if (dataVersion < newVersion && targetVersion >= newVersion)
                {
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, newVersion, data, "DailyMissionCollection", DailyMissionCollectionVersioner.Convert)))
                        return false;
                    dataVersion = newVersion;
                }

                // v 35 -> v 36 : removed balance progress rewards
                newVersion = 36;
                if (dataVersion < newVersion && targetVersion >= newVersion)
                {
#pragma warning disable 612
                    // These results do not gate the step. The step then removes CorePurple from
                    // CardCompletion when that sub-object exists and is not null.
                    VersionerUtil.ConvertSubobjectListOptional(dataVersion, newVersion, data, "GauntletState", GauntletStateVersioner.Convert, false);

                    Dictionary<string, object> cardsCore;
                    if (VersionerUtil.TryGetSubobject(data, "CardCompletion", out cardsCore) && cardsCore != null)
                    {
                        cardsCore.TryDeleteKey("CorePurple");
                    }
#pragma warning restore 612
                    dataVersion = newVersion;
                }

                // v 38 -> v 39 : removed proto cards
                newVersion = 39;
                if (dataVersion < newVersion && targetVersion >= newVersion)
                {
                    // The collection is rebuilt by convertCollection, and its result does not gate
                    // the step.
                    VersionerUtil.ConvertSubobject(dataVersion, newVersion, data, "collection", convertCollection);
                    dataVersion = newVersion;
                }

                // v 39 -> v 40 : grandprix changes
                newVersion = 40;
                if (dataVersion < newVersion && targetVersion >= newVersion)
                {
#pragma warning disable 612
                    // Ranking is converted a second time here, now with target 40. Since the
                    // running version is already at least 39, this reaches only RankingVersioner's
                    // version 40 step.
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, newVersion, data, "Ranking", RankingVersioner.Convert)))
                        return false;
#pragma warning restore 612
                    dataVersion = newVersion;
                }
            }

            // Reaching this line means every applicable step passed, or the data was null.
            return true;
        }

        // collection =
        // {
        //     Cards : { real card dbid (string) : LIST of token ids (string) }
        // }
        public static bool convertCollection(int dataVersion, int targetVersion, Dictionary<string, object> data)
        {
            // Replaces each Cards entry, a per-card dictionary, with the list of newly generated
            // token ids from convertCardInfo. A card whose info yields no list is left out of the
            // new map.
            if (data != null)
            {
                // v 38 -> v 39 : remove proto cards
                int newVersion = 39;
                if (dataVersion < newVersion && targetVersion >= newVersion)
                {
                    Dictionary<string, object> cards;
                    // A collection without a Cards sub-object is left as is and counts as success.
                    if (!VersionerUtil.TryGetSubobject(data, "Cards", out cards))
                    {
                        // no cards, nothing to convert
                        return true;
                    }

                    // Building a separate map means rejected cards are simply not carried over,
                    // and the old map is replaced in one assignment after the loop.
                    Dictionary<string, object> newCards = new Dictionary<string, object>();

                    foreach (KeyValuePair<string, object> kvp in cards)
                    {
                        Dictionary<string, object> dv = kvp.Value as Dictionary<string, object>;
                        // Any entry that is not itself a dictionary fails the collection
                        // conversion before Cards is replaced, so the old map stays in place.
                        if (!XDebug.Verify(dv != null))
                            return false;

                        // For example, an entry with Count 3 becomes a list of three new token id
                        // strings. A Count of 0, or no Count at all, gives null and the card is
                        // omitted.
                        List<string> l = convertCardInfo(dataVersion, targetVersion, dv);
                        if (l != null) { newCards.Add(kvp.Key, l); }
                    }

                    // k save the new data
                    data["Cards"] = newCards;

                    // update version number
                    dataVersion = newVersion;
                }
            }

            return true;
        }

        // v 38 -> v 39 : these become tokens now
        public static List<string> convertCardInfo(int dataVersion, int targetVersion, Dictionary<string, object> data)
        {
            // Generates one new Card-class DBID string per owned copy, so converting the same data
            // twice yields different tokens. A missing or non-positive Count returns null.
            if (!XDebug.Verify(VersionerUtil.TryGetSubobject(data, "Count", out int count) && count > 0))
                return null;

            List<string> tokens = new List<string>();
            for (int i = 0; i < count; ++i)
                tokens.Add(DBID.Generate(DBID.Class.Card).ToString());
            return tokens;
        }
    }
}

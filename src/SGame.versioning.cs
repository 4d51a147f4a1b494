/*
 * Upgrades a saved game, held as a tree of string-keyed dictionaries, in place from one data
 * version to a target version. It runs fixed version steps (7, 8, 16, 19, 26, 29, 35) in ascending
 * order. Each step runs only when the data is older than that step and the target is at least that
 * step, then advances the working version, so one call can chain several steps. The static Convert
 * walks the top level and hands each player to a Context, whose methods recurse through lanes,
 * creatures, enchantments, cards, relics, modifiers and abilities, each with its own steps. At
 * step 19 one Context first collects every player's old id and then rewrites ability sources from
 * that map, so those two passes must run in that order.
 */
using BrisaTec.Util.Versioner;

using BrisaTec.Util;
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg {
    /// <summary>
    /// Convert is the only public entry; the nested Context carries the state that a single
    /// conversion step needs.
    /// </summary>
    public static class SGameVersioner {

        /// <summary>
        /// Holds the old-to-new player id map for one pass. Convert creates a fresh instance for
        /// each version step, so ids gathered in one step are never seen by another.
        /// </summary>
        private class Context {
            /// <summary>
            /// Filled only by GatherPlayerIds and read only by convertSCardAbility; keys are old
            /// player ids, values are the new ids.
            /// </summary>
            private Dictionary<string, string> playerIdConversion = new Dictionary<string, string>();

            /// <summary>
            /// Passed as a per-player callback like the converters, but it only reads the player
            /// dictionary. It returns false when index is missing or not below 4, when iid is
            /// missing, or when the same iid was already gathered.
            /// </summary>
            public bool GatherPlayerIds(int dataVersion, int targetVersion, Dictionary<string, object> data) {
                int version = 19;
                // Only a call that crosses version 19 gathers ids; any other call returns true
                // without touching the map.
                if (dataVersion < version && targetVersion >= version) {
                    int playerIndex;
                    if (!XDebug.Verify(VersionerUtil.TryGetSubobject(data, "index", out playerIndex) && playerIndex < 4))
                        return false;

                    string oldPlayerId;
                    if (!XDebug.Verify(VersionerUtil.TryGetSubobject(data, "iid", out oldPlayerId)))
                        return false;

                    if (!XDebug.Verify(!playerIdConversion.ContainsKey(oldPlayerId)))
                        return false;

                    // The new id is 55 plus the player's index, as text: a player at index 2 maps
                    // its iid to "57".
                    playerIdConversion.Add(oldPlayerId, (55 + playerIndex).ToString());
                }
                return true;
            }

            /// <summary>
            /// Applies the player's version steps to the player dictionary and its sub-objects.
            /// Convert has a step at each of these versions and passes its own step as the target,
            /// so each call from Convert runs exactly one block here.
            /// </summary>
            public bool ConvertPlayer(int dataVersion, int targetVersion, Dictionary<string, object> data) {
                int version = 7;
                if (dataVersion < version && targetVersion >= version) {
                    VersionerUtil.ConvertSubobject(dataVersion, version, data, "library", SLibraryVersioner.Convert);
                    dataVersion = version;
                }
                version = 16;

                if (dataVersion < version && targetVersion >= version) {
                    VersionerUtil.ConvertSubobject(dataVersion, version, data, "lanes", convertLanes);
                    dataVersion = version;
                }
                version = 19;
                if (dataVersion < version && targetVersion >= version) {
                    // old_version gives every sub-object in this step the same starting version,
                    // since dataVersion only moves once the whole step is done.
                    var old_version = dataVersion;
                    VersionerUtil.ConvertSubobjectOptional(old_version, version, data, "abilities", convertSAbilities);
                    VersionerUtil.ConvertSubobjectListOptional(old_version, version, data, "hand", convertSCard, false);
                    VersionerUtil.ConvertSubobject(old_version, version, data, "lanes", convertLanes);
                    VersionerUtil.ConvertSubobjectListOptional(old_version, version, data, "PlayerModifiers", convertPlayerModifier, true);
                    VersionerUtil.ConvertSubobjectOptional(old_version, version, data, "path", convertRelic);
                    VersionerUtil.ConvertSubobjectOptional(old_version, version, data, "power", convertRelic);
                    dataVersion = version;
                }

                version = 26;
                if (dataVersion < version && targetVersion >= version) {
                    var old_version = dataVersion;
                    // From this step on, each sub-conversion's result is checked, and a failure
                    // returns false at once, leaving changes already made to the dictionary in
                    // place.
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(old_version, version, data, "abilities", convertSAbilities)))
                        return false;

                    if (!XDebug.Verify(VersionerUtil.ConvertSubobjectListOptional(old_version, version, data, "hand", convertSCard, false)))
                        return false;

                    if (!XDebug.Verify(VersionerUtil.ConvertSubobject(old_version, version, data, "lanes", convertLanes)))
                        return false;

                    if (!XDebug.Verify(VersionerUtil.ConvertSubobjectListOptional(old_version, version, data, "PlayerModifiers", convertPlayerModifier, true)))
                        return false;

                    if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(old_version, version, data, "path", convertRelic)))
                        return false;

                    if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(old_version, version, data, "power", convertRelic)))
                        return false;

                    dataVersion = version;
                }

                // Only lanes change at 35, which is where creatures get their action bits
                // reworked.
                version = 35;
                if (dataVersion < version && targetVersion >= version) {
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobject(dataVersion, version, data, "lanes", convertLanes)))
                        return false;
                    dataVersion = version;
                }

                return true;
            }

            /// <summary>
            /// Receives the player's lanes object, not the list itself: the lane entries sit under
            /// its own lanes key. Null data counts as success.
            /// </summary>
            bool convertLanes(int dataVersion, int targetVersion, Dictionary<string, object> data) {
                if (data != null) {
                    // The same list pass runs at 16, 19, 26 and 35 so that each lane gets the
                    // changes of every step it crosses.
                    int version = 16;
                    if (dataVersion < version && targetVersion >= version) {
                        VersionerUtil.ConvertSubobjectList(dataVersion, version, data, "lanes", convertSLane, false);
                        dataVersion = version;
                    }
                    version = 19;
                    if (dataVersion < version && targetVersion >= version) {
                        VersionerUtil.ConvertSubobjectList(dataVersion, version, data, "lanes", convertSLane, false);
                        dataVersion = version;
                    }
                    version = 26;
                    if (dataVersion < version && targetVersion >= version) {
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectList(dataVersion, version, data, "lanes", convertSLane, false)))
                            return false;
                        dataVersion = version;
                    }
                    version = 35;
                    if (dataVersion < version && targetVersion >= version) {
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectList(dataVersion, version, data, "lanes", convertSLane, false)))
                            return false;
                        dataVersion = version;
                    }
                }
                return true;
            }

            /// <summary>
            /// At 16, 19 and 26 both the lane's creature and its enchantment are converted. At 35
            /// only the creature is, and convertLaneEnchantment has no step 35.
            /// </summary>
            bool convertSLane(int dataVersion, int targetVersion, Dictionary<string, object> data) {
                if (data != null) {
                    var version = 16;
                    if (dataVersion < version && targetVersion >= version) {
                        int old_version = dataVersion;
                        VersionerUtil.ConvertSubobjectOptional(old_version, version, data, "creature", convertCreature);
                        VersionerUtil.ConvertSubobjectOptional(old_version, version, data, "enchantment", convertLaneEnchantment);
                        dataVersion = version;
                    }


                    version = 19;
                    if (dataVersion < version && targetVersion >= version) {
                        int old_version = dataVersion;
                        VersionerUtil.ConvertSubobjectOptional(old_version, version, data, "creature", convertCreature);
                        VersionerUtil.ConvertSubobjectOptional(old_version, version, data, "enchantment", convertLaneEnchantment);

                        dataVersion = version;
                    }

                    version = 26;
                    if (dataVersion < version && targetVersion >= version) {
                        int old_version = dataVersion;
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(old_version, version, data, "creature", convertCreature)))
                            return false;

                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(old_version, version, data, "enchantment", convertLaneEnchantment)))
                            return false;

                        dataVersion = version;
                    }

                    version = 35;
                    if (dataVersion < version && targetVersion >= version) {
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "creature", convertCreature)))
                            return false;

                        dataVersion = version;
                    }
                }
                return true;
            }

            /// <summary>
            /// Converts a card's abilities at 19 and 26 and adds revealedStealth at 26; null data
            /// counts as success.
            /// </summary>
            bool convertSCard(int dataVersion, int targetVersion, Dictionary<string, object> data) {
                if (data != null) {
                    var version = 19;
                    if (dataVersion < version && targetVersion >= version) {
                        VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "abilities", convertSAbilities);
                        dataVersion = version;
                    }
                    version = 26;
                    if (dataVersion < version && targetVersion >= version) {
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "abilities", convertSAbilities)))
                            return false;
                        // Written on every card crossing 26, overwriting any existing value, and
                        // stored as the string "0xffffffff" rather than a number.
                        // convertSCardAbility writes the same value.
                        data["revealedStealth"] = "0xffffffff";
                        dataVersion = version;
                    }
                }
                return true;
            }

            /// <summary>
            /// A creature's card is converted at 19 and 26, and at 35 its single actions bit field
            /// is split into separate entries and flag bits.
            /// </summary>
            bool convertCreature(int dataVersion, int targetVersion, Dictionary<string, object> data) {
                if (data != null) {
                    var version = 16;
                    // Step 16 changes nothing here and only advances the working version.
                    if (dataVersion < version && targetVersion >= version) {
                        dataVersion = version;
                    }
                    version = 19;
                    if (dataVersion < version && targetVersion >= version) {
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "scard", convertSCard)))
                            return false;
                        dataVersion = version;
                    }

                    version = 26;
                    if (dataVersion < version && targetVersion >= version) {
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "scard", convertSCard)))
                            return false;
                        dataVersion = version;
                    }

                    version = 35;
                    if (dataVersion < version && targetVersion >= version) {
                        object actionsData;
                        // A creature without an actions entry is left as it is. An actions value
                        // that is not an int fails before anything is written.
                        if (data.TryGetValue("actions", out actionsData)) {
                            if (!XDebug.Verify(actionsData is int))
                                return false;

                            int actionsFlags = (int)actionsData;
                            int actionExtraFlags = 0;
                            {
                                object extraFlagsData;
                                if (data.TryGetValue("flags", out extraFlagsData)) {
                                    if (XDebug.Verify(extraFlagsData is int))
                                        actionExtraFlags = (int)extraFlagsData;
                                }
                            }

                            // Bit positions tested in the old actions field.
                            const int AFMove = 1 << 2;
                            const int AFAttack = 1 << 5;
                            const int AFChangingLanes = 1 << 7;
                            const int AFNewlyDamaged = 1 << 9;

                            // MCAMove is also tested in the old actions field; the SPP values are
                            // the bits written into flags.
                            const int MCAMove = 4096;
                            const int SPPSeen = 512;
                            const int SPPChangingLanes = 4096;
                            const int SPPNewlyDamaged = 2048;

                            // Example: actions 549 (bits 0, 2, 5 and 9) with no flags gives
                            // StandardActions 1, MoveActions 1 and flags 512 | 2048 = 2560. If bit
                            // 12 (4096) were also set, StandardActions would not be written.
                            if ((actionsFlags & (1 << 0)) != 0 && (actionsFlags & MCAMove) == 0) {
                                data["StandardActions"] = 1;
                            }

                            if ((actionsFlags & AFMove) != 0) {
                                data["MoveActions"] = 1;
                            }

                            if ((actionsFlags & AFAttack) != 0) {
                                actionExtraFlags |= SPPSeen;
                            }
                            if ((actionsFlags & AFChangingLanes) != 0) {
                                actionExtraFlags |= SPPChangingLanes;
                            }
                            if ((actionsFlags & AFNewlyDamaged) != 0) {
                                actionExtraFlags |= SPPNewlyDamaged;
                            }

                            // flags is always written once actions existed, even when no bit was
                            // set, and actions is removed so the old field does not stay beside
                            // the new entries.
                            data["flags"] = actionExtraFlags;
                            data.Remove("actions");
                        }

                        dataVersion = version;
                    }
                }
                return true;
            }

            /// <summary>
            /// Public, unlike the other converters. It converts the card under scard at 19 and 26,
            /// and only the 26 result is checked.
            /// </summary>
            public bool convertLaneEnchantment(int dataVersion, int targetVersion, Dictionary<string, object> data) {
                if (data != null) {
                    var version = 16;
                    if (dataVersion < version && targetVersion >= version) {
                        dataVersion = version;
                    }
                    version = 19;
                    if (dataVersion < version && targetVersion >= version) {
                        VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "scard", convertSCard);
                        dataVersion = version;
                    }
                    version = 26;
                    if (dataVersion < version && targetVersion >= version) {
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "scard", convertSCard)))
                            return false;

                        dataVersion = version;
                    }
                }
                return true;
            }

            /// <summary>
            /// Converts a player's path or power relic by converting the card under its scard at 19
            /// and 26.
            /// </summary>
            bool convertRelic(int dataVersion, int targetVersion, Dictionary<string, object> data) {
                if (data != null) {
                    var version = 19;
                    if (dataVersion < version && targetVersion >= version) {
                        VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "scard", convertSCard);
                        dataVersion = version;
                    }
                    version = 26;
                    if (dataVersion < version && targetVersion >= version) {
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "scard", convertSCard)))
                            return false;

                        dataVersion = version;
                    }
                }
                return true;
            }

            /// <summary>
            /// Converts a modifier's card at 19 and 26, and at 26 also converts a modifier nested
            /// under subEntity.
            /// </summary>
            bool convertPlayerModifier(int dataVersion, int targetVersion, Dictionary<string, object> data) {
                if (data != null) {
                    var version = 19;
                    if (dataVersion < version && targetVersion >= version) {
                        VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "scard", convertSCard);
                        dataVersion = version;
                    }
                    version = 26;
                    if (dataVersion < version && targetVersion >= version) {
                        int old_version = dataVersion;
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(old_version, version, data, "scard", convertSCard)))
                            return false;

                        // A modifier may hold another modifier in subEntity. The only accepted
                        // $type is the SPlayerModifier name, converted by recursing into this
                        // method from this step's starting version, so chains of nested modifiers
                        // are followed to their end. A missing $type returns false.
                        Dictionary<string, object> subEntity;
                        if (VersionerUtil.TryGetSubobject(data, "subEntity", out subEntity)) {
                            string subEntityType;
                            if (!XDebug.Verify(VersionerUtil.TryGetSubobject(subEntity, "$type", out subEntityType)))
                                return false;
                            if (subEntityType == "BrisaTec.Ccg.SPlayerModifier") {
                                if (!XDebug.Verify(convertPlayerModifier(old_version, version, subEntity)))
                                    return false;
                            } else {
                                // Any other subEntity type is reported through a failed
                                // XDebug.Verify and stops the conversion with false.
                                XDebug.Verify(false);
                                return false;
                            }
                        }
                        dataVersion = version;
                    }
                }
                return true;
            }

            /// <summary>
            /// Abilities are nested two levels deep: this object's abilities key holds another
            /// object, whose abilitiesOverride list holds the card abilities.
            /// </summary>
            bool convertSAbilities(int dataVersion, int targetVersion, Dictionary<string, object> data) {
                if (data != null) {
                    var version = 19;
                    if (dataVersion < version && targetVersion >= version) {
                        VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "abilities", convertSAbilitiesInternal);
                        dataVersion = version;
                    }
                    version = 26;
                    if (dataVersion < version && targetVersion >= version) {
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "abilities", convertSAbilitiesInternal)))
                            return false;
                        dataVersion = version;
                    }
                }
                return true;
            }

            /// <summary>
            /// Converts each entry of the optional abilitiesOverride list with convertSCardAbility.
            /// </summary>
            bool convertSAbilitiesInternal(int dataVersion, int targetVersion, Dictionary<string, object> data) {
                if (data != null) {
                    var version = 19;
                    if (dataVersion < version && targetVersion >= version) {
                        VersionerUtil.ConvertSubobjectListOptional(dataVersion, version, data, "abilitiesOverride", convertSCardAbility, false);
                        dataVersion = version;
                    }
                    version = 26;
                    if (dataVersion < version && targetVersion >= version) {
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectListOptional(dataVersion, version, data, "abilitiesOverride", convertSCardAbility, false)))
                            return false;
                        dataVersion = version;
                    }
                }
                return true;
            }

            /// <summary>
            /// At 19 it repoints an ability's source to the new player id, and at 26 it adds
            /// revealedStealth.
            /// </summary>
            bool convertSCardAbility(int dataVersion, int targetVersion, Dictionary<string, object> data) {
                if (data != null) {
                    var version = 19;
                    if (dataVersion < version && targetVersion >= version) {
                        string sourceId;
                        string newSourceId;
                        // A source is rewritten only when it matches an id gathered on this
                        // Context; missing or unmatched sources stay. For example, a source equal
                        // to the iid of the player at index 1 becomes "56". This block only runs
                        // within Convert's step 19, the only step whose Context has a filled map,
                        // because other steps pass a target below 19 or data already at 19.
                        if (VersionerUtil.TryGetSubobject(data, "source", out sourceId) && playerIdConversion.TryGetValue(sourceId, out newSourceId)) {
                            XDebug.Log("Converting source in SCardAbility from [" + sourceId + "] to [" + newSourceId + "]");
                            data["source"] = newSourceId;
                        }
                        dataVersion = version;
                    }
                    version = 26;
                    if (dataVersion < version && targetVersion >= version) {
                        // Same revealedStealth value that cards receive at 26.
                        data["revealedStealth"] = "0xffffffff";
                        dataVersion = version;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Converts data in place and returns false only when a checked step fails; null data
        /// returns true with nothing done. Steps run in ascending order, each step's output being
        /// the next one's input, so a new step belongs after step 35 with the same bounds check.
        /// </summary>
        public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data) {
            if (data != null) {

                int version = 7;
                if (dataVersion < version && targetVersion >= version) {
                    // A new Context per step keeps the id map empty everywhere except step 19.
                    Context context = new Context();
                    VersionerUtil.ConvertSubobjectList(dataVersion, version, data, "players", context.ConvertPlayer, false);
                    dataVersion = version;
                }

                version = 8;
                if (dataVersion < version && targetVersion >= version) {
                    Dictionary<string, object> phaseData;
                    // Step 8 replaces the single PhaseState object with a PhaseStates list. The
                    // old entry is removed and converted by PhaseStateVersioner using the phase
                    // name stored in GamePhase. It is added back as the only element of the new
                    // list when that conversion succeeds. A missing or empty GamePhase returns
                    // false.
                    if (VersionerUtil.TryGetSubobject(data, "PhaseState", out phaseData)) {
                        data.Remove("PhaseState");
                        object phaseName;
                        if (!XDebug.Verify(data.TryGetValue("GamePhase", out phaseName)))
                            return false;

                        string phaseType = phaseName as string;
                        if (!XDebug.Verify(!string.IsNullOrEmpty(phaseType)))
                            return false;

                        if (PhaseStateVersioner.Convert(dataVersion, version, phaseData, phaseType)) {
                            List<Dictionary<string, object>> phaseStates = new List<Dictionary<string, object>>();
                            phaseStates.Add(phaseData);
                            XDebug.Verify(VersioningDictionaryExtensions.TryAdd(data, "PhaseStates", phaseStates));
                        }
                    }
                    dataVersion = version;
                }

                version = 16;
                if (dataVersion < version && targetVersion >= version) {
                    Context context = new Context();
                    VersionerUtil.ConvertSubobjectList(dataVersion, version, data, "players", context.ConvertPlayer, false);
                    dataVersion = version;
                }

                //This is here as it is the first savegame version that contains game setups.
                version = 19;
                if (dataVersion < version && targetVersion >= version) {
                    // gameSetup is converted with its own versioner here, and again at 26 and 29.
                    VersionerUtil.ConvertSubobject(dataVersion, version, data, "gameSetup", GameSetupVersioner.Convert);

                    // One Context must serve both passes. GatherPlayerIds first fills the id map
                    // from every player, so ConvertPlayer can rewrite ability sources that point
                    // at any player, including players listed later in the list.
                    Context context = new Context();
                    VersionerUtil.ConvertSubobjectList(dataVersion, version, data, "players", context.GatherPlayerIds, false);
                    VersionerUtil.ConvertSubobjectList(dataVersion, version, data, "players", context.ConvertPlayer, false);
                    VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "scenarioScript", ScenarioScriptVersioner.Convert);
                    dataVersion = version;
                }

                version = 26;
                if (dataVersion < version && targetVersion >= version) {
                    // From step 26 on, a failed sub-conversion returns false at once; changes
                    // already made to data stay, and dataVersion is not advanced.
                    Context context = new Context();
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobject(dataVersion, version, data, "gameSetup", GameSetupVersioner.Convert)))
                        return false;

                    if (!XDebug.Verify(VersionerUtil.ConvertSubobjectList(dataVersion, version, data, "players", context.ConvertPlayer, false)))
                        return false;

                    if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, version, data, "scenarioScript", ScenarioScriptVersioner.Convert)))
                        return false;

                    dataVersion = version;
                }

                // Step 29 touches only gameSetup; the Context created here is not used.
                version = 29;
                if (dataVersion < version && targetVersion >= version) {
                    Context context = new Context();
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobject(dataVersion, version, data, "gameSetup", GameSetupVersioner.Convert)))
                        return false;
                    dataVersion = version;
                }

                // Step 35 converts players again, which reaches the creatures' action bits through
                // their lanes.
                version = 35;
                if (dataVersion < version && targetVersion >= version) {
                    Context context = new Context();
                    if (!XDebug.Verify(VersionerUtil.ConvertSubobjectList(dataVersion, version, data, "players", context.ConvertPlayer, false)))
                        return false;
                    dataVersion = version;
                }

            }

            return true;
        }

    }
}

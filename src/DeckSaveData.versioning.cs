using System.Collections.Generic;
using BrisaTec.Util;
using BrisaTec.Util.Versioner;
using XVersion = BrisaTec.Util.XVersion;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Steps 1, 3, 4 and 19 build on each other: 3 adds "Id" and 4 renames it to "Dbid".
    /// </summary>
    public static class DeckVersioner
    {
        /// <summary>
        /// Perform any conversion from one integer version to another for a jssonified DeckSaveData save file.
        /// </summary>
        /// <param name="dataVersion">The version of the input data</param>
        /// <param name="targetVersion">The version of the desired output data</param>
        /// <param name="data">The serialized data for an object.</param>
        /// <returns>true if the data was converted or needed no conversion, false if a conversion step failed.</returns>
        public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
        {
            if (data != null)
            {
                {
                    // Version within which DeckSaveData lowercase properties were changed to PascalCase.
                    const int version = 1;
                    if (dataVersion < version && targetVersion >= version)
                    {
                        // Convert version within top-level object
                        if (!XDebug.Verify(data.Rename("name", "Name")))
                        {
                            return false;
                        }

                        // Not all versions of DeckSaveData have every optional value that
                        // may have been saved by the system.
                        if (!XDebug.Verify(data.RenameOptional("playerModifiers", "PlayerModifiers")))
                        {
                            return false;
                        }

                        // 'flags' was unused for a long time and was removed some time before version 1.
                        // Remove this key from any save files that include it.
                        if (data.ContainsKey("flags") && !XDebug.Verify(data.Remove("flags")))
                        {
                            return false;
                        }

                        // Each card contains sub-objects too
                        if (!XDebug.Verify(CardListVersioner.Convert(dataVersion, version, data)))
                        {
                            return false;
                        }

                        // Moves the card dictionary one level down, so data["Cards"] becomes {
                        // "Cards": old cards }, which is the shape of a CardList object.
                        if (!XDebug.Verify(data.Remove("Cards", out Dictionary<string, object> cardsData)))
                        {
                            return false;
                        }

                        var subData = new Dictionary<string, object>();
                        if (!XDebug.Verify(subData.TryAdd("Cards", cardsData)))
                        {
                            return false;
                        }
                        if (!XDebug.Verify(data.TryAdd("Cards", subData)))
                        {
                            return false;
                        }

                        dataVersion = version;
                    }
                }

                {
                    // Version within which DBID values must be present on DeckSaveData
                    const int version = 3;
                    if (dataVersion < version && targetVersion >= version)
                    {
                        // The version is captured before any change so the nested CardList
                        // conversion starts from the deck's original version.
                        int localDataVersion = dataVersion;
                        // Generates a new id during conversion, so converting the same old save
                        // twice gives different ids. TryAdd fails if "Id" already exists.
                        if (!XDebug.Verify(data.TryAdd("Id", DBID.Generate(DBID.Class.Deck))))
                        {
                            return false;
                        }

                        // Each card contains sub-objects too
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobject(localDataVersion, version, data, "Cards", CardListVersioner.Convert)))
                        {
                            return false;
                        }

                        dataVersion = version;
                    }
                }

                {
                    // Version within which Id was renamed to Dbid
                    const int version = 4;
                    if (dataVersion < version && targetVersion >= version)
                    {
                        if (!XDebug.Verify(data.Rename("Id", "Dbid")))
                        {
                            return false;
                        }

                        dataVersion = version;
                    }
                }

                {
                    const int version = 19;
                    if (dataVersion < version && targetVersion >= version)
                    {
                        data.TryDeleteKey("W");
                        data.TryDeleteKey("L");
                        data.TryDeleteKey("T");

                        dataVersion = version;
                    }
                }
            }

            return true;
        }
    }
}

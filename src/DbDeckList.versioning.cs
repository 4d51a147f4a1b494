using System.Collections.Generic;
using BrisaTec.Util;
using BrisaTec.Util.Versioner;
using XVersion = BrisaTec.Util.XVersion;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Always returns true, even when a deck fails to convert.
    /// </summary>
    public static class DbDeckListVersioner
    {
        /// <summary>
        /// Perform any conversion from one integer version to another for a jssonified DeckListSaveData save file.
        /// </summary>
        /// <param name="dataVersion">The version of the input data</param>
        /// <param name="targetVersion">The version of the desired output data</param>
        /// <param name="data">The serialized data for an object.</param>
        /// <returns>Always true.</returns>
        public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
        {
            if (data != null)
            {
                // Version within which "Wins", "Losses", and "Ties" metrics were removed from stored deck data
                const int version = 19;
                if (dataVersion < version && targetVersion >= version)
                {
                    // Each value of the "Decks" dictionary is passed to convertEntry.
                    VersionerUtil.ConvertSubobjectDictionaryValues(dataVersion, version, data, "Decks", convertEntry, true, false);

                    dataVersion = version;
                }
            }
            return true;
        }

        /// <summary>
        /// Perform any conversion from one integer version to another for an individual deck
        /// inside a DeckListSaveData save file.
        /// </summary>
        /// <param name="dataVersion">The version of the input data</param>
        /// <param name="targetVersion">The version of the desired output data</param>
        /// <param name="data">The serialized data for an object.</param>
        /// <returns>Always true.</returns>
        private static bool convertEntry(int dataVersion, int targetVersion, Dictionary<string, object> data)
        {
            if (data != null)
            {
                // Version within which "Wins", "Losses", and "Ties" metrics were removed from deck data
                const int version = 19;
                if (dataVersion < version && targetVersion >= version)
                {
                    // W, L and T are the stored wins, losses and ties removed at version 19.
                    data.TryDeleteKey("W");
                    data.TryDeleteKey("L");
                    data.TryDeleteKey("T");

                    dataVersion = version;
                }
            }

            return true;
        }
    }
}

using System.Collections.Generic;
using BrisaTec.Util;
using BrisaTec.Util.Versioner;
using XVersion = BrisaTec.Util.XVersion;

namespace BrisaTec.Ccg
{
    public static class DeckListVersioner
    {
        /// <summary>
        /// Perform any conversion from one integer version to another for a serialized DeckListSaveData save file.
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
                    // Each deck contains sub-objects too
                    VersionerUtil.ConvertSubobjectList(dataVersion, version, data, "Decks", DeckVersioner.Convert, false);

                    dataVersion = version;
                }
            }
            return true;
        }
    }
}

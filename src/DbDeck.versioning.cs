using System.Collections.Generic;
using BrisaTec.Util;
using BrisaTec.Util.Versioner;
using XVersion = BrisaTec.Util.XVersion;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// A missing "LastUsed" is tolerated, so this step cannot fail.
    /// </summary>
    public static class DbDeckVersioner
    {
        /// <summary>
        /// Perform any conversion from one integer version to another for a jssonified DeckSaveData save file.
        /// </summary>
        /// <param name="dataVersion">The version of the input data</param>
        /// <param name="targetVersion">The version of the desired output data</param>
        /// <param name="data">The serialized data for an object.</param>
        /// <returns>Always true.</returns>
        public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
        {
            if (data != null)
            {
                // Version within which "LastUsed" metric was removed from stored deck data
                const int version = 19;
                if (dataVersion < version && targetVersion >= version)
                {
                    data.TryDeleteKey("LastUsed");

                    dataVersion = version;
                }
            }

            return true;
        }
    }
}

using System.Collections.Generic;
using BrisaTec.Util;
using BrisaTec.Util.Versioner;
using XVersion = BrisaTec.Util.XVersion;

namespace BrisaTec.Ccg
{
    public static class DraftVersioner
    {
        /// <summary>
        /// Perform any conversion from one integer version to another for a jssonified Draft instance.
        /// </summary>
        /// <param name="dataVersion">The version of the input data</param>
        /// <param name="targetVersion">The version of the desired output data</param>
        /// <param name="data">The serialized data for an object.</param>
        /// <returns>Always true.</returns>
        public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
        {
            if (data != null)
            {
                // Version within which Draft.Round as changed to default of -1 if it
                //is not set in the save data
                const int version = 15;
                if (dataVersion < version && targetVersion >= version)
                {
                    // Defaults "Round" only when the save does not already have it.
                    if (!data.ContainsKey("Round"))
                        data["Round"] = -1;
                    dataVersion = version;
                }
            }

            return true;
        }
    }
}

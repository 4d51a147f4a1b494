/*
 * At version 7, moves the top-level cards entry of a library save under a new library dictionary,
 * so data["cards"] becomes data["library"]["cards"].
 */
using System.Collections.Generic;
using BrisaTec.Util.Versioner;

namespace BrisaTec.Ccg
{
    // converting old library save data into new library save data
    public static class SLibraryVersioner
    {
        // v 6 -> v 7 moved cards into [library][cards] = ..
        public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
        {
            if (data != null)
            {
                int newVersion = 7;
                if (dataVersion < newVersion && targetVersion >= newVersion)
                {
                    // Fails if there is no cards key, or if a library key already exists. In that
                    // second case cards has already been removed from data.
                    if (!XDebug.Verify(data.Remove("cards", out object cards)))
                        return false;

                    Dictionary<string, object> newSubdata = new Dictionary<string, object>();
                    newSubdata.Add("cards", cards);

                    if (!XDebug.Verify(data.TryAdd("library", newSubdata)))
                        return false;

                    dataVersion = newVersion;
                }
            }

            return true;
        }
    }
}

using System.Collections.Generic;
using BrisaTec.Util;
using BrisaTec.Util.Versioner;
using XVersion = BrisaTec.Util.XVersion;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// A CardList key missing from older data makes Rename fail and the conversion return false.
    /// </summary>
    public static class CardListVersioner
    {
        /// <summary>
        /// Perform any conversion from one integer version to another for a jssonified CardList.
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
                    // Version within which CardList lowercase properties were changed to PascalCase.
                    const int version = 1;
                    if (dataVersion < version && targetVersion >= version)
                    {
                        // Convert version within top-level object
                        if (!XDebug.Verify(data.Rename("cards", "Cards")))
                        {
                            return false;
                        }

                        // Each card contains sub-objects too
                        if (!XDebug.Verify(VersionerUtil.ConvertSubobjectDictionaryValues(dataVersion, version, data, "Cards", CardInfoVersioner.Convert, false, false)))
                        {
                            return false;
                        }

                        dataVersion = version;
                    }
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Both keys must be present; the first missing one stops the conversion.
    /// </summary>
    public static class CardInfoVersioner
    {
        /// <summary>
        /// Perform any conversion from one integer version to another for a jssonified CardInfo.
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
                    // Version within which CardInfo lowercase properties were changed to PascalCase.
                    const int version = 1;
                    if (dataVersion < version && targetVersion >= version)
                    {
                        // Convert version within top-level object
                        if (!XDebug.Verify(data.Rename("cardguid", "CardGuid")))
                        {
                            return false;
                        }
                        if (!XDebug.Verify(data.Rename("count", "Count")))
                        {
                            return false;
                        }

                        dataVersion = version;
                    }
                }
            }

            return true;
        }
    }
}

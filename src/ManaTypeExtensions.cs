/*
 * Builds a table once, in the static constructor, that maps each of the seven mana types to a
 * character code and a localization marker. Each entry is stored at the index given by the mana
 * type's integer value.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public static class ManaTypeExtensions
    {
        public static readonly ManaTypeTextMappingEntry[] ManaTypeToTextEntry;

        private static void AddEntry(ManaType manaType, char charCode, string localizationMatch)
        {
            var entry = new ManaTypeTextMappingEntry(manaType, charCode, localizationMatch);
            ManaTypeToTextEntry[(int)manaType] = entry;
        }

        static ManaTypeExtensions()
        {
            // The array has seven slots, so each mana type's integer value must lie between 0 and
            // 6.
            ManaTypeToTextEntry = new ManaTypeTextMappingEntry[7];

            AddEntry(ManaType.Clear,  (char)1, "%ManaC");
            AddEntry(ManaType.Blue,   (char)2, "%ManaB");
            AddEntry(ManaType.Yellow, (char)3, "%ManaY");
            AddEntry(ManaType.Red,    (char)4, "%ManaR");
            AddEntry(ManaType.Green,  (char)5, "%ManaG");
            AddEntry(ManaType.Orange, (char)6, "%ManaO");
            AddEntry(ManaType.Purple, (char)7, "%ManaP");
        }

        public static string GetStringKey(this ManaType manaType)
        {
            return manaType.ToString(); // just doing a simple mapping now.
        }
    }

    public class ManaTypeTextMappingEntry
    {
        public readonly ManaType ManaType;
        public readonly char CharCode;
        public readonly string LocalizationMatch;
        /// <summary>
        /// Wraps the character code between a literal backslash-2 prefix and a backslash-0 suffix.
        /// </summary>
        public string FormattedCharCode { get { return string.Format("\\2{0}\\0", CharCode); } }

        public ManaTypeTextMappingEntry(ManaType manaType, char charCode, string localizationMatch)
        {
            ManaType = manaType;
            CharCode = charCode;
            LocalizationMatch = localizationMatch;
        }
    }
}

namespace BrisaTec.Ccg
{
    using System.Collections.Generic;

    /// <summary>
    /// Cull rules for the rounds that follow Round. SDraft moves to the next entry only once the
    /// round is past that entry's Round.
    /// </summary>
    public class SDraftColorCullParameters
    {
        public int Round; // What round to use this set of rules on?

        public List<SDraftColorCullSlotParameters> SlotParameters;
    }

    public class SDraftColorCullSlotParameters
    {
        /// <summary>
        /// Colors with the fewest picked cards are culled first.
        /// </summary>
        public int CullColorCount; // How many colors to cull for the slot

        /// <summary>
        /// Null or empty means all colors are allowed.
        /// </summary>
        public List<ManaType> AvailableColors; // The available colors, for this slot (before culling)
    }
}

/*
 * Holds two public path strings in a plain class with an empty constructor.
 */
namespace BrisaTec.Ccg
{
    public class FxResourceData
    {
        public string FxPath;
        public string MoonaPath;
        public FxResourceData(){ }
    }
}

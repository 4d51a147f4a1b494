/*
 * Carries one readonly display-target string, set only by its constructor.
 */
namespace BrisaTec.Ccg
{
    public class ShowStoreRequest
    {
        public readonly string DisplayTarget;

        public ShowStoreRequest(string displayTarget)
        {
            this.DisplayTarget = displayTarget;
        }
    }
}

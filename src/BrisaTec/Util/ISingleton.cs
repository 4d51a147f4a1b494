/*
 * Declares an Init method that returns an ISingleton, so setup can chain into further calls.
 */
namespace BrisaTec.Util
{
    public interface ISingleton
    {
        ISingleton Init();
    }
}

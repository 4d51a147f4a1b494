/*
 * Declares a seedable random source yielding doubles, floats, ints, longs, uints, ulongs and
 * strings; numeric overloads take no bound, an upper bound or a min and max, and the string form
 * builds from a given character set.
 */
namespace BrisaTec.Util
{
    public interface IRng
    {
        double GenerateDouble();
        double GenerateDouble(double range);
        string GenerateString(string chars, int length);
        int GenerateInt();
        int GenerateInt(int max);
        int GenerateInt(int min, int max);
        long GenerateLong();
        long GenerateLong(long max);
        long GenerateLong(long min, long max);
        float GenerateSingle();
        float GenerateSingle(float range);
        float GenerateSingle(float min, float max);
        uint GenerateUint();
        uint GenerateUint(uint max);
        uint GenerateUint(uint min, uint max);
        ulong GenerateUlong();
        void SetSeed(ulong seed);
    }
}

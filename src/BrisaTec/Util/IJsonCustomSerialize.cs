/*
 * Lets a type write and parse its own JSON through Json contexts.
 */
namespace BrisaTec.Util
{
    public interface IJsonCustomSerialize
    {
        bool Write(Json.WriteContext context);
        bool Parse(Json.ReadContext context);
    }
}

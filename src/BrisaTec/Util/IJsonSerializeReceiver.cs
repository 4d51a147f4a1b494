/*
 * Declares hooks run before JSON serialization and after deserialization, each given option flags.
 */
namespace BrisaTec.Util
{
    public interface IJsonSerializeReceiver
    {
        void OnBeforeJsonSerialize(Json.OptionFlags flags);
        void OnAfterJsonDeserialize(Json.OptionFlags flags);
    }
}

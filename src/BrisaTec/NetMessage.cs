namespace BrisaTec
{
    /// <summary>
    /// Base of every message between client and server. Each subclass fixes its EMessage in its
    /// parameterless constructor, so a deserialized message has its code even when the JSON lacks
    /// it. Token pairs a reply with its request; 0 marks an unsolicited message.
    /// </summary>
    public abstract class NetMessage
    {
        public EMessage EMessage;
        public ulong Token;

        /// <summary>
        /// Codes that callers compare with EMessage through the NetMessage name.
        /// </summary>
        public static class ENetMessage
        {
            public const BrisaTec.EMessage Error = BrisaTec.EMessage.Error;
        }

        protected NetMessage(EMessage eMessage)
        {
            EMessage = eMessage;
        }

        protected NetMessage(EMessage eMessage, ulong token) : this(eMessage)
        {
            Token = token;
        }
    }
}

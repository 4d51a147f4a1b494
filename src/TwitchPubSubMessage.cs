/*
 * Pairs a message string with its targets, with a JSON content type by default.
 */
namespace BrisaTec.Ccg
{
    class TwitchPubSubMessage
    {
        public string message;
        public TwitchPubSubMessageTarget[] targets;

        public string content_type = "application/json";

        /// <summary>
        /// With no targets passed, targets is an empty array, not null.
        /// </summary>
        public TwitchPubSubMessage(string message, params TwitchPubSubMessageTarget[] targets)
        {
            this.message = message;
            this.targets = targets;
        }
    }
}

/*
 * Lists two pub/sub message targets, broadcast and global, spelled in lowercase.
 */
namespace BrisaTec.Ccg
{
    enum TwitchPubSubMessageTarget
    {
        broadcast,
        global,
    }
}

// Package stand-in for Steamworks.NET: the callback payloads the game listens for.
namespace Steamworks
{
    public struct MicroTxnAuthorizationResponse_t
    {
        public uint m_unAppID;
        public ulong m_ulOrderID;
        public byte m_bAuthorized;
    }

    public struct GameOverlayActivated_t
    {
        public byte m_bActive;
    }
}

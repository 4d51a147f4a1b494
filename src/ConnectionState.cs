/*
 * Network connection and login states, from None through connecting, the hello exchange, the login
 * variants and logout.
 */
namespace BrisaTec.Ccg
{
  public enum ConnectionState
  {
    None,
    Connecting,
    Reconnecting,
    ConnectFailed,
    Connected,
    SendingHello,
    ReceivedHelloResponse,
    LoggingIn,
    LoggingInTFA,
    LoggingInReconnect,
    LoggedIn,
    LoggedOut,
    StandAlone, // operating without multiplayer gamesystem
  }
}

/*
 * Runs the client side of the server connection as a per-frame state machine. Update dispatches on
 * ConnectionState, and each state's update reads incoming messages through tryReceiveMessage,
 * which checks reliable sequence numbers, then passes them to state-specific handlers and to
 * handleMessage for the response and handler tables. Request methods such as LinkOAuth register a
 * response handler, send a message carrying the returned token and receive the reply through
 * handleMessage. Disconnect, ForceDisconnect, DropConnection and the reconnect path each close
 * clientConnection and differ in the state and callbacks they leave behind.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
  public partial class ClientController : BrisaTec.Util.GlobalSingleton<ClientController>
  {
    /// <summary>
    /// Reads every queued message while the state stays ReceivedHelloResponse. If a handler changes
    /// the state, the loop stops and the next frame's Update passes the remaining messages to the
    /// new state's update. CreateGuestAccount skips the typed switch but still reaches
    /// handleMessage.
    /// </summary>
    private void updateRecievedHelloResponse()
    {
      while (ConnectionState == ConnectionState.ReceivedHelloResponse)
      {
        var message = tryReceiveMessage();
        if (message == null) break;

        switch(message.EMessage)
        {
          case EMessage.Error:
            handleTypedMessage<ErrorMessage>(message, handleErrorMessageWhileConnecting);
            break;
          case EMessage.CreateGuestAccount:
            break;
          default:
            defaultMessageHandler(message);
            break;
        }
        handleMessage(message);
      }
      // Runs after the loop, so a connection that closed while messages were being read still
      // triggers the disconnect path in the same frame.
      if (clientConnection.IsClosed)
      {
        handleDisconnectWhileConnecting();
      }
    }

    /// <summary>
    /// Uses the same drain loop as the hello-response state, with no extra message types.
    /// </summary>
    private void updateConnected()
    {
      while (ConnectionState == ConnectionState.Connected)
      {
        var message = tryReceiveMessage();
        if (message == null) break;

        switch(message.EMessage)
        {
          case EMessage.Error:
            handleTypedMessage<ErrorMessage>(message, handleErrorMessageWhileConnecting);
            break;
          default:
            defaultMessageHandler(message);
            break;
        }
        handleMessage(message);
      }
      if (clientConnection.IsClosed)
      {
        handleDisconnectWhileConnecting();
      }
    }

    /// <summary>
    /// Accepts the server certificate only when SslPolicyErrors reports no error of any kind.
    /// </summary>
    public static bool ValidateServerCertificate(
      object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
      return sslPolicyErrors == SslPolicyErrors.None;
    }


    /// <summary>
    /// The state is set to ConnectFailed before OnDisconnect runs, so subscribers already see the
    /// failed state when they are called.
    /// </summary>
    public void ForceDisconnect()
    {
      XDebug.Log("ForceDisconnect()");

      clientConnection.Close(true);
      ConnectionState = ConnectionState.ConnectFailed;

      if (OnDisconnect != null)
      {
        OnDisconnect();
      }

      LoadMainMenu();
    }

    /// <summary>
    /// Does not change ConnectionState. With the default of 0 seconds, the debug delay time becomes
    /// the current UTC time.
    /// </summary>
    public void DropConnection(float reconnectDelaySecs = 0f)
    {
      XDebug.Log("DropConnection()");

      ClientServerConnection.DebugDelayConnectUntilTime = System.DateTime.UtcNow + System.TimeSpan.FromSeconds(reconnectDelaySecs);

      clientConnection.Close(true);
    }

    public void Disconnect()
    {
      XDebug.Log("Disconnect()");

      // Logout is sent only while the connection is still up and logged in, and it must go out
      // before Close.
      if (IsConnected && IsLoggedIn)
      {
        Send(new LogoutMessage());
      }

      clientConnection.Close(true);
      onLogout();

      isHelloResponseReceived = false;
    }

    /// <summary>
    /// Valid only during the LoggingInTFA state. In any other state, or when the socket has
    /// dropped, the login fails with ConnectFailed and nothing is sent.
    /// </summary>
    public void SendTwoFactorCode(int code)
    {
      if (ConnectionState != ConnectionState.LoggingInTFA)
      {
        connectAndLoginFail(ConnectionState.ConnectFailed, "InvalidState");
        return;
      }

      if (!clientConnection.IsConnected)
      {
        connectAndLoginFail(ConnectionState.ConnectFailed, "LostConnection");
        return;
      }

      Send(new LoginWithTwoFactorMessage(code));
    }

    public void ResendAccountVerificationEmail(System.Action<string> callback)
    {
      // The callback receives null on success and the server's error string on failure. Any other
      // response type never calls it.
      var token = RegisterMessageHandler(this, (untypedResponse, callbackContext) =>
      {
        if (untypedResponse is SuccessMessage)
        {
          callback(null);
        }
        else if (untypedResponse is ErrorMessage error)
        {
          callback(error.Error);
        }
      });

      Send(new EmailValidation_ClFe(token, MTSingleton<Localization>.Instance.language));
    }

    public void LinkOAuth(OAuthProvider oauthProvider, string oauthCode, CancellationToken cancel, System.Action<XResult> callback)
    {
      if (IsStandAlone)
      {
        callback?.Invoke(XResult.FromError("NotSupported"));
        return;
      }

      // Starts as "Canceled", so if the cancellation token fires before any reply arrives, this is
      // the result the callback gets.
      var result = XResult.FromError("Canceled");
      var receivedResponseYieldInstruction = new YieldInstructionBasic(true);
      var token = RegisterMessageHandler(this, (untypedResponse, callbackContext) =>
      {
        // A reply that arrives after cancellation is dropped, and the linked-provider set and the
        // result stay unchanged.
        if (!cancel.IsCancellationRequested)
        {
          string error = null;
          if (untypedResponse is SuccessMessage)
          {
            // GetOrCreate creates the set if LinkedOAuthProviders is null, then records the
            // provider.
            XHashSet.GetOrCreate(ref PlayerData.LinkedOAuthProviders).Add(oauthProvider);
            onGuestAccountRegistered();
          }
          else if (untypedResponse is ErrorMessage errorResponse)
          {
            error = errorResponse.Error;
          }
          else
          {
            XDebug.LogWarning("Unhandled response: {0}", untypedResponse);
            error = "InternalError";
          }

          result = (error != null) ? XResult.FromError(error) : XResult.SuccessInstance;
          receivedResponseYieldInstruction.keepWaiting = false;
        }
      });

      Send(new LinkOAuthProvider_ClFe(token, oauthProvider, oauthCode));

      // Resumes as soon as either the reply handler clears keepWaiting or the cancellation token
      // is signalled. The callback then reads whatever result holds at that moment.
      var yieldInstruction = new AnyYieldInstruction(new IYieldInstruction[]
      {
        receivedResponseYieldInstruction,
        YieldInstructionAdapter.Create(cancel)
      });

      WaitAndCall(yieldInstruction, () => callback(result));
    }

    private Coroutine WaitAndCall(IYieldInstruction yieldInstruction, System.Action callback)
    {
      return StartCoroutine(DoWaitAndCall(yieldInstruction, callback));
    }

    private System.Collections.IEnumerator DoWaitAndCall(IYieldInstruction yieldInstruction, System.Action callback)
    {
      // With a null callback the coroutine ends at once and never waits on the instruction.
      if (callback != null)
      {
        yield return yieldInstruction;
        callback();
      }
    }

    public void LinkOAuthBrowser(System.Action<XResult<string>> callback)
    {
      if (IsStandAlone)
      {
        callback?.Invoke(XResult<string>.FromError("NotSupported"));
        return;
      }

      var token = RegisterMessageHandler(this, (untypedResponse, callbackContext) =>
      {
        string error = null;
        var response = untypedResponse as LinkOAuthProviderBrowserResponse_FeCl;
        // On success the link code is returned and the method returns early, so the error callback
        // below runs only for error or unexpected replies.
        if (response != null)
        {
          callback?.Invoke(XResult.FromResult(response.LinkCode));
          return;
        }
        else if (untypedResponse is ErrorMessage errorResponse)
        {
          error = errorResponse.Error;
        }
        else
        {
          XDebug.LogWarning("Unhandled response: {0}", untypedResponse);
          error = "InternalError";
        }

        callback?.Invoke(XResult<string>.FromError(error));
      });

      Send(new LinkOAuthProviderBrowser_ClFe(token));
    }

    private void Update()
    {
      checkForHotkeyInput();

      // LoggingIn and LoggingInTFA share one update, so the login loop accepts messages in both
      // states.
      switch(ConnectionState)
      {
        case ConnectionState.Connecting: updateConnecting(); break;
        case ConnectionState.Reconnecting: updateReconnecting(); break;
        case ConnectionState.Connected: updateConnected(); break;
        case ConnectionState.SendingHello: updateSendingHello(); break;
        case ConnectionState.ReceivedHelloResponse: updateRecievedHelloResponse(); break;
        case ConnectionState.LoggingIn: updateLoggingIn(); break;
        case ConnectionState.LoggingInTFA: updateLoggingIn(); break;
        case ConnectionState.LoggingInReconnect: updateLoggingInReconnect(); break;
        case ConnectionState.LoggedIn: updateLoggedIn(); break;
        case ConnectionState.StandAlone: updateStandAlone(); break;
      }

      // Runs every frame in every state, so music muting follows the window's minimized state even
      // when disconnected.
      GlobalSingleton<AudioData>.Instance.MusicController.ApplicationFocusMute = Util.Windows.IsMinimized();
    }

    private void checkForHotkeyInput()
    {
      bool isControlModifier = InputController.IsControlModifier;

      // F1 needs the control modifier, while F12 saves a screenshot with no modifier.
      if (Input.GetKeyDown(KeyCode.F1) && isControlModifier)
      {
        GlobalSingleton<PerformanceTracker>.Instance.ToggleVisible();
      }

      if (Input.GetKeyDown(KeyCode.F12))
      {
        ScreenShots.Save();
      }
    }

    private void reconnectFailed(string error)
    {
      // Unlike the other close paths, this one passes false to Close.
      clientConnection.Close(false);
      ConnectionState = ConnectionState.ConnectFailed;

      XDebug.Log("Failed to reconnect with error:{0}", error);
      onReconnectFailed(error);
    }

    private void onReconnectFailed(string error)
    {
      // A subscriber to OnReconnectFailed replaces the default dialog and its return to the main
      // menu.
      if (OnReconnectFailed != null)
      {
        OnReconnectFailed(error);
      }
      else
      {
        defaultReconnectFailed(error);
      }
    }

    private void defaultReconnectFailed(string error)
    {
      GameDialog.Show(
        Localization.Get("ReconnectFailed"),
        Localization.Get("OK"),
        (tok) =>
        {
          GameDialog.Hide(tok);
          LoadMainMenu();
        });
    }

    private void updateReconnecting()
    {
      // Without stored login parameters there is nothing to reconnect with, so the attempt fails
      // at once.
      if (loginParams == null)
      {
        reconnectFailed("null loginParams");
        return;
      }

      if (clientConnection.IsConnected)
      {
        // The state changes before the send, so the next frame runs updateLoggingInReconnect and
        // the reconnect login goes out only once per connection.
        ConnectionState = ConnectionState.LoggingInReconnect;

        // Send LoginWithReconnectToken
        int actionCount = 0;
        uint checksum = 0;
        // Action count and checksum stay 0 outside a game. Inside one, they come from the live
        // GameController when it is valid, otherwise from CombatSceneParameters, but only when
        // both its History and SGame exist.
        if (gameState == GameState.InGame)
        {
          if (GameController.IsGameValid)
          {
            actionCount = SceneSingleton<GameController>.Instance.History.GameActionCount;
            checksum = SceneSingleton<GameController>.Instance.SGame.Checksum();
          }
          else if (CombatSceneParameters.IsInstantiated && CombatSceneParameters.Instance.History != null && CombatSceneParameters.Instance.SGame != null)
          {
            actionCount = CombatSceneParameters.Instance.History.GameActionCount;
            checksum = CombatSceneParameters.Instance.SGame.Checksum();
          }
        }
        clientConnection.SendUnreliable(new LoginWithReconnectTokenMessage(AccountId, ReconnectToken, GameId, actionCount, checksum, netMessageReliableBuffer.LastRecvSeq));

        XDebug.Log("Sent login with reconnect token. LastRecvSeq={0}", netMessageReliableBuffer.LastRecvSeq);
      }
      else if (clientConnection.IsClosed)
      {
        // If the socket is neither connected nor closed, this frame does nothing and the check
        // repeats next frame.
        tryConnect();
      }

    }


    private NetMessage tryReceiveMessage()
    {
      // Returns null both for a closed connection and when no message is waiting. Callers treat
      // either as a reason to stop reading this frame.
      if (clientConnection.IsClosed)
      {
        return null;
      }

      var desc = clientConnection.ReceiveMessage();
      var message = desc.Message;
      if (message != null)
      {
        // Each received message's sequence number is checked by the reliable buffer. On failure
        // the connection is rebooted and null is returned, which ends the caller's read loop.
        if (!netMessageReliableBuffer.ProcessReceivedMessageSeq(clientConnection, desc.Seq))
        {
          XDebug.LogWarning("tryReceiveMessage.ForceDisconnect()");
          rebootConnection("Reliable buffer error on receiving message");
          return null;
        }
      }
      return message;
    }

    private void defaultMessageHandler(NetMessage message)
    {
      if (!XDebug.Verify(message != null))
      {
        return;
      }

      switch (message.EMessage)
      {
        case EMessage.GameSettings:
          handleTypedMessage<GameSettingsMessage>(message, handleGameSettingsMessage);
          break;
        case EMessage.GameSettingsChanged:
          handleTypedMessage<GameSettingsChangedMessage>(message, handleGameSettingsChangedMessage);
          break;
        case EMessage.Ping:
          handleTypedMessage<PingMessage_FeCl>(message, handlePingMessage);
          break;
        case EMessage.SeqAck:
          handleTypedMessage<SeqAckMessage>(message, handleSeqAckMessage);
          break;
        case EMessage.ForcedLogout:
          handleTypedMessage<ForcedLogout>(message, handleForcedLogout);
          break;
        // Success is accepted without a warning. Any type not listed here is logged together with
        // the current state.
        case EMessage.Success:
          break;
        default:
          XDebug.LogWarning("Unhandled message from server: {0}; state:{1}", message.ToString(), this.ConnectionState);
          break;
      }
    }

    private void handleMessage(NetMessage message)
    {
      bool handledResponse = false;
      // A message with token 0 skips the response table and goes straight to
      // DefaultMessageHandler.
      if (message.Token != 0)
      {
        string error = ResponseTable.Activate(message, out handledResponse);
        if (error != null)
        {
          XDebug.LogWarning(error);
        }
      }

      // The default handlers run only when no registered response handler took the message, but
      // MessageHandler below runs for every message.
      if (!handledResponse)
      {
        DefaultMessageHandler.Activate(message);
      }

      MessageHandler.Activate(message);
    }

    private void updateLoggingIn()
    {
      // The loop continues through the switch from LoggingIn to LoggingInTFA, so both phases drain
      // messages in the same frame.
      while (ConnectionState == ConnectionState.LoggingIn || ConnectionState == ConnectionState.LoggingInTFA)
      {
        var message = tryReceiveMessage();
        if (message == null) break;

        switch(message.EMessage)
        {
          case EMessage.Hello: handleTypedMessage<GreetingsMessage>(message, handleGreetingsMessage); break;
          case EMessage.LoginResponse: handleTypedMessage<LoginResponseMessage>(message, handleLoginResponseMessage); break;
          case EMessage.Error: handleTypedMessage<ErrorMessage>(message, handleErrorMessageWhileConnecting); break;
          case EMessage.ClosedBetaAccessRequired: handleTypedMessage<ClosedBetaAccessRequiredMessage_FeCl>(message, handleClosedBetaAccessRequiredMessage); break;
          default: defaultMessageHandler(message); break;
        }
        handleMessage(message);
      }
      if (clientConnection.IsClosed)
      {
        handleDisconnectWhileConnecting();
      }
    }

    private void updateLoggingInReconnect()
    {
      // Handle reconnect response
      var message = tryReceiveMessage();
      if (message != null)
      {

        switch(message.EMessage)
        {
          case EMessage.Hello: handleTypedMessage<GreetingsMessage>(message, handleGreetingsMessage); break;
          case EMessage.LoginWithReconnectToken: handleTypedMessage<ReconnectResponseMessage>(message, handleReconnectResponseMessage); break;
          case EMessage.Error: {
            var errorMsg = message as ErrorMessage;
            if (XDebug.Verify(errorMsg != null))
            {
              reconnectFailed(errorMsg.Error);
            }
            // Returns without handleMessage or the closed-connection check, because
            // reconnectFailed has already closed the connection and set ConnectFailed. The same
            // return happens when the message does not cast to ErrorMessage.
            return;
          }
          default: defaultMessageHandler(message); break;
        }
        handleMessage(message);
      }
      if (clientConnection.IsClosed)
      {
        handleDisconnectWhileConnecting();
      }
    }

    private void updateLoggedIn()
    {
      // No message is read during a scene change, so messages wait until it ends. At most one is
      // read per frame, and it may be null.
      if (!IsSceneChanging)
      {
        var message = tryReceiveMessage();
        handleMessageLoggedIn(message);
      }

      // Ping and the disconnect check run every frame, even during scene changes.
      ping.Update();
      checkDisconnectWhileLoggedIn();
    }

    /// <summary>
    /// Stand-alone mode has no connection, so there is no per-frame network work.
    /// </summary>
    private void updateStandAlone()
    {
    }
  }
}

/*
 * Holds a linked Twitch account's identity, contact email and OAuth access and refresh tokens,
 * along with the expiry time of the access token.
 */
using System;

namespace BrisaTec.Ccg {
  [Serializable()]
  public class TwitchData {
    #region members
    public String Id;
    public String Login;
    public String PreferredName;
    public String Email;
    public String AccessToken;
    public DateTime AccessTokenExpiry;
    public String RefreshToken;
    #endregion
    #region constructors
    TwitchData() {} // Required for Json serialization
    #endregion
    #region Constructor
    /// <summary>
    /// Copies each argument into its field as given, without checks.
    /// </summary>
    public TwitchData(String id, String login, String preferredName, String email, String accessToken, DateTime accessTokenExpiry, String refreshToken) {
      Id = id;
      Login = login;
      PreferredName = preferredName;
      Email = email;
      AccessToken = accessToken;
      AccessTokenExpiry = accessTokenExpiry;
      RefreshToken = refreshToken;
    }
    #endregion
  }
}

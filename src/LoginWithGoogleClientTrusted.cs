using System;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Signs the player in and out of Google on the device itself. This build carries no Google
    /// sign-in, so there is never a local Google session to end.
    /// </summary>
    public class LoginWithGoogleClientTrusted : MonoBehaviour
    {
        /// <summary>
        /// Ends the local Google session, then calls onComplete.
        /// </summary>
        public void Logout(Action onComplete)
        {
            onComplete?.Invoke();
        }
    }

    /// <summary>
    /// The outcome of a Google sign-in on the device; Code is the authorization code to link with.
    /// </summary>
    public class LoginWithGoogleResult
    {
        public LoginWithGoogleResultErrorCode ErrorCode;
        public string Code;
    }
}

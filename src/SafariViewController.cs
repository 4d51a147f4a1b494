using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Opens a web page for a sign-in on iOS. Without an in-app browser the page opens in the
    /// system browser.
    /// </summary>
    public class SafariViewController
    {
        public static readonly SafariViewController Instance = new SafariViewController();

        public void LaunchUrl(string url)
        {
            Application.OpenURL(url);
        }
    }
}

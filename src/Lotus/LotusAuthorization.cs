/*
 * Coroutines that fetch an access token and a public key over HTTP from domainHost. Each one, on
 * success, first hands its result to the IAuthorizationListener, which caches it, and then calls
 * the caller's callback; on an error it logs and ends without calling either.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Lotus
{
    public class LotusAuthorization : MonoBehaviour
    {
        #region -- GetToken 获取token--
        public static IEnumerator GetToken(string domainHost, string appKey, string appSecret,
        IAuthorizationListener listener, Action<string> tokenCallback)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>();
            headers.Add("Content-Type", "application/json");
            // HTTP Basic credentials: Base64 of the UTF-8 text "app/" + appKey + ":" + appSecret.
            string base64String = Convert.ToBase64String(Encoding.UTF8.GetBytes("app" + "/" + appKey + ":" + appSecret));
            string accessstring = "Basic " + base64String;
            headers.Add("Authorization", accessstring);

            // The grant type is sent both in this JSON body and in the query string.
            Dictionary<string, string> parts = new Dictionary<string, string>() { { "grant_type", "client_credentials" } };
            string jsonStr = JsonConvert.SerializeObject(parts);
            byte[] body = Encoding.UTF8.GetBytes(jsonStr);

            // Giving WWW a body makes this a POST.
            WWW www = new WWW(domainHost + "/oauth/token?grant_type=client_credentials", body, headers);

            yield return www;

            if (!string.IsNullOrEmpty(www.error))
            {
                Debug.Log("auth_token error:" + www.error);
                // The callback is never called here, so a GetTokenAndKeyAsync waiting on it never
                // fires.
                yield break;
            }

            Debug.Log("auth_token success");
            AuthTokenData tokenData = JsonConvert.DeserializeObject<AuthTokenData>(www.text);
            // The server reply carries no creation time; the local receipt time is stamped here
            // for TokenIsValid to compare against expires_in.
            tokenData.creation_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            listener.GetTokenSuccess(tokenData);
            tokenCallback(tokenData.access_token);
        }
        #endregion

        #region -- GetPubulicKey 获取公钥--
        public static IEnumerator GetPubulicKey(string domainHost, IAuthorizationListener listener, Action<string> callbackFun)
        {
            // A plain GET with no credentials.
            WWW www = new WWW(domainHost + "/oauth/pubkey");

            yield return www;

            if (!string.IsNullOrEmpty(www.error))
            {
                Debug.LogError("auth_key error: " + www.error);
                yield break;
            }

            Debug.Log("auth_key success:" + www.text);
            // The listener saves the raw text; the callback receives the same text.
            listener.GetPublicKeySuccess(www.text);
            callbackFun(www.text);
        }
        #endregion
    }

    /// <summary>
    /// AuthorizationThread Listener.
    /// </summary>
    public interface IAuthorizationListener
    {
        /// <summary>
        /// Called by the coroutines before the caller's own callback.
        /// </summary>
        void GetTokenSuccess(AuthTokenData tokenData);
        void GetPublicKeySuccess(string publicKey);
    }

    /// <summary>
    /// token json .
    /// </summary>
    [Serializable]
    public class AuthTokenData
    {

        public string access_token;
        public string token_type;
        /// <summary>
        /// Treated as seconds by TokenIsValid.
        /// </summary>
        public int expires_in;
        public int developerId;
        public string jti;
        /// <summary>
        /// Filled in locally by GetToken, not by the server.
        /// </summary>
        public string creation_date;

    }
}

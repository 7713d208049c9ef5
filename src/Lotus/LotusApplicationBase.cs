/*
 * Keeps an access token and a public key for a remote authorization service, cached in files under
 * Application.persistentDataPath, and starts a LotusAuthorization coroutine only when a cache is
 * empty or the token has expired. The component passes itself as the IAuthorizationListener, so
 * each download is written to disk through DivisionSerious before the caller's callback runs.
 * Tokens are stored per appSecret: a JSON list in the SecretList file maps each secret to its
 * token file. GetTokenAsync must run before a token download finishes, since it builds userList
 * and picks _tokenDataPath; GetTokenAndKeyAsync joins both requests through static fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Lotus
{
    /// <summary>
    /// Awake must have run before any other member is used, because it sets the key and list paths
    /// and the static instance.
    /// </summary>
    public class LotusApplicationBase : MonoBehaviour, IAuthorizationListener
    {
        public string domainHost;
        public string appKey;
        public string appSecret;

        /// <summary>
        /// Stays empty until GetTokenAsync chooses a path, either from the secret list or from
        /// appSecret.
        /// </summary>
        private string _tokenDataPath = string.Empty;
        private string _publicKeyPath = string.Empty;
        private string _secretListPath = string.Empty;

        /// <summary>
        /// Static so the static CallbackWait can fill them; each GetTokenAndKeyAsync call clears
        /// both and replaces the callback.
        /// </summary>
        private static string _token;
        private static string _key;

        private static Action<string, string> getTokenAndKeyCallback;
        /// <summary>
        /// Set by CheckUserData; when true, UpdateSecretFile adds no new list entry after a token
        /// download.
        /// </summary>
        private bool _userExists;

        /// <summary>
        /// Holds the secret list as read by GetTokenAsync, and UpdateSecretFile appends to it
        /// before rewriting the whole file.
        /// </summary>
        private List<UserData> userList;
        public enum SeriousType
        {
            TokenData,
            PublicKey
        }
        /// <summary>
        /// Becomes true once the joined callback has fired, so a later CallbackWait call cannot
        /// fire it a second time.
        /// </summary>
        static bool _waitLock;

        private static LotusApplicationBase instance;
        public static LotusApplicationBase Instance()
        {
            // Returns the component that last ran Awake, or null before any has.
            return instance;
        }

        void Awake()
        {
            instance = this;
            // Runs before ResetParameters can be called, so values set later through that method
            // are never checked here.
            ExceptionParametersDetection();
            // The key file path is fixed, while the token file path depends on appSecret and is
            // chosen later.
            _publicKeyPath = Application.persistentDataPath + "/Key";
            _secretListPath = Application.persistentDataPath + "/SecretList";
        }

        /// <summary>
        /// The new appSecret takes effect at the next GetTokenAsync, which looks it up again in the
        /// secret list.
        /// </summary>
        public void ResetParameters(string domainHost, string appKey, string appSecret)
        {
            this.domainHost = domainHost;
            this.appKey = appKey;
            this.appSecret = appSecret;
        }

        /// <summary>
        /// 检测参数的异常
        /// </summary>
        private void ExceptionParametersDetection()
        {
            // Each check only logs an error; Awake still continues with empty values.
            if (string.IsNullOrEmpty(domainHost))
            {
                Debug.LogError("\"domainHost\" the parameter can not be null on the \"LotusApplicationBase\" script");
            }

            if (string.IsNullOrEmpty(appKey))
            {
                Debug.LogError("\"appKey\" the parameter can not be null on the \"LotusApplicationBase\" script");
            }

            if (string.IsNullOrEmpty(appSecret))
            {
                Debug.LogError("\"appSecret\" the parameter can not be null on the \"LotusApplicationBase\" script");
            }
        }

        void Start()
        {

        }

        void Update()
        {

        }

        #region -- GetDomainHost 获取域名地址---

        public string GetDomainHost()
        {
            if (!string.IsNullOrEmpty(domainHost))
            {
                return domainHost;
            }
            else
            {
                Debug.LogError("DomainHost content is null");
                return null;
            }
        }

        #endregion

        #region -- GetPublicKeyAsync 获取后台公钥--

        public void GetPublicKeyAsync(Action<string> callbackFun)
        {
            // LoadData creates an empty file when none exists, so a first run reads "" and
            // downloads the key.
            string loadContent = LoadData(_publicKeyPath);
            if (string.IsNullOrEmpty(loadContent))
            {
                // On success the coroutine calls GetPublicKeySuccess, which saves the key, and
                // then callbackFun.
                StartCoroutine(LotusAuthorization.GetPubulicKey(domainHost, this, callbackFun));
                return;
            }
            callbackFun(loadContent);
        }

        #endregion

        #region -- GetTokenAsync 通过为开发者分配的参数对获取token---

        public void GetTokenAsync(Action<string> callbackFun)
        {
            // Rebuilt on every call, so it is empty when no secret list exists yet.
            userList = new List<UserData>();
            string loadContent = LoadData(_secretListPath);
            if (!string.IsNullOrEmpty(loadContent))
            {
                CheckUserData(loadContent);
            }
            else
            {
                // No list yet: the token file is named after the secret itself, and
                // UpdateSecretFile later records that path.
                _tokenDataPath = Application.persistentDataPath + "/" + appSecret;
            }

            // Returns null when the token file is empty, including a file LoadData has just
            // created.
            AuthTokenData tokenData = GetTokenJsonObj();

            // Any one of these cases is enough to download: no list, no entry for this secret, or
            // no saved token.
            if (string.IsNullOrEmpty(loadContent) || !_userExists || tokenData == null)
            {
                StartCoroutine(LotusAuthorization.GetToken(domainHost, appKey, appSecret, this, callbackFun));
                return;
            }

            // Example: creation_date "2000-01-01 10:00:00" with expires_in 7200 stays valid until
            // 12:00:00 local time; one second later TokenIsValid returns false.
            int expiresTime = tokenData.expires_in;
            DateTime creationDate = Convert.ToDateTime(tokenData.creation_date);
            if (!TokenIsValid(creationDate, expiresTime))
            {
                StartCoroutine(LotusAuthorization.GetToken(domainHost, appKey, appSecret, this, callbackFun));
                Debug.Log("Since there is no \"Token\" locally, it is recaptured");
                return;
            }

            // A valid cached token is handed over synchronously, before this method returns.
            callbackFun(tokenData.access_token);
        }


        #endregion

        #region -- GetTokenAndKeyAsync 异步获取token和公钥--
        /// <summary>
        /// Both requests start at once. The callback runs once, after both token and key of this
        /// call are non-empty, whichever arrives last.
        /// </summary>
        public void GetTokenAndKeyAsync(Action<string, string> callback)
        {
            _waitLock = false;
            _token = null;
            _key = null;
            getTokenAndKeyCallback = callback;
            // When the token is cached, this callback runs at once, before the key request has
            // even started.
            GetTokenAsync((string tokenCallback) =>
            {
                CallbackWait(tokenCallback, null);
            });

            GetPublicKeyAsync((string keyCallback) =>
            {
                // The key is passed on with a trailing newline appended; the saved key file does
                // not contain it.
                CallbackWait(null, keyCallback + "\n");
            });
        }

        private static void CallbackWait(string token, string key)
        {
            // Each call only fills a slot that is still empty, so the null passed for the other
            // slot leaves it unchanged. GetTokenAndKeyAsync empties both before its requests.
            _token = string.IsNullOrEmpty(_token) ? token : _token;
            _key = string.IsNullOrEmpty(_key) ? key : _key;
            Debug.Log("token received: " + !string.IsNullOrEmpty(_token) + "\nkey: " + _key);

            // Example: the token arrives first and only fills _token; when the key arrives, both
            // slots are filled and the lock is off, so the callback fires once with both.
            if (!string.IsNullOrEmpty(_token) && !string.IsNullOrEmpty(_key) && !_waitLock)
            {
                _waitLock = true;
                getTokenAndKeyCallback(_token, _key);
            }
        }

        #endregion

        #region -- CheckUserData 根据UserData检测用户是否存在--
        /// <summary>
        /// 检测用户数据
        /// </summary>
        /// <param name="checkContent"></param>
        private void CheckUserData(string checkContent)
        {
            // UserData has no parameterless constructor and read-only properties, so Json.NET
            // builds each entry through its constructor, matching the Secret and TokenFilePath
            // names without regard to case.
            userList = JsonConvert.DeserializeObject<List<UserData>>(checkContent);
            for (int i = 0; i < userList.Count; i++)
            {
                // The first entry whose secret equals appSecret wins.
                if (appSecret == userList[i].Secret)
                {
                    _tokenDataPath = userList[i].TokenFilePath;
                    _userExists = true;
                    return;
                }
            }

            // Same default naming as GetTokenAsync uses when no list exists.
            _tokenDataPath = Application.persistentDataPath + "/" + appSecret;
            _userExists = false;
        }
        #endregion

        #region -- TokenIsValid 检测本地保存token是否过时--
        private bool TokenIsValid(DateTime creationDate, int expiresTime)
        {
            // Compared against DateTime.Now because GetToken stamps creation_date with local time.
            double elapsedSeconds = (DateTime.Now - creationDate).TotalSeconds;
            if (elapsedSeconds > expiresTime)
            {
                Debug.Log("Security TimeOut : " + elapsedSeconds + " : " + expiresTime + "\nLatest data has been automatically obtained for you");
                return false;
            }
            return true;
        }
        #endregion

        #region -- GetTokenJsonObj 加载token信息生成json对象--
        private AuthTokenData GetTokenJsonObj()
        {
            // _tokenDataPath must already be chosen by GetTokenAsync before this runs.
            string loadContent = LoadData(_tokenDataPath);
            if (string.IsNullOrEmpty(loadContent))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<AuthTokenData>(loadContent);
        }
        #endregion

        #region -- LoadData 根据路径加载文件数据--
        /// <summary>
        /// 加载数据
        /// </summary>
        /// <param name="path">路径</param>
        private string LoadData(string path)
        {
            // OpenOrCreate means a missing file is created empty and read as "", which callers
            // treat as nothing cached.
            using (FileStream fileStream = new FileStream(path, FileMode.OpenOrCreate))
            {
                using (StreamReader streamReader = new StreamReader(fileStream))
                {
                    return streamReader.ReadToEnd();
                }
            }
        }
        #endregion

        #region -- DivisionSerious 区分保存的类型--
        /// <summary>
        /// 分区保存
        /// </summary>
        /// <param name="seriousType">类型</param>
        /// <param name="srcContent">源内容</param>
        private void DivisionSerious(SeriousType seriousType, object srcContent)
        {
            string outPutContent = string.Empty;
            string path = string.Empty;

            switch (seriousType)
            {
                case SeriousType.TokenData:
                    {
                        // Token data is stored as JSON so GetTokenJsonObj can deserialize it back
                        // into AuthTokenData.
                        outPutContent = ObjToJson(srcContent);
                        path = _tokenDataPath;
                    }
                    break;
                case SeriousType.PublicKey:
                    {
                        // The key is stored as the raw response text.
                        outPutContent = srcContent.ToString();
                        path = _publicKeyPath;
                    }
                    break;
            }

            SaveData(path, outPutContent);

            // Only a token save can add a new secret-list entry; a key save leaves the list alone.
            if (seriousType == SeriousType.TokenData)
            {
                //更新文件列表
                UpdateSecretFile();
            }
        }

        /// <summary>
        /// 更新文件列表
        /// </summary>
        private void UpdateSecretFile()
        {
            // The secret already has an entry, whose path was used for this save, so the list
            // stays as it is.
            if (_userExists)
            {
                return;
            }

            // The entry records the token path chosen in CheckUserData or GetTokenAsync for this
            // secret.
            userList.Add(new UserData(appSecret, _tokenDataPath));
            // The whole list, old entries included, replaces the file's contents.
            string listContent = JsonConvert.SerializeObject(userList);
            SaveData(_secretListPath, listContent);
        }
        #endregion

        #region -- SaveData 保存数据到 路径中--
        /// <summary>
        /// 保存数据
        /// </summary>
        /// <param name="path">路径</param>
        /// <param name="content">内容</param>
        private void SaveData(string path, string content)
        {
            Debug.Log(path);
            // FileMode.Create truncates an existing file, so each save fully replaces earlier
            // content.
            using (FileStream fileStream = new FileStream(path, FileMode.Create))
            {
                // Content is written as UTF-8, which LoadData's StreamReader reads back.
                byte[] outPutByte = Encoding.UTF8.GetBytes(content);
                fileStream.Write(outPutByte, 0, outPutByte.Length);
                fileStream.Flush();
            }
        }
        #endregion

        #region -- ObjToJson 把对象转化为Json字符--
        /// <summary>
        /// 对象转化为Json
        /// </summary>
        /// <param name="srcContent">源Object</param>
        /// <returns></returns>
        private string ObjToJson(object srcContent)
        {
            // Anything other than an AuthTokenData becomes null and is written as the text "null".
            return JsonConvert.SerializeObject(srcContent as AuthTokenData);
        }
        #endregion

        /// <summary>
        /// Called by the key coroutine before the caller's callback; an empty key is logged and not
        /// cached.
        /// </summary>
        public void GetPublicKeySuccess(string publicKey)
        {
            if (!string.IsNullOrEmpty(publicKey))
            {
                DivisionSerious(SeriousType.PublicKey, publicKey);
            }
            else
            {
                Debug.LogError("Get the wrong public key!");
            }
        }

        /// <summary>
        /// Called by the token coroutine before the caller's callback; a token without access_token
        /// is logged and not saved.
        /// </summary>
        public void GetTokenSuccess(AuthTokenData tokenData)
        {
            if (!string.IsNullOrEmpty(tokenData.access_token))
            {
                DivisionSerious(SeriousType.TokenData, tokenData);
            }
            else
            {
                Debug.LogError("Get the wrong token data!");
            }
        }

        /// <summary>
        /// 删除本地保存的token和公钥
        /// </summary>
        public void DeleteDataAll()
        {
            // Removes only the files for the current secret; the list entry stays, so the next
            // GetTokenAsync finds the user, reads an empty token file and downloads a new token.
            File.Delete(_tokenDataPath);
            File.Delete(_publicKeyPath);
        }

        public void Quit()
        {
            Application.Quit();
        }
    }

    /// <summary>
    /// 用户数据
    /// </summary>
    class UserData
    {
        /// <summary>
        /// 开发者平台密钥
        /// </summary>
        private string _secret;
        /// <summary>
        /// token账号密码文件路径
        /// </summary>
        private string _tokenFilePath;

        public UserData(string secret, string tokenFilePath)
        {
            _secret = secret;
            _tokenFilePath = tokenFilePath;
        }

        public string Secret
        {
            get
            {
                return _secret;
            }
        }

        public string TokenFilePath
        {
            get
            {
                return _tokenFilePath;
            }
        }
    }
}

/*
 * Exercises the app component against the stub authorization server. It covers the singleton base,
 * Awake's checks of its settings, and how access tokens and the public key are fetched, cached in
 * files under the data folder, and fetched again when expired, deleted or tied to another secret.
 * Every test but the first two builds a Host, which supplies a running server, a temporary data
 * folder and an awoken app. Results are read through callbacks that have already run by the time
 * the SDK call returns. Stopping the server mid-test shows that a later answer came from a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lotus;
using Newtonsoft.Json;
using Stubs;
using Xunit;

namespace Lotus.Tests
{
    public class AppTests
    {
        class OnlyOne : Singleton<OnlyOne> { private OnlyOne() { } }

        /// <summary>
        /// Unlike OnlyOne, this class has a public constructor, and the test expects Instance to
        /// throw InvalidOperationException for it.
        /// </summary>
        class Open : Singleton<Open> { public Open() { } }

        [Fact]
        public void SingletonEnforcesOneInstance()
        {
            Assert.Same(OnlyOne.Instance, OnlyOne.Instance);
            Assert.Throws<InvalidOperationException>(() => Open.Instance);
        }

        [Fact]
        public void AwakeMakesTheInstanceAndReportsEmptySettings()
        {
            LotusApplicationBase app = null;
            // Host.Log captures both standard output and standard error, so errors that Awake
            // reports are checked here too.
            string log = Host.Log(() => app = Host.Awake(new LotusApplicationBase { domainHost = "http://localhost", appKey = "key" }));
            Assert.Same(app, LotusApplicationBase.Instance());
            // Awake is given a host and a key but no secret, so only the secret is reported as
            // missing.
            Assert.Contains("\"appSecret\" the parameter can not be null", log);
            Assert.DoesNotContain("\"appKey\"", log);
            Assert.Equal("http://localhost", app.GetDomainHost());

            app.ResetParameters(string.Empty, "key", "secret");
            // An empty domain host makes GetDomainHost log an error and give null.
            Assert.Contains("DomainHost content is null", Host.Log(() => Assert.Null(app.GetDomainHost())));
        }

        [Theory]
        [InlineData("lotus")]
        [InlineData("lotus-données")]
        public void TokenIsFetchedOnceThenAnsweredFromItsFile(string folder)
        {
            using (Host host = new Host(folder))
            {
                string token = host.Token();
                // The token is cached in a file named after the app secret, and that secret is
                // recorded in SecretList.
                AuthTokenData saved = JsonConvert.DeserializeObject<AuthTokenData>(File.ReadAllText(Path.Combine(host.Folder, "secret")));
                Assert.Equal(token, saved.access_token);
                Assert.Equal(7200, saved.expires_in);
                Assert.False(string.IsNullOrEmpty(saved.creation_date));
                Assert.Contains("secret", File.ReadAllText(Path.Combine(host.Folder, "SecretList")));

                // With the server stopped, the same token can only come from the cached file.
                host.Server.Stop();
                Assert.Equal(token, host.Token());
            }
        }

        [Fact]
        public void ExpiredTokenIsFetchedAgain()
        {
            using (Host host = new Host())
            {
                string token = host.Token();
                string path = Path.Combine(host.Folder, "secret");
                AuthTokenData saved = JsonConvert.DeserializeObject<AuthTokenData>(File.ReadAllText(path));
                // A creation time 7260 s ago is 60 s past the 7200 s lifetime the server issues,
                // so the next call has to fetch again.
                saved.creation_date = DateTime.Now.AddSeconds(-7260).ToString("yyyy-MM-dd HH:mm:ss");
                File.WriteAllText(path, JsonConvert.SerializeObject(saved));

                string fresh = host.Token();
                Assert.NotNull(fresh);
                // The stub server makes a random token on each request, so a different value
                // proves a new fetch took place.
                Assert.NotEqual(token, fresh);
                Assert.Contains(fresh, File.ReadAllText(path));
            }
        }

        [Fact]
        public void EachSecretHasItsOwnTokenFile()
        {
            using (Host host = new Host())
            {
                AuthServer other = new AuthServer("key", "other");
                other.Start();
                string token = host.Token();
                // Switching to the second server and secret caches a second token in a file named
                // "other".
                host.App.ResetParameters(other.Url, "key", "other");
                string otherToken = host.Token();
                other.Stop();

                Assert.Contains(otherToken, File.ReadAllText(Path.Combine(host.Folder, "other")));
                string list = File.ReadAllText(Path.Combine(host.Folder, "SecretList"));
                Assert.Contains("\"secret\"", list);
                Assert.Contains("\"other\"", list);
                host.App.ResetParameters(host.Server.Url, "key", "secret");
                // The first server is still running and would hand out a new random token, so
                // getting the old token back shows it was read from the "secret" file.
                Assert.Equal(token, host.Token());
            }
        }

        [Fact]
        public void WrongSecretIsLoggedAndNoCallbackRuns()
        {
            using (Host host = new Host())
            {
                host.App.ResetParameters(host.Server.Url, "key", "wrong");
                // The stub server answers a mismatched Basic credential with 401. The app logs
                // that status and never calls back, so Token stays null.
                Assert.Contains("auth_token error:401", Host.Log(() => Assert.Null(host.Token())));
            }
        }

        [Fact]
        public void KeyIsFetchedOnceThenAnsweredFromItsFile()
        {
            using (Host host = new Host())
            {
                string key = host.Key();
                Assert.StartsWith("-----BEGIN PUBLIC KEY-----", key);
                Assert.Equal(key, File.ReadAllText(Path.Combine(host.Folder, "Key")));

                host.Server.Stop();
                Assert.Equal(key, host.Key());
            }
        }

        [Fact]
        public void TokenAndKeyCallbackRunsOnce()
        {
            using (Host host = new Host())
            {
                List<string> calls = new List<string>();
                host.App.GetTokenAndKeyAsync((token, key) => calls.Add(token + " " + key));
                // Exactly one entry is expected, so the callback runs once, and the key it
                // receives has a newline appended.
                Assert.Equal(new[] { host.Token() + " " + host.Key() + "\n" }, calls);
            }
        }

        [Fact]
        public void DeletedTokenAndKeyAreFetchedAgain()
        {
            using (Host host = new Host())
            {
                string token = null, key = null;
                host.App.GetTokenAndKeyAsync((t, k) => token = t);
                string first = token;
                // DeleteDataAll removes both the token file and the key file, as the next two
                // asserts check.
                host.App.DeleteDataAll();
                Assert.False(File.Exists(Path.Combine(host.Folder, "secret")));
                Assert.False(File.Exists(Path.Combine(host.Folder, "Key")));

                host.App.GetTokenAndKeyAsync((t, k) => { token = t; key = k; });
                Assert.NotEqual(first, token);
                Assert.Equal(host.Token(), token);
                // A fresh fetch rewrites the key file, and the callback gets that file's text plus
                // a newline.
                Assert.Equal(File.ReadAllText(Path.Combine(host.Folder, "Key")) + "\n", key);
            }
        }
    }
}

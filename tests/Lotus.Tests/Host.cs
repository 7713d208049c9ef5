using System;
using System.IO;
using System.Reflection;
using Lotus;
using Stubs;
using UnityEngine;
using Xunit;

// The SDK keeps process-wide singletons and native state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lotus.Tests
{
    /// <summary>
    /// The engine's part for the tests: an authorization server, a data folder of its own, and the
    /// app component after its Awake.
    /// </summary>
    sealed class Host : IDisposable
    {
        public readonly AuthServer Server = new AuthServer("key", "secret");
        public readonly string Folder;
        public readonly LotusApplicationBase App;

        public Host(string folder = "lotus")
        {
            Folder = Directory.CreateTempSubdirectory(folder).FullName;
            Server.Start();
            Application.persistentDataPath = Folder;
            App = Awake(new LotusApplicationBase { domainHost = Server.Url, appKey = "key", appSecret = "secret" });
        }

        public static LotusApplicationBase Awake(LotusApplicationBase app)
        {
            typeof(LotusApplicationBase).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(app, null);
            return app;
        }

        /// <summary>The token that GetTokenAsync hands back, or null when its callback does not run.</summary>
        public string Token()
        {
            string token = null;
            App.GetTokenAsync(t => token = t);
            return token;
        }

        public string Key()
        {
            string key = null;
            App.GetPublicKeyAsync(k => key = k);
            return key;
        }

        /// <summary>What the action logs, errors included.</summary>
        public static string Log(Action action)
        {
            TextWriter output = Console.Out, errors = Console.Error;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            Console.SetError(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(output);
                Console.SetError(errors);
            }
            return log.ToString();
        }

        public void Dispose()
        {
            Server.Stop();
            Directory.Delete(Folder, true);
        }
    }
}

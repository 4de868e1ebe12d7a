/*
 * Runs the launcher's account, news and ping code against the local HTTP server, so each result
 * can be checked against what that server does. Each test gets its own sandbox folder and server,
 * and an ini whose sign-in and feed URLs and game-server port all point at that one server. Most
 * tests build a new AccountManager per "launcher", so two instances can share one account's
 * sessions on the server. Every async call is waited on synchronously, so the asserts run in
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace MelvaVia.Tests
{
    /// Accounts, news and ping against the server stand-in, as Program and Bridge use them.
    public class AccountTests : IDisposable
    {
        private readonly Sandbox box = new Sandbox();
        private readonly Stubs.Serveur server;
        private readonly Config cfg;

        public AccountTests()
        {
            // The server publishes an empty "publie" folder from the sandbox; the ini below leaves
            // the update URL empty.
            server = Sandbox.Server(box.Folder("publie"));
            string site = "http://127.0.0.1:" + server.Port;
            // The same port is given as the game server, because the ping test needs a port that
            // accepts TCP connections.
            box.AddIni("[site]\r\nmaj=\r\nconnexion=" + site + "/auth/\r\nflux=" + site + "/launcher/feed.php\r\n[serveur]\r\nadresse=127.0.0.1\r\nport=" + server.Port + "\r\n");
            cfg = box.Config();
        }

        public void Dispose() { server.Dispose(); }

        private AccountManager Accounts() { return new AccountManager(cfg.AuthUrl); }

        /// <summary>
        /// Blocks on the task and rethrows its own exception rather than an AggregateException, so
        /// a failed call fails the test with its real error.
        /// </summary>
        private static T Wait<T>(Task<T> t) { return t.GetAwaiter().GetResult(); }

        private static string Browse(string url) { using (var http = new HttpClient()) return Wait(http.GetStringAsync(url)); }

        [Fact]
        public void StartLaunchesTheRememberedAccountWithATokenAndNoWindow()
        {
            box.AddGame();
            // LaunchRemembered is private, so it is reached by reflection; with no remembered
            // account yet it must return false.
            var launchRemembered = typeof(Config).Assembly.GetType("MelvaVia.Program").GetMethod("LaunchRemembered", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.False((bool)launchRemembered.Invoke(null, new object[] { cfg, new Client(cfg) }));
            Assert.True(Wait(Accounts().Login("joueur", "secret", true)).Ok);
            Assert.Equal(0, box.RunLauncher("--start"));
            // The launch token is "~" plus 16 random bytes in base64: 24 characters less the "=="
            // padding gives 22, from the URL-safe alphabet. The tab and what follows come from the
            // game program, which writes its arguments, a tab, then its working folder.
            Assert.Matches(@"^-t:~[A-Za-z0-9_-]{22} Joueur server\t", box.Launches());
        }

        [Fact]
        public void LoginWithOrWithoutRememberAndThePauseAfterFailures()
        {
            var kept = Accounts();
            Assert.True(Wait(kept.Login("joueur", "secret", true)).Ok);
            Assert.Equal("Joueur", kept.Store.Current);
            Assert.NotNull(kept.Store.Find("Joueur").Session);
            // 12 is the vote count stored for this account in the accounts fixture.
            Assert.Equal(12L, kept.PageView()["votes"]);

            var once = Accounts();
            Assert.True(Wait(once.Login("Second", "motdepasse", false)).Ok);
            Assert.Null(once.Store.Find("Second"));
            Assert.NotNull(once.CurrentSession);
            Assert.NotNull(Wait(once.LaunchToken(null)).Item1);
            Assert.NotNull(Wait(once.LaunchToken(null)).Item1);

            // Each wrong password adds a failure time for that name; after five within a minute,
            // the server refuses even the right password.
            for (int i = 0; i < 5; i++) Assert.Equal("identifiants", Wait(once.Login("Second", "faux", false)).Error);
            AuthResult paused = Wait(once.Login("Second", "motdepasse", false));
            Assert.Equal(429, paused.Status);
            // RetryIn is the seconds until the oldest failure is one minute old, rounded up. It is
            // just under 60 here, and at least 1.
            Assert.InRange(paused.RetryIn, 1, 60);
        }

        [Fact]
        public void ASavedSessionResumesAndAnotherLaunchersNewerSessionIsTakenOver()
        {
            var first = Accounts();
            Wait(first.Login("joueur", "secret", true));
            string old = first.CurrentSession;
            var other = Accounts();
            Wait(other.Login("joueur", "secret", true));
            Wait(first.Auth.Logout(old, false));
            Assert.NotNull(Wait(first.LaunchToken(null)).Item1);   // the token of the sign-in itself
            Assert.NotNull(Wait(first.LaunchToken(null)).Item1);   // a new one, on the other launcher's session
            Assert.Equal(other.CurrentSession, first.CurrentSession);

            var next = Accounts();
            Assert.True(Wait(next.Resume(next.Store.Current)).Ok);
            Assert.Equal("Joueur", next.Name);
            Assert.False(next.Offline);
        }

        [Fact]
        public void SwitchForgetAndAddAccount()
        {
            var a = Accounts();
            Wait(a.Login("joueur", "secret", true));
            Wait(a.Login("second", "motdepasse", true));
            Assert.Equal("Second", a.Store.Current);
            Assert.True(Wait(a.Resume("joueur")).Ok);
            Assert.Equal("Joueur", a.Store.Current);
            string secondSession = a.Store.Find("Second").Session;
            a.Forget("Second");
            Assert.Null(a.Store.Find("Second"));
            // Polls for up to about two seconds, because Forget returns without waiting for the
            // server to close that session.
            for (int i = 0; i < 20 && Wait(a.Auth.Me(secondSession)).Ok; i++) System.Threading.Thread.Sleep(100);
            Assert.Equal("session", Wait(a.Auth.Me(secondSession)).Error);
            a.ShowForm();
            Assert.Null(a.Name);
            Assert.Null(a.Store.Current);
            Assert.Single(a.SavedList());
        }

        [Fact]
        public void LogoutClosesThisSessionAndEverywhereClosesAll()
        {
            var a = Accounts();
            Wait(a.Login("joueur", "secret", true));
            string elsewhere = Wait(a.Auth.Login("joueur", "secret", false)).SessionToken;
            string mine = a.CurrentSession;
            Assert.True(Wait(a.Logout(false)).Ok);
            Assert.Null(a.Store.Find("Joueur"));
            Assert.Null(a.Name);
            Assert.Equal("session", Wait(a.Auth.Me(mine)).Error);
            Assert.True(Wait(a.Auth.Me(elsewhere)).Ok);

            Wait(a.Login("joueur", "secret", true));
            Assert.True(Wait(a.Logout(true)).Ok);
            Assert.Equal("session", Wait(a.Auth.Me(elsewhere)).Error);
        }

        [Fact]
        public void AskPasswordAsksForThePasswordBeforeLaunching()
        {
            var a = Accounts();
            Wait(a.Login("joueur", "secret", true));
            a.SetAskPassword(true);
            Wait(a.LaunchToken(null));
            // The first call is expected to use the token handed out at sign-in, so only the
            // second call must ask for the password.
            Assert.Equal("needPassword", Wait(a.LaunchToken(null)).Item2.Error);
            Assert.Equal("identifiants", Wait(a.LaunchToken("faux")).Item2.Error);
            Assert.NotNull(Wait(a.LaunchToken("secret")).Item1);
        }

        [Fact]
        public void BrowserSignInTakesTheTypedCodeAndCancelsAfterThreeWrongOnes()
        {
            var a = Accounts();
            var (state, hash) = AccountManager.NewState();
            // Before the browser page has been opened, the server knows nothing for this state and
            // answers 202 with an empty body.
            Assert.True(Wait(a.Auth.ExternalResult(state, true)).Pending);
            // The page looks up its code by the raw "etat" value it gets, while result requests
            // are looked up by the SHA-256 hex of the state. So the page must receive the hash,
            // never the state.
            string page = Browse(a.Auth.ExternalStartUrl("discord", hash, "fr"));
            // The server builds codes from uppercased URL-safe base64 with '-' and '_' replaced by
            // digits, so they always match [A-Z0-9]{6}.
            string code = Regex.Match(page, "id=\"code\">([A-Z0-9]{6})<").Groups[1].Value;
            Assert.True(Wait(a.Auth.ExternalResult(state, true)).CodeRequired);
            // Picks whichever of two fixed codes differs from the real one, so this attempt is
            // always wrong and costs one of the three tries.
            AuthResult wrong = Wait(a.Auth.ExternalResult(state, true, "AAAAAA" == code ? "BBBBBB" : "AAAAAA"));
            Assert.Equal("code", wrong.Error);
            Assert.Equal(2, wrong.TriesLeft);
            AuthResult ok = Wait(a.Auth.ExternalResult(state, true, code));
            Assert.True(ok.Ok);
            a.Accept(ok, null, true);
            // The server signs in the first account that has a value for the provider, so the
            // fixture must give Joueur a discord link.
            Assert.Equal("Joueur", a.Store.Current);

            (state, hash) = AccountManager.NewState();
            Browse(a.Auth.ExternalStartUrl("discord", hash, "fr"));
            Assert.Equal(2, Wait(a.Auth.ExternalResult(state, true, "000000")).TriesLeft);
            Assert.Equal(1, Wait(a.Auth.ExternalResult(state, true, "000000")).TriesLeft);
            // Tries go 3, 2, 1; the third wrong code brings them to zero, and the attempt is
            // removed and answered "annule".
            Assert.Equal("annule", Wait(a.Auth.ExternalResult(state, true, "000000")).Error);
        }

        [Fact]
        public void LinkAndUnlinkAProvider()
        {
            var a = Accounts();
            Wait(a.Login("joueur", "secret", false));
            AuthResult start = Wait(a.Auth.Link(a.CurrentSession, "steam"));
            Assert.NotNull(start.Url);
            Assert.Null(a.PageView()["steam"]);
            // Opening the link URL makes the server store a generated value under the provider on
            // this account. Refresh must then reload the profile to show it.
            Browse(start.Url);
            Wait(a.Refresh());
            Assert.NotNull(a.PageView()["steam"]);
            // Unlinking removes the provider key, and the profile reports a missing key as null.
            Assert.True(Wait(a.Auth.Unlink(a.CurrentSession, "steam")).Ok);
            Wait(a.Refresh());
            Assert.Null(a.PageView()["steam"]);
        }

        [Fact]
        public void TheSiteFeedBecomesThePageMessage()
        {
            var page = Feed.ToPage(Wait(Feed.Http.GetStringAsync(cfg.FeedUrl)), cfg);
            Assert.NotEmpty((List<object>)page["news"]);
            Assert.Equal("en_ligne", ((Dictionary<string, object>)page["server"])["state"]);
        }

        [Fact]
        public void PingMeasuresTheServerAndGivesNullForAClosedPort()
        {
            Assert.InRange(Wait(new Pinger(cfg).MeasureAsync()).Value, 1, 3000);
            var closed = new Sandbox("[serveur]\r\nadresse=127.0.0.1\r\nport=" + Sandbox.FreePort() + "\r\n");
            // FreePort gives a port with nothing listening, so the ping finds no server and yields
            // null instead of a time.
            Assert.Null(Wait(new Pinger(closed.Config()).MeasureAsync()));
        }
    }
}

/*
 * Runs GameSession components in-process, pumping frames with PlayerLoop.Frame until a condition
 * holds, against a server process or a small HttpListener. UseDataFolder gives each simulated
 * player a fresh profile store by moving XDG_CONFIG_HOME. Session builds a configured GameSession
 * and injects the endpoint. The tests cover invitation joins, profile saving and recovery, and
 * refusing a bad server catalog.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Torralia.Tests
{
    // GameSession on the engine stand-in's frame loop, against the server stand-in.
    [Collection("Frame loop")]
    public class OnlineSessionTests
    {
        /// <summary>
        /// Sets the variable process-wide, so it affects every session created afterwards,
        /// including where persistentDataPath files are looked up.
        /// </summary>
        internal static void UseDataFolder() { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("torralia-").FullName); }

        /// <summary>
        /// A null endpoint leaves the field unset, so the session must learn its server from an
        /// invitation link.
        /// </summary>
        internal static GameSession Session(string endpoint)
        {
            var session = new GameObject("Session").AddComponent<GameSession>();
            session.Configure(ScriptableObject.CreateInstance<MatchRules>());
            // The scene sets this serialized field; --sf-server cannot reach a test host.
            if (endpoint != null) typeof(GameSession).GetField("endpoint", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(session, endpoint);
            return session;
        }

        /// <summary>
        /// Asynchronous session work only advances when frames are pumped, so this runs frames on
        /// the test thread until done() holds or the time runs out.
        /// </summary>
        internal static void Until(Func<bool> done, int seconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!done()) { Assert.True(DateTime.UtcNow < deadline, "Timed out."); PlayerLoop.Frame(); }
        }

        [Fact]
        public void FriendJoinsByInvitationLink()
        {
            using var server = GameProcess.Server(out var endpoint);
            UseDataFolder(); var host = Session(endpoint); host.SetPrivateOptions(1, 0, 1); host.CreateRoom("Host");
            Until(() => host.State != null);
            UseDataFolder(); var friend = Session(null);
            // A five-character code is refused immediately, with no server contact, and returns
            // false.
            Assert.False(friend.JoinInvitation("https://torralia.com/invite/ABC12", "Friend"));
            Assert.StartsWith("Pozvánka není platná", friend.Status);
            Assert.True(friend.JoinInvitation(host.InviteLink, "Friend"));
            // Waits until the friend has state and the host sees two players, so the seat and name
            // checks below are stable.
            Until(() => friend.State != null && host.State.players.Count == 2);
            Assert.Equal((1, host.RoomCode, "Friend"), (friend.Seat, friend.RoomCode, friend.State.players[1].name));
            host.Send(new GameCommand { action = "start" });
            Until(() => friend.State.phase == MatchPhase.Preparation);
            Assert.Equal(GameMode.Versus, friend.State.mode);
            // Picks a code that cannot equal the host's. The link itself is valid, so the call
            // returns true, and the missing room shows up later in Status.
            Assert.True(friend.JoinInvitation("torralia://join?code=" + (host.RoomCode == "ABCDEF" ? "ABCDE0" : "ABCDEF") + "&server=" + Uri.EscapeDataString(endpoint), "Friend"));
            Until(() => friend.Status == "Místnost neexistuje.");
            host.Leave(); friend.Leave();
        }

        [Fact]
        public void ProfileIsSavedPrivatelyLoadedAgainAndRestoredByItsCode()
        {
            using var server = GameProcess.Server(out var endpoint);
            UseDataFolder(); var first = Session(endpoint); first.CreateNewProfile("Ana");
            Until(() => first.Profile != null);
            var file = Directory.GetFiles(Application.persistentDataPath, "profile-*.json").Single();
            // The saved profile file must be readable and writable only by its owner.
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(file));
            // A second session in the same folder loads the saved profile rather than creating
            // one, so the ids match.
            var again = Session(endpoint); again.LoadSavedProfile();
            Until(() => again.Profile != null);
            Assert.Equal(first.Profile.id, again.Profile.id);
            // CopyRecoveryCode puts the code on the system clipboard, where the test reads it.
            again.CopyRecoveryCode(); var code = GUIUtility.systemCopyBuffer;
            UseDataFolder(); var other = Session(endpoint);
            other.RestoreProfile("not-a-code");
            Until(() => other.Status.StartsWith("Obnovovací kód neplatí"));
            other.RestoreProfile(code);
            Until(() => other.Profile != null);
            Assert.Equal(("Profil obnoven: Ana", first.Profile.id), (other.Status, other.Profile.id));
            // Creating a new profile after a restore yields a different id, not a rename of the
            // restored profile.
            other.CreateNewProfile("Bob");
            Until(() => other.Profile.name == "Bob");
            Assert.NotEqual(first.Profile.id, other.Profile.id);
        }

        [Theory]
        [InlineData(3, "Nekompatibilní katalog serveru.")]
        [InlineData(4, "Neplatný katalog serveru.")]
        public void ClientRefusesACatalogOfAnotherProtocolOrThatFailsValidation(int protocol, string status)
        {
            // Reserves a free port, then serves it with an HttpListener on a background task.
            // /catalog returns the built snapshot and every other path returns one fixed profile
            // reply.
            var free = new TcpListener(IPAddress.Loopback, 0); free.Start();
            var endpoint = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            using var listener = new HttpListener(); listener.Prefixes.Add(endpoint + "/"); listener.Start();
            // Only the first eight default units are sent. With protocol 3 the catalog is refused
            // as incompatible before validation; with protocol 4 this short catalog fails
            // validation.
            var catalog = new CatalogSnapshot { protocol = protocol, units = UnitCatalog.CreateDefault()[..8], spells = FactionCatalog.CreateSpells(),
                enemies = WaveCatalog.CreateEnemies(), waves = WaveCatalog.CreateWaves() };
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    var reply = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/catalog" ? JsonUtility.ToJson(catalog) : "{\"id\":\"1\",\"name\":\"A\",\"token\":\"t\"}");
                    context.Response.OutputStream.Write(reply); context.Response.Close();
                }
            });
            UseDataFolder(); var session = Session(endpoint); session.CreateRoom("A");
            Until(() => session.Status == status);
            // After either refusal the session stays offline.
            Assert.False(session.Online);
        }
    }
}

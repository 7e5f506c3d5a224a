/*
 * Calls the server's HTTP routes directly with Bearer tokens and checks status codes and JSON
 * bodies. xUnit builds a new instance for each test, so each test gets its own server process, and
 * Dispose stops it. Call sends synchronously and returns the code and body text. Ok also requires
 * 200 and parses the body with JsonUtility. Profile creates a profile and returns its token.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Torralia.Tests
{
    public class ServerRoutesTests : IDisposable
    {
        readonly GameProcess server;
        readonly HttpClient http;
        public ServerRoutesTests() { server = GameProcess.Server(out var endpoint); http = new HttpClient { BaseAddress = new Uri(endpoint) }; }

        (int code, string text) Call(string method, string path, string token = null, string body = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), path);
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            var response = http.Send(request);
            return ((int)response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }
        T Ok<T>(string method, string path, string token = null, string body = null)
        {
            var (code, text) = Call(method, path, token, body);
            Assert.True(code == 200, code + " " + text); return JsonUtility.FromJson<T>(text);
        }
        /// <summary>
        /// Names go straight into the JSON text, so they must not contain quotes.
        /// </summary>
        string Profile(string name) => Ok<ProfileReply>("POST", "/profiles", body: "{\"name\":\"" + name + "\"}").token;

        [Fact]
        public void RoomRoutesRefuseStrangersAndApplyCommandsAsTheTokensSeat()
        {
            string a = Profile("A"), b = Profile("B"), c = Profile("C");
            Assert.Equal(401, Call("GET", "/profiles/me", "nobody").code);
            const string versus = "{\"name\":\"P\",\"mode\":1,\"armyMode\":0,\"teamSize\":1}";
            Assert.Equal(401, Call("POST", "/rooms", null, versus).code);
            // Versus with teamSize 3 is rejected as a bad request.
            Assert.Equal(400, Call("POST", "/rooms", a, versus.Replace("\"teamSize\":1", "\"teamSize\":3")).code);
            var host = Ok<JoinReply>("POST", "/rooms", a, versus);
            // A code certain to differ from the host's gives 404.
            Assert.Equal(404, Call("POST", "/rooms/" + (host.code == "ABCDEF" ? "ABCDE0" : "ABCDEF") + "/join", b, versus).code);
            var guest = Ok<JoinReply>("POST", "/rooms/" + host.code + "/join", b, versus);
            Assert.Equal(1, guest.seat);
            // With teamSize 1 the room is full after the guest, so a third profile gets 409.
            Assert.Equal(409, Call("POST", "/rooms/" + host.code + "/join", c, versus).code);
            // The guest claims seat 0 in the body, yet the race change lands on the guest's seat
            // 1; the server applies commands for the seat bound to the token.
            Ok<object>("POST", "/rooms/" + host.code + "/command", guest.token, "{\"seat\":0,\"action\":\"race\",\"value\":2}");
            Ok<object>("POST", "/rooms/" + host.code + "/command", host.token, "{\"seat\":0,\"action\":\"start\"}");
            var state = Ok<MatchState>("GET", "/rooms/" + host.code + "/state", host.token);
            Assert.Equal((Race.Human, Race.Orc, MatchPhase.Preparation), (state.players[0].race, state.players[1].race, state.phase));
            // A profile token is not a room token, so reading room state with it gives 401.
            Assert.Equal(401, Call("GET", "/rooms/" + host.code + "/state", a).code);
        }

        [Fact]
        public void MatchmakingRefusesBadTicketsAndExpiresAReservation()
        {
            string a = Profile("A"), b = Profile("B");
            var revision = Ok<QueueOptionsReply>("GET", "/matchmaking/options").rulesRevision;
            string Options(int mode, string rules) => "{\"protocol\":4,\"mode\":" + mode + ",\"armyMode\":0,\"teamSize\":1,\"rulesRevision\":\"" + rules + "\"}";
            // Mode 0 is refused for queueing, and a rules revision that differs from the server's
            // is refused too.
            Assert.Equal(400, Call("PUT", "/matchmaking/tickets/t0", a, Options(0, revision)).code);
            Assert.Equal(400, Call("PUT", "/matchmaking/tickets/t0", a, Options(1, "other")).code);
            Assert.Equal("Searching", Ok<QueueReply>("PUT", "/matchmaking/tickets/t1", a, Options(1, revision)).status);
            // Repeating the same ticket id is accepted and returns that id again.
            Assert.Equal("t1", Ok<QueueReply>("PUT", "/matchmaking/tickets/t1", a, Options(1, revision)).requestId);
            var again = Call("PUT", "/matchmaking/tickets/t2", a, Options(1, revision));
            // A new ticket id from a profile that is already searching gets 409 with this exact
            // error body.
            Assert.Equal((409, "{\"error\":\"already_searching\"}"), again);
            Ok<QueueReply>("PUT", "/matchmaking/tickets/t3", b, Options(1, revision));
            var reserved = Ok<QueueReply>("GET", "/matchmaking/tickets/t1", a);
            // The second profile's ticket completes a pair, so the first ticket turns Reserved
            // with two members.
            Assert.Equal(("Reserved", 2), (reserved.status, reserved.members.Length));
            Ok<QueueReply>("POST", "/matchmaking/tickets/t1/confirm", a, "{\"reservationId\":\"" + reserved.reservationId + "\",\"race\":1}");
            // A profile cannot read another profile's ticket (401), and an unknown id gives 404.
            Assert.Equal(401, Call("GET", "/matchmaking/tickets/t3", a).code);
            Assert.Equal(404, Call("GET", "/matchmaking/tickets/none", a).code);
            // Only the first player confirmed, so sleeping two seconds past the reservation window
            // lets it expire.
            Thread.Sleep((reserved.secondsRemaining + 2) * 1000);
            Assert.Equal("Expired", Ok<QueueReply>("GET", "/matchmaking/tickets/t3", b).status);
            var back = Ok<QueueReply>("GET", "/matchmaking/tickets/t1", a);
            // The player who never confirmed ends Expired, while the confirmed player goes back to
            // Searching with reason player_left.
            Assert.Equal(("Searching", "player_left"), (back.status, back.reason));
        }

        public void Dispose() { http.Dispose(); server.Dispose(); }
    }
}

// Stands in for Torralia's game server: memory only. Every match is the game's own MatchSimulation and catalogs;
// bodies and replies are JSON written and read by the game's UnityEngine.JsonUtility, as the client does.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Torralia;
using JsonUtility = UnityEngine.JsonUtility;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning); // clients poll state every 75 ms
var app = builder.Build();
var server = new GameServer();
new Thread(server.Run) { IsBackground = true, Name = "match-steps" }.Start();

app.MapPost("/profiles", async (HttpRequest r) => server.CreateProfile(await Read<JoinData>(r)));
app.MapGet("/profiles/me", (HttpRequest r) => server.Me(Bearer(r)));
app.MapGet("/catalog", () => server.Catalog());
app.MapPost("/rooms", async (HttpRequest r) => server.CreateRoom(Bearer(r), await Read<JoinData>(r)));
app.MapPost("/rooms/{code}/join", async (HttpRequest r, string code) => server.JoinRoom(Bearer(r), code, await Read<JoinData>(r)));
app.MapGet("/rooms/{code}/state", (HttpRequest r, string code) => server.RoomState(Bearer(r), code));
app.MapPost("/rooms/{code}/command", async (HttpRequest r, string code) => server.Command(Bearer(r), code, await Read<GameCommand>(r)));
app.MapPost("/rooms/{code}/leave", (HttpRequest r, string code) => server.LeaveRoom(Bearer(r), code));
app.MapGet("/matchmaking/options", () => server.QueueOptions());
app.MapPut("/matchmaking/tickets/{id}", async (HttpRequest r, string id) => server.PutTicket(Bearer(r), id, await Read<MatchOptions>(r)));
app.MapGet("/matchmaking/tickets/{id}", (HttpRequest r, string id) => server.GetTicket(Bearer(r), id));
app.MapPost("/matchmaking/tickets/{id}/confirm", async (HttpRequest r, string id) => server.Confirm(Bearer(r), id, await Read<ConfirmRequest>(r)));
app.MapPost("/matchmaking/tickets/{id}/cancel", (HttpRequest r, string id) => server.Cancel(Bearer(r), id));
app.MapGet("/rankings", (HttpRequest r) => server.Rankings(Bearer(r), r.Query));
app.Run();

static string Bearer(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;
}

static async Task<T> Read<T>(HttpRequest request) where T : class
{
    using var reader = new StreamReader(request.Body, Encoding.UTF8);
    var text = await reader.ReadToEndAsync();
    try { return string.IsNullOrWhiteSpace(text) ? null : JsonUtility.FromJson<T>(text); }
    catch (ArgumentException) { return null; }
}

namespace Torralia
{
#pragma warning disable CS0649 // filled by JsonUtility
    [Serializable] sealed class JoinData { public string name; public int mode; public int armyMode; public int teamSize = 1; }
    [Serializable] sealed class Accepted { public bool accepted; }
    [Serializable] sealed class ApiFailure { public string error; }
#pragma warning restore CS0649

    sealed class Profile { public string id, name, token; }
    sealed class Seat { public string token, profileId; public int index; public bool left; }
    sealed class Room { public string code, queueKey; public MatchSimulation sim; public readonly List<Seat> seats = new List<Seat>(); }
    sealed class Reservation { public string id; public long deadline; public List<Ticket> tickets; }

    sealed class Ticket
    {
        public string id, profileId, status = "Searching", reason;
        public MatchOptions options; public long arrival; public bool confirmed; public int race;
        public Reservation reservation; public JoinReply assignment;
    }

    sealed class GameServer
    {
        const int ReservationMilliseconds = 20000, RatingStep = 25;
        readonly object gate = new object();
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly CatalogSnapshot catalog = new CatalogSnapshot
        {
            protocol = OnlineProtocol.Version, units = UnitCatalog.CreateDefault(), spells = FactionCatalog.CreateSpells(),
            enemies = WaveCatalog.CreateEnemies(), waves = WaveCatalog.CreateWaves()
        };
        readonly string catalogJson, revision;
        readonly Dictionary<string, Profile> profiles = new Dictionary<string, Profile>(), profileTokens = new Dictionary<string, Profile>();
        readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
        readonly Dictionary<string, Ticket> tickets = new Dictionary<string, Ticket>();
        readonly Dictionary<string, Dictionary<string, LeaderboardEntry>> rankings = new Dictionary<string, Dictionary<string, LeaderboardEntry>>();
        long arrivals;

        public GameServer()
        {
            catalogJson = JsonUtility.ToJson(catalog);
            revision = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(catalogJson))).Substring(0, 16);
        }

        static string Hex(int length) => RandomNumberGenerator.GetHexString(length, true);
        static IResult Json(object value, int status = 200) => Results.Content(JsonUtility.ToJson(value), "application/json", Encoding.UTF8, status);
        static IResult Fail(int status, string error) => Json(new ApiFailure { error = error }, status);
        Profile FindProfile(string token) => token != null && profileTokens.TryGetValue(token, out var profile) ? profile : null;
        long Now => clock.ElapsedMilliseconds;

        // One loop steps every room at MatchSimulation.TickRate, under the same lock as the routes.
        public void Run()
        {
            long done = 0;
            while (true)
            {
                long due = clock.ElapsedMilliseconds * MatchSimulation.TickRate / 1000;
                if (due - done > MatchSimulation.TickRate) { done = due - MatchSimulation.TickRate; } // after a stall, catch up at most a second
                for (; done < due; done++) { lock (gate) { Tick(); } }
                Thread.Sleep((int)Math.Max(1, (done + 1) * 1000 / MatchSimulation.TickRate - clock.ElapsedMilliseconds));
            }
        }

        void Tick()
        {
            foreach (var room in rooms.Values)
            {
                var state = room.sim.State;
                if (state.phase != MatchPhase.Finished) { room.sim.Step(); }
                if (state.phase == MatchPhase.Finished && state.ranked && !state.resultRecorded) { Record(room); }
            }
            Sweep();
        }

        public IResult CreateProfile(JoinData data)
        {
            if (data == null) { return Fail(400, "invalid_request"); }
            lock (gate)
            {
                var profile = new Profile { id = Hex(16), name = data.name, token = Hex(32) };
                profiles[profile.id] = profileTokens[profile.token] = profile;
                return Json(new ProfileReply { id = profile.id, name = profile.name, token = profile.token });
            }
        }

        public IResult Me(string token)
        {
            lock (gate)
            {
                var profile = FindProfile(token);
                return profile == null ? Fail(401, "unauthorized") : Json(new ProfileReply { id = profile.id, name = profile.name });
            }
        }

        public IResult Catalog() => Results.Content(catalogJson, "application/json", Encoding.UTF8);
        public IResult QueueOptions() => Json(new QueueOptionsReply { rulesRevision = revision, protocol = OnlineProtocol.Version });

        MatchSimulation NewSimulation() => new MatchSimulation(catalog.units, catalog.spells, catalog.enemies, catalog.waves);

        Room OpenRoom(MatchSimulation sim, string queueKey)
        {
            string code;
            do { code = Hex(6).ToUpperInvariant(); } while (rooms.ContainsKey(code));
            var room = new Room { code = code, sim = sim, queueKey = queueKey };
            rooms[code] = room;
            return room;
        }

        static JoinReply Sit(Room room, Profile profile, PlayerState player)
        {
            var seat = new Seat { token = Hex(32), profileId = profile.id, index = player.seat };
            room.seats.Add(seat);
            return new JoinReply { code = room.code, token = seat.token, seat = seat.index, protocol = OnlineProtocol.Version };
        }

        public IResult CreateRoom(string token, JoinData data)
        {
            lock (gate)
            {
                var profile = FindProfile(token);
                if (profile == null) { return Fail(401, "unauthorized"); }
                if (data == null) { return Fail(400, "invalid_request"); }
                var sim = NewSimulation();
                try { sim.ConfigureCompetition((GameMode)data.mode, (ArmyMode)data.armyMode, data.teamSize); }
                catch (ArgumentException) { return Fail(400, "invalid_options"); }
                var room = OpenRoom(sim, null);
                return Json(Sit(room, profile, sim.AddPlayer(data.name)));
            }
        }

        public IResult JoinRoom(string token, string code, JoinData data)
        {
            lock (gate)
            {
                var profile = FindProfile(token);
                if (profile == null) { return Fail(401, "unauthorized"); }
                if (data == null) { return Fail(400, "invalid_request"); }
                if (!rooms.TryGetValue(code.ToUpperInvariant(), out var room)) { return Fail(404, "unknown_room"); }
                if (room.sim.State.ranked) { return Fail(409, "room_closed"); } // ranked rooms seat only their matched players
                if (room.sim.State.mode != GameMode.Expedition && room.sim.State.players.Count >= room.sim.State.teamSize * 2) { return Fail(409, "room_closed"); } // both teams are full
                var player = room.sim.AddPlayer(data.name);
                return player == null ? Fail(409, "room_closed") : Json(Sit(room, profile, player));
            }
        }

        // Resolves a seat token within one room: null result means the reply in `failure` should be sent.
        Seat FindSeat(string token, string code, out Room room, out IResult failure)
        {
            failure = null;
            if (!rooms.TryGetValue(code.ToUpperInvariant(), out room)) { failure = Fail(404, "unknown_room"); return null; }
            var seat = token == null ? null : room.seats.Find(s => s.token == token);
            if (seat == null) { failure = Fail(401, "unauthorized"); }
            return seat;
        }

        public IResult RoomState(string token, string code)
        {
            lock (gate)
            {
                return FindSeat(token, code, out var room, out var failure) == null ? failure : Json(room.sim.State);
            }
        }

        public IResult Command(string token, string code, GameCommand command)
        {
            lock (gate)
            {
                var seat = FindSeat(token, code, out var room, out var failure);
                if (seat == null) { return failure; }
                if (command == null) { return Fail(400, "invalid_command"); }
                command.seat = seat.index; // the token decides the seat, never the body
                return Json(new Accepted { accepted = room.sim.Apply(command) });
            }
        }

        public IResult LeaveRoom(string token, string code)
        {
            lock (gate)
            {
                var seat = FindSeat(token, code, out var room, out var failure);
                if (seat == null) { return failure; }
                room.sim.Forfeit(seat.index);
                seat.left = true;
                return Json(new Accepted { accepted = true });
            }
        }

        bool Playing(string profileId) =>
            rooms.Values.Any(room => room.sim.State.phase != MatchPhase.Finished && room.seats.Any(s => s.profileId == profileId && !s.left));

        QueueReply Reply(Ticket ticket)
        {
            var reply = new QueueReply
            {
                requestId = ticket.id, status = ticket.status, reason = ticket.reason, confirmed = ticket.confirmed,
                assignment = ticket.assignment, reservationId = ticket.reservation?.id
            };
            if (ticket.reservation == null) { return reply; }
            if (ticket.status == "Reserved")
            {
                reply.secondsRemaining = (int)Math.Max(0, Math.Ceiling((ticket.reservation.deadline - Now) / 1000.0));
            }
            reply.members = ticket.reservation.tickets.Select((t, i) => new QueueMember
            {
                name = profiles[t.profileId].name, seat = i, teamId = i / t.options.teamSize, confirmed = t.confirmed
            }).ToArray();
            return reply;
        }

        // Ticket routes share: the owner's token, a known id, the same profile.
        Ticket OwnTicket(string token, string id, out IResult failure)
        {
            failure = null;
            var profile = FindProfile(token);
            if (profile == null) { failure = Fail(401, "unauthorized"); return null; }
            if (!tickets.TryGetValue(id, out var ticket)) { failure = Fail(404, "unknown_ticket"); return null; }
            if (ticket.profileId != profile.id) { failure = Fail(401, "unauthorized"); return null; }
            return ticket;
        }

        public IResult PutTicket(string token, string id, MatchOptions options)
        {
            lock (gate)
            {
                Sweep();
                var profile = FindProfile(token);
                if (profile == null) { return Fail(401, "unauthorized"); }
                if (tickets.TryGetValue(id, out var existing))
                {
                    return existing.profileId == profile.id ? Json(Reply(existing)) : Fail(401, "unauthorized");
                }
                if (options == null || !options.Valid || options.protocol != OnlineProtocol.Version || options.rulesRevision != revision)
                {
                    return Fail(400, "invalid_options");
                }
                if (tickets.Values.Any(t => t.profileId == profile.id && (t.status == "Searching" || t.status == "Reserved")))
                {
                    return Fail(409, "already_searching");
                }
                if (Playing(profile.id)) { return Fail(409, "already_playing"); }
                var ticket = new Ticket { id = id, profileId = profile.id, options = options, arrival = arrivals++ };
                tickets[id] = ticket;
                Match();
                return Json(Reply(ticket));
            }
        }

        public IResult GetTicket(string token, string id)
        {
            lock (gate)
            {
                Sweep();
                var ticket = OwnTicket(token, id, out var failure);
                return ticket == null ? failure : Json(Reply(ticket));
            }
        }

        public IResult Confirm(string token, string id, ConfirmRequest request)
        {
            lock (gate)
            {
                Sweep();
                var ticket = OwnTicket(token, id, out var failure);
                if (ticket == null) { return failure; }
                if (request == null || request.race < 0 || request.race > 2) { return Fail(400, "invalid_request"); }
                if (ticket.status != "Reserved") { return Fail(409, "not_reserved"); }
                if (ticket.reservation.id != request.reservationId) { return Fail(400, "reservation_mismatch"); }
                ticket.confirmed = true; ticket.race = request.race;
                if (ticket.reservation.tickets.All(t => t.confirmed)) { StartRanked(ticket.reservation); }
                return Json(Reply(ticket));
            }
        }

        public IResult Cancel(string token, string id)
        {
            lock (gate)
            {
                Sweep();
                var ticket = OwnTicket(token, id, out var failure);
                if (ticket == null) { return failure; }
                if (ticket.status == "Reserved")
                {
                    foreach (var other in ticket.reservation.tickets) { if (other != ticket) { Requeue(other); } }
                    ticket.reservation = null; ticket.confirmed = false;
                }
                if (ticket.status == "Searching" || ticket.status == "Reserved") { ticket.status = "Cancelled"; }
                Match();
                return Json(Reply(ticket));
            }
        }

        static void Requeue(Ticket ticket)
        {
            ticket.status = "Searching"; ticket.reason = "player_left"; ticket.confirmed = false; ticket.reservation = null;
        }

        // Expires reservations past their time, then reserves full groups of waiting tickets.
        void Sweep()
        {
            var now = Now;
            foreach (var reservation in tickets.Values.Where(t => t.status == "Reserved" && t.reservation.deadline <= now)
                .Select(t => t.reservation).Distinct().ToList())
            {
                foreach (var ticket in reservation.tickets)
                {
                    if (ticket.confirmed) { Requeue(ticket); }
                    else { ticket.status = "Expired"; ticket.reservation = null; }
                }
            }
            Match();
        }

        void Match()
        {
            var groups = tickets.Values.Where(t => t.status == "Searching").OrderBy(t => t.arrival)
                .GroupBy(t => t.options.QueueKey).Select(g => g.ToList()).ToList();
            foreach (var waiting in groups)
            {
                int size = waiting[0].options.teamSize * 2;
                for (int first = 0; first + size <= waiting.Count; first += size)
                {
                    var reservation = new Reservation { id = Hex(16), deadline = Now + ReservationMilliseconds, tickets = waiting.GetRange(first, size) };
                    foreach (var ticket in reservation.tickets)
                    {
                        ticket.status = "Reserved"; ticket.reason = null; ticket.confirmed = false; ticket.reservation = reservation;
                    }
                }
            }
        }

        void StartRanked(Reservation reservation)
        {
            var options = reservation.tickets[0].options;
            var sim = NewSimulation();
            sim.ConfigureCompetition((GameMode)options.mode, (ArmyMode)options.armyMode, options.teamSize,
                (uint)RandomNumberGenerator.GetInt32(1, int.MaxValue), ranked: true);
            var room = OpenRoom(sim, options.QueueKey);
            foreach (var ticket in reservation.tickets) // seat order is arrival order
            {
                var profile = profiles[ticket.profileId];
                var player = sim.AddPlayer(profile.name);
                player.race = (Race)ticket.race;
                ticket.assignment = Sit(room, profile, player);
                ticket.status = "Matched";
            }
        }

        void Record(Room room)
        {
            var state = room.sim.State;
            if (!rankings.TryGetValue(room.queueKey, out var table)) { rankings[room.queueKey] = table = new Dictionary<string, LeaderboardEntry>(); }
            foreach (var seat in room.seats)
            {
                var player = state.players[seat.index];
                if (!table.TryGetValue(seat.profileId, out var entry))
                {
                    table[seat.profileId] = entry = new LeaderboardEntry { id = seat.profileId, name = profiles[seat.profileId].name, rating = 1000 };
                }
                entry.games++;
                entry.bestWave = Math.Max(entry.bestWave, player.completedWaves);
                if (state.winnerTeam < 0) { entry.draws++; }
                else if (player.teamId == state.winnerTeam) { entry.wins++; entry.rating += RatingStep; }
                else { entry.losses++; entry.rating -= RatingStep; }
            }
            state.resultRecorded = true;
        }

        public IResult Rankings(string token, IQueryCollection query)
        {
            int.TryParse(query["mode"], out var mode); int.TryParse(query["armyMode"], out var armyMode); int.TryParse(query["teamSize"], out var teamSize);
            lock (gate) // one season in memory: hall=true and hall=false read the same table
            {
                var key = new MatchOptions { mode = mode, armyMode = armyMode, teamSize = teamSize }.QueueKey;
                rankings.TryGetValue(key, out var table);
                var entries = (table?.Values ?? Enumerable.Empty<LeaderboardEntry>())
                    .OrderByDescending(e => e.rating).ThenByDescending(e => e.wins).ThenBy(e => e.name, StringComparer.Ordinal).ToArray();
                for (int i = 0; i < entries.Length; i++) { entries[i].rank = i + 1; }
                var profile = FindProfile(token);
                var me = profile != null && table != null && table.TryGetValue(profile.id, out var mine) ? mine : null;
                return Json(new LeaderboardReply { entries = entries, me = me });
            }
        }
    }
}

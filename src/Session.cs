/*
 * Runs the game's client side against one HTTP server. It loads, restores or creates a profile
 * whose bearer token is cached in a file per server and slot, and it runs matchmaking by creating
 * a ticket and polling it. It can also create or join rooms by code, then poll the room state and
 * post queued commands, or it runs a local simulation for solo play. Coroutines share the token
 * fields, the tracked request set and two generation counters. Leave ends any search or room,
 * aborts tracked requests, stops every coroutine and drops the server catalog, so each new action
 * starts from a clean state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;

namespace Torralia
{
    public sealed class GameSession : MonoBehaviour
    {
        /// <summary>
        /// Bearer token of the profile, kept apart from Profile (whose token field is nulled after
        /// creation); it is written to the credential file and sent on profile, matchmaking and
        /// ranking calls.
        /// </summary>
        private string profileToken;
        private string searchId;
        /// <summary>
        /// Bumped by EndCompetitionClient; ServiceRequest captures it before sending and skips its
        /// callback when it has changed meanwhile.
        /// </summary>
        private int generation;
        /// <summary>
        /// Serial of the newest leaderboard load; only the routine holding the current value may
        /// clear LoadingLeaderboard or set Leaderboard.
        /// </summary>
        private int leaderboardGeneration;
        /// <summary>
        /// Room options sent by the next CreateRoom or JoinRoom, set through SetPrivateOptions;
        /// teamSize starts at 1 so an unset body still names a valid-looking size.
        /// </summary>
        private int privateMode;
        private int privateArmyMode;
        private int privateTeamSize = 1;
        /// <summary>
        /// Mixed with the endpoint into the credential file name, so "--sf-profile-slot" lets
        /// separate profiles live side by side for the same server.
        /// </summary>
        private string profileSlot = "default";
        /// <summary>
        /// Body of the matchmaking ticket; its rulesRevision is overwritten with the server's value
        /// before the ticket is sent.
        /// </summary>
        private MatchOptions searchingOptions;
        /// <summary>
        /// Cached result of CredentialPath; JoinInvitation resets it to null when the endpoint
        /// changes so the name is hashed again.
        /// </summary>
        private string credentialPath;
        public ProfileReply Profile { get; private set; }
        public QueueReply Search { get; private set; }
        public bool Searching { get; private set; }
        public bool CancellingSearch { get; private set; }
        public bool RacePreconfirmed { get; private set; }
        public LeaderboardReply Leaderboard { get; private set; }
        public bool LoadingLeaderboard { get; private set; }
        public string PendingInvite { get; private set; }
        /// <summary>
        /// Matches the path form that Invitation.TryParse accepts; with no room joined RoomCode is
        /// "" and the link ends in "/invite/".
        /// </summary>
        public string InviteLink => endpoint + "/invite/" + RoomCode;

        [SerializeField] private MatchRules rules;
        /// <summary>
        /// Catalog received from the server; while non-null it overrides the serialized rules
        /// through Units, Spells, Enemies and Waves.
        /// </summary>
        private UnitSpec[] onlineUnits;
        private SpellSpec[] onlineSpells;
        private EnemySpec[] onlineEnemies;
        private WaveSpec[] onlineWaves;

        /// <summary>
        /// Room token; a non-empty value is what makes Online true, and it replaces profileToken as
        /// the bearer on room calls.
        /// </summary>
        private string token;
        /// <summary>
        /// Increases by one per Send and is reset to 0 by Leave, so the first command of a new
        /// session carries sequence 1.
        /// </summary>
        private int sequence;
        /// <summary>
        /// Unsimulated solo time; Update drains it in fixed 0.05 second steps.
        /// </summary>
        private float accumulator;
        /// <summary>
        /// Time of the last accepted room state; Send stops queuing commands when it is 10 seconds
        /// old or more.
        /// </summary>
        private float lastSnapshot;
        /// <summary>
        /// Non-null only during solo play; then Send applies commands to it directly and Update
        /// steps it.
        /// </summary>
        private MatchSimulation solo;
        /// <summary>
        /// Commands waiting for SendCommands; Send caps it at 30 entries.
        /// </summary>
        private readonly Queue<GameCommand> commands = new Queue<GameCommand>();
        /// <summary>
        /// Every in-flight request started by ServiceRequest or Request, so Leave can abort and
        /// dispose them; BestEffort requests are not tracked here.
        /// </summary>
        private readonly HashSet<UnityWebRequest> requests = new HashSet<UnityWebRequest>();

        [SerializeField] private string endpoint = "https://torralia.com";

        public string RoomCode { get; private set; } = "";
        public string Status { get; private set; } = "";
        public string ServerLabel { get; private set; } = "Kestrel";
        public MatchState State { get; private set; }
        public int Seat { get; private set; }
        public bool Connecting { get; private set; }

        /// <summary>
        /// Status code and body of a finished service call; failed calls are reported too, and Ok
        /// holds for 2xx codes only.
        /// </summary>
        private sealed class ServiceReply
        {
            public long code;
            public string text;
            public bool Ok => code >= 200 && code < 300;
        }

        /// <summary>
        /// Shared request body: profile creation fills only name, while room creation and joining
        /// also send the private options.
        /// </summary>
        [Serializable] private sealed class JoinData { public string name; public int mode; public int armyMode; public int teamSize = 1; }
        [Serializable] private sealed class ApiError { public string error; }
        /// <summary>
        /// JSON shape of the saved credential file, which holds nothing but the profile token.
        /// </summary>
        [Serializable] private sealed class Credential { public string token; }

        /// <summary>
        /// Collects a pending invite from the deep-link event, the launch URL and the command line.
        /// Flags are read in pairs, so a flag in last place with no value is ignored; a later value
        /// overwrites an earlier one, and a "--sf-invite" argument wins over the launch URL.
        /// </summary>
        private void InitializeCompetitionClient()
        {
            Application.deepLinkActivated += OnInvite;
            if (!string.IsNullOrEmpty(Application.absoluteURL))
            {
                PendingInvite = Application.absoluteURL;
            }
            var arguments = Environment.GetCommandLineArgs();
            for (var i = 0; i + 1 < arguments.Length; i += 1)
            {
                if (arguments[i] == "--sf-invite") { PendingInvite = arguments[i + 1]; }
                if (arguments[i] == "--sf-profile-slot") { profileSlot = arguments[i + 1]; }
            }
        }

        private void OnInvite(string url) { PendingInvite = url; }
        public void ClearInvite() { PendingInvite = null; }

        public void SetPrivateOptions(int mode, int armyMode, int teamSize)
        {
            privateMode = mode;
            privateArmyMode = armyMode;
            privateTeamSize = teamSize;
        }

        /// <summary>
        /// Returns true once joining has been started, not once it has succeeded. The credential
        /// file and profile belong to one endpoint, so switching server ends any session and
        /// forgets profile, token and cached path before the new endpoint takes effect;
        /// EnsureProfile then looks for a file for the new server.
        /// </summary>
        public bool JoinInvitation(string invitation, string name)
        {
            if (!Invitation.TryParse(invitation, endpoint, out var invitedServer, out var code))
            {
                Status = "Pozvánka není platná. Vlož odkaz nebo šestimístný kód.";
                return false;
            }
            if (endpoint != invitedServer)
            {
                Leave();
                Profile = null;
                profileToken = null;
                credentialPath = null;
                endpoint = invitedServer;
                ServerLabel = new Uri(invitedServer).IsLoopback ? "Lokální server" : new Uri(invitedServer).Host;
            }
            PendingInvite = null;
            JoinRoom(code, name);
            return true;
        }

        /// <summary>
        /// Unlike Request, it never touches Status and hands any finished reply, success or
        /// failure, to the callback with its code; callers test for a null reply because the
        /// callback is skipped when the generation has moved on. auth is sent as a bearer header
        /// only when non-empty.
        /// </summary>
        private IEnumerator ServiceRequest(string path, string method, string body, string auth, Action<ServiceReply> callback)
        {
            var epoch = generation;
            using var request = new UnityWebRequest(endpoint + path, method);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.timeout = 8;
            if (body != null)
            {
                request.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body));
                request.SetRequestHeader("Content-Type", "application/json");
            }
            if (!string.IsNullOrEmpty(auth)) { request.SetRequestHeader("Authorization", "Bearer " + auth); }
            requests.Add(request);
            yield return request.SendWebRequest();
            requests.Remove(request);
            if (epoch != generation) { yield break; } // Never update the UI from a canceled request.
            callback(new ServiceReply { code = request.responseCode, text = request.downloadHandler.text });
        }

        /// <summary>
        /// Hashes "endpoint:slot" with SHA-256 and keeps the first 16 hex characters (8 bytes) as
        /// the file name, giving "profile-" plus 16 hex digits plus ".json" under
        /// persistentDataPath; a different endpoint or slot yields a different file.
        /// </summary>
        private string CredentialPath()
        {
            if (credentialPath != null) { return credentialPath; }
            using var sha = SHA256.Create();
            var digest = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(endpoint + ":" + profileSlot));
            var slot = BitConverter.ToString(digest).Replace("-", "").Substring(0, 16);
            credentialPath = Path.Combine(Application.persistentDataPath, "profile-" + slot + ".json");
            return credentialPath;
        }

        /// <summary>
        /// Leaves Profile set on success and null on every failure, with Status explaining why. A
        /// token from memory or the saved file is checked with GET /profiles/me; a 401 means the
        /// server does not know it, and no replacement profile is made then. A new profile is
        /// created under name only when no token exists at all.
        /// </summary>
        private IEnumerator EnsureProfile(string name)
        {
            if (Profile != null) { yield break; }
            try
            {
                if (string.IsNullOrEmpty(profileToken) && File.Exists(CredentialPath()))
                {
                    var credential = JsonUtility.FromJson<Credential>(File.ReadAllText(CredentialPath()));
                    profileToken = credential?.token;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException)
            {
                Status = "Uložený profil se nepodařilo přečíst.";
                yield break;
            }
            ServiceReply reply = null;
            if (!string.IsNullOrEmpty(profileToken))
            {
                yield return ServiceRequest("/profiles/me", "GET", null, profileToken, r => reply = r);
                if (reply == null) { yield break; }
                if (reply.Ok)
                {
                    Profile = JsonUtility.FromJson<ProfileReply>(reply.text);
                    yield break;
                }
                Status = reply.code == 401
                    ? "Profil na tomto serveru není dostupný. Obnov jej kódem nebo vytvoř nový v profilu."
                    : "Server není dostupný. Zkus připojení znovu.";
                yield break;
            }

            yield return ServiceRequest("/profiles", "POST", JsonUtility.ToJson(new JoinData { name = name }), null, r => reply = r);
            if (reply == null || !reply.Ok) { Status = "Profil se nepodařilo vytvořit. Zkus to za chvíli."; yield break; }
            var created = JsonUtility.FromJson<ProfileReply>(reply.text);
            profileToken = created.token;
            // The token lives only in profileToken from here on, so the Profile object shown to
            // the game carries no credential.
            created.token = null;
            Profile = created;
            SaveCredential();
        }

        /// <summary>
        /// A failed write, or a failed permission change on macOS or Linux (raised as IOException
        /// by CredentialPermissions), only sets a status: the profile keeps working in memory and
        /// the player is told to copy the recovery code.
        /// </summary>
        private void SaveCredential()
        {
            try
            {
                Directory.CreateDirectory(Application.persistentDataPath);
                File.WriteAllText(CredentialPath(), JsonUtility.ToJson(new Credential { token = profileToken }));
                if (Application.platform == RuntimePlatform.OSXPlayer ||
                    Application.platform == RuntimePlatform.OSXEditor ||
                    Application.platform == RuntimePlatform.LinuxPlayer)
                {
                    // POSIX mode 0600: the bearer token is the local profile credential.
                    CredentialPermissions.Restrict(CredentialPath());
                }
            }
            catch (IOException)
            {
                Status = "Profil funguje, ale jeho uložení se nezdařilo. Zkopíruj si obnovovací kód.";
            }
        }

        /// <summary>
        /// The recovery code is the bearer token itself, so it is copied to the clipboard and the
        /// status tells the player to keep it private.
        /// </summary>
        public void CopyRecoveryCode()
        {
            if (string.IsNullOrEmpty(profileToken)) { return; }
            GUIUtility.systemCopyBuffer = profileToken;
            Status = "Obnovovací kód je ve schránce. Uchovej ho v soukromí.";
        }

        /// <summary>
        /// Ignored while a search, room or connection is active; surrounding whitespace of the
        /// pasted code is trimmed.
        /// </summary>
        public void RestoreProfile(string recoveryCode)
        {
            if (Searching || Online || Connecting) { return; }
            StartCoroutine(RestoreProfileRoutine(recoveryCode.Trim()));
        }

        /// <summary>
        /// Does nothing while connecting, when a profile is already loaded, or when this server and
        /// slot have no credential file.
        /// </summary>
        public void LoadSavedProfile()
        {
            if (Connecting || Profile != null || !File.Exists(CredentialPath()))
            {
                return;
            }
            StartCoroutine(LoadSavedProfileRoutine());
        }

        private IEnumerator LoadSavedProfileRoutine()
        {
            Connecting = true;
            yield return EnsureProfile("Velitel");
            Connecting = false;
        }

        /// <summary>
        /// The code is checked against GET /profiles/me before anything changes; only on success
        /// does it replace the current token and overwrite the credential file.
        /// </summary>
        private IEnumerator RestoreProfileRoutine(string code)
        {
            Connecting = true;
            ServiceReply reply = null;
            yield return ServiceRequest("/profiles/me", "GET", null, code, r => reply = r);
            Connecting = false;
            if (reply == null || !reply.Ok)
            {
                Status = "Obnovovací kód neplatí nebo server není dostupný.";
                yield break;
            }
            Profile = JsonUtility.FromJson<ProfileReply>(reply.text);
            profileToken = code;
            SaveCredential();
            Status = "Profil obnoven: " + Profile.name;
        }

        /// <summary>
        /// Unlike EnsureProfile it replaces a loaded profile; on failure the previous token,
        /// profile and file stay as they were.
        /// </summary>
        public void CreateNewProfile(string name)
        {
            if (Searching || Online || Connecting) { return; }
            StartCoroutine(CreateProfileRoutine(name));
        }

        private IEnumerator CreateProfileRoutine(string name)
        {
            Connecting = true;
            ServiceReply reply = null;
            yield return ServiceRequest("/profiles", "POST", JsonUtility.ToJson(new JoinData { name = name }), null, r => reply = r);
            Connecting = false;
            if (reply == null || !reply.Ok)
            {
                Status = "Nový profil se nepodařilo vytvořit. Původní zůstává uložený.";
                yield break;
            }
            var created = JsonUtility.FromJson<ProfileReply>(reply.text);
            profileToken = created.token;
            created.token = null;
            Profile = created;
            SaveCredential();
        }

        /// <summary>
        /// Leave ends any room or solo game first. The new GUID, written as 32 hex digits without
        /// dashes, names the ticket, so retries, polls, confirmation and cancellation all address
        /// the same ticket.
        /// </summary>
        public void BeginSearch(string name, MatchOptions options)
        {
            if (Searching || Connecting) { return; }
            Leave();
            Searching = Connecting = true;
            searchingOptions = options;
            searchId = Guid.NewGuid().ToString("N");
            Status = "Připravuji hledání soupeřů…";
            StartCoroutine(SearchRoutine(name));
        }

        /// <summary>
        /// Runs in order: ensure a profile, fetch queue options and catalog, reject a protocol
        /// mismatch or invalid catalog, adopt the catalog, create the ticket, then poll once a
        /// second. Each exit before the ticket exists clears Searching and Connecting.
        /// </summary>
        private IEnumerator SearchRoutine(string name)
        {
            yield return EnsureProfile(name);
            if (Profile == null) { Searching = Connecting = false; yield break; }

            ServiceReply options = null, catalogReply = null;
            yield return ServiceRequest("/matchmaking/options", "GET", null, null, r => options = r);
            yield return ServiceRequest("/catalog", "GET", null, null, r => catalogReply = r);
            if (options == null || !options.Ok || catalogReply == null || !catalogReply.Ok)
            {
                Status = "Server není dostupný. Zkus hledání znovu.";
                Searching = Connecting = false;
                yield break;
            }
            var queueOptions = JsonUtility.FromJson<QueueOptionsReply>(options.text);
            var snapshot = JsonUtility.FromJson<CatalogSnapshot>(catalogReply.text);
            if (queueOptions.protocol != OnlineProtocol.Version || snapshot.protocol != OnlineProtocol.Version)
            {
                Status = "Server vyžaduje jinou verzi hry."; Searching = Connecting = false; yield break;
            }
            var validCatalog = true;
            try
            {
                FactionCatalog.Validate(snapshot.units, snapshot.spells);
                WaveCatalog.Validate(snapshot.enemies, snapshot.waves, snapshot.spells);
            }
            catch (ArgumentException) { validCatalog = false; }
            if (!validCatalog)
            {
                Status = "Server poskytl neplatný katalog."; Searching = Connecting = false; yield break;
            }
            onlineUnits = snapshot.units;
            onlineSpells = snapshot.spells;
            onlineEnemies = snapshot.enemies;
            onlineWaves = snapshot.waves;
            // The ticket must carry the server's rules revision, not the one the caller passed.
            searchingOptions.rulesRevision = queueOptions.rulesRevision;

            ServiceReply created = null;
            // Up to three PUTs to the same ticket, 2 seconds apart. A 4xx other than 429 stops at
            // once; for example 503, 429 or a lost connection on every try gives three attempts,
            // each followed by a wait, while a 409 ends after the first.
            for (var attempt = 0; attempt < 3 && (created == null || !created.Ok); attempt += 1)
            {
                yield return ServiceRequest("/matchmaking/tickets/" + searchId, "PUT",
                    JsonUtility.ToJson(searchingOptions), profileToken, r => created = r);
                if (created != null && created.code >= 400 && created.code < 500 && created.code != 429) { break; }
                if (created == null || !created.Ok) { yield return new WaitForSecondsRealtime(2f); }
            }
            Connecting = false;
            if (created == null || !created.Ok)
            {
                Status = FriendlyError(created);
                // Sent without waiting, since the server may have created the ticket even though
                // no success reply arrived.
                BestEffort("/matchmaking/tickets/" + searchId + "/cancel", profileToken);
                Searching = false;
                yield break;
            }
            HandleSearchReply(created);

            // Loops until HandleSearchReply clears Searching (matched, cancelled or expired) or a
            // 401 or 404 shows the ticket is gone; any other failure waits 3 more seconds, about 4
            // between polls, and keeps the same ticket.
            while (Searching)
            {
                yield return new WaitForSecondsRealtime(1f);
                ServiceReply polled = null;
                yield return ServiceRequest("/matchmaking/tickets/" + searchId, "GET", null, profileToken, r => polled = r);
                if (polled != null && polled.Ok)
                {
                    HandleSearchReply(polled);
                }
                else if (polled != null && (polled.code == 401 || polled.code == 404))
                {
                    Searching = false;
                    Status = "Hledání již není dostupné. Můžeš spustit nové.";
                }
                else
                {
                    Status = "Spojení vypadlo, obnovuji stejné hledání…";
                    yield return new WaitForSecondsRealtime(3f);
                }
            }
        }

        /// <summary>
        /// Maps a failed reply to a player message: no reply or code 0 means unreachable, 429 and
        /// 503 mean busy, and the error body is parsed only to spot "already_playing" and
        /// "already_searching"; anything unreadable falls through to the generic message.
        /// </summary>
        private static string FriendlyError(ServiceReply reply)
        {
            if (reply == null || reply.code == 0) { return "Server není dostupný. Zkus to za chvíli."; }
            if (reply.code == 429 || reply.code == 503) { return "Server je vytížený. Zkus to za chvíli."; }
            ApiError apiError = null;
            try { apiError = JsonUtility.FromJson<ApiError>(reply.text); } catch (ArgumentException) { }
            if (apiError?.error == "already_playing")
            {
                return "Tento profil už hraje zápas. Vrať se do původního okna.";
            }
            if (apiError?.error == "already_searching")
            {
                return "Tento profil už hledá soupeře. Ukonči původní hledání.";
            }
            return "Požadavek nelze dokončit. Zkontroluj verzi hry a zkus to znovu.";
        }

        /// <summary>
        /// Replies that arrive after Searching is cleared are ignored, so a late poll, confirm or
        /// cancel reply cannot undo a match. Search is replaced by every accepted reply; "Matched"
        /// hands its assignment to AdoptRoom, and "Cancelled" or "Expired" end the search.
        /// </summary>
        private void HandleSearchReply(ServiceReply response)
        {
            if (!Searching || !response.Ok) { return; }
            Search = JsonUtility.FromJson<QueueReply>(response.text);
            if (Search.status == "Matched")
            {
                Searching = Connecting = CancellingSearch = false;
                RacePreconfirmed = true;
                AdoptRoom(Search.assignment);
            }
            else if (Search.status == "Cancelled" || Search.status == "Expired")
            {
                Searching = Connecting = CancellingSearch = false;
                Status = Search.status == "Cancelled" ? "Hledání zrušeno." : "Čas hledání nebo potvrzení vypršel.";
            }
            else
            {
                Status = Search.status == "Reserved" ? "Soupeři nalezeni. Potvrď vstup do zápasu."
                    : Search.reason == "player_left" ? "Někdo se nepřipojil, hledáme dál…"
                    : "Hledáme soupeře…";
            }
        }

        /// <summary>
        /// Allowed only while the ticket is "Reserved" and no cancel is running. The reservation id
        /// is captured now, so the confirmation names this reservation even if a later poll
        /// replaces Search.
        /// </summary>
        public void ConfirmSearch(int race)
        {
            if (!Searching || Search == null || Search.status != "Reserved" || CancellingSearch) { return; }
            StartCoroutine(ConfirmSearchRoutine(race, Search.reservationId));
        }

        private IEnumerator ConfirmSearchRoutine(int race, string reservation)
        {
            ServiceReply reply = null;
            yield return ServiceRequest("/matchmaking/tickets/" + searchId + "/confirm", "POST",
                JsonUtility.ToJson(new ConfirmRequest { reservationId = reservation, race = race }), profileToken,
                r => reply = r);
            // A failed confirmation leaves the search running, and the next poll shows the real
            // outcome.
            if (reply != null && reply.Ok) { HandleSearchReply(reply); }
            else { Status = "Potvrzení se nepodařilo. Ověřujeme stav zápasu…"; }
        }

        /// <summary>
        /// CancellingSearch blocks a second cancel and also blocks ConfirmSearch until the attempt
        /// ends.
        /// </summary>
        public void CancelSearch()
        {
            if (!Searching || CancellingSearch) { return; }
            CancellingSearch = true;
            StartCoroutine(CancelSearchRoutine());
        }

        private IEnumerator CancelSearchRoutine()
        {
            // Without a token no ticket request could have carried credentials, so the search is
            // ended locally.
            if (string.IsNullOrEmpty(profileToken))
            {
                Leave();
                Status = "Hledání zrušeno.";
                yield break;
            }
            ServiceReply reply = null;
            // Up to three cancel calls 2 seconds apart while still searching; a successful reply
            // goes through HandleSearchReply, which ends the search when the status is
            // "Cancelled". If none succeed, the flag is cleared so the player can try again while
            // polling goes on.
            for (var attempt = 0; attempt < 3 && Searching; attempt += 1)
            {
                yield return ServiceRequest("/matchmaking/tickets/" + searchId + "/cancel", "POST",
                    "{}", profileToken, r => reply = r);
                if (reply != null && reply.Ok)
                {
                    HandleSearchReply(reply);
                    yield break;
                }
                yield return new WaitForSecondsRealtime(2f);
            }
            CancellingSearch = false;
            Status = "Zrušení zatím není potvrzené. Ověřujeme stav hledání…";
        }

        /// <summary>
        /// Rejects a missing assignment, another protocol version or an empty token. Storing the
        /// token makes Online true, and lastSnapshot is reset so Send accepts commands at once;
        /// Poll and SendCommands then run until the token is cleared.
        /// </summary>
        private void AdoptRoom(JoinReply joined)
        {
            if (joined == null || joined.protocol != OnlineProtocol.Version || string.IsNullOrEmpty(joined.token))
            {
                Status = "Server vrátil neplatné připojení."; return;
            }
            RoomCode = joined.code;
            token = joined.token;
            Seat = joined.seat;
            Status = "Připojeno";
            lastSnapshot = Time.realtimeSinceStartup;
            Debug.Log("TORRALIA_JOINED code=" + RoomCode + " seat=" + Seat);
            StartCoroutine(Poll());
            StartCoroutine(SendCommands());
        }

        /// <summary>
        /// Ignored while a load is running; the previous table is cleared so the caller sees an
        /// empty board until the new reply arrives.
        /// </summary>
        public void LoadLeaderboard(MatchOptions options, bool hall)
        {
            if (LoadingLeaderboard) { return; }
            LoadingLeaderboard = true;
            Leaderboard = null;
            var serial = ++leaderboardGeneration;
            StartCoroutine(LeaderboardRoutine(options, hall, serial));
        }

        /// <summary>
        /// A saved profile is loaded first when one exists, so the ranking request can carry its
        /// token; without one, profileToken is empty and the request goes out without an
        /// Authorization header.
        /// </summary>
        private IEnumerator LeaderboardRoutine(MatchOptions options, bool hall, int serial)
        {
            if (Profile == null && File.Exists(CredentialPath()))
            {
                yield return EnsureProfile("Velitel");
            }
            ServiceReply reply = null;
            // For example mode 1, armyMode 0, teamSize 2 and hall true give
            // "/rankings?mode=1&armyMode=0&teamSize=2&hall=true".
            var query = "/rankings?mode=" + options.mode + "&armyMode=" + options.armyMode + "&teamSize=" + options.teamSize + "&hall=" + (hall ? "true" : "false");
            yield return ServiceRequest(query, "GET", null, profileToken, r => reply = r);
            if (serial != leaderboardGeneration) { yield break; } // An older options request finished late.
            LoadingLeaderboard = false;
            if (reply != null && reply.Ok) { Leaderboard = JsonUtility.FromJson<LeaderboardReply>(reply.text); }
            else { Status = "Žebříček není dostupný. Zkus obnovit stránku."; }
        }

        /// <summary>
        /// Fire-and-forget POST without a body. It is not added to requests, so Leave does not
        /// abort it, and it disposes itself when it completes; nothing is sent without a token.
        /// </summary>
        private void BestEffort(string path, string auth)
        {
            if (string.IsNullOrEmpty(auth)) { return; }
            var request = new UnityWebRequest(endpoint + path, "POST");
            request.downloadHandler = new DownloadHandlerBuffer();
            request.timeout = 8;
            request.SetRequestHeader("Authorization", "Bearer " + auth);
            request.SendWebRequest().completed += _ => request.Dispose();
        }

        /// <summary>
        /// Must run before Leave clears token and RoomCode, because the leave and cancel calls are
        /// built from them. Bumping both generation counters keeps any reply still pending from
        /// updating the session.
        /// </summary>
        private void EndCompetitionClient()
        {
            if (Searching && !string.IsNullOrEmpty(searchId))
            {
                BestEffort("/matchmaking/tickets/" + searchId + "/cancel", profileToken);
            }
            if (Online) { BestEffort("/rooms/" + RoomCode + "/leave", token); }
            generation++;
            leaderboardGeneration++;
            Searching = CancellingSearch = RacePreconfirmed = LoadingLeaderboard = false;
            Search = null;
            searchId = null;
        }

        /// <summary>
        /// The first "--sf-server" argument that follows a flag decides the endpoint; an invalid
        /// value disables the component and throws, so the client never falls back to the default
        /// server.
        /// </summary>
        private void Awake()
        {
            InitializeCompetitionClient();
            var arguments = Environment.GetCommandLineArgs();
            for (var i = 0; i + 1 < arguments.Length; i += 1)
            {
                if (arguments[i] != "--sf-server") { continue; }
                if (!ServerEndpoint.TryNormalize(arguments[i + 1], out var custom))
                { enabled = false; throw new ArgumentException("Neplatný --sf-server: použij HTTPS nebo HTTP na loopbacku."); }
                endpoint = custom;
                ServerLabel = new Uri(endpoint).IsLoopback ? "Lokální server" : new Uri(endpoint).Host;
                break;
            }
        }

        public bool Online => !string.IsNullOrEmpty(token);
        /// <summary>
        /// The server catalog while one is held, otherwise the serialized rules.
        /// </summary>
        public UnitSpec[] Units => onlineUnits ?? rules.Units;
        public SpellSpec[] Spells => onlineSpells ?? rules.Spells;
        public EnemySpec[] Enemies => onlineEnemies ?? rules.Enemies;
        public WaveSpec[] Waves => onlineWaves ?? rules.Waves;

        public void Configure(MatchRules value)
        {
            rules = value;
        }

        /// <summary>
        /// Builds the solo game from the serialized rules, since Leave has just dropped any online
        /// catalog. The single player sits in seat 0, and the "start" command is applied before the
        /// first state is exposed.
        /// </summary>
        public void StartSolo()
        {
            Leave();
            solo = new MatchSimulation(rules.Units, rules.Spells, rules.Enemies, rules.Waves);
            solo.AddPlayer("Velitel");
            Seat = 0;
            solo.Apply(new GameCommand { action = "start" });
            State = solo.State;
            Status = "Sólo výprava";
        }

        public void CreateRoom(string name)
        {
            Begin("/rooms", name);
        }

        /// <summary>
        /// The code is trimmed, uppercased and escaped; " ab12cd " becomes "/rooms/AB12CD/join".
        /// </summary>
        public void JoinRoom(string code, string name)
        {
            Begin("/rooms/" + Uri.EscapeDataString(code.Trim().ToUpperInvariant()) + "/join", name);
        }

        /// <summary>
        /// Leave runs first, so only one connection, search or solo game exists at a time.
        /// </summary>
        private void Begin(string path, string name)
        {
            Leave();
            Connecting = true;
            Status = "Připojuji k serveru…";
            StartCoroutine(Connect(path, name));
        }

        /// <summary>
        /// Requires a profile and a catalog that passes the protocol check and both validators
        /// before posting to create or join a room. Request reports HTTP failures in Status itself,
        /// so those exits only clear Connecting, and every exit path leaves Connecting false.
        /// </summary>
        private IEnumerator Connect(string path, string name)
        {
            yield return EnsureProfile(name);
            if (Profile == null) { Connecting = false; yield break; }

            string catalogText = null;
            yield return Request("/catalog", "GET", null, text => catalogText = text);
            if (catalogText == null) { Connecting = false; yield break; }
            var refreshed = JsonUtility.FromJson<CatalogSnapshot>(catalogText);
            if (refreshed == null || refreshed.protocol != OnlineProtocol.Version || refreshed.units == null || refreshed.spells == null)
            {
                Connecting = false; Status = "Nekompatibilní katalog serveru."; yield break;
            }
            try { FactionCatalog.Validate(refreshed.units, refreshed.spells); WaveCatalog.Validate(refreshed.enemies, refreshed.waves, refreshed.spells); }
            catch (ArgumentException) { Connecting = false; Status = "Neplatný katalog serveru."; yield break; }
            onlineUnits = refreshed.units;
            onlineSpells = refreshed.spells;
            onlineEnemies = refreshed.enemies;
            onlineWaves = refreshed.waves;

            string result = null;
            yield return Request(path, "POST", JsonUtility.ToJson(new JoinData { name = name, mode = privateMode, armyMode = privateArmyMode, teamSize = privateTeamSize }), text => result = text);
            Connecting = false;
            if (result == null) { yield break; }

            var joined = JsonUtility.FromJson<JoinReply>(result);
            if (joined == null || joined.protocol != OnlineProtocol.Version || string.IsNullOrEmpty(joined.token))
            {
                Status = "Nekompatibilní odpověď serveru.";
                yield break;
            }
            AdoptRoom(joined);
        }

        /// <summary>
        /// Requests the room state again 75 ms after each response ends. A state is kept only when
        /// its player list includes this seat; failures set Status through Request and polling goes
        /// on.
        /// </summary>
        private IEnumerator Poll()
        {
            while (Online)
            {
                yield return Request("/rooms/" + RoomCode + "/state", "GET", null, text =>
                {
                    var state = JsonUtility.FromJson<MatchState>(text);
                    if (state != null && state.players != null && Seat < state.players.Count)
                    {
                        State = state;
                        lastSnapshot = Time.realtimeSinceStartup;
                        Status = "Online · " + ServerLabel;
                    }
                });
                yield return new WaitForSecondsRealtime(0.075f);
            }
        }

        /// <summary>
        /// Sends one command at a time in queue order, trying each up to three times 0.5 seconds
        /// apart; after the third failure the command is dropped and the next one is sent. With
        /// nothing queued it checks again every frame.
        /// </summary>
        private IEnumerator SendCommands()
        {
            while (Online)
            {
                if (commands.Count > 0)
                {
                    var command = commands.Dequeue();
                    var delivered = false;
                    for (var attempt = 0; attempt < 3 && !delivered; attempt++)
                    {
                        yield return Request("/rooms/" + RoomCode + "/command", "POST", JsonUtility.ToJson(command), _ =>
                        {
                            delivered = true;
                        });
                        if (!delivered) { yield return new WaitForSecondsRealtime(0.5f); }
                    }
                }
                else
                {
                    yield return null;
                }
            }
        }

        /// <summary>
        /// Calls success only when the transfer succeeds and otherwise writes a status from the
        /// code: 409 for a full or running room, 404 for an unknown room, anything else shown with
        /// its number. The bearer is the room token when Online, otherwise the profile token once a
        /// profile is loaded; unlike ServiceRequest there is no generation check.
        /// </summary>
        private IEnumerator Request(string path, string method, string body, Action<string> success)
        {
            using var request = new UnityWebRequest(endpoint + path, method);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.timeout = 8;
            if (body != null)
            {
                request.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body));
                request.SetRequestHeader("Content-Type", "application/json");
            }
            if (Online || Profile != null)
            {
                request.SetRequestHeader("Authorization", "Bearer " + (Online ? token : profileToken));
            }
            requests.Add(request);
            yield return request.SendWebRequest();
            requests.Remove(request);

            if (request.result == UnityWebRequest.Result.Success)
            {
                success(request.downloadHandler.text);
            }
            else
            {
                Status = request.responseCode == 409
                    ? "Místnost už hraje nebo je plná."
                    : request.responseCode == 404
                        ? "Místnost neexistuje."
                        : "Spojení přerušeno, obnovuji… (" + request.responseCode + ")";
            }
        }

        /// <summary>
        /// Stamps the seat and the next sequence number. Solo commands apply at once; online ones
        /// are queued only while fewer than 30 wait and a state arrived within the last 10 seconds,
        /// otherwise they are dropped without notice.
        /// </summary>
        public void Send(GameCommand command)
        {
            command.seat = Seat;
            command.sequence = ++sequence;
            if (solo != null)
            {
                solo.Apply(command);
            }
            else if (Online && commands.Count < 30 && Time.realtimeSinceStartup - lastSnapshot < 10f)
            {
                commands.Enqueue(command);
            }
        }

        /// <summary>
        /// Steps the solo game at a fixed 50 ms. Frame time is capped at 0.25 seconds, so one frame
        /// runs at most five steps; a 0.12 second frame runs two steps and carries about 0.02
        /// seconds over.
        /// </summary>
        private void Update()
        {
            if (solo == null) { return; }
            accumulator += Mathf.Min(Time.unscaledDeltaTime, 0.25f);
            while (accumulator >= 0.05f)
            {
                solo.Step();
                accumulator -= 0.05f;
            }
        }

        /// <summary>
        /// EndCompetitionClient runs first while token and searchId are still set. Tracked requests
        /// are aborted, then their coroutines are stopped, and the requests are disposed here
        /// explicitly before the set is cleared.
        /// </summary>
        public void Leave()
        {
            EndCompetitionClient();
            foreach (var request in requests) { request.Abort(); }
            StopAllCoroutines();
            foreach (var request in requests) { request.Dispose(); }
            requests.Clear();
            token = null;
            onlineUnits = null;
            onlineSpells = null;
            onlineEnemies = null;
            onlineWaves = null;
            solo = null;
            State = null;
            RoomCode = "";
            Connecting = false;
            commands.Clear();
            sequence = 0;
            accumulator = 0;
        }

        /// <summary>
        /// Unsubscribes from the static deep-link event before ending the session.
        /// </summary>
        private void OnDestroy()
        {
            Application.deepLinkActivated -= OnInvite;
            Leave();
        }
    }
}

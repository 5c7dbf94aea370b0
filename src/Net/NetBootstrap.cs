/*
 * Runs a networked co-op session for up to four players. It can start a direct-address host or
 * client over UnityTransport, a solo host over a local-only transport, or a code-based session
 * brokered by Unity Relay over WebSockets, and it approves each connection against the seat limit.
 * When the server starts it spawns the day cycle, the base, the vehicle and any bot crew, seats
 * the humans and scatters boosters for day one. Every entry point shares the session flags and
 * messages, Leave resets them, and a counter of connection attempts lets an awaited relay start
 * notice that it has been superseded.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using GarteTo.Gameplay;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using UnityEngine;

namespace GarteTo.Net
{
    // Lobby / host control panel + spawn on match start.
    public sealed class NetBootstrap : MonoBehaviour
    {
        /// <summary>
        /// MaxPlayers is the seat cap that Approve enforces, and MaxPlayers minus the host is the
        /// size of the relay allocation.
        /// </summary>
        public const int MaxPlayers = 4;

        /// <summary>
        /// Awake sets it, and OnDestroy clears it only while it still points at this object.
        /// </summary>
        public static NetBootstrap Instance { get; private set; }

        // Statics survive domain reload: reset on enter-play so a new session cannot act
        // on a destroyed instance.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Instance = null;

        /// <summary>
        /// Must be assigned: Awake dereferences it and casts its configured transport to
        /// UnityTransport.
        /// </summary>
        [SerializeField] private NetworkManager networkManager;

        /// <summary>
        /// Serves both as the human player prefab that Awake checks against and as the object
        /// instantiated for bots.
        /// </summary>
        [SerializeField] private GameObject crewPrefab;
        [SerializeField] private GameObject vehiclePrefab;
        /// <summary>
        /// If this is null, ServerSpawnLoot returns null. A null boosterPrefab likewise stops
        /// boosters from spawning.
        /// </summary>
        [SerializeField] private GameObject cratePrefab;
        [SerializeField] private GameObject boosterPrefab;
        [SerializeField] private GameObject cyclePrefab;
        /// <summary>
        /// Base prefabs may be left null; the static Spawn helper then skips them.
        /// </summary>
        [SerializeField] private GameObject wallPrefab;
        [SerializeField] private GameObject cannonTowerPrefab;
        [SerializeField] private GameObject machineGunTowerPrefab;
        [SerializeField] private GameObject lampPrefab;
        [SerializeField] private GameObject porterPrefab;
        /// <summary>
        /// Optional. Without it the vehicle starts at BaseLayout.Pad.
        /// </summary>
        [SerializeField] private Transform vehicleSpawn;

        /// <summary>
        /// boosterCount, boosterAreaRadius and worldSeed are read only by ServerPrepareDay.
        /// </summary>
        [SerializeField] private int boosterCount = 16;
        [SerializeField] private float boosterAreaRadius = 150f;
        [SerializeField] private int worldSeed = 1337;

        /// <summary>
        /// Every relay start, Leave and OnDestroy increments this. An awaited relay step whose
        /// captured value no longer matches drops its result.
        /// </summary>
        private int _connectionAttempt;
        /// <summary>
        /// Cached in Awake because HostSolo swaps NetworkConfig.NetworkTransport, and
        /// SelectNetworkTransport puts this one back.
        /// </summary>
        private UnityTransport _networkTransport;
        /// <summary>
        /// Added to the NetworkManager's object on the first solo host and reused after that.
        /// </summary>
        private LocalOnlyTransport _soloTransport;

        // Host lobby editing: desired bot stations (the human sits where they are).
        // The collector defaults ON: the booster feature has to be reachable by default.
        public readonly bool[] BotStations = { false, true, true, true };

        /// <summary>
        /// Address is the last direct-join target. A -garteto-port switch can replace the default
        /// Port.
        /// </summary>
        public string Address { get; set; } = "127.0.0.1";
        public ushort Port { get; set; } = 7777;
        public string LastMessage { get; private set; } = "";
        public string JoinCode { get; private set; } = "";

        public NetworkManager Network => networkManager;
        public bool IsRunning => networkManager != null && networkManager.IsListening;
        public bool Connecting { get; private set; }
        public bool ViaRelay { get; private set; }
        /// <summary>
        /// Relay needs a linked cloud project id; StartRelayAsync refuses to run without one.
        /// </summary>
        public bool CloudConfigured => !string.IsNullOrWhiteSpace(Application.cloudProjectId);
        public bool IsSolo { get; private set; }
        /// <summary>
        /// In the browser, Host falls back to solo and Join is refused, so relay codes are the only
        /// way to join.
        /// </summary>
        public static bool BrowserPlayer => Application.platform == RuntimePlatform.WebGLPlayer;
        /// <summary>
        /// A value of zero or less keeps the cycle prefab's own day length.
        /// </summary>
        public float DaySecondsOverride { get; set; }
        /// <summary>
        /// Read once by ApplyStartPhase at server start; a null or empty value leaves the normal
        /// opening.
        /// </summary>
        public string StartPhase { get; set; }
        public bool LegacyUpgrades { get; set; }

        private UnityTransport Transport => _networkTransport;

        private void Awake()
        {
            Instance = this;
            // The cast throws if the configured transport is not a UnityTransport.
            _networkTransport = (UnityTransport)networkManager.NetworkConfig.NetworkTransport;
            // This only logs a warning; startup continues with the mismatched prefab.
            if (networkManager.NetworkConfig.PlayerPrefab != crewPrefab)
                Debug.LogWarning("[GarteTo] PlayerPrefab в NetworkManager не совпадает с crewPrefab " +
                                 "— пересоберите прототип (GarteTo → Prototype → Rebuild).");
            // Approval is forced on so that every connection request goes through Approve.
            networkManager.NetworkConfig.ConnectionApproval = true;
            networkManager.ConnectionApprovalCallback = Approve;
            networkManager.OnServerStarted += OnServerStarted;
            networkManager.OnClientDisconnectCallback += OnClientDisconnected;
        }

        private void Start() => ApplyCommandLine();

        private void OnDestroy()
        {
            // Leaving mid-relay-connect must not flip Connecting on the next session.
            _connectionAttempt++;
            if (Instance == this) Instance = null;
            if (networkManager == null) return;
            networkManager.OnServerStarted -= OnServerStarted;
            networkManager.OnClientDisconnectCallback -= OnClientDisconnected;
        }

        // -------- Session control --------
        public bool Host()
        {
            // Browsers cannot listen for direct connections, so Host turns into a solo session
            // there.
            if (BrowserPlayer) return HostSolo();
            // Connecting is checked too, so a relay start still in flight blocks a second session.
            if (IsRunning || Connecting) return false;
            SelectNetworkTransport();
            ViaRelay = false;
            JoinCode = "";
            Transport.SetConnectionData("127.0.0.1", Port, "0.0.0.0");
            var ok = networkManager.StartHost();
            LastMessage = ok ? $"Хост на порту {Port}" : "Не удалось запустить хост (порт занят?)";
            return ok;
        }

        public bool Join(string address)
        {
            if (IsRunning || Connecting) return false;
            if (BrowserPlayer)
            {
                LastMessage = "В браузере входите по коду интернет-комнаты.";
                return false;
            }
            SelectNetworkTransport();
            ViaRelay = false;
            JoinCode = "";
            // A blank address falls back to loopback; any other address is trimmed and remembered
            // in Address.
            Address = string.IsNullOrWhiteSpace(address) ? "127.0.0.1" : address.Trim();
            Transport.SetConnectionData(Address, Port);
            var ok = networkManager.StartClient();
            LastMessage = ok ? $"Подключение к {Address}:{Port}…" : "Не удалось начать подключение";
            return ok;
        }

        public bool HostSolo()
        {
            if (IsRunning || Connecting) return false;
            if (_soloTransport == null)
                _soloTransport = networkManager.gameObject.AddComponent<LocalOnlyTransport>();
            // The local-only transport replaces UnityTransport until SelectNetworkTransport
            // restores it.
            networkManager.NetworkConfig.NetworkTransport = _soloTransport;
            IsSolo = true;
            ViaRelay = false;
            JoinCode = "";
            var ok = networkManager.StartHost();
            LastMessage = ok ? "Соло с ботами" : "Не удалось начать соло";
            return ok;
        }

        private void SelectNetworkTransport()
        {
            IsSolo = false;
            networkManager.NetworkConfig.NetworkTransport = _networkTransport;
            // Clears WebSockets left on by an earlier relay attempt. The relay path turns it back
            // on right after calling this.
            Transport.UseWebSockets = false;
        }

        public void Leave()
        {
            // The increment invalidates any relay start in flight before the flags are cleared.
            _connectionAttempt++;
            Connecting = false;
            ViaRelay = false;
            IsSolo = false;
            JoinCode = "";
            if (networkManager.IsListening) networkManager.Shutdown();
            LastMessage = "Сессия завершена";
        }

        // -------- Relay: code-based sessions over the Unity relay server --------
        // UTP client/host mechanics are untouched; Relay only brokers the connection.
        public Task<bool> HostRelayAsync() => StartRelayAsync(null);
        /// <summary>
        /// The code is trimmed and uppercased, so " ab12cd " becomes "AB12CD". A null code becomes
        /// "" so that it fails the length check, because null here means host.
        /// </summary>
        public Task<bool> JoinRelayAsync(string code) => StartRelayAsync(code == null ? "" : code.Trim().ToUpperInvariant());

        private async Task<bool> StartRelayAsync(string code)
        {
            if (IsRunning || Connecting) return false;
            if (!CloudConfigured)
            {
                LastMessage = "Relay пока не настроен: свяжите проект с Unity Cloud в Project Settings → Services.";
                return false;
            }
            // A code between 6 and 12 characters long passes; an empty string fails.
            if (code != null && (code.Length < 6 || code.Length > 12))
            {
                LastMessage = "Введите код комнаты (6–12 символов).";
                return false;
            }

            // Stale completions discard themselves on identity mismatch.
            var attempt = ++_connectionAttempt;
            Connecting = true;
            JoinCode = "";
            LastMessage = code == null ? "Создаём интернет-комнату…" : "Подключаемся к комнате…";
            try
            {
                SelectNetworkTransport();
                Transport.UseWebSockets = true;
                if (UnityServices.State != ServicesInitializationState.Initialized)
                {
                    // Each process gets its own profile so several instances on one machine sign
                    // in as separate anonymous players.
                    var profile = "garteto_" + System.Diagnostics.Process.GetCurrentProcess().Id;
                    await UnityServices.InitializeAsync(new InitializationOptions().SetProfile(profile));
                }
                if (!AuthenticationService.Instance.IsSignedIn)
                    await AuthenticationService.Instance.SignInAnonymouslyAsync();
                // this == null uses Unity's overloaded equality to detect that the component was
                // destroyed during the await.
                if (attempt != _connectionAttempt || this == null) return false;

                if (code == null)
                {
                    // Allocates three client slots (4 − 1), because the host does not take a relay
                    // slot.
                    var allocation = await RelayService.Instance.CreateAllocationAsync(MaxPlayers - 1);
                    var joinCode = await RelayService.Instance.GetJoinCodeAsync(allocation.AllocationId);
                    if (attempt != _connectionAttempt || this == null) return false;
                    // The "wss" endpoint matches the UseWebSockets setting made above.
                    Transport.SetRelayServerData(allocation.ToRelayServerData("wss"));
                    ViaRelay = true;
                    // Throwing sends a failed start to the catch block, which clears the relay
                    // state and sets the failure message.
                    if (!networkManager.StartHost()) throw new InvalidOperationException("Не удалось запустить хост.");
                    // The code is published only after the host is running.
                    JoinCode = joinCode;
                    LastMessage = "Комната создана. Передайте код друзьям.";
                }
                else
                {
                    var allocation = await RelayService.Instance.JoinAllocationAsync(code);
                    if (attempt != _connectionAttempt || this == null) return false;
                    Transport.SetRelayServerData(allocation.ToRelayServerData("wss"));
                    ViaRelay = true;
                    if (!networkManager.StartClient()) throw new InvalidOperationException("Не удалось начать подключение.");
                    JoinCode = code;
                    LastMessage = "Подключение к комнате…";
                }
                return true;
            }
            catch (Exception)
            {
                // A superseded attempt fails quietly and leaves the newer attempt's state alone.
                if (attempt != _connectionAttempt || this == null) return false;
                ViaRelay = false;
                JoinCode = "";
                LastMessage = "Relay недоступен. Проверьте интернет, код комнаты и включение Relay/Authentication в Unity Cloud.";
                return false;
            }
            finally
            {
                // Only the current attempt clears Connecting, so a stale completion cannot reset
                // the flag of a newer attempt.
                if (this != null && attempt == _connectionAttempt) Connecting = false;
            }
        }

        // Refuse joins beyond four seats; every human gets a player object.
        private void Approve(NetworkManager.ConnectionApprovalRequest request,
                             NetworkManager.ConnectionApprovalResponse response)
        {
            // The count includes the host once it is connected. With the host and three clients
            // the count is 4, so a fifth connection is refused and gets no player object.
            var full = networkManager.ConnectedClientsIds.Count >= MaxPlayers;
            response.Approved = !full;
            response.CreatePlayerObject = !full;
            response.Reason = full ? "Экипаж полон (4/4)" : string.Empty;
        }

        // -------- Match start (host) --------
        private void OnServerStarted()
        {
            // SpawnBot returns null while VehicleController.Active is null, so the vehicle is
            // spawned before bots. Humans are seated after the bots claim their stations, then day
            // 1 is prepared and any debug start phase is applied.
            SpawnCycle();
            SpawnBase();
            var vehicle = SpawnVehicle();
            // Reads BotStations by station index, up to StationInfo.Count.
            for (byte s = 0; s < StationInfo.Count; s++)
                if (BotStations[s]) SpawnBot((StationId)s);
            vehicle.Stations.ServerSeatAllHumans();
            ServerPrepareDay(1);
            ApplyStartPhase();
        }

        private void SpawnCycle()
        {
            var cycle = Instantiate(cyclePrefab).GetComponent<GameCycle>();
            if (DaySecondsOverride > 0f)
                cycle.DayDuration = DaySecondsOverride;
            // Unlike the other spawns, this one does not check for a null prefab or a missing
            // component.
            cycle.NetworkObject.Spawn(true);
        }

        // The base: a 12-slot wall ring on a radius-13 circle with slot 0 left open,
        // plus the two towers, the lamp and the porter.
        private void SpawnBase()
        {
            // The loop starts at 1 so that segment 0 stays open as the gap in the ring.
            for (int i = 1; i < BaseLayout.WallSegments; i++)
            {
                float angle = BaseLayout.WallSegmentAngle(i);
                Spawn(wallPrefab, BaseLayout.Polar(angle, BaseLayout.WallRadius),
                      BaseLayout.Facing(angle));
            }
            Spawn(cannonTowerPrefab, BaseLayout.CannonTower, Quaternion.identity);
            Spawn(machineGunTowerPrefab, BaseLayout.MachineGunTower, Quaternion.identity);
            Spawn(lampPrefab, BaseLayout.Center, Quaternion.identity);
            Spawn(porterPrefab, BaseLayout.PorterHome, Quaternion.identity);
        }

        private static void Spawn(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            if (prefab == null) return;
            // The prefab must carry a NetworkObject, otherwise GetComponent returns null and Spawn
            // throws.
            Instantiate(prefab, position, rotation).GetComponent<NetworkObject>().Spawn(true);
        }

        private VehicleController SpawnVehicle()
        {
            GetSpawn(out var pos, out var rot);
            var go = Instantiate(vehiclePrefab, pos, rot);
            go.GetComponent<NetworkObject>().Spawn(true);
            return go.GetComponent<VehicleController>();
        }

        private void GetSpawn(out Vector3 position, out Quaternion rotation)
        {
            // The fallback pad position is lifted 0.2 units.
            position = vehicleSpawn != null ? vehicleSpawn.position : BaseLayout.Pad + Vector3.up * 0.2f;
            rotation = vehicleSpawn != null ? vehicleSpawn.rotation : BaseLayout.PadRotation;
        }

        /// <summary>
        /// Unlike GetSpawn, this fallback has no lift.
        /// </summary>
        public Vector3 SpawnPoint => vehicleSpawn != null ? vehicleSpawn.position : BaseLayout.Pad;

        public CrewPlayer SpawnBot(StationId station)
        {
            var vehicle = VehicleController.Active;
            // Returns null on a client, when there is no vehicle, or when the station is already
            // taken.
            if (vehicle == null || !networkManager.IsServer || vehicle.Stations.IsOccupied(station)) return null;
            var bot = Instantiate(crewPrefab).GetComponent<CrewPlayer>();
            bot.SpawnAsBot = true;             // before Spawn: Start() reads the flag
            bot.NetworkObject.Spawn(true);
            vehicle.Stations.ServerSeat(bot.CrewId, station);
            return bot;
        }

        public void ServerPrepareDay(int day)
        {
            // Clients return at once; only the server resets the hook and replaces crates and
            // boosters.
            if (!networkManager.IsServer) return;
            var vehicle = VehicleController.Active;
            if (vehicle != null) vehicle.Harpoon.ServerResetHook();
            LootCrate.ServerDespawnAll();
            BoosterPickup.ServerDespawnAll();
            // The hook reset and the despawns still happen when no booster prefab is set.
            if (boosterPrefab == null) return;
            int run = vehicle != null ? vehicle.Systems.Run.Value : 0;
            // The seed mixes run and day with wraparound. For example, default seed 1337, run 0
            // and day 1 give 106066. The same run and day always reproduce the same layout.
            var rng = new System.Random(unchecked(worldSeed + run * 7919 + day * 104729));
            for (int i = 0; i < boosterCount; i++)
            {
                float angle = (float)(rng.NextDouble() * Math.PI * 2.0);
                // r is uniform between ClearRadius + 6 and boosterAreaRadius, so pickups spread
                // more densely toward the inner edge than a uniform-area spread would.
                float r = BaseLayout.ClearRadius + 6f +
                          (float)rng.NextDouble() * (boosterAreaRadius - BaseLayout.ClearRadius - 6f);
                Vector3 pos = new Vector3(Mathf.Cos(angle) * r, 0f, Mathf.Sin(angle) * r);
                // Even indices are Speed and odd ones Damage, so the default 16 gives 8 of each.
                ServerSpawnBooster(i % 2 == 0 ? BoosterKind.Speed : BoosterKind.Damage, pos);
            }
        }

        public BoosterPickup ServerSpawnBooster(BoosterKind kind, Vector3 position)
        {
            if (!networkManager.IsServer || boosterPrefab == null) return null;
            // Pickups are flattened to ground height whatever y the caller passes.
            position.y = 0f;
            var go = Instantiate(boosterPrefab, position, Quaternion.identity);
            var pickup = go.GetComponent<BoosterPickup>();
            pickup.InitialKind = kind;
            go.GetComponent<NetworkObject>().Spawn(true);
            return pickup;
        }

        public LootCrate ServerSpawnLoot(LootKind kind, int amount, Vector3 position)
        {
            if (!networkManager.IsServer || cratePrefab == null || amount <= 0) return null;
            // Trims the oldest crates to make room for one more under LootCrate.MaxInWorld before
            // this crate spawns.
            LootCrate.ServerTrimOldest(LootCrate.MaxInWorld - 1);
            position.y = 0f;
            // Random yaw between 0 and 90 degrees gives crates a varied look.
            var go = Instantiate(cratePrefab, position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 90f), 0f));
            var crate = go.GetComponent<LootCrate>();
            crate.InitialKind = kind;
            // The kind and amount are set before Spawn so that they exist when the object goes
            // live.
            crate.InitialAmount = amount;
            go.GetComponent<NetworkObject>().Spawn(true);
            return crate;
        }

        // Fresh run: lose all, but the lobby + crew stay. Drive + the whole base reset.
        public void ServerRestart()
        {
            var vehicle = VehicleController.Active;
            var cycle = GameCycle.Instance;
            // Does nothing unless the server has a live vehicle and cycle.
            if (vehicle == null || cycle == null || !networkManager.IsServer) return;
            Enemies.ServerDespawnAll();
            vehicle.Harpoon.ServerResetHook();
            vehicle.Stations.ServerClearIce();
            cycle.ServerStartRun();
            BaseStructure.ServerResetAll();
            // Services both towers, cast from weapon values 0 and 1.
            for (byte w = 0; w < 2; w++)
            {
                var tower = BaseTower.Get((BaseTower.Weapon)w);
                if (tower != null) tower.ServerService();
            }
            vehicle.Systems.ServerResetRun();
            GetSpawn(out var pos, out var rot);
            // The vehicle returns to the same spawn used at match start.
            vehicle.TeleportRpc(pos, rot);
            if (EnemyDirector.Instance != null) EnemyDirector.Instance.ServerResetRun();
            // Ends by preparing a fresh day 1, which resets the hook again and scatters new
            // boosters.
            ServerPrepareDay(1);
        }

        private void OnClientDisconnected(ulong clientId)
        {
            // Only clients react, and only when they themselves or the server dropped.
            if (networkManager.IsServer) return;
            if (clientId == networkManager.LocalClientId || clientId == NetworkManager.ServerClientId)
            {
                // Shows the reason given by the server, such as the full-crew reason from Approve.
                string reason = networkManager.DisconnectReason;
                LastMessage = string.IsNullOrEmpty(reason) ? "Отключено от хоста" : "Отключено: " + reason;
                ViaRelay = false;
                JoinCode = "";
            }
        }

        // Debug opening state for Play-mode smoke: dusk (nearly night), night,
        // night-away (the vehicle placed away from the base) and morning.
        private void ApplyStartPhase()
        {
            var cycle = GameCycle.Instance;
            if (cycle == null || string.IsNullOrEmpty(StartPhase)) return;
            // Case-insensitive; unknown phase names are ignored.
            switch (StartPhase.Trim().ToLowerInvariant())
            {
                case "dusk":
                    // Sets the cycle to 25 seconds before night.
                    cycle.ServerSetRemaining(25f);
                    break;
                case "night":
                    cycle.ServerBeginNight();
                    break;
                case "night-away":
                    var vehicle = VehicleController.Active;
                    if (vehicle != null)
                        vehicle.TeleportRpc(BaseLayout.Polar(BaseLayout.GateAngle, 60f) + Vector3.up * 0.2f,
                                            BaseLayout.PadRotation);
                    cycle.VehicleHome.Value = false;
                    cycle.ServerBeginNight();
                    break;
                case "morning":
                    // Resources are added, then the cycle passes through night into morning.
                    cycle.ServerAddResources(60);
                    cycle.ServerBeginNight();
                    cycle.ServerBeginMorning();
                    break;
            }
        }

        // -------- Command-line --------
        private void ApplyCommandLine()
        {
            string[] args = Environment.GetCommandLineArgs();
            // Stops one short of the end so that args[i + 1] always exists for valued options.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "-garteto-port" && ushort.TryParse(args[i + 1], out var p)) Port = p;
                if (args[i] == "-garteto-bots") ParseBots(args[i + 1]);
                if (args[i] == "-garteto-phase") StartPhase = args[i + 1];
                if (args[i] == "-garteto-day-seconds" &&
                    float.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var day))
                    DaySecondsOverride = Mathf.Max(20f, day);
            }
            foreach (var arg in args)
                if (arg == "-garteto-legacy-hud" || arg == "-garteto-legacy-upgrades") LegacyUpgrades = true;
            // Session switches run after all options are applied. A second switch is refused by
            // the IsRunning or Connecting guards, and relay tasks are not awaited.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-garteto-host") Host();
                else if (args[i] == "-garteto-join" && i + 1 < args.Length) Join(args[i + 1]);
                else if (args[i] == "-garteto-relay-host") HostRelayAsync();
                else if (args[i] == "-garteto-relay-join" && i + 1 < args.Length) JoinRelayAsync(args[i + 1]);
            }
        }

        private void ParseBots(string list)
        {
            // Clears every station first, so "-garteto-bots driver" leaves only the driver.
            // Unknown tokens are ignored, and an empty list means no bots.
            for (var s = 0; s < BotStations.Length; s++) BotStations[s] = false;
            foreach (var token in list.Split(','))
            {
                switch (token.Trim().ToLowerInvariant())
                {
                    case "driver": BotStations[(int)StationId.Driver] = true; break;
                    case "gunner": BotStations[(int)StationId.Gunner] = true; break;
                    case "shooter": BotStations[(int)StationId.Shooter] = true; break;
                    case "collector": BotStations[(int)StationId.Collector] = true; break;
                }
            }
        }
    }
}

/*
 * Runs a scripted debug or demo pass chosen by command-line flags, then quits the process with an
 * exit code that says which step failed. Awake reads the flags, and Start either probes audio and
 * saves a screenshot, or waits for the vehicle and the local player and then runs the host, client
 * or lethal-night scenario. The host and client scenarios run in separate processes and pace each
 * other: each polls every frame for state the other side produces (connection, seat changes,
 * purchases, phases). All polling shares one real-time deadline counted from _started, and every
 * scenario ends through Finish.
 */
using System.Collections;
using GarteTo.Audio;
using GarteTo.Gameplay;
using GarteTo.Rendering;
using Unity.Netcode;
using UnityEngine;

namespace GarteTo.Net
{
    /// <summary>
    /// Прогон для отладки и демо по аргументам командной строки.
    /// Роль -garteto-autotest: host / client / lethal. Кадр: -garteto-screenshot &lt;путь&gt;.
    /// </summary>
    public sealed class ProtoAutoTest : MonoBehaviour
    {
        /// <summary>
        /// Seconds of real time for the whole scenario, not for each wait: every TimedOut check
        /// compares against the same _started.
        /// </summary>
        private const float Timeout = 100f;

        /// <summary>
        /// Any value other than "host" or "lethal" runs the client scenario.
        /// </summary>
        private string _role;
        private string _screenshotPath;
        /// <summary>
        /// Set once in Start before the scenario begins; until then it is zero.
        /// </summary>
        private float _started;

        /// <summary>
        /// Both host and client compute this same point: the host teleports the vehicle here, and
        /// the client waits for the vehicle to come within 2 m of it before asking for the driver
        /// seat.
        /// </summary>
        private static Vector3 HandoffPoint => BaseLayout.Polar(45f, 40f);

        private void Awake()
        {
            _role = Argument("-garteto-autotest");
            _screenshotPath = Argument("-garteto-screenshot");
            // A disabled behaviour does not get Start, so without either flag nothing runs, and
            // the relay-code file is not written either.
            if (_role == null && _screenshotPath == null)
                enabled = false;
        }

        private IEnumerator Start()
        {
            // Saving the join code runs as its own coroutine beside whichever mode follows.
            var relayFile = Argument("-garteto-relay-code-file");
            if (relayFile != null)
                StartCoroutine(SaveRelayCode(relayFile));
            // Screenshot mode takes precedence: when both flags are given, the role is ignored.
            if (_screenshotPath != null)
            {
                yield return CaptureAndQuit();
                yield break;
            }

            if (_role == null)
                yield break;
            // Starts the shared deadline; time spent before this point does not count.
            _started = Time.realtimeSinceStartup;
            Log("старт, роль " + _role);
            // Polls every frame until both objects exist; exit code 2 if the deadline passes
            // first.
            while (VehicleController.Active == null || CrewPlayer.Local == null)
            {
                if (TimedOut())
                {
                    Finish(2, "машина или игрок не появились");
                    yield break;
                }
                yield return null;
            }

            // Dispatch on the role string; unknown roles fall through to RunClient.
            if (_role == "host")
                yield return RunHost();
            else if (_role == "lethal")
                yield return RunLethalNight();
            else
                yield return RunClient();
        }

        /// <summary>
        /// Polls every frame with no deadline until a non-empty join code appears. In screenshot
        /// mode, Application.Quit can end it before it writes anything.
        /// </summary>
        private IEnumerator SaveRelayCode(string path)
        {
            while (NetBootstrap.Instance == null || string.IsNullOrEmpty(NetBootstrap.Instance.JoinCode))
                yield return null;
            // Overwrites the file with only the code, so another process can read it.
            System.IO.File.WriteAllText(path, NetBootstrap.Instance.JoinCode);
        }

        /// <summary>Хост: весь цикл за один забег вместе с клиентом.</summary>
        private IEnumerator RunHost()
        {
            var net = NetworkManager.Singleton;
            var vehicle = VehicleController.Active;
            // Only the automatic director is switched off; the host still spawns enemies
            // explicitly further down.
            if (EnemyDirector.Instance != null)
                EnemyDirector.Instance.Enabled = false;
            // Two ids means the host plus one client.
            while (net.ConnectedClientsIds.Count < 2)
            {
                if (TimedOut())
                {
                    Finish(3, "клиент не подключился");
                    yield break;
                }
                yield return null;
            }
            Log("клиент подключился; посты: " + Seats(vehicle));

            var start = vehicle.transform.position;
            // Simulated forward input for 3 s, then released; the log reports the flat distance
            // and the stamped snow-track cells.
            CrewPlayer.Local.DebugMove = Vector2.up;
            yield return new WaitForSeconds(3f);
            CrewPlayer.Local.DebugMove = null;
            var cycle = GameCycle.Instance;
            Log($"хост проехал {Flat(vehicle.transform.position - start).magnitude:0.0} м, колея: " +
                $"{SnowTracks.Instance.Grid.StampedCells} клеток; " +
                $"машина дома: {cycle.VehicleHome.Value}, фаза {cycle.Phase.Value}");

            EnemyDirector.Instance.SpawnGroup(vehicle, 6, EnemyKind.Walker);

            // The host leaves the driver seat. Half a second later it records whether a bot took
            // the wheel, and the final check requires that, plus more than 3 m driven by the bot
            // over the next 2 s.
            vehicle.Stations.RequestHopRpc(StationId.Gunner);
            yield return new WaitForSeconds(0.5f);
            var botWasDriving = vehicle.Stations.IsBotAt(StationId.Driver);
            var handedOver = vehicle.transform.position;

            yield return new WaitForSeconds(2f);
            var botDistance = Flat(vehicle.transform.position - handedOver).magnitude;
            Log($"бот за рулём: {botWasDriving}, проехал {botDistance:0.0} м; посты: {Seats(vehicle)}");

            // бота останавливают, машину отдают на свободном участке дороги
            vehicle.Stations.TryGetOccupant(StationId.Driver, out var driverAvatar);
            // The bot is disabled and given zero movement so the vehicle stands still at the
            // teleport point. It is re-enabled only after the client holds the wheel.
            var bot = driverAvatar != null ? driverAvatar.GetComponent<CrewBot>() : null;
            if (bot != null)
            {
                bot.enabled = false;
                driverAvatar.ServerSetBotInput(Vector2.zero, HandoffPoint + BaseLayout.GateOuter, 0);
            }
            vehicle.TeleportRpc(HandoffPoint + Vector3.up * 0.2f, BaseLayout.PadRotation);
            Log("пересадка на свободном участке дороги");
            // Waits until the driver seat holds someone who is neither a bot nor the host's own
            // player, which means the client took it; exit code 4 on timeout.
            while (!vehicle.Stations.TryGetOccupant(StationId.Driver, out var player) ||
                   player.IsBot || player == CrewPlayer.Local)
            {
                if (TimedOut())
                {
                    Finish(4, "клиент так и не сел за руль");
                    yield break;
                }
                yield return null;
            }

            if (bot != null)
                bot.enabled = true;
            var pointA = vehicle.transform.position;

            yield return new WaitForSeconds(5f);
            var awayDistance = Flat(vehicle.transform.position - pointA).magnitude;
            // In Netcode the server's client id is 0, so a non-zero owner shows the client owns
            // the vehicle.
            var owner = vehicle.NetworkObject.OwnerClientId;
            var geared = vehicle.Gear.Value > 0;
            Log($"под клиентом машина у хоста сдвинулась на {awayDistance:0.0} м; владелец {owner}; передача {vehicle.Gear.Value}; убито {vehicle.Systems.Kills.Value}; посты: {Seats(vehicle)}");

            // взрыв → рестарт забега
            vehicle.Systems.ServerDamage(9999f);
            yield return null;
            // Game over is sampled one frame after the lethal damage, before the restart clears
            // it.
            var blown = vehicle.Systems.IsGameOver;
            NetBootstrap.Instance.ServerRestart();
            yield return new WaitForSeconds(2f);
            var backHome = Flat(vehicle.transform.position - NetBootstrap.Instance.SpawnPoint).magnitude;
            // A valid restart means: not game over, run counter at 1, day 1, hull at 300, and the
            // vehicle within 5 m (flat) of the spawn point.
            var restarted = !vehicle.Systems.IsGameOver && vehicle.Systems.Run.Value == 1 &&
                            cycle.Day.Value == 1 &&
                            Mathf.Approximately(vehicle.Systems.Hull.Value, 300f) &&
                            backHome < 5f;
            Log($"взрыв: {blown}, рестарт: {restarted}, машина в {backHome:0.0} м от гаража");

            // Exit code 10 if the home flag never becomes true after the restart.
            while (!cycle.VehicleHome.Value)
            {
                if (TimedOut()) { Finish(10, "после рестарта машина не дома"); yield break; }
                yield return null;
            }

            // хост пополняет склад, броню покупает клиент — в ленте должен стоять он
            var hostFeedBuyer = -1;
            void OnPurchased(int buyer, UpgradeId id, int level)
            {
                if (id == UpgradeId.Armor)
                    hostFeedBuyer = buyer;
            }
            GameCycle.Purchased += OnPurchased;
            // The host only adds resources; the client process waits for at least 5 scrap with the
            // shop open, then makes the purchase itself.
            cycle.ServerAddResources(60);
            // Both conditions are required: the upgrade level must arrive and the purchase event
            // must be seen; exit code 11 otherwise.
            while (cycle.Level(UpgradeId.Armor) < 1 || hostFeedBuyer < 0)
            {
                if (TimedOut())
                {
                    GameCycle.Purchased -= OnPurchased;
                    Finish(11, "прокачка от клиента не дошла");
                    yield break;
                }
                yield return null;
            }
            GameCycle.Purchased -= OnPurchased;
            Log($"лента у хоста: P{hostFeedBuyer} купил броню");
            // The maximum hull must equal the catalog value for armor level 1.
            var clientUpgraded = Mathf.Approximately(vehicle.Systems.MaxHull, UpgradeCatalog.MaxHull(1));
            Log($"клиент купил броню: корпус {vehicle.Systems.Hull.Value:0}/{vehicle.Systems.MaxHull:0}, " +
                $"на складе {cycle.Scrap.Value} лома");

            cycle.ServerBeginNight();
            // One frame passes before spawning, after the night begins.
            yield return null;
            // Six walkers spread around 45° at radius 22. (i − 2.5) × 8 gives offsets of −20 to
            // +20, so the angles are 25, 33, 41, 49, 57 and 65 degrees.
            for (var i = 0; i < 6; i++)
                EnemyDirector.Instance.Spawn(EnemyKind.Walker, BaseLayout.Polar(45f + (i - 2.5f) * 8f, 22f),
                    true, false, 1f, 1f, -1, default(Vector3));
            // Scaled game time is used here only to log the delay before the first kill; the
            // deadline still uses real time.
            var nightStart = Time.time;
            while (cycle.NightKills.Value <= 0)
            {
                if (TimedOut())
                {
                    Finish(12, "ночью никто не убил Изморозь");
                    yield break;
                }
                yield return null;
            }
            // Night defence counts only if base defence is on and the vehicle is parked for the
            // night.
            var defended = cycle.BaseDefense && vehicle.IsParkedForNight;
            Log($"ночь: оборона {defended}, первое убийство через " +
                $"{Time.time - nightStart:0.0} с; посты: {Seats(vehicle)}; " +
                $"пушка {BaseTower.Get(BaseTower.Weapon.Cannon).Ammo.Value} снар., " +
                $"Фонарь {BaseStructure.Lamp.Health.Value:0}");
            yield return new WaitForSeconds(1f);

            cycle.ServerBeginMorning();
            yield return new WaitForSeconds(1f);
            // The night passes only if it is now morning of day 2 with no raiders left.
            var clientNight = cycle.Phase.Value == CyclePhase.Morning && cycle.Day.Value == 2 &&
                              Enemies.CountRaiders() == 0;
            Log($"рассвет: утро дня {cycle.Day.Value}, банк {cycle.Scrap.Value} лома, врагов {Enemies.AliveCount}");

            // The client process shuts down its networking in its own Finish; this loop waits for
            // that disconnect, with exit code 9 on timeout.
            while (net.ConnectedClientsIds.Count > 1)
            {
                if (TimedOut())
                {
                    Finish(9, "клиент не отключился");
                    yield break;
                }
                yield return null;
            }
            yield return new WaitForSeconds(0.5f);

            // The vehicle must still exist and be owned by the server (id 0) after the client
            // leaves.
            var hostKeptHost = VehicleController.Active != null &&
                               VehicleController.Active.NetworkObject.OwnerClientId == 0;
            Log($"клиент отключился: машина {(hostKeptHost ? "осталась, владелец — сервер" : "ПРОПАЛА")}; " +
                $"посты: {(hostKeptHost ? Seats(VehicleController.Active) : "—")}");

            // All checks from the run are combined. The recorded armor buyer's number must be
            // above 1.
            var ok = botWasDriving && botDistance > 3f && // бот действительно вёл
                     awayDistance > 5f &&                // клиент действительно вёл
                     geared && owner != 0 &&             // машиной владел клиент
                     blown && restarted && clientUpgraded &&
                     hostFeedBuyer > 1 &&                // в ленте покупка клиента
                     defended && clientNight && hostKeptHost;
            // Exit code 0 on success; 5 when the run finished but some check failed.
            Finish(ok ? 0 : 5, ok ? "УСПЕХ" : "не все проверки прошли");
        }

        /// <summary>Клиент: пересаживается за руль, покупает броню и встречает ночь и утро.</summary>
        private IEnumerator RunClient()
        {
            var vehicle = VehicleController.Active;
            yield return new WaitForSeconds(0.5f);
            Log($"подключён, мой пост {vehicle.Stations.LocalStation}");
            // −1 means the bot is not at the wheel. It is reset whenever the bot leaves, so the 3
            // s count needs the bot there without a break.
            var driveStarted = -1f;
            while (true)
            {
                if (TimedOut())
                {
                    Finish(6, "бот так и не сел за руль");
                    yield break;
                }
                var botAtWheel = vehicle.Stations.IsBotAt(StationId.Driver);
                if (botAtWheel && driveStarted < 0)
                    driveStarted = Time.time;
                if (!botAtWheel)
                    driveStarted = -1f;
                // Example: the bot is first seen at t = 10 and stays. At t = 14 the host's
                // teleport puts the vehicle within 2 m of HandoffPoint, both conditions hold, and
                // the loop ends.
                if (driveStarted > 0 && Time.time - driveStarted > 3f &&
                    Flat(vehicle.transform.position - HandoffPoint).magnitude < 2f)
                    break;
                yield return null;
            }
            // This request is what ends the host's wait for a non-bot, non-host driver.
            vehicle.Stations.RequestHopRpc(StationId.Driver);

            // Exit code 7 if ownership has not moved to this client by the deadline.
            while (!vehicle.IsOwner)
            {
                if (TimedOut())
                {
                    Finish(7, "владение машиной не перешло клиенту");
                    yield break;
                }
                yield return null;
            }
            Log($"я за рулём и владею машиной; бот теперь на посту {SeatOfBots(vehicle)}; вижу врагов: {Enemies.AliveCount}");

            var start = vehicle.transform.position;
            var outward = Flat(start - BaseLayout.Center);
            // The outward direction from the base center is turned into screen-space input. If the
            // vehicle is within 1 m of the center (squared length ≤ 1), input falls back to
            // straight up.
            CrewPlayer.Local.DebugMove = outward.sqrMagnitude > 1f
                ? IsoMath.WorldToScreenDir(outward.normalized)
                : Vector2.up;
            yield return new WaitForSeconds(4f);
            CrewPlayer.Local.DebugMove = null;
            Log($"клиент проехал {Flat(vehicle.transform.position - start).magnitude:0.0} м, " +
                $"Жар {vehicle.Systems.Heat.Value:0}");

            // The run counter reaches 1 after the host's restart; the extra 2.5 s lets the reset
            // reach this client before logging.
            while (vehicle.Systems.Run.Value < 1)
            {
                if (TimedOut())
                {
                    Finish(8, "не дождался рестарта");
                    yield break;
                }
                yield return null;
            }
            yield return new WaitForSeconds(2.5f);
            Log($"рестарт увиден клиентом: забег #{vehicle.Systems.Run.Value}, корпус " +
                $"{vehicle.Systems.Hull.Value:0}, машина в " +
                $"{Flat(vehicle.transform.position - BaseLayout.Pad).magnitude:0.0} м от гаража");

            // склад пополнен — прокачиваемся, покупку должны увидеть по RPC
            var cycle = GameCycle.Instance;
            // The cycle object may not exist yet, so it is fetched again on every frame of the
            // wait.
            while (cycle == null || cycle.Scrap.Value < 5 || !cycle.ShopOpen)
            {
                if (TimedOut()) { Finish(13, "склад так и не пополнился"); yield break; }
                cycle = GameCycle.Instance;
                yield return null;
            }
            var feedBuyer = -1;
            void OnPurchased(int buyer, UpgradeId id, int level)
            {
                if (id == UpgradeId.Armor)
                    feedBuyer = buyer;
            }
            // Subscribing before sending the request keeps the purchase event from being missed.
            GameCycle.Purchased += OnPurchased;
            cycle.RequestUpgradeRpc(UpgradeId.Armor);
            while (cycle.Level(UpgradeId.Armor) < 1 || feedBuyer < 0)
            {
                if (TimedOut()) { GameCycle.Purchased -= OnPurchased; Finish(14, "прокачка или запись ленты не дошла"); yield break; }
                yield return null;
            }
            GameCycle.Purchased -= OnPurchased;
            // The purchase feed must name this client's own player number; otherwise exit code 19.
            if (feedBuyer != CrewPlayer.Local.Number.Value)
            {
                Finish(19, $"в ленте не тот покупатель: P{feedBuyer}");
                yield break;
            }
            Log($"броня ур. 1 у клиента: корпус {vehicle.Systems.Hull.Value:0}/{vehicle.Systems.MaxHull:0}; " +
                $"лента у клиента: P{feedBuyer} купил");

            // Base defence turning on is used as the sign that night has begun.
            while (!cycle.BaseDefense)
            {
                if (TimedOut())
                {
                    Finish(15, "ночь не наступила");
                    yield break;
                }
                yield return null;
            }
            yield return new WaitForSeconds(0.5f);
            var station = vehicle.Stations.LocalStation;
            var nightForms = 0;
            // At least one enemy marked as night-born must have reached this client; otherwise
            // exit code 18.
            foreach (var enemy in EnemyBase.All)
                if (enemy.NightBorn.Value)
                    nightForms++;
            if (nightForms == 0)
            {
                Finish(18, "ночная форма не пришла клиенту");
                yield break;
            }
            // Interpolation holes run left to right, so CountAliveWalls assigns wallCount before
            // the string reads it.
            Log("ночь у клиента: мой пост «" + StationInfo.BaseTitle(station) + "», луч Фонаря " +
                (BaseLamp.Instance != null && BaseLamp.Instance.BeamOn ? "горит" : "погашен") + ", " +
                $"башен {(BaseTower.Get(BaseTower.Weapon.Cannon) != null && BaseTower.Get(BaseTower.Weapon.MachineGun) != null ? 2 : 0)}, " +
                $"ночных форм {nightForms}, частокол {BaseStructure.CountAliveWalls(out var wallCount)}/{wallCount}");

            while (cycle.NightKills.Value <= 0)
            {
                if (TimedOut()) { Finish(16, "счёт ночи не пришёл клиенту"); yield break; }
                yield return null;
            }
            Log($"счёт ночи виден клиенту: отбито {cycle.NightKills.Value}, лом без изменений {cycle.Scrap.Value}");

            // Waits for morning of day 2 specifically; exit code 17 on timeout.
            while (cycle.Phase.Value != CyclePhase.Morning || cycle.Day.Value != 2)
            {
                if (TimedOut()) { Finish(17, "утро не наступило"); yield break; }
                yield return null;
            }
            Log($"утро дня {cycle.Day.Value} у клиента, мастерские {(cycle.ShopOpen ? "открыты" : "закрыты")}");
            yield return new WaitForSeconds(0.5f);
            // Finish shuts down this client's networking, which lets the host's disconnect wait
            // end.
            Finish(0, "клиент завершил сценарий");
        }

        /// <summary>Ночь вдали от базы без экипажа: сколько продержится машина.</summary>
        private IEnumerator RunLethalNight()
        {
            var vehicle = VehicleController.Active;
            var cycle = GameCycle.Instance;
            // Teleports to the same bearing as the handoff point but at radius 80 instead of 40,
            // and nobody drives.
            vehicle.TeleportRpc(BaseLayout.Polar(45f, 80f) + Vector3.up * 0.2f, BaseLayout.PadRotation);
            yield return new WaitForSeconds(1f);
            cycle.ServerBeginNight();
            var started = Time.time;
            // The first log happens immediately. nextLog then steps by 5 s, so log times stay on 5
            // s marks even when frames are uneven.
            var nextLog = started;
            // Ends at game over or after 80 s of game time. TimedOut is not checked in this loop.
            while (!vehicle.Systems.IsGameOver && Time.time - started < 80f)
            {
                if (Time.time >= nextLog)
                {
                    nextLog += 5f;
                    Log($"{Time.time - started:0} с: корпус {vehicle.Systems.Hull.Value:0}, Жар {vehicle.Systems.Heat.Value:0}, " +
                        $"охотников {Enemies.AliveCount - Enemies.CountRaiders()}, набег {Enemies.CountRaiders()}, " +
                        $"Фонарь {BaseStructure.Lamp.Health.Value:0}");
                }
                yield return null;
            }
            var elapsed = Time.time - started;
            // Wreck is checked first, then a lamp-out end reason; anything else counts as
            // surviving. The exit code is 0 in all three cases.
            var verdict = vehicle.Systems.Wrecked.Value
                ? $"машину съели за {elapsed:0} с"
                : cycle.EndReason.Value == RunEndReason.LampOut
                    ? $"без экипажа Фонарь погас за {elapsed:0} с"
                    : $"машина продержалась {elapsed:0} с";
            Finish(0, "ночь в пустоши: " + verdict);
        }

        private bool TimedOut()
            => Time.realtimeSinceStartup - _started > Timeout;

        private void Finish(int code, string message)
        {
            Log($"ИТОГ: {message} (код {code})");
            // Networking is shut down first so the other process sees a disconnect before this one
            // quits.
            if (NetworkManager.Singleton != null)
                NetworkManager.Singleton.Shutdown(false);
            // The exit code reaches the caller only in a built player; the editor ignores
            // Application.Quit.
            Application.Quit(code);
        }

        private static void Log(string message) => Debug.Log("[AutoTest] " + message);

        private static string Argument(string name)
        {
            var args = System.Environment.GetCommandLineArgs();
            // The loop stops one short of the end, so a flag given as the last token yields null.
            // The first occurrence of a flag wins.
            for (var i = 0; i < args.Length - 1; i++)
                if (args[i] == name)
                    return args[i + 1];
            return null;
        }

        private static string Seats(VehicleController vehicle)
        {
            var text = new System.Text.StringBuilder();
            // Covers station ids 0 to 3, each written as its short name, '=' and the occupant
            // title, or a dash for an empty seat. The trailing space is trimmed.
            for (var s = 0; s < 4; s++)
            {
                var seat = (StationId)s;
                var who = vehicle.Stations.TryGetOccupant(seat, out var occupant)
                    ? occupant.Title
                    : "—";
                text.Append(StationInfo.Short(seat)).Append('=').Append(who).Append(' ');
            }
            return text.ToString().TrimEnd();
        }

        private static string SeatOfBots(VehicleController vehicle)
        {
            // Returns the title of the first station, by id, that a bot occupies, or a dash if
            // none does.
            for (var s = 0; s < 4; s++)
                if (vehicle.Stations.IsBotAt((StationId)s))
                    return StationInfo.Title((StationId)s);
            return "—";
        }

        /// <summary>
        /// Drops height so distances are horizontal. For example, a difference of (3, 5, 4)
        /// measures 5, not about 7.07.
        /// </summary>
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>Аудиовыход перед кадром: число выборок, наличие музыки и громкость.</summary>
        private IEnumerator CaptureAndQuit()
        {
            // The delay is parsed with invariant culture, so "2.5" works regardless of locale. If
            // the flag is missing or invalid, the delay is 6 s.
            var seconds = float.TryParse(Argument("-garteto-screenshot-delay"),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : 6f;
            // Real-time wait, so the delay is unaffected by time scale.
            yield return new WaitForSecondsRealtime(seconds);
            var samples = new float[1024];
            var maxRms = 0f;
            var until = Time.realtimeSinceStartup + 0.25f;
            while (Time.realtimeSinceStartup < until)
            {
                // Each frame reads 1024 samples from channel 0 and keeps the highest RMS over 0.25
                // s. For example, 1024 samples of 0.5 give a sum of 256, 256 / 1024 = 0.25, and
                // √0.25 = 0.5.
                AudioListener.GetOutputData(samples, 0);
                var sum = 0f;
                foreach (var sample in samples)
                    sum += sample * sample;
                maxRms = Mathf.Max(maxRms, Mathf.Sqrt(sum / samples.Length));
                yield return null;
            }
            var audio = GameAudio.Instance;
            Log($"аудиовыход: слушателей {FindObjectsByType<AudioListener>().Length}, " +
                $"SFX {(audio != null ? audio.LoadedClipCount : 0)}, " +
                $"музыка {(audio != null && audio.HasDayMusic && audio.HasNightMusic)}, " +
                $"RMS {maxRms:0.00000}");
            // The capture is written at the end of the frame, so the following frames give it time
            // to finish before the process quits.
            UnityEngine.ScreenCapture.CaptureScreenshot(_screenshotPath);
            for (var i = 0; i < 10; i++)
                yield return null;
            Log($"кадр сохранён: {_screenshotPath} ({Screen.width}×{Screen.height})");
            Application.Quit(0);
        }
    }
}

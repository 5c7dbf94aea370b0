/*
 * Runs a command-line self-test as a chain of coroutines. Awake reads the flags. Start waits for
 * the vehicle and the local player, then runs one scenario. Each scenario polls networked state
 * frame by frame until a condition holds or the shared timeout fires, and ends through Finish with
 * a separate exit code for each failure. The host and client scenarios run in two processes and
 * pace each other only through the state they observe: the host parks the vehicle where the client
 * waits, restarts the run the client waits to see, and funds the client's purchase.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using GarteTo.Audio;
using GarteTo.Gameplay;
using GarteTo.Rendering;
using GarteTo.UI.Hud;
using Unity.Netcode;
using UnityEngine;

namespace GarteTo.Net
{
    /// <summary>
    /// Самопроверка сетевого прототипа. Запускается только по ключу командной строки:
    ///   хост:    Game.exe -garteto-autotest host
    ///   клиент:  Game.exe -garteto-autotest client
    ///   ночь без экипажа: Game.exe -garteto-autotest lethal
    ///   снимок кадра:     Game.exe -garteto-screenshot путь
    /// Хост и клиент вместе проверяют:
    ///   — пересадку клиента за руль и переход владения машиной;
    ///   — взрыв машины и перезапуск забега сервером;
    ///   — прокачку от клиента и общую паузу выборов;
    ///   — ночь: оборону базы, ночные формы врагов, луч Фонаря, башни;
    ///   — утро и отключение клиента.
    /// При успехе процесс завершается с нулевым кодом, при провале — нет.
    /// </summary>
    public sealed class ProtoAutoTest : MonoBehaviour
    {
        /// <summary>
        /// Budget in real seconds for the whole scenario. It is counted once from _started rather
        /// than per step, so a late step gets only what earlier steps left. Using real time keeps
        /// it running while the shared pause holds timeScale at 0.
        /// </summary>
        private const float Timeout = 100f;

        /// <summary>
        /// Scenario name from the command line: "host" and "lethal" are matched exactly, and any
        /// other value runs the client scenario.
        /// </summary>
        private string _role;
        /// <summary>
        /// Target path for the screenshot; when set, it takes precedence over the role in Start.
        /// </summary>
        private string _screenshotPath;
        /// <summary>
        /// Real time at which the scenario began; TimedOut measures from here.
        /// </summary>
        private float _started;

        /// <summary>
        /// Точка на дороге, где хост пересаживает клиента за руль.
        /// </summary>
        private static Vector3 HandoffPoint => BaseLayout.Polar(BaseLayout.GateAngle, 40f);

        /// <summary>
        /// With neither flag the component disables itself, and Unity does not call Start on a
        /// disabled behaviour, so normal play never enters the test.
        /// </summary>
        private void Awake()
        {
            _role = Argument("-garteto-autotest");
            _screenshotPath = Argument("-garteto-screenshot");
            if (_role == null && _screenshotPath == null) enabled = false;
        }

        private IEnumerator Start()
        {
            // Код комнаты пишется на диск для проверок.
            var roomFile = Argument("-garteto-relay-code-file");
            // Runs as a separate coroutine beside the scenario, so the code is written whenever it
            // appears and the test is not held up waiting for it.
            if (roomFile != null) StartCoroutine(SaveRelayCode(roomFile));
            // The screenshot branch ends the coroutine before any role is handled, so giving both
            // flags only produces the capture.
            if (_screenshotPath != null)
            {
                yield return CaptureAndQuit();
                yield break;
            }

            if (_role == null) yield break;

            // Set after the screenshot branch, so the wait for the vehicle below already spends
            // the timeout.
            _started = Time.realtimeSinceStartup;
            Log("старт, роль " + _role);

            // Every scenario reads VehicleController.Active and CrewPlayer.Local at once, so both
            // must exist first.
            while (VehicleController.Active == null || CrewPlayer.Local == null)
            {
                if (TimedOut()) { Finish(2, "машина или игрок не появились"); yield break; }
                yield return null;
            }

            if (_role == "host") yield return RunHost();
            else if (_role == "lethal") yield return RunLethalNight();
            else yield return RunClient();
        }

        /// <summary>Ждёт, пока код появится, и кладёт на диск.</summary>
        private IEnumerator SaveRelayCode(string path)
        {
            // Polls every frame until the bootstrap exists and holds a non-empty join code; if no
            // code ever appears, it keeps waiting until the process quits.
            while (NetBootstrap.Instance == null || string.IsNullOrEmpty(NetBootstrap.Instance.JoinCode))
                yield return null;
            // Writes only the code text and replaces any existing file content.
            File.WriteAllText(path, NetBootstrap.Instance.JoinCode);
        }

        /// <summary>
        /// Ночь без экипажа: машину ставят за базой, начинают ночь и ждут, чем она кончится.
        /// </summary>
        private IEnumerator RunLethalNight()
        {
            var vehicle = VehicleController.Active;
            var cycle = GameCycle.Instance;
            // Places the vehicle at BaseLayout.Polar(45, 80), 0.2 units above that point, with the
            // pad rotation.
            vehicle.TeleportRpc(BaseLayout.Polar(BaseLayout.GateAngle, 80f) + Vector3.up * 0.2f, BaseLayout.PadRotation);
            yield return new WaitForSecondsRealtime(1f);

            cycle.ServerBeginNight();
            var started = Time.time;
            var nextLog = started;
            // Ends on game over or after 80 seconds of Time.time, which is scaled game time,
            // unlike the real-time timeout used elsewhere.
            while (!vehicle.Systems.IsGameOver && Time.time - started < 80f)
            {
                if (Time.time >= nextLog)
                {
                    // Advancing from the previous mark, not from now, keeps entries on a 5-second
                    // grid (0, 5, 10 s) even when a frame lands late.
                    nextLog += 5f;
                    // Hunters are derived as all living enemies minus raiders; for example, 9
                    // alive with 3 raiders logs 6 hunters.
                    Log($"{Time.time - started:0} с: корпус {vehicle.Systems.Hull.Value:0}, Жар {vehicle.Systems.Heat.Value:0}, " +
                        $"охотников {Enemies.AliveCount - Enemies.CountRaiders()}, набег {Enemies.CountRaiders()}, Фонарь {BaseStructure.Lamp.Health.Value:0}");
                }
                yield return null;
            }

            var elapsed = Time.time - started;
            // A wreck is checked first, then the LampOut end reason; otherwise the text says the
            // vehicle held, which also covers the 80-second limit.
            var how = vehicle.Systems.Wrecked.Value ? $"машину съели за {elapsed:0} с"
                : cycle.EndReason.Value == RunEndReason.LampOut ? $"без экипажа Фонарь погас за {elapsed:0} с"
                : $"машина продержалась {elapsed:0} с";
            // Every outcome exits with code 0; the message, not the code, carries the result of
            // this scenario.
            Finish(0, "ночь в пустоши: " + how);
        }

        /// <summary>
        /// Builds a one-line seat map for logs by walking station ids 0 to 3 as Short=occupant,
        /// with a dash for an empty seat; TrimEnd removes the final space.
        /// </summary>
        private static string Seats(VehicleController vehicle)
        {
            var s = new StringBuilder();
            for (byte i = 0; i < StationInfo.Count; i++)
            {
                var id = (StationId)i;
                s.Append(StationInfo.Short(id)).Append('=');
                s.Append(vehicle.Stations.TryGetOccupant(id, out var who) ? who.Title : "—").Append(' ');
            }
            return s.ToString().TrimEnd();
        }

        /// <summary>
        /// Returns the title of the lowest-numbered of the four stations held by a bot, or a dash
        /// when none is.
        /// </summary>
        private static string SeatOfBots(VehicleController vehicle)
        {
            for (byte i = 0; i < StationInfo.Count; i++)
                if (vehicle.Stations.IsBotAt((StationId)i)) return StationInfo.Title((StationId)i);
            return "—";
        }

        /// <summary>
        /// Ждёт, при необходимости открывает экран прокачки, замеряет звук,
        /// снимает кадр и выходит.
        /// </summary>
        private IEnumerator CaptureAndQuit()
        {
            // A missing or unparsable delay falls back to 6 seconds; the invariant culture makes
            // "2.5" parse the same under any locale.
            var delay = float.TryParse(Argument("-garteto-screenshot-delay"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var d) ? d : 6f;
            yield return new WaitForSecondsRealtime(delay);

            // Экран прокачки открывается по отдельному ключу.
            if (Argument("-garteto-ui") == "upgrades" && HudRoot.Instance != null)
            {
                // Two frames after the toggle pass before audio is measured and the frame is
                // captured.
                HudRoot.Instance.ToggleWorkshop();
                yield return null;
                yield return null;
            }

            // Reads channel 0 of the listener output each frame for a quarter of a real second and
            // keeps the loudest frame's RMS. For example, a frame of constant 0.1 gives sqrt(1024
            // × 0.01 / 1024) = 0.1, and silence gives 0.
            var samples = new float[1024];
            var maxRms = 0f;
            var until = Time.realtimeSinceStartup + 0.25f;
            while (Time.realtimeSinceStartup < until)
            {
                AudioListener.GetOutputData(samples, 0);
                var sum = 0f;
                foreach (var v in samples) sum += v * v;
                maxRms = Mathf.Max(maxRms, Mathf.Sqrt(sum / samples.Length));
                yield return null;
            }

            var gameAudio = GameAudio.Instance;
            // Reports the listener count, the loaded clip count and whether both day and night
            // music exist, falling back to 0 and false when GameAudio is absent.
            Log($"аудиовыход: слушателей {FindObjectsByType<AudioListener>().Length}, " +
                $"SFX {(gameAudio != null ? gameAudio.LoadedClipCount : 0)}, музыка {gameAudio != null && gameAudio.HasDayMusic && gameAudio.HasNightMusic}, " +
                $"RMS {maxRms:0.00000}");

            // Unity writes the capture at the end of the frame, so the ten frames below give it
            // time before the process quits.
            ScreenCapture.CaptureScreenshot(_screenshotPath);
            for (var i = 0; i < 10; i++) yield return null;
            Log($"кадр сохранён: {_screenshotPath} ({Screen.width}×{Screen.height})");
            // Always exits with 0; this path does not go through Finish and does not shut down
            // networking.
            Application.Quit(0);
        }

        /// <summary>
        /// Strictly greater than Timeout, checked only where a loop calls it.
        /// </summary>
        private bool TimedOut() => Time.realtimeSinceStartup - _started > Timeout;

        /// <summary>
        /// Single exit point for scenarios: logs the verdict, shuts down networking when a manager
        /// exists so the peer sees the disconnect, then quits with the code, where 0 means success.
        /// </summary>
        private void Finish(int code, string message)
        {
            Log($"ИТОГ: {message} (код {code})");
            if (NetworkManager.Singleton != null) NetworkManager.Singleton.Shutdown();
            Application.Quit(code);
        }

        private static void Log(string message) => Debug.Log("[AutoTest] " + message);

        /// <summary>
        /// Returns the value after the first exact match of the flag; an absent flag, or one given
        /// as the last argument, yields null.
        /// </summary>
        private static string Argument(string name)
        {
            var args = Environment.GetCommandLineArgs();
            for (var i = 0; i < args.Length - 1; i++)
                if (args[i] == name) return args[i + 1];
            return null;
        }

        /// <summary>
        /// Drops the height so distances are measured on the ground plane only.
        /// </summary>
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        // ---------------------------------------------------------------- клиент

        private IEnumerator RunClient()
        {
            // Client half of the paired test. Each step waits on state the host produces, and the
            // host in turn waits for this side's seat change, purchase, choices and disconnect.
            var vehicle = VehicleController.Active;
            GameCycle cycle = null;
            var feedBuyer = -1;
            // Records the buyer from the Purchased event: in level-choice mode any purchase
            // counts, otherwise only Armor. It reads cycle when it fires, so it is subscribed only
            // after step 5 assigns cycle.
            Action<int, UpgradeId, int> onPurchase = (buyer, id, level) =>
            {
                if (cycle.UsesLevelChoices || id == UpgradeId.Armor) feedBuyer = buyer;
            };

            yield return new WaitForSecondsRealtime(0.5f);
            Log($"подключён, мой пост {vehicle.Stations.LocalStation}");

            // 1) Ждём, пока бот довезёт машину до точки пересадки.
            var botSeenAt = -1f;
            // The bot must hold the driver seat for more than 3 continuous seconds, and the
            // vehicle must be within 2 m of the handoff point on the ground; losing the bot resets
            // the timer.
            while (true)
            {
                if (TimedOut()) { Finish(6, "бот так и не сел за руль"); yield break; }
                var botDrives = vehicle.Stations.IsBotAt(StationId.Driver);
                if (botDrives && botSeenAt < 0f) botSeenAt = Time.time;
                if (!botDrives) botSeenAt = -1f;
                if (botSeenAt > 0f && Time.time - botSeenAt > 3f
                    && Flat(vehicle.transform.position - HandoffPoint).magnitude < 2f) break;
                yield return null;
            }

            // 2) Садимся за руль и ждём владения машиной.
            vehicle.Stations.RequestHopRpc(StationId.Driver);
            // Ownership moving to this client is what shows that the hop to the wheel took effect.
            while (!vehicle.IsOwner)
            {
                if (TimedOut()) { Finish(7, "владение машиной не перешло клиенту"); yield break; }
                yield return null;
            }
            Log($"я за рулём и владею машиной; бот теперь на посту {SeatOfBots(vehicle)}; вижу врагов: {Enemies.AliveCount}");

            // 3) Водим сами.
            var before = vehicle.transform.position;
            var outward = Flat(before - BaseLayout.Center);
            // Steers away from the base centre by turning that world direction into screen input;
            // within 1 m of the centre the vector is too short to use, so plain screen-up is sent.
            CrewPlayer.Local.DebugMove = outward.sqrMagnitude > 1f ? IsoMath.WorldToScreenDir(outward.normalized) : Vector2.up;
            yield return new WaitForSecondsRealtime(4f);
            CrewPlayer.Local.DebugMove = null;
            Log($"клиент проехал {Flat(vehicle.transform.position - before).magnitude:0.0} м, Жар {vehicle.Systems.Heat.Value:0}");

            // 4) Видит рестарт.
            while (vehicle.Systems.Run.Value < 1)
            {
                if (TimedOut()) { Finish(8, "не дождался рестарта"); yield break; }
                yield return null;
            }
            // A run counter of 1 is the host's restart; the log is taken 2.5 real seconds after
            // the counter changes.
            yield return new WaitForSecondsRealtime(2.5f);
            Log($"рестарт увиден клиентом: забег #{vehicle.Systems.Run.Value}, корпус {vehicle.Systems.Hull.Value:0}, " +
                $"машина в {Flat(vehicle.transform.position - BaseLayout.Pad).magnitude:0.0} м от гаража");

            // 5) Ждём склад или открытые выборы с карточками.
            cycle = GameCycle.Instance;
            // Level-choice mode waits for pending choices, an open choice window and a draft with
            // cards; shop mode waits for at least 5 scrap and an open shop. GameCycle.Instance is
            // read again each frame because it may still be null.
            while (cycle == null || (cycle.UsesLevelChoices
                       ? cycle.PendingChoices <= 0 || !cycle.ChoicesOpen || !cycle.Draft.Value.HasCards
                       : cycle.Scrap.Value < 5 || !cycle.ShopOpen))
            {
                if (TimedOut()) { Finish(13, "склад так и не пополнился"); yield break; }
                cycle = GameCycle.Instance;
                yield return null;
            }

            // Reset before subscribing, so only a purchase made from here on counts.
            feedBuyer = -1;
            GameCycle.Purchased += onPurchase;
            // Revision of the draft this client answers; it is reused below to check that a stale
            // pick is refused.
            var draftRevision = cycle.Draft.Value.Revision;
            if (cycle.UsesLevelChoices)
            {
                // Общая пауза: машина и часы стоят, экран выбора виден.
                while (!cycle.ChoosingUpgrade)
                {
                    if (TimedOut()) { Finish(21, "общая пауза не дошла до клиента"); yield break; }
                    yield return null;
                }
                var phaseLeft = cycle.PhaseRemaining;
                var runSeconds = cycle.RunSeconds;
                var pausedAt = vehicle.transform.position;
                yield return new WaitForSecondsRealtime(0.6f);
                // The pause holds only if, over 0.6 real seconds, timeScale is 0, phase time and
                // run time moved less than 0.01, and the vehicle moved less than 0.05 m.
                var paused = Time.timeScale == 0f
                             && Mathf.Abs(cycle.PhaseRemaining - phaseLeft) < 0.01f
                             && Mathf.Abs(cycle.RunSeconds - runSeconds) < 0.01f
                             && Vector3.Distance(pausedAt, vehicle.transform.position) < 0.05f;
                if (!paused || !HudRoot.Instance.ChoicesVisible)
                { Finish(22, "автоэкран или общая пауза не работают у клиента"); yield break; }
                Log("автовыбор у клиента: бой, машина и часы стоят, сетевой выбор доступен");
            }

            if (cycle.UsesLevelChoices) cycle.RequestChooseUpgradeRpc(0, draftRevision);
            else cycle.RequestUpgradeRpc(UpgradeId.Armor);
            // Waits for both the applied upgrade and the feed entry; either one alone does not end
            // the loop.
            while ((cycle.UsesLevelChoices ? cycle.UpgradeCount < 1 : cycle.Level(UpgradeId.Armor) < 1) || feedBuyer < 0)
            {
                // Unsubscribes before exiting so the handler does not stay attached after the
                // scenario ends.
                if (TimedOut())
                { GameCycle.Purchased -= onPurchase; Finish(14, "прокачка или запись ленты не дошла"); yield break; }
                yield return null;
            }
            GameCycle.Purchased -= onPurchase;
            // The feed must name this client's own player number as the buyer.
            if (feedBuyer != CrewPlayer.Local.Number.Value)
            { Finish(19, $"в ленте не тот покупатель: P{feedBuyer}"); yield break; }
            if (cycle.UsesLevelChoices)
            {
                // Повтор уже использованной порции не должен применяться.
                cycle.RequestChooseUpgradeRpc(1, draftRevision);
                // After resending the used revision with a different card, UpgradeCount must still
                // be 1 a quarter of a second later.
                yield return new WaitForSecondsRealtime(0.25f);
                if (cycle.UpgradeCount != 1) { Finish(20, "старый выбор применился повторно"); yield break; }
            }
            Log($"прокачка у клиента: применено {cycle.UpgradeCount}, общий уровень {cycle.CrewLevel.Value}; лента P{feedBuyer}");

            // 6) Видит ночь: ночные формы врагов, луч Фонаря, башни и частокол.
            while (!cycle.BaseDefense)
            {
                if (TimedOut()) { Finish(15, "ночь не наступила"); yield break; }
                yield return null;
            }
            yield return new WaitForSecondsRealtime(0.5f);
            var localStation = vehicle.Stations.LocalStation;
            // Counts enemies flagged NightBorn; a count of zero fails the run with code 18.
            var nightForms = 0;
            foreach (var enemy in EnemyBase.All)
                if (enemy.NightBorn.Value) nightForms++;
            if (nightForms == 0) { Finish(18, "ночная форма не пришла клиенту"); yield break; }
            var beamOn = BaseLamp.Instance != null && BaseLamp.Instance.BeamOn;
            // Reported as 2 only when both the cannon and the machine-gun tower are found,
            // otherwise 0.
            var towers = BaseTower.Get(BaseTower.Weapon.Cannon) != null && BaseTower.Get(BaseTower.Weapon.MachineGun) != null ? 2 : 0;
            var wallsAlive = BaseStructure.CountAliveWalls(out var wallsTotal);
            Log($"ночь у клиента: мой пост «{StationInfo.BaseTitle(localStation)}», луч Фонаря {(beamOn ? "горит" : "погашен")}, " +
                $"башен {towers}, ночных форм {nightForms}, частокол {wallsAlive}/{wallsTotal}");

            // A positive night kill count shows the host's score reached this client.
            while (cycle.NightKills.Value <= 0)
            {
                if (TimedOut()) { Finish(16, "счёт ночи не пришёл клиенту"); yield break; }
                yield return null;
            }
            Log($"счёт ночи виден клиенту: отбито {cycle.NightKills.Value}, лом без изменений {cycle.Scrap.Value}");

            // 7) Видит утро и общую очередь выборов.
            while (cycle.Phase.Value != CyclePhase.Morning || cycle.Day.Value != 2)
            {
                if (TimedOut()) { Finish(17, "утро не наступило"); yield break; }
                yield return null;
            }
            Log($"утро дня {cycle.Day.Value} у клиента, дневные выборы {(cycle.ChoicesOpen ? "открыты" : "закрыты")}, осталось {cycle.PendingChoices}");
            if (cycle.UsesLevelChoices)
            {
                // Picks the first card repeatedly. Each pick waits until the draft revision
                // changes, so a pick is never sent twice against the same draft.
                while (cycle.PendingChoices > 0)
                {
                    var revision = cycle.Draft.Value.Revision;
                    cycle.RequestChooseUpgradeRpc(0, revision);
                    while (cycle.Draft.Value.Revision == revision)
                    {
                        if (TimedOut()) { Finish(24, "очередь карточек не применяется на паузе"); yield break; }
                        yield return null;
                    }
                }
                // One extra frame passes before checking that the pause is lifted and timeScale is
                // back at 1.
                yield return null;
                if (cycle.ChoosingUpgrade || Time.timeScale != 1f) { Finish(25, "клиент не вышел из общей паузы"); yield break; }
                Log("вся очередь выбрана: общая пауза снята на клиенте");
            }
            // A short real wait before Finish shuts down the connection, which the host's last
            // step waits for.
            yield return new WaitForSecondsRealtime(0.5f);
            Finish(0, "клиент завершил сценарий");
        }

        // ---------------------------------------------------------------- хост

        private IEnumerator RunHost()
        {
            // Host half: drives, hands over the wheel, restarts, funds the client's purchase, then
            // runs a night and a morning and waits for the client to leave. Most checks are stored
            // in flags and judged together at the end, while a missing event fails at once through
            // the timeout.
            var nm = NetworkManager.Singleton;
            var vehicle = VehicleController.Active;
            GameCycle cycle = null;
            var hostFeedBuyer = -1;
            var hostChosen = UpgradeId.Armor;
            // Also records which upgrade was bought, so its level can be checked afterwards.
            Action<int, UpgradeId, int> onPurchase = (buyer, id, level) =>
            {
                if (cycle.UsesLevelChoices || id == UpgradeId.Armor)
                {
                    hostFeedBuyer = buyer;
                    hostChosen = id;
                }
            };

            // Враги появляются только по сценарию проверки.
            if (EnemyDirector.Instance != null)
                EnemyDirector.Instance.Enabled = false;

            // Two ids means the host itself plus one client.
            while (nm.ConnectedClientsIds.Count < 2)
            {
                if (TimedOut()) { Finish(3, "клиент не подключился"); yield break; }
                yield return null;
            }
            Log("клиент подключился; посты: " + Seats(vehicle));

            // 1) Хост сам проезжает немного вперёд.
            var hostFrom = vehicle.transform.position;
            CrewPlayer.Local.DebugMove = Vector2.up; // «вперёд» на экране
            // Three real seconds of forward input; the distance logged below is measured on the
            // ground plane only.
            yield return new WaitForSecondsRealtime(3f);
            CrewPlayer.Local.DebugMove = null;
            cycle = GameCycle.Instance;
            Log($"хост проехал {Flat(vehicle.transform.position - hostFrom).magnitude:0.0} м, колея: " +
                $"{SnowTracks.Instance.Grid.StampedCells} клеток; машина дома: {cycle.VehicleHome.Value}, " +
                $"фаза {cycle.Phase.Value}");

            // Рой рядом с машиной; хост уходит с руля.
            EnemyDirector.Instance.SpawnGroup(vehicle, 6, EnemyKind.Walker);
            // Leaving the driver seat for Gunner is expected to put a bot at the wheel, which the
            // next step checks.
            vehicle.Stations.RequestHopRpc(StationId.Gunner);
            yield return new WaitForSecondsRealtime(0.5f);

            // 2) За руль садится бот и ведёт машину.
            var botDriving = vehicle.Stations.IsBotAt(StationId.Driver);
            var botFrom = vehicle.transform.position;
            yield return new WaitForSecondsRealtime(2f);
            var botMoved = Flat(vehicle.transform.position - botFrom).magnitude;
            Log($"бот за рулём: {botDriving}, проехал {botMoved:0.0} м; посты: {Seats(vehicle)}");

            // 3) Бот останавливается, машину ставят на точку пересадки,
            //    и хост ждёт, пока за руль сядет клиент.
            vehicle.Stations.TryGetOccupant(StationId.Driver, out var driver);
            // The driver may carry no CrewBot; in that case the seat is left as it is.
            var bot = driver != null ? driver.GetComponent<CrewBot>() : null;
            if (bot != null)
            {
                // The bot is disabled and given zero movement input while the vehicle is moved; it
                // is enabled again once the client holds the wheel.
                bot.enabled = false;
                driver.ServerSetBotInput(Vector2.zero, HandoffPoint + BaseLayout.GateOuter, 0);
            }
            // This puts the vehicle inside the 2 m the client waits for in its step 1.
            vehicle.TeleportRpc(HandoffPoint + Vector3.up * 0.2f, BaseLayout.PadRotation);
            Log("пересадка на свободном участке дороги");

            // Loops until the driver seat is held by someone who is neither a bot nor the host's
            // own player, that is, the client.
            while (!vehicle.Stations.TryGetOccupant(StationId.Driver, out var seated) || seated.IsBot || seated == CrewPlayer.Local)
            {
                if (TimedOut()) { Finish(4, "клиент так и не сел за руль"); yield break; }
                yield return null;
            }
            if (bot != null) bot.enabled = true;

            var handoffAt = vehicle.transform.position;
            // Five real seconds pass while the client drives; the final check needs more than 5 m
            // of movement, a non-zero owner id and a gear above 0.
            yield return new WaitForSecondsRealtime(5f);
            var clientMoved = Flat(vehicle.transform.position - handoffAt).magnitude;
            var ownerId = vehicle.NetworkObject.OwnerClientId;
            var geared = vehicle.Gear.Value > ManualTransmission.Neutral;
            Log($"под клиентом машина у хоста сдвинулась на {clientMoved:0.0} м; владелец {ownerId}; передача {vehicle.Gear.Value}; убито {vehicle.Systems.Kills.Value}; посты: {Seats(vehicle)}");

            // 4) Взрыв и рестарт.
            vehicle.Systems.ServerDamage(9999f);
            // One frame lets the damage apply before IsGameOver is read.
            yield return null;
            var died = vehicle.Systems.IsGameOver;

            NetBootstrap.Instance.ServerRestart();
            yield return new WaitForSecondsRealtime(2f);
            var dist = Flat(vehicle.transform.position - NetBootstrap.Instance.SpawnPoint).magnitude;
            // After 2 real seconds the run must be live again: run 1, day 1, hull at 300 and the
            // vehicle within 5 m of the spawn point.
            var restarted = !vehicle.Systems.IsGameOver && vehicle.Systems.Run.Value == 1
                            && cycle.Day.Value == 1 && Mathf.Approximately(vehicle.Systems.Hull.Value, HeatModel.MaxHull) && dist < 5f;
            Log($"взрыв: {died}, рестарт: {restarted}, машина в {dist:0.0} м от гаража");

            // 5) Клиент покупает прокачку, когда машина снова дома.
            while (!cycle.VehicleHome.Value)
            {
                if (TimedOut()) { Finish(10, "после рестарта машина не дома"); yield break; }
                yield return null;
            }

            // Reset before subscribing, so an earlier purchase cannot satisfy the wait.
            hostFeedBuyer = -1; hostChosen = UpgradeId.Armor;
            GameCycle.Purchased += onPurchase;
            // Adds 60 resources for the client to spend; the client's step 5 waits for the result
            // of this.
            cycle.ServerAddResources(60);
            while ((cycle.UsesLevelChoices ? cycle.UpgradeCount < 1 : cycle.Level(UpgradeId.Armor) < 1) || hostFeedBuyer < 0)
            {
                if (TimedOut()) { GameCycle.Purchased -= onPurchase; Finish(11, "прокачка от клиента не дошла"); yield break; }
                yield return null;
            }
            GameCycle.Purchased -= onPurchase;
            Log($"лента у хоста: P{hostFeedBuyer} выбрал {hostChosen}");
            // Level-choice mode expects one applied pick, two still pending and the chosen upgrade
            // at level 1; shop mode expects max hull to equal UpgradeCatalog.MaxHull(1).
            var choiceQueueOk = cycle.UsesLevelChoices
                ? cycle.UpgradeCount == 1 && cycle.PendingChoices == 2 && cycle.Level(hostChosen) == 1
                : Mathf.Approximately(vehicle.Systems.MaxHull, UpgradeCatalog.MaxHull(1));
            Log($"прокачки: общий уровень {cycle.CrewLevel.Value}, применено {cycle.UpgradeCount}, выборов {cycle.PendingChoices}");

            // Общая пауза держит очередь и часы фазы.
            if (cycle.UsesLevelChoices)
            {
                var phaseLeft = cycle.PhaseRemaining;
                yield return new WaitForSecondsRealtime(0.5f);
                // Over half a real second the pause must hold, with timeScale at 0 and phase time
                // moving less than 0.01.
                choiceQueueOk &= cycle.ChoosingUpgrade && Time.timeScale == 0f
                    && Mathf.Abs(cycle.PhaseRemaining - phaseLeft) < 0.01f;
                Log($"общая пауза у хоста держит очередь: {choiceQueueOk}, осталось {cycle.PendingChoices}");
            }

            // Ночь начинается; старая порция выборов после этого не применяется.
            var draftBeforeDusk = cycle.Draft.Value;
            // Draft and pending count from before dusk; after ServerBeginNight, a pick with that
            // revision must be refused and must leave the count unchanged.
            var choicesBeforeDusk = cycle.PendingChoices;
            cycle.ServerBeginNight();
            if (cycle.UsesLevelChoices)
                choiceQueueOk &= !cycle.ServerTryChooseUpgrade(0, draftBeforeDusk.Revision, 0)
                    && cycle.PendingChoices == choicesBeforeDusk;
            yield return null;

            // Six walkers on an arc with 22 as the second Polar argument: the offsets (i − 2.5) ×
            // 8 give −20, −12, −4, 4, 12 and 20 around 45, so the first argument runs from 25 to
            // 65.
            for (var i = 0; i < 6; i++)
                EnemyDirector.Instance.Spawn(EnemyKind.Walker, BaseLayout.Polar(BaseLayout.GateAngle + (i - 2.5f) * 8f, 22f),
                    raider: true);
            var firstKillFrom = Time.time;
            while (cycle.NightKills.Value <= 0)
            {
                if (TimedOut()) { Finish(12, "ночью никто не убил Изморозь"); yield break; }
                yield return null;
            }
            // Defence must be on and the vehicle parked for the night at the moment the first kill
            // is seen.
            var nightDefense = cycle.BaseDefense && vehicle.IsParkedForNight;
            Log($"ночь: оборона {nightDefense}, первое убийство через {Time.time - firstKillFrom:0.0} с; посты: {Seats(vehicle)}; " +
                $"пушка {BaseTower.Get(BaseTower.Weapon.Cannon).Ammo.Value} снар., Фонарь {BaseStructure.Lamp.Health.Value:0}");
            yield return new WaitForSecondsRealtime(1f);

            // 6) Утро: клиент выбирает всю очередь.
            cycle.ServerBeginMorning();
            // In level-choice mode the host waits while the client drains the queue; in shop mode
            // the loop is skipped.
            while (cycle.UsesLevelChoices && cycle.ChoosingUpgrade)
            {
                if (TimedOut()) { Finish(23, "клиент не завершил очередь утренних выборов"); yield break; }
                yield return null;
            }
            yield return new WaitForSecondsRealtime(0.2f);
            var dawnOk = cycle.Phase.Value == CyclePhase.Morning && cycle.Day.Value == 2 && Enemies.CountRaiders() == 0;
            // && binds before ||, so shop mode passes this part, while level-choice mode needs
            // three applied upgrades and timeScale 1.
            dawnOk &= !cycle.UsesLevelChoices || cycle.UpgradeCount == 3 && Time.timeScale == 1f;
            Log($"рассвет: утро дня {cycle.Day.Value}, банк {cycle.Scrap.Value} лома, врагов {Enemies.AliveCount}");

            // 7) Клиент отключается; машина остаётся у сервера.
            while (nm.ConnectedClientsIds.Count > 1)
            {
                if (TimedOut()) { Finish(9, "клиент не отключился"); yield break; }
                yield return null;
            }
            yield return new WaitForSecondsRealtime(0.5f);
            // Client id 0 is the server, so the vehicle must still exist and be owned by it again.
            var serverKept = VehicleController.Active != null
                             && VehicleController.Active.NetworkObject.OwnerClientId == NetworkManager.ServerClientId;
            Log("клиент отключился: машина " + (serverKept ? "осталась, владелец — сервер" : "ПРОПАЛА") +
                "; посты: " + (serverKept ? Seats(VehicleController.Active) : "—"));

            // Every flag gathered above must hold; ownerId != 0 confirms the client owned the
            // vehicle after the handoff, and any false flag gives exit code 5.
            var ok = botDriving && botMoved > 3f && clientMoved > 5f && geared && ownerId != NetworkManager.ServerClientId
                     && died && restarted && choiceQueueOk && hostFeedBuyer > 1
                     && nightDefense && dawnOk && serverKept;
            Finish(ok ? 0 : 5, ok ? "УСПЕХ" : "не все проверки прошли");
        }
    }
}

/*
 * Holds the shared vehicle's state in network variables that only the server writes and every
 * client reads. Each server frame, Update warms the fire while the vehicle is docked at home.
 * Otherwise it auto-feeds the boiler when heat runs low, drains heat by speed, boost, night and
 * weather, and turns night cold into hull damage through ServerDamage. When hull reaches zero,
 * Wrecked is set, the explosion plays on every peer and GameCycle ends the run. From then on
 * IsGameOver blocks damage, repair, kills, boosters and morning service until ServerResetRun
 * clears Wrecked. Buffs are stored as server-time end stamps, so each peer works out the remaining
 * time itself.
 */
using System;
using GarteTo.Audio;
using GarteTo.Core;
using GarteTo.Net;
using Unity.Netcode;
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// Recursos do veículo. Servidor é a autoridade de todos os valores.
    /// </summary>
    public sealed class VehicleSystems : NetworkBehaviour
    {
        /// <summary>
        /// Heat stays between 0 and 100; 60 is the level restored on reset, at home and by morning
        /// service.
        /// </summary>
        public readonly NetworkVariable<float> Heat = new(HeatModel.Start);
        public readonly NetworkVariable<int> Fuel = new(HeatModel.StartFuel);
        public readonly NetworkVariable<float> Hull = new(HeatModel.MaxHull);
        public readonly NetworkVariable<int> Scrap = new();
        /// <summary>
        /// Both buff fields hold absolute server times from GameCycle.TimeFor; any stamp at or
        /// before the current time means the buff is off, so writing 0 clears it.
        /// </summary>
        public readonly NetworkVariable<double> SpeedBuffUntil = new();
        public readonly NetworkVariable<double> DamageBuffUntil = new();
        public readonly NetworkVariable<bool> Wrecked = new();
        public readonly NetworkVariable<int> Kills = new();
        /// <summary>
        /// Incremented on every ServerResetRun, so its value changes with each new run.
        /// </summary>
        public readonly NetworkVariable<int> Run = new();

        private const float HomeWarmPerSecond = 6;

        /// <summary>
        /// Server-only cooldown measured in Time.time seconds; it is not replicated.
        /// </summary>
        private float _nextStokeAllowed;
        private VehicleController _vehicle;

        // GameCycle fica vivo entre renascimentos: reiniciar o carro sozinho não pode
        // reabrir a corrida que acabou, senão os atores voltariam a agir.
        public bool IsGameOver => Wrecked.Value
            || GameCycle.Instance != null && GameCycle.Instance.IsRunOver;

        // Recursos moram no próprio Network Prefab, que é congelado: hull máximo, capacidade
        // de combustível e inícios de corrida vêm do nível no momento da leitura.
        public float MaxHull => UpgradeCatalog.MaxHull(GameCycle.LevelOf(UpgradeId.Armor));
        public int FuelCapacity => UpgradeCatalog.FuelCapacity(GameCycle.LevelOf(UpgradeId.Boiler));
        public int StartFuel => UpgradeCatalog.StartFuel(GameCycle.LevelOf(UpgradeId.Boiler));
        public int CargoCapacity => UpgradeCatalog.CargoSlots(GameCycle.LevelOf(UpgradeId.Cargo));

        /// <summary>
        /// Cargo is used when there is no spawned GameCycle to ask, so scrap is then stored on the
        /// vehicle.
        /// </summary>
        public bool UsesCargo => GameCycle.Instance == null
            || !GameCycle.Instance.IsSpawned
            || GameCycle.Instance.LegacyUpgrades.Value;

        public float CargoSpeedMultiplier => UsesCargo
            ? HeatModel.CargoSpeedMultiplier(Scrap.Value, CargoCapacity) : 1;

        /// <summary>
        /// Always false without cargo, since scrap then goes straight to GameCycle.
        /// </summary>
        public bool CargoFull => UsesCargo && Scrap.Value >= CargoCapacity;

        private double ServerNow => GameCycle.TimeFor(NetworkManager);
        /// <summary>
        /// Remaining time is the end stamp minus server time, floored at 0, and reads 0 before the
        /// object is spawned.
        /// </summary>
        public float SpeedBuffRemaining => IsSpawned
            ? Mathf.Max(0, (float)(SpeedBuffUntil.Value - ServerNow)) : 0;
        public float DamageBuffRemaining => IsSpawned
            ? Mathf.Max(0, (float)(DamageBuffUntil.Value - ServerNow)) : 0;
        public float SpeedBuffMultiplier => SpeedBuffRemaining > 0 ? BoosterPickup.SpeedMultiplier : 1;
        public float WeaponDamageMultiplier => DamageBuffRemaining > 0 ? BoosterPickup.DamageMultiplier : 1;

        private void Awake()
        {
            _vehicle = GetComponent<VehicleController>();
        }

        private void Update()
        {
            if (!IsServer || !IsSpawned || IsGameOver || GameCycle.GameplayPaused)
            { return; }

            GameCycle cycle = GameCycle.Instance;
            // At home heat rises 6 per second up to 60 and nothing drains, so from 30 it takes 5
            // seconds to reach 60; heat above 60 is left alone, and returning early also skips
            // cold damage.
            if (cycle != null && cycle.VehicleHome.Value)
            {
                // Debaixo do cais o fogo volta da revisão e nada drena até o jogador sair.
                if (Heat.Value < HeatModel.Start)
                {
                    Heat.Value = Mathf.Min(HeatModel.Start, Heat.Value + HomeWarmPerSecond * Time.deltaTime);
                }
                return;
            }

            float normalizedSpeed = _vehicle.ReplicatedSpeed / HeatModel.BaseMaxSpeed;
            // Feeding starts below 42 and is limited by the cooldown in AutoFeedBoiler, so one
            // stoke from 40 gives 58 and feeding stops until heat falls again.
            if (Heat.Value < 42 && Fuel.Value > 0)
            { AutoFeedBoiler(); }
            float drain = HeatModel.Drain(normalizedSpeed, _vehicle.NetBoosting.Value);
            // Night triples the drain and weather multiplies on top: a base drain of 1 at night
            // with a weather factor of 1.5 removes 4.5 heat per second.
            if (cycle != null && cycle.IsNight) { drain *= HeatModel.NightDrainMultiplier; }
            if (cycle != null) { drain *= DayPlan.HeatDrainMultiplier(cycle.Weather.Value); }
            Heat.Value = Mathf.Clamp(Heat.Value - drain * Time.deltaTime, 0, HeatModel.Max);
            // À noite, com fogo baixo, o frio corrói o casco.
            if (cycle != null && cycle.IsNight && !cycle.VehicleHome.Value)
            { ServerDamage(HeatModel.NightColdDamage(Heat.Value) * Time.deltaTime); }
        }

        public void ServerDamage(float amount)
        {
            // Damage is discarded while gameplay is paused or after the run is over, so once
            // Wrecked is set a further hit cannot replay the explosion or end the run again.
            if (!IsServer || amount <= 0 || IsGameOver || GameCycle.GameplayPaused)
            { return; }
            Hull.Value = Mathf.Max(0, Hull.Value - amount);
            if (Hull.Value <= 0)
            {
                // Wrecked is set before the RPC and the run end, so IsGameOver is already true for
                // anything those calls trigger.
                Wrecked.Value = true;
                ExplodedRpc(transform.position);
                if (GameCycle.Instance != null)
                { GameCycle.Instance.ServerEndRun(RunEndReason.VehicleLost); }
            }
        }

        /// <summary>
        /// Runs on the server and on every client, so each peer plays the same explosion and shake
        /// locally.
        /// </summary>
        [Rpc(SendTo.Everyone)]
        private void ExplodedRpc(Vector3 at)
        {
            Fx.Explosion(at + Vector3.up, 4f);
            Fx.Explosion(at + Vector3.up * 2 + Vector3.right, 3);
            Fx.Burst(at + Vector3.up * 1.5f, Palette.Olive2, 14);
            Fx.Burst(at + Vector3.up * 1.5f, Palette.Rust2, 10);
            Fx.ShakeNear(at, 4, 0.5f);
        }

        public void ServerRepair(float amount)
        {
            // Repair is refused after game over, so a wreck is undone only by ServerResetRun; the
            // result never exceeds the current MaxHull.
            if (!IsServer || amount <= 0 || IsGameOver)
            { return; }
            Hull.Value = Mathf.Min(MaxHull, Hull.Value + amount);
        }

        public int ServerAddLoot(LootKind kind)
        {
            // This overload gives 3 fuel for a fuel pickup and 1 of anything else.
            int amount = kind == LootKind.Fuel ? HeatModel.FuelPerCanister : 1;
            return ServerAddLoot(kind, amount);
        }

        public int ServerAddLoot(LootKind kind, int amount)
        {
            if (!IsServer || amount <= 0)
            { return 0; }
            if (kind == LootKind.Fuel)
            {
                // Fuel is capped at FuelCapacity, but the return value is the requested amount,
                // not the part that fit.
                Fuel.Value = Mathf.Min(FuelCapacity, Fuel.Value + amount);
                return amount;
            }

            // UsesCargo is true whenever GameCycle.Instance is null, so reaching this branch means
            // the instance exists and is spawned.
            if (!UsesCargo)
            {
                GameCycle.Instance.ServerOnScrapCollected(amount);
                return amount;
            }

            // Only free space is accepted. With capacity 5, scrap 4 and amount 3 the result is 1;
            // if scrap already exceeds a smaller capacity, the clamp gives 0 and nothing is added.
            int accepted = Mathf.Clamp(CargoCapacity - Scrap.Value, 0, amount);
            if (accepted > 0)
            {
                Scrap.Value += accepted;
                if (GameCycle.Instance != null)
                { GameCycle.Instance.ServerOnScrapCollected(accepted); }
            }
            return accepted;
        }

        public void ServerApplyBooster(BoosterKind kind)
        {
            if (!IsServer || IsGameOver)
            { return; }
            double now = ServerNow;
            float duration = BoosterPickup.Duration(kind);
            NetworkVariable<double> end = kind == BoosterKind.Speed
                ? SpeedBuffUntil : DamageBuffUntil;
            // Estende até o dobro da duração base: o jogador pode empilhar o bônus.
            end.Value = Math.Min(Math.Max(end.Value, now) + duration, now + duration * 2);
            if (GameCycle.Instance != null)
            { GameCycle.Instance.ServerAnnounceBooster(kind); }
        }

        public void ServerClearBoosters()
        {
            if (!IsServer)
            { return; }
            SpeedBuffUntil.Value = 0;
            DamageBuffUntil.Value = 0;
        }

        public int ServerTakeCargo()
        {
            if (!IsServer)
            { return 0; }
            int taken = Scrap.Value;
            Scrap.Value = 0;
            return taken;
        }

        /// <summary>
        /// Only ever raises fuel: a target at or below the current value changes nothing, and the
        /// result is capped at FuelCapacity.
        /// </summary>
        public void ServerRefuelTo(int fuel)
        {
            if (IsServer && Fuel.Value < fuel)
            {
                Fuel.Value = Mathf.Min(FuelCapacity, fuel);
            }
        }

        // Revisão do nascer do sol.
        public void ServerMorningService()
        {
            if (!IsServer || IsGameOver)
            { return; }

            Hull.Value = MaxHull;
            ServerRefuelTo(StartFuel);
            // Heat above 60 is kept; only a colder fire is raised to 60.
            Heat.Value = Mathf.Max(Heat.Value, HeatModel.Start);
            _vehicle.Stations.ServerClearIce();
            _vehicle.Weapons.ServerResetWeapons();
            if (_vehicle.Repair != null) { _vehicle.Repair.ServerSetMode(false); }
            ServerClearBoosters();
        }

        public void ServerAddKill()
        {
            if (IsServer && !IsGameOver)
            {
                Kills.Value++;
            }
        }

        /// <summary>
        /// Runs even after game over, because this is the only place in the class that clears
        /// Wrecked. Resetting the stoke cooldown lets the boiler feed at once.
        /// </summary>
        public void ServerResetRun()
        {
            if (!IsServer)
            {
                return;
            }
            Heat.Value = HeatModel.Start;
            Fuel.Value = StartFuel;
            Hull.Value = MaxHull;
            Scrap.Value = 0;
            Kills.Value = 0;
            _nextStokeAllowed = 0;
            Run.Value++;
            Wrecked.Value = false;
            ServerClearBoosters();
            _vehicle.Weapons.ServerResetWeapons();
            if (_vehicle.Repair != null) { _vehicle.Repair.ServerResetChallenge(); }
        }

        [Rpc(SendTo.Server)]
        public void RequestRestartRpc(RpcParams rpcParams = default)
        {
            // Only a request from the host is acted on; requests from any other sender are
            // ignored.
            if (rpcParams.Receive.SenderClientId != NetworkManager.ServerClientId)
            {
                return;
            }
            if (NetBootstrap.Instance != null)
            {
                NetBootstrap.Instance.ServerRestart();
            }
        }

        private void AutoFeedBoiler()
        {
            if (!IsServer || IsGameOver)
            {
                return;
            }
            if (Time.time < _nextStokeAllowed || Fuel.Value <= 0)
            {
                return;
            }
            // The 0.8 second cooldown allows at most one stoke per interval, even though Update
            // calls this every frame while heat stays under 42.
            _nextStokeAllowed = Time.time + HeatModel.StokeCooldown;
            Fuel.Value--;
            Heat.Value = Mathf.Min(HeatModel.Max, Heat.Value + HeatModel.StokeHeat);
            StokedRpc();
        }

        /// <summary>
        /// Plays the boiler sound and a fire burst above the Collector station socket on every
        /// peer.
        /// </summary>
        [Rpc(SendTo.Everyone)]
        private void StokedRpc()
        {
            GameAudio.Play(Sfx.Boiler, transform.position);
            Fx.Burst(_vehicle.Stations.Socket(StationId.Collector).position + Vector3.up * 1.2f,
                Palette.Fire4, 5);
        }

        [Rpc(SendTo.Server)]
        public void ConsumeHeatRpc(float amount)
        {
            if (GameCycle.GameplayPaused)
            {
                return;
            }
            // The requested amount is clamped to 0..8 per call, so a negative value cannot add
            // heat, and heat never drops below 0.
            Heat.Value = Mathf.Max(0, Heat.Value - Mathf.Clamp(amount, 0, HeatModel.BoostCost));
        }
    }
}

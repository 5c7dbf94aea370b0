/*
 * Networked field pickup that the server awards to the active vehicle once it drives within reach,
 * then despawns for every peer. Each instance joins a static list in OnNetworkSpawn and leaves it
 * in OnNetworkDespawn; ServerDespawnAll walks that list, and it is cleared on subsystem
 * registration. The server copies InitialKind into the replicated Kind at spawn, and every peer
 * recolors body and glow from Kind. Update animates the view on every peer, but only the server
 * runs the distance check and pickup.
 */
using System.Collections.Generic;
using GarteTo.Audio;
using GarteTo.Core;
using Unity.Netcode;
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// Бустер на поле: машина, подъехавшая ближе <see cref="PickupRadius"/> (сверх полуширины корпуса), получает
    /// эффект (<see cref="VehicleSystems.ServerApplyBooster"/>). Подбор делает сервер, бустер исчезает у всех.
    /// Оставшиеся после конца партии убираются <see cref="ServerDespawnAll"/>.
    /// </summary>
    public sealed partial class BoosterPickup : NetworkBehaviour
    {
        /// <summary>Радиус подбора сверх полуширины корпуса машины.</summary>
        public const float PickupRadius = 2.8f;
        public const float SpeedDuration = 12f, DamageDuration = 15f;
        public const float SpeedMultiplier = 1.35f, DamageMultiplier = 1.5f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => s_All.Clear();

        private static readonly List<BoosterPickup> s_All = new();
        public static IReadOnlyList<BoosterPickup> All => s_All;

        public readonly NetworkVariable<BoosterKind> Kind = new();
        public BoosterKind InitialKind { get; set; }

        [SerializeField] private Renderer body, glow;
        [SerializeField] private Transform view;

        public static float Duration(BoosterKind kind) => kind == BoosterKind.Speed ? SpeedDuration : DamageDuration;
        public static string Title(BoosterKind kind) => kind == BoosterKind.Speed ? "Форсаж" : "Ярость";

        public override void OnNetworkSpawn()
        {
            // InitialKind must be assigned before spawning, since only the server writes Kind and
            // clients receive it by replication.
            if (IsServer) Kind.Value = InitialKind;
            s_All.Add(this);
            Kind.OnValueChanged += OnKindChanged;
            // Called directly so the colors match Kind at spawn even if no change event follows.
            ApplyLook();
        }

        public override void OnNetworkDespawn()
        {
            s_All.Remove(this);
            Kind.OnValueChanged -= OnKindChanged;
        }

        private void OnKindChanged(BoosterKind previous, BoosterKind current) => ApplyLook();

        private void ApplyLook()
        {
            bool speed = Kind.Value == BoosterKind.Speed;
            if (body != null) Fx.SetColor(body, speed ? Palette.Fire4 : Palette.Danger2);
            if (glow != null) Fx.SetColor(glow, speed ? Palette.Fire7 : Palette.Danger3);
        }

        private void Update()
        {
            if (view != null)
            {
                // Ступенчатое вращение и подпрыгивание (8 шагов в секунду), фаза сдвинута по NetworkObjectId.
                float f = Mathf.Floor(Time.time * 8f) / 8f + NetworkObjectId * 0.31f;
                // Bounce height stays between 0.15 and 0.40 above the pivot.
                view.localPosition = new Vector3(0f, 0.15f + Mathf.Abs(Mathf.Sin(f * 2.4f)) * 0.25f, 0f);
                // Rotation is 90° per unit of f, so 11.25° per step and 90° per second.
                view.localRotation = Quaternion.Euler(0f, Mathf.Repeat(f * 90f, 360f), 0f);
            }

            if (!IsServer || !IsSpawned) return;
            var vehicle = VehicleController.Active;
            if (vehicle == null || !vehicle.IsTargetable) return;
            var d = vehicle.transform.position - transform.position;
            // Height is dropped so only horizontal distance counts.
            d.y = 0f;
            // With a hull half-width of 1, reach is 3.8, compared squared (14.44) against the
            // squared distance.
            float reach = PickupRadius + VehicleController.HullHalfSize.x;
            if (d.sqrMagnitude > reach * reach) return;

            vehicle.Systems.ServerApplyBooster(Kind.Value);
            // The RPC is sent before Despawn, while the object is still spawned.
            PickedRpc(transform.position, Kind.Value);
            NetworkObject.Despawn(true);
        }

        /// <summary>Подбор у всех: звук и вспышка цвета бустера.</summary>
        [Rpc(SendTo.ClientsAndHost)]
        private void PickedRpc(Vector3 at, BoosterKind kind)
        {
            GameAudio.Play(Sfx.Upgrade, at);
            Fx.Flash(at + Vector3.up * 0.5f, kind == BoosterKind.Speed ? Palette.Fire7 : Palette.Danger3, 1.2f, 0.15f, 1.5f);
        }

        /// <summary>Конец партии: убрать все оставшиеся на поле бустеры.</summary>
        public static void ServerDespawnAll()
        {
            // Iterates backwards because each Despawn runs OnNetworkDespawn, which removes that
            // entry from s_All during the loop.
            for (int i = s_All.Count - 1; i >= 0; i--)
                if (s_All[i].IsSpawned) s_All[i].NetworkObject.Despawn(true);
        }
    }
}

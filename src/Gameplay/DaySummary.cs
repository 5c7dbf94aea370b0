/*
 * Holds one day's tallies as a value type that Netcode can send and compare field by field;
 * GrowthPercent is computed on each side rather than sent.
 */
using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace GarteTo.Gameplay
{
    public struct DaySummary : INetworkSerializable, IEquatable<DaySummary>
    {
        public int Day;
        public int RustKills;
        public int Scrap;
        public int Lost;
        public int NightKills;
        public int PreviousScrap;
        public int Bank;
        /// <summary>
        /// Percent change from PreviousScrap to Scrap, rounded to nearest: 40 to 50 gives 10*100/40
        /// = 25, and a PreviousScrap of zero or below returns 0 instead of dividing by it.
        /// </summary>
        public int GrowthPercent => PreviousScrap <= 0 ? 0 : Mathf.RoundToInt((Scrap - PreviousScrap) * 100f / PreviousScrap);

        /// <summary>
        /// The same method both reads and writes, so this field order is the wire layout and must
        /// match on every peer.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Day);
            serializer.SerializeValue(ref RustKills);
            serializer.SerializeValue(ref Scrap);
            serializer.SerializeValue(ref Lost);
            serializer.SerializeValue(ref NightKills);
            serializer.SerializeValue(ref PreviousScrap);
            serializer.SerializeValue(ref Bank);
        }

        public bool Equals(DaySummary other) => Day == other.Day && RustKills == other.RustKills &&
                                                Scrap == other.Scrap && Lost == other.Lost && NightKills == other.NightKills &&
                                                PreviousScrap == other.PreviousScrap && Bank == other.Bank;

        public override bool Equals(object obj) => obj is DaySummary other && Equals(other);
        /// <summary>
        /// Hashes the same seven fields that Equals compares, so equal summaries hash alike.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Day, RustKills, Scrap, Lost, NightKills, PreviousScrap, Bank);
    }
}

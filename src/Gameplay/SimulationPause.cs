/*
 * Keeps a simulation clock that stops while paused. TimeAt subtracts the total of finished pauses
 * from real time, and during a pause it reports the moment the pause began. Change returns a new
 * record instead of mutating this one. The struct is serialized and compared field by field for
 * network sync.
 */
using System;
using Unity.Netcode;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// Пауза симуляции: время симуляции — это реальное время за вычетом
    /// суммы прошлых пауз; пока пауза стоит, время замирает на моменте остановки.
    /// Запись сериализуется по сети.
    /// </summary>
    public struct SimulationPause : INetworkSerializable, IEquatable<SimulationPause>
    {
        /// <summary>Идёт ли пауза сейчас (счётчик остановлен с момента <see cref="StartedAt"/>).</summary>
        public bool Paused;

        /// <summary>Момент начала текущей паузы; 0, если паузы нет.</summary>
        public double StartedAt;

        /// <summary>Суммарная длительность завершённых пауз.</summary>
        public double Accumulated;

        /// <summary>Время симуляции для данного реального времени: пока пауза стоит — замирает на StartedAt.</summary>
        public double TimeAt(double realTime)
        {
            // Example: with Accumulated at 5 and a pause started at real time 100, TimeAt returns
            // 95 for any realTime until the pause ends.
            return (Paused ? StartedAt : realTime) - Accumulated;
        }

        /// <summary>Запись после включения или снятия паузы в реальный момент realTime.</summary>
        public SimulationPause Change(bool paused, double realTime)
        {
            // Asking for the current state again returns the record unchanged, so a second pause
            // call does not restart StartedAt.
            if (paused == Paused)
            {
                return this;
            }

            // Ending a pause adds its length to the total. Paused at 100 and resumed at 130 adds
            // 30, and TimeAt(140) then returns 140 − 35 = 105 if 5 was already accumulated. Max(0,
            // ...) stops a resume time earlier than StartedAt from shrinking the total.
            return new SimulationPause
            {
                Paused = paused,
                StartedAt = paused ? realTime : 0,
                Accumulated = Accumulated + (Paused ? Math.Max(0, realTime - StartedAt) : 0)
            };
        }

        /// <summary>
        /// Writing and reading must use this same field order.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Paused);
            serializer.SerializeValue(ref StartedAt);
            serializer.SerializeValue(ref Accumulated);
        }

        public bool Equals(SimulationPause other)
        {
            return Paused == other.Paused
                   && StartedAt.Equals(other.StartedAt)
                   && Accumulated.Equals(other.Accumulated);
        }

        public override bool Equals(object obj)
        {
            return obj is SimulationPause other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Paused, StartedAt, Accumulated);
        }
    }
}

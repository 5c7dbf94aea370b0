/*
 * Rules for a manual gearbox: gear -1 is reverse, 0 is neutral, and 1 to 4 are forward gears. They
 * are given as stateless checks on gear, signed speed, clutch and ground type. A clutch value at
 * or above ClutchDisengaged counts as the clutch being released, which shifting and starting in
 * gear require. Values below 0.35 count as the clutch being engaged.
 */
using UnityEngine;

namespace GarteTo.Gameplay {
    // Reverse, Neutral and four forward gears; shifting needs the clutch.
    public static class ManualTransmission {
        public const int Reverse = -1;
        public const int Neutral = 0;
        public const int TopGear = 4;

        public const float DirectionChangeSpeed = 1.2f;

        public const float ClutchDisengaged = 0.85f;
        public const float StallDelay = 0.7f;
        public const float IdleRpm = 800f;
        public const float RpmRange = 2400f;

        public static bool Valid ( int gear ) => gear >= Reverse && gear <= TopGear;

        public static string Title ( int gear ) {
            switch (gear) {
                case Reverse: return "R";
                case Neutral: return "N";
                default: return gear.ToString ();
            }
        }

        // Top speed behind the gear, as a share of the hull's top speed.
        public static float SpeedRatio ( int gear ) {
            switch (gear) {
                case Reverse: return 0.32f;
                case 1: return 0.35f;
                case 2: return 0.55f;
                case 3: return 0.78f;
                case 4: return 1f;
                default: return 0f;
            }
        }

        public static float TorqueRatio ( int gear ) {
            switch (gear) {
                case Reverse: return 1.25f;
                case 1: return 1.5f;
                case 2: return 1.15f;
                case 3: return 0.95f;
                case 4: return 0.8f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Reverse is refused while rolling forward at 1.2 or more, and forward gears are refused
        /// while rolling backward at 1.2 or more. Neutral is always allowed.
        /// </summary>
        public static bool CanSelect ( int gear, float signedSpeed ) {
            if (!Valid ( gear ))
                return false;
            return (gear != Reverse || signedSpeed < DirectionChangeSpeed)
                && (gear <= Neutral || signedSpeed > -DirectionChangeSpeed);
        }

        public static bool CanShift ( int gear, float signedSpeed, float clutch )
            => clutch >= ClutchDisengaged && CanSelect ( gear, signedSpeed );

        // Taller gears won't pull from a standstill; on deep ground, second won't either.
        public static float MinimumSpeed ( int gear, SurfaceType surface ) {
            // Reverse, Neutral and first always return 0. CanPull compares this value with speed
            // along the gear's direction, so third pulls at 3 but not at -3.
            switch (gear) {
                case 2:
                    return surface == SurfaceType.Deep ? 1.2f : 0f;
                case 3:
                    return 2.5f;
                case 4:
                    return 4.5f;
            }
            return 0f;
        }

        // Neutral never pulls; taller gears need speed in their own direction.
        public static bool CanPull ( int gear, float signedSpeed, SurfaceType surface )
            => Valid ( gear ) && gear != Neutral && (MinimumSpeed ( gear, surface ) <= 0f
                || signedSpeed * Mathf.Sign ( gear ) >= MinimumSpeed ( gear, surface ));

        // Clutch engaged in a gear too tall to pull at this speed.
        public static bool IsLugging ( int gear, float signedSpeed, SurfaceType surface, float clutch )
            => gear > 1 && clutch < 0.35f && !CanPull ( gear, signedSpeed, surface );

        public static bool CanStart ( int gear, float clutch ) => gear == Neutral || clutch >= ClutchDisengaged;

        /// <summary>
        /// Returns a value from 0 to 1. Throttle alone tops out at 0.92, and the clutch blends it
        /// with the wheel's share of the gear's top speed. Example: second gear at speed 3.3 is
        /// 0.5, and full throttle at half clutch gives 0.71.
        /// </summary>
        public static float RpmTarget ( int gear, float signedSpeed, float throttle, float clutch, bool running ) {
            if (!running)
                return 0f;
            float throttleRpm = Mathf.Clamp01 ( throttle ) * 0.92f;
            if (gear == Neutral)
                return throttleRpm;
            float wheelRpm = Mathf.Clamp01 ( Mathf.Abs ( signedSpeed )
                / Mathf.Max ( 1f, HeatModel.BaseMaxSpeed * SpeedRatio ( gear ) ) );
            return Mathf.Lerp ( wheelRpm, throttleRpm, Mathf.Clamp01 ( clutch ) );
        }

        /// <summary>
        /// Speeds below 3.4 select first gear, and negative speeds do too.
        /// </summary>
        public static int AutomaticGear ( float speed ) => speed < 3.4f ? 1 : speed < 5.7f ? 2 : speed < 8f ? 3 : 4;
    }
}

/*
 * Plays the game's sound from a single scene object: looped beds for engine, wind, lamp, tires and
 * day/night music, plus one-shot effects on a pool of voices. Awake loads every clip and builds
 * the sources, and Update polls the cycle, the active vehicle and the base porter each frame, then
 * fades the loops toward target volumes. Other code triggers one-shots through the static Play
 * methods, which use the current Instance and read the shared Muted flag. Sfx values index
 * s_Names, s_Volumes and s_Cooldowns directly, so those tables must follow the enum's order.
 */
using GarteTo.Gameplay;
using GarteTo.Rendering;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GarteTo.Audio {
    public sealed class GameAudio : MonoBehaviour
    {
        public const int ClipCount = 47;
        const int VoiceCount = 32;

        public static GameAudio Instance { get; private set; }
        public static bool Muted { get; private set; }
        public int LoadedClipCount { get; private set; }
        public bool HasDayMusic => _music[0] && _music[0].clip;
        public bool HasNightMusic => _music[1] && _music[1].clip;
        public float NightMusicVolume => _music[1] ? _music[1].volume : 0;
        public float DayMusicVolume => _music[0] ? _music[0].volume : 0;
        public float EngineVolume { get; private set; }
        public float TireVolume { get; private set; }

        readonly AudioClip[] _clips = new AudioClip[ClipCount];
        /// <summary>
        /// Unscaled time before which each effect may not play again; cleared whenever a new run
        /// begins.
        /// </summary>
        readonly float[] _readyAt = new float[ClipCount];
        readonly AudioSource[] _voices = new AudioSource[VoiceCount];
        /// <summary>
        /// Loops for the first three names: engine, wind and lamp. Only slots 1 and 2 are driven
        /// through SetLoop; slot 0 is also engine layer 0.
        /// </summary>
        readonly AudioSource[] _loops = new AudioSource[3];
        readonly AudioSource[] _engine = new AudioSource[5];
        readonly AudioSource[] _tires = new AudioSource[5];
        readonly AudioSource[] _music = new AudioSource[2];
        readonly System.Random _variation = new System.Random();
        /// <summary>
        /// Round-robin cursor into _voices; the oldest voice is reused once all 32 have been handed
        /// out.
        /// </summary>
        int _nextVoice;
        /// <summary>
        /// Starts at -1 so the first active frame counts as a new run.
        /// </summary>
        int _run = -1;
        CyclePhase? _phase;
        float _repairAt;
        /// <summary>
        /// The last gear and engine state seen on _heardVehicle, valid only while _driveKnown is
        /// true.
        /// </summary>
        int _lastGear;
        bool _lastEngine;
        bool _driveKnown;
        VehicleController _heardVehicle;
        static readonly string[] s_Names = {
            "engine", "wind", "lamp", "cannon", "machinegun", "explosion", "ice_shatter",
            "wall_hit", "wall_break", "repair", "reload", "harpoon", "boiler", "loot",
            "upgrade", "night", "dawn", "defeat", "engine_low", "engine_mid", "engine_high",
            "engine_rev", "gear_shift", "gear_grind", "engine_stall", "engine_start", "tires_packed",
            "tires_snow", "tires_deep", "tires_ice", "tires_metal", "zombie_attack", "zombie_death",
            "shardling_attack", "shardling_death", "spitter_attack", "spitter_death", "brute_attack", "brute_death",
            "cart_alert", "cart_death", "walker_attack", "walker_death", "welder_attack", "welder_death",
            "digger_attack", "digger_death"
        };
        static readonly float[] s_Volumes = {
            0.20f, 0.09f, 0.13f, 0.65f, 0.25f, 0.65f, 0.23f, 0.2f, 0.55f, 0.2f, 0.4f, 0.35f, 0.4f, 0.3f, 0.4f,
            0.5f, 0.4f, 0.5f, 0.18f, 0.18f, 0.18f, 0.18f, 0.3f, 0.2f, 0.38f, 0.3f, 0.15f, 0.15f, 0.15f, 0.15f, 0.15f,
            0.35f, 0.35f, 0.27f, 0.27f, 0.36f, 0.35f, 0.5f, 0.52f, 0.23f, 0.30f, 0.35f, 0.36f, 0.35f, 0.36f, 0.45f, 0.48f
        };
        static readonly float[] s_Cooldowns = {
            0f, 0f, 0f, 0.08f, 0.045f, 0.06f, 0.09f, 0.15f, 0.08f, 0.3f, 0.12f, 0.1f, 0.1f, 0.1f, 0.1f,
            1f, 1f, 1f, 0f, 0f, 0f, 0f, 0.08f, 0.35f, 0.5f, 0.5f, 0f, 0f, 0f, 0f, 0f,
            0.24f, 0.12f, 0.2f, 0.12f, 0.3f, 0.12f, 0.45f, 0.2f, 0.5f, 0.15f, 0.2f, 0.15f, 0.25f, 0.15f, 0.35f, 0.2f
        };

        /// <summary>
        /// Clears the statics when play mode starts, so no Instance or mute state survives from an
        /// earlier session when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Instance = null; Muted = false; }

        void Awake()
        {
            Instance = this;
            bool listening = false;
            // Adds a listener only when no enabled one exists, so the scene never ends up with
            // zero listeners or a second one.
            foreach (var listener in Object.FindObjectsByType<AudioListener>())
                if (listener.isActiveAndEnabled)
                    listening = true;
            if (!listening)
                gameObject.AddComponent<AudioListener>();
            // Missing clips stay null. Play and the loops skip null clips, and LoadedClipCount
            // reports how many were found.
            for (int i = 0; i < ClipCount; i++) { _clips[i] = Resources.Load<AudioClip>("Audio/Sfx/" + s_Names[i]); if (_clips[i]) LoadedClipCount++; }
            for (int i = 0; i < VoiceCount; i++)
                _voices[i] = NewSource("SfxVoice");
            for (int i = 0; i < _loops.Length; i++)
            {
                _loops[i] = NewSource(s_Names[i]);
                _loops[i].clip = _clips[i];
                _loops[i].loop = true;
                _loops[i].priority = 180;
            }
            // The "engine" bed is shared: the same source is loop 0 and engine layer 0, so only
            // UpdateDrivetrain sets its volume.
            _engine[0] = _loops[0];
            // Layers 1 to 4 take the four Sfx values after EngineLow, counting from it: low, mid,
            // high and rev.
            for (int i = 1; i < _engine.Length; i++) _engine[i] = NewLoop(Sfx.EngineLow + i - 1);
            // Tire source i plays the sound for SurfaceType value i, which UpdateDrivetrain
            // matches against the vehicle's surface byte.
            for (int i = 0; i < _tires.Length; i++) _tires[i] = NewLoop(SurfaceSound((SurfaceType)i));
            for (int i = 0; i < _music.Length; i++)
            {
                _music[i] = NewSource(i == 0 ? "DayMusic" : "NightMusic");
                _music[i].clip = Resources.Load<AudioClip>("Audio/Music/" + (i == 0 ? "day" : "night"));
                _music[i].loop = true;
                _music[i].priority = 32;
            }
        }

        AudioSource NewLoop(Sfx effect)
        {
            var source = NewSource(s_Names[(int)effect]);
            source.clip = _clips[(int)effect];
            source.loop = true;
            source.priority = 150;
            return source;
        }

        /// <summary>
        /// Surfaces not listed fall back to the snow tire sound.
        /// </summary>
        public static Sfx SurfaceSound(SurfaceType surface) => surface switch
        {
            SurfaceType.Packed => Sfx.TiresPacked,
            SurfaceType.Deep => Sfx.TiresDeep,
            SurfaceType.Ice => Sfx.TiresIce,
            SurfaceType.Metal => Sfx.TiresMetal,
            _ => Sfx.TiresSnow
        };

        /// <summary>
        /// Enemy kinds not listed fall back to ice shatter on death and a wall hit otherwise.
        /// </summary>
        public static Sfx EnemySound(EnemyKind kind, bool death) => kind switch
        {
            EnemyKind.Zombie => death ? Sfx.ZombieDeath : Sfx.ZombieAttack,
            EnemyKind.Shardling => death ? Sfx.ShardlingDeath : Sfx.ShardlingAttack,
            EnemyKind.Spitter => death ? Sfx.SpitterDeath : Sfx.SpitterAttack,
            EnemyKind.Brute => death ? Sfx.BruteDeath : Sfx.BruteAttack,
            EnemyKind.Cart => death ? Sfx.CartDeath : Sfx.CartAlert,
            EnemyKind.Walker => death ? Sfx.WalkerDeath : Sfx.WalkerAttack,
            EnemyKind.Welder => death ? Sfx.WelderDeath : Sfx.WelderAttack,
            EnemyKind.Digger => death ? Sfx.DiggerDeath : Sfx.DiggerAttack,
            _ => death ? Sfx.IceShatter : Sfx.WallHit
        };

        AudioSource NewSource(string label)
        {
            var child = new GameObject(label);
            child.transform.SetParent(transform, false);
            var source = child.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0;
            source.volume = 0;
            // Sources created while muted start muted, matching the sources SetMuted has already
            // set.
            source.mute = Muted;
            return source;
        }

        void OnDestroy() { if (Instance == this) Instance = null; }

        void Update()
        {
            var keyboard = Keyboard.current;
            if (keyboard != null && keyboard.mKey.wasPressedThisFrame)
                SetMuted(!Muted);
            var cycle = GameCycle.Instance;
            var vehicle = VehicleController.Active;
            // When inactive, as with no spawned cycle or no vehicle, only menu-level day music
            // plays. Inactive is not the same as run over.
            bool active = cycle && cycle.IsSpawned && vehicle;
            bool driving = active && !cycle.IsRunOver;
            bool night = active && cycle.IsNight;
            bool audibleWorld = !active || driving;
            // Day music plays at 0.34 during an active day and at 0.24 when inactive. Both tracks
            // fade out once the run is over, because audibleWorld is then false.
            UpdateMusic(0, audibleWorld && !night ? active ? 0.34f : 0.24f : 0);
            UpdateMusic(1, audibleWorld && night ? 0.36f : 0);
            if (active)
            {
                // A new run stops every voice and clears all cooldowns. _phase is reset, so the
                // current phase cue plays again below, and because it plays after the reset it is
                // neither cut off nor blocked.
                if (_run != vehicle.Systems.Run.Value)
                {
                    _run = vehicle.Systems.Run.Value;
                    _phase = null;
                    foreach (var source in _voices) source.Stop();
                    System.Array.Clear(_readyAt, 0, _readyAt.Length);
                }
                if (_phase != cycle.Phase.Value)
                {
                    _phase = cycle.Phase.Value;
                    if (cycle.IsNight) Play(Sfx.Night);
                    else if (cycle.IsRunOver) Play(Sfx.Defeat);
                    else if (cycle.Phase.Value == CyclePhase.Morning) Play(Sfx.Dawn);
                }
            }
            // Runs even when inactive, with a possibly null vehicle, so every layer fades out.
            // Holding the vehicle at the base silences the drivetrain too.
            UpdateDrivetrain(vehicle, driving && !vehicle.IsHeldAtBase);
            SetLoop(1, driving ? (cycle.IsNight ? 0.10f : 0.035f) : 0, 1);
            // Lamp hum fades linearly with distance from the base: 0.13 at the base, 0.065 at 15
            // units, silent from 30.
            SetLoop(2, driving ? Mathf.Lerp(0.13f, 0, Mathf.Clamp01(BaseLayout.Distance(vehicle.transform.position) / 30)) : 0, 1);
            var porter = BasePorter.Instance;
            // Repair ticks repeat at most every 0.45 s while the porter works; the table cooldown
            // of 0.3 s never comes into play.
            if (driving && porter && porter.Working.Value && Time.time >= _repairAt)
            {
                _repairAt = Time.time + 0.45f;
                Play(Sfx.Repair, porter.transform.position);
            }
        }

        void UpdateDrivetrain(VehicleController vehicle, bool audible)
        {
            // Switching vehicle forgets the old gear and engine state, so the first sample of the
            // new vehicle makes no shift or start sound.
            if (_heardVehicle != vehicle)
            {
                _heardVehicle = vehicle;
                _driveKnown = false;
            }
            if (vehicle && vehicle.IsSpawned)
            {
                // Shift and start/stall sounds play only on a change between two frames that both
                // saw a spawned vehicle.
                if (_driveKnown)
                {
                    if (_lastGear != vehicle.Gear.Value) Play(Sfx.GearShift, vehicle.transform.position);
                    if (_lastEngine != vehicle.EngineRunning.Value)
                        Play(vehicle.EngineRunning.Value ? Sfx.EngineStart : Sfx.EngineStall, vehicle.transform.position);
                }
                _lastGear = vehicle.Gear.Value;
                _lastEngine = vehicle.EngineRunning.Value;
                _driveKnown = true;
            }
            else
                _driveKnown = false;
            bool running = audible && vehicle && vehicle.EngineRunning.Value;
            float rpm = running ? vehicle.EngineRpm01 : 0;
            // The rev layer's share grows with throttle when in neutral or with the clutch engaged
            // (clutch value times throttle). For example, neutral at full throttle gives 0.4, and
            // the four rpm layers are scaled by 0.6.
            float revShare = running ? (vehicle.Gear.Value == ManualTransmission.Neutral ? 1 : vehicle.Clutch.Value) * vehicle.Throttle.Value * 0.4f : 0;
            EngineVolume = 0;
            for (int i = 0; i < _engine.Length; i++)
            {
                // Layers 0 to 3 peak at rpm i/3. For example, rpm 0.5 gives 1.5, so layers 1 and 2
                // play at 0.5 each. Layer 4 takes `revShare`, and the others shrink by 1 - revShare.
                float weight = i == 4 ? revShare : Mathf.Max(0, 1 - Mathf.Abs(rpm * 3 - i)) * (1 - revShare);
                // Throttle raises the overall engine loudness from 0.11 to 0.21 times the layer
                // weight. Fading is faster (2 per second) while the engine is off, so it cuts out
                // quickly.
                float volume = running ? (0.11f + vehicle.Throttle.Value * 0.1f) * weight : 0;
                UpdateLoop(_engine[i], volume, Mathf.Lerp(0.82f, 1.26f, rpm), running ? 0.8f : 2);
                EngineVolume += _engine[i].volume;
            }
            TireVolume = 0;
            for (int i = 0; i < _tires.Length; i++)
            {
                // The vehicle is read only when audible, which implies a non-null active vehicle.
                float speed = audible ? vehicle.ReplicatedSpeed : 0;
                float slipping = audible ? vehicle.WheelSlip.Value : 0;
                // Only the tire source matching the current surface gets volume, and the others
                // fade out. For example, speed 4.5 with slip 0.2 gives (0.5 + 0.2) × 0.18 = 0.126.
                float volume = audible && (byte)vehicle.NetSurface.Value == i
                    ? Mathf.Clamp01(speed / 9 + slipping) * 0.18f
                    : 0;
                UpdateLoop(_tires[i], volume, Mathf.Lerp(0.78f, 1.3f, Mathf.Clamp01(speed / HeatModel.BaseMaxSpeed + slipping * 0.5f)), 0.4f);
                TireVolume += _tires[i].volume;
            }
        }

        void SetLoop(int index, float volume, float pitch) => UpdateLoop(_loops[index], volume, pitch);
        /// <summary>
        /// Fades volume toward the target at fadeSpeed per unscaled second, so loops still fade
        /// while the game is paused. Muting targets zero but keeps the clip playing.
        /// </summary>
        static void UpdateLoop(AudioSource source, float volume, float pitch, float fadeSpeed = 0.4f)
        {
            source.volume = Mathf.MoveTowards(source.volume, Muted ? 0 : volume, Time.unscaledDeltaTime * fadeSpeed);
            source.pitch = pitch;
            // Stops only once the target is zero and the fade has almost reached silence, so
            // fade-outs are heard through.
            if (volume > 0 && source.clip && !source.isPlaying) source.Play();
            else if (volume <= 0 && source.volume < 0.001f) source.Stop();
        }

        void UpdateMusic(int index, float volume)
        {
            var source = _music[index];
            source.volume = Mathf.MoveTowards(source.volume, volume, Time.unscaledDeltaTime * 0.18f);
            // Volume still fades without a clip, so HasDayMusic and HasNightMusic tell whether the
            // track exists. Mute is handled only by source.mute here.
            if (!source.clip) return;
            if (volume > 0 && !source.isPlaying) source.Play();
            else if (volume <= 0 && source.volume <= 0) source.Stop();
        }

        /// <summary>
        /// Safe to call before an instance exists; the flag is applied to new sources as they are
        /// created.
        /// </summary>
        public static void SetMuted(bool muted)
        {
            Muted = muted;
            if (Instance == null) return;
            foreach (var source in Instance._voices) source.mute = muted;
            foreach (var source in Instance._loops) source.mute = muted;
            foreach (var source in Instance._music) source.mute = muted;
            foreach (var source in Instance._engine) source.mute = muted;
            foreach (var source in Instance._tires) source.mute = muted;
        }

        public static void Play(Sfx effect) => PlayInternal(effect, null);
        public static void Play(Sfx effect, Vector3 at) => PlayInternal(effect, at);
        static void PlayInternal(Sfx effect, Vector3? position)
        {
            var audio = Instance;
            int index = (int)effect;
            // Muted one-shots are dropped, not queued, and a missing clip or an active cooldown
            // also drops the call.
            if (audio == null || Muted || !audio._clips[index] || Time.unscaledTime < audio._readyAt[index]) return;
            float volume = 1;
            float pan = 0;
            if (position.HasValue)
            {
                // Distance is measured on the ground plane from the camera focus, or from the base
                // centre when there is no camera rig.
                var focus = PixelPerfectRig.Instance != null ? PixelPerfectRig.Instance.FocusPoint : BaseLayout.Center;
                var offset = position.Value - focus;
                offset.y = 0;
                // Full volume within 12 units, falling linearly to silence at 50. For example, 31
                // units gives 1 - 19/38 = 0.5.
                volume = Mathf.Clamp01(1 - Mathf.Max(0, offset.magnitude - 12) / 38);
                pan = Mathf.Clamp(Vector3.Dot(offset, IsoMath.RightFlat) / 28, -0.65f, 0.65f);
            }
            if (volume <= 0) return;
            // The cooldown starts only for sounds that will actually play, so an effect too far
            // away to hear doesn't block a nearby one.
            audio._readyAt[index] = Time.unscaledTime + s_Cooldowns[index];
            // Steals the next voice in turn even if it is still playing, so a burst of more than
            // 32 effects cuts off the oldest.
            var voice = audio._voices[audio._nextVoice++ % VoiceCount];
            voice.Stop();
            voice.clip = audio._clips[index];
            voice.volume = s_Volumes[index] * volume;
            voice.panStereo = pan;
            // Weapon, impact and pickup effects (Cannon through Loot) and every enemy sound get a
            // random pitch in [0.94, 1.06). This relies on the Sfx enum order.
            bool variesPitch = (effect >= Sfx.Cannon && effect <= Sfx.Loot) ||
                effect >= Sfx.ZombieAttack;
            voice.pitch = variesPitch ? 0.94f + (float)audio._variation.NextDouble() * 0.12f : 1;
            voice.Play();
        }
    }
}

/*
 * Spawns short-lived visual effects from plain cubes, cylinders and line renderers, and each one
 * is brought to its end by one of the three small components defined below. Every public effect
 * either goes through Blob or builds its own object from FxLibrary.Instance, and does nothing when
 * that library is absent. Most effects also skip themselves when NightVisibility reports the
 * position hidden. Compound effects such as Explosion and ScrapBurst are made of Flash, Burst and
 * ShakeNear calls, and each of those repeats that check. FxLifetime scales an object and then
 * destroys it, FxDebris falls and shrinks, and FxMover carries a projectile along an arc and runs
 * a callback when it arrives.
 */
using GarteTo.Audio;
using GarteTo.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace GarteTo.Gameplay {
    public static class Fx {
        public static readonly int BaseColorId = Shader.PropertyToID ( "_BaseColor" );
        /// <summary>
        /// One property block is shared by every SetColor call and created on first use, so
        /// colouring a renderer allocates nothing after the first call.
        /// </summary>
        private static MaterialPropertyBlock s_Block;

        public static void SetColor ( Renderer renderer, Color color ) {
            if (s_Block == null)
                s_Block = new MaterialPropertyBlock ();
            // The renderer's current block is read first so that any other per-renderer overrides
            // survive, and only the base colour is replaced before the block is written back.
            renderer.GetPropertyBlock ( s_Block );
            s_Block.SetColor ( BaseColorId, color );
            renderer.SetPropertyBlock ( s_Block );
        }

        public static void MuzzleFlash ( Vector3 position ) {
            // Example: a 0.5 cube grows to 0.7 (0.5 × 1.4) over 0.06 seconds and is then
            // destroyed.
            Flash ( position, Palette.Fire7, 0.5f, 0.06f, 1.4f );
        }

        public static void Flash ( Vector3 position, Color color, float size, float life, float grow ) {
            if (!NightVisibility.IsVisible ( position ))
                return;
            var go = Blob ( position, color, size );
            if (go == null)
                return;
            go.AddComponent<FxLifetime> ().Init ( life, grow );
        }

        public static void Explosion ( Vector3 position, float radius ) {
            // Only the sound has its own visibility check here. The flashes, burst and shake below
            // each check the same position, so a hidden explosion produces nothing.
            if (NightVisibility.IsVisible ( position ))
                GameAudio.Play ( Sfx.Explosion, position );
            // Two flashes are layered: a short one at 0.9 × radius, then a longer one at 1.1 ×
            // radius that grows less. For radius 2 the second flash goes from 2.2 to 2.64.
            Flash ( position + Vector3.up * 0.4f, Palette.Fire6, radius * 0.9f, 0.12f, 1.6f );
            Flash ( position + Vector3.up * 0.2f, Palette.Fire3, radius * 1.1f, 0.25f, 1.2f );
            Burst ( position, Palette.Ice7, 8 );
            ShakeNear ( position, 2f, 0.15f );
        }

        public static void Shatter ( Vector3 position ) {
            if (!NightVisibility.IsVisible ( position ))
                return;
            Burst ( position, Palette.Rime4, 6 );
            Burst ( position, Palette.Rime1, 4 );
        }

        public static void Burst ( Vector3 position, Color color, int count ) {
            if (!NightVisibility.IsVisible ( position ))
                return;
            // Each piece gets its own random size, launch velocity and lifetime. The vertical
            // factor of 0.8 to 1.6 is multiplied by 3 to 6, so every piece starts upward at 2.4 to
            // 9.6 units per second.
            for (int i = 0; i < count; i++) {
                var go = Blob ( position, color, Random.Range ( 0.12f, 0.25f ) );
                // A null blob means FxLibrary is missing, which stays true for the rest of the
                // loop, so the remaining pieces are dropped.
                if (go == null)
                    return;

                var velocity = new Vector3 ( Random.Range ( -1f, 1f ), Random.Range ( 0.8f, 1.6f ), Random.Range ( -1f, 1f ) )
                    * Random.Range ( 3f, 6f );
                go.AddComponent<FxDebris> ().Init ( velocity, Random.Range ( 0.4f, 0.8f ) );
            }
        }

        // A cannon round arcing to its target, exploding on arrival.
        public static void Shell ( Vector3 from, Vector3 to, float speed, float radius ) {
            // There is no visibility check at launch. The Explosion run on arrival checks the
            // target position instead.
            var go = Blob ( from, Palette.Fire6, 0.35f );
            if (go == null)
                return;
            go.AddComponent<FxMover> ().Init ( to, speed, 1.2f, () => Explosion ( to, radius ) );
        }

        // A flat ring on the ground, as a warning.
        public static void GroundMarker ( Vector3 at, float radius, float life, Color color ) {
            if (!NightVisibility.IsVisible ( at ))
                return;
            var lib = FxLibrary.Instance;
            if (lib == null)
                return;

            var go = GameObject.CreatePrimitive ( PrimitiveType.Cylinder );
            Object.Destroy ( go.GetComponent<Collider> () );
            go.name = "FxMarker";
            go.transform.position = new Vector3 ( at.x, 0.06f, at.z );
            // The default cylinder is one unit across, so doubling the radius gives the requested
            // footprint. The tiny Y scale flattens it into a disc just above the ground.
            go.transform.localScale = new Vector3 ( radius * 2f, 0.01f, radius * 2f );

            var renderer = go.GetComponent<MeshRenderer> ();
            renderer.sharedMaterial = lib.Unlit;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            SetColor ( renderer, color );
            // The ring shrinks to 85% of its size over its life and is then destroyed.
            go.AddComponent<FxLifetime> ().Init ( life, 0.85f );
        }

        // An icy glob thrown in an arc.
        public static void IceGlob ( Vector3 from, Vector3 to, float flight, float radius ) {
            var go = Blob ( from, Palette.Rime4, 0.45f );
            if (go == null)
                return;
            // Speed is chosen so that the mover's travel time equals flight: 10 units with flight
            // 2 gives speed 5, which is a 2 second trip. The 0.05 floor keeps a zero flight from
            // dividing by zero.
            float speed = Vector3.Distance ( from, to ) / Mathf.Max ( 0.05f, flight );
            go.AddComponent<FxMover> ().Init ( to, speed, 3f, () => {
                Flash ( to + Vector3.up * 0.3f, Palette.Rime5, radius * 1.4f, 0.12f, 1.2f );
                Burst ( to + Vector3.up * 0.4f, Palette.Rime4, 8 );
                ShakeNear ( to, 1.5f, 0.1f );
            } );
        }

        // Burning slag thrown in an arc.
        public static void Slag ( Vector3 from, Vector3 to, float flight, float radius ) {
            var go = Blob ( from, Palette.Fire6, 0.32f );
            if (go == null)
                return;
            float speed = Vector3.Distance ( from, to ) / Mathf.Max ( 0.05f, flight );
            go.AddComponent<FxMover> ().Init ( to, speed, 2f, () => {
                Flash ( to + Vector3.up * 0.3f, Palette.Fire7, radius * 1.2f, 0.1f, 1.3f );
                Burst ( to + Vector3.up * 0.4f, Palette.Fire5, 7 );
                ShakeNear ( to, 1f, 0.08f );
            } );
        }

        public static void ScrapBurst ( Vector3 at, float size ) {
            if (!NightVisibility.IsVisible ( at ))
                return;
            // Piece counts scale with size. Size 1 gives 5 rust, 2 ice and 2 fire pieces, and size
            // 2 gives 10, 5 and 3. The floors of 2 keep the ice and fire bursts present even when
            // count rounds to 0.
            int count = Mathf.RoundToInt ( 5f * size );
            Burst ( at, Palette.Rust3, count );
            Burst ( at, Palette.Ice2, Mathf.Max ( 2, count / 2 ) );
            Burst ( at, Palette.Fire6, Mathf.Max ( 2, count / 3 ) );
            Flash ( at, Palette.Fire6, 0.6f * size, 0.08f, 1.6f );
            ShakeNear ( at, size, 0.08f );
        }

        public static void Tracer ( Vector3 from, Vector3 to ) {
            var lib = FxLibrary.Instance;
            if (lib == null)
                return;
            var go = new GameObject ( "Tracer" );
            var line = go.AddComponent<LineRenderer> ();
            line.sharedMaterial = lib.Lines;
            line.positionCount = 2;
            line.SetPosition ( 0, from );
            line.SetPosition ( 1, to );
            line.startWidth = 0.09f;
            line.endWidth = 0.06f;
            line.startColor = Palette.Fire7;
            line.endColor = Palette.Fire5;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            // A grow of 1 leaves the scale untouched, so FxLifetime here only removes the line
            // after 0.05 seconds.
            go.AddComponent<FxLifetime> ().Init ( 0.05f, 1f );
        }

        public static void ShakeNear ( Vector3 position, float pixels, float duration ) {
            if (!NightVisibility.IsVisible ( position ))
                return;
            var vehicle = VehicleController.Active;
            var cam = CameraFollow.Instance;
            if (cam == null)
                return;
            // The camera shakes when there is no active vehicle, or when the vehicle is within 30
            // units. The distance is compared in squared form against 900.
            if (vehicle == null || (vehicle.transform.position - position).sqrMagnitude < 30f * 30f)
                cam.Shake ( pixels, duration );
        }

        private static GameObject Blob ( Vector3 position, Color color, float size ) {
            var lib = FxLibrary.Instance;
            if (lib == null)
                return null;
            var go = GameObject.CreatePrimitive ( PrimitiveType.Cube );
            Object.Destroy ( go.GetComponent<Collider> () );
            go.name = "Fx";
            // A random yaw of 0 to 90 degrees covers every distinct cube orientation, because a
            // cube looks the same after each quarter turn.
            go.transform.SetPositionAndRotation ( position, Quaternion.Euler ( 0f, Random.Range ( 0f, 90f ), 0f ) );
            go.transform.localScale = Vector3.one * size;

            var renderer = go.GetComponent<MeshRenderer> ();
            renderer.sharedMaterial = lib.Unlit;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            SetColor ( renderer, color );
            return go;
        }
    }

    // A glowing chunk drifting out and shrinking away.
    public sealed class FxDebris : MonoBehaviour {
        private Vector3 _velocity;
        private float _life;
        private float _age;
        private Vector3 _startScale;

        public void Init ( Vector3 velocity, float life ) {
            _velocity = velocity;
            _life = Mathf.Max ( 0.05f, life );
            _startScale = transform.localScale;
        }

        private void Update () {
            float dt = Time.deltaTime;
            _age += dt;
            _velocity += Physics.gravity * dt;
            var next = transform.position + _velocity * dt;
            // Below 0.05 the chunk is held at that height and bounces. Horizontal speed halves and
            // vertical speed reverses at 30%, so (2, -5, 0) becomes (1, 1.5, 0).
            if (next.y < 0.05f) {
                next.y = 0.05f;
                _velocity = new Vector3 ( _velocity.x * 0.5f, -_velocity.y * 0.3f, _velocity.z * 0.5f );
            }
            transform.position = next;
            // Size shrinks linearly with age and reaches zero at the end of life, so at half life
            // the chunk is half size.
            transform.localScale = _startScale * (1f - _age / _life);
            if (_age >= _life)
                Destroy ( gameObject );
        }
    }

    // Scales over its life, then destroys itself.
    public sealed class FxLifetime : MonoBehaviour {
        private float _life;
        private float _age;
        private float _grow;
        private Vector3 _startScale;

        public void Init ( float life, float grow ) {
            _life = Mathf.Max ( 0.01f, life );
            _grow = grow;
            _startScale = transform.localScale;
        }

        private void Update () {
            _age += Time.deltaTime;
            float f = _age / _life;
            // Lerp clamps its factor, so the scale stops at grow × start. Example: with life 0.12
            // and grow 1.6, the scale at 0.06 s is 1.3 × start.
            transform.localScale = _startScale * Mathf.Lerp ( 1f, _grow, f );
            if (_age >= _life)
                Destroy ( gameObject );
        }
    }

    public sealed class FxMover : MonoBehaviour {
        private Vector3 _from;
        private Vector3 _to;
        private float _duration;
        private float _age;
        private float _arcHeight;
        private System.Action _onArrive;

        public void Init ( Vector3 to, float speed, float arcHeight, System.Action onArrive ) {
            _from = transform.position;
            _to = to;
            // The floors keep a zero speed or a zero distance finite. For example, 12 units at
            // speed 6 lasts 2 seconds, and a zero-length trip lasts 0.02.
            _duration = Mathf.Max ( 0.02f, Vector3.Distance ( _from, _to ) / Mathf.Max ( 0.1f, speed ) );
            _arcHeight = arcHeight;
            _onArrive = onArrive;
        }

        private void Update () {
            _age += Time.deltaTime;
            float f = Mathf.Clamp01 ( _age / _duration );
            // A half sine lifts the straight-line position. It adds the full arc height at f 0.5
            // and nothing at either end, so the object lands exactly on the target.
            transform.position = Vector3.Lerp ( _from, _to, f ) + Vector3.up * (Mathf.Sin ( f * Mathf.PI ) * _arcHeight);
            if (f < 1f)
                return;
            // This is reached only once f hits 1. The callback runs before the object is
            // destroyed, so it fires a single time.
            _onArrive?.Invoke ();
            Destroy ( gameObject );
        }
    }
}

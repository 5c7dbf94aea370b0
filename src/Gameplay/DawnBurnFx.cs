/*
 * Spawns a burning copy of an object's meshes. Spawn builds a parent object with one child per
 * source MeshRenderer; each child shares that renderer's mesh but draws with the DawnBurn
 * material. Update then advances a 0..1 progress after a position-based delay and pushes it to
 * every copy through one shared MaterialPropertyBlock. It also sprays ember bursts that climb the
 * bounds, and destroys the copy once progress reaches 1. A separate static clock, started by
 * BeginSunrise, drives Sunrise01 for other code to read.
 */
using GarteTo.Core;
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// Сгорание на рассвете: копия силуэта врага выгорает снизу вверх,
    /// сыпля искрами, и исчезает.
    ///
    /// Копия, а не настоящий спрайт: сам враг может уйти раньше, чем
    /// догорит его силуэт.
    /// </summary>
    public sealed class DawnBurnFx : MonoBehaviour
    {
        /// <summary>
        /// Sunrise01 falls from 1 to 0 over this many seconds after BeginSunrise.
        /// </summary>
        private const float SunriseDuration = 2.2f;
        private const float StaggerSpan = 0.35f;
        /// <summary>
        /// Burn time after the delay, so a copy lives at most StaggerSpan + Duration, about 2 s.
        /// </summary>
        private const float Duration = 1.65f;
        private const float EmberInterval = 0.14f;

        private Renderer[] _parts;
        private MaterialPropertyBlock _block;
        private Bounds _bounds;
        private float _age;
        private float _nextEmber;
        private float _delay;

        private static readonly int BottomId = Shader.PropertyToID("_BurnBottom");
        private static readonly int HeightId = Shader.PropertyToID("_BurnHeight");
        private static readonly int ProgressId = Shader.PropertyToID("_BurnProgress");

        /// <summary>
        /// This starts far in the past, so Sunrise01 reads 0 until BeginSunrise is called: at
        /// Time.time 0 the ratio is 100/2.2, which clamps to 0.
        /// </summary>
        private static float s_SunriseAt = -100f;

        public static float Sunrise01 => Mathf.Clamp01(1f - (Time.time - s_SunriseAt) / SunriseDuration);

        public static void BeginSunrise()
        {
            s_SunriseAt = Time.time;
        }

        /// <summary>
        /// Restores the static clock at startup, because statics can outlive a play session when
        /// domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            s_SunriseAt = -100f;
        }

        public static void Spawn(Transform source)
        {
            FxLibrary fx = FxLibrary.Instance;
            // Without the library or its material nothing is created, not even the owner object.
            if (fx == null || fx.DawnBurn == null) return;

            GameObject owner = new GameObject("DawnBurn");
            owner.transform.position = source.position;
            DawnBurnFx burn = owner.AddComponent<DawnBurnFx>();

            bool first = true;
            // Inactive children are included. Renderers with no filter or no mesh are skipped.
            foreach (MeshRenderer sourceRenderer in source.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter sourceFilter = sourceRenderer.GetComponent<MeshFilter>();
                if (sourceFilter == null || sourceFilter.sharedMesh == null) continue;

                GameObject part = new GameObject("BurningSilhouette");
                part.transform.SetParent(owner.transform, false);
                part.transform.SetPositionAndRotation(sourceRenderer.transform.position, sourceRenderer.transform.rotation);
                // The owner is a fresh root with unit scale and no rotation, so the world scale
                // can be copied straight into local scale.
                part.transform.localScale = sourceRenderer.transform.lossyScale;

                MeshFilter filter = part.AddComponent<MeshFilter>();
                filter.sharedMesh = sourceFilter.sharedMesh;

                MeshRenderer renderer = part.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = fx.DawnBurn;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;

                // The first renderer seeds the box, because encapsulating into the default Bounds
                // would pull the origin in. With no meshes the box stays zero-sized at the origin
                // and the parts array is empty.
                if (first)
                {
                    burn._bounds = sourceRenderer.bounds;
                    first = false;
                }
                else
                {
                    burn._bounds.Encapsulate(sourceRenderer.bounds);
                }
            }

            // Collected once; Apply skips any entry that has since been destroyed.
            burn._parts = owner.GetComponentsInChildren<Renderer>();
            burn._block = new MaterialPropertyBlock();
            burn._block.SetFloat(BottomId, burn._bounds.min.y);
            burn._block.SetFloat(HeightId, burn._bounds.size.y);

            // Задержка по позиции: соседи загораются не одновременно.
            burn._delay = Mathf.Repeat((source.position.x - source.position.z) * 0.006f, StaggerSpan);
            // Applying 0 here makes the copies render with zero progress before the first Update.
            // The delay above stays in [0, 0.35): x 30 and z −20 give 0.3, while x 100 and z 0
            // give 0.6, which wraps to 0.25.
            burn.Apply(0f);
        }

        private void Apply(float progress)
        {
            _block.SetFloat(ProgressId, progress);
            foreach (Renderer part in _parts)
            {
                if (part != null) part.SetPropertyBlock(_block);
            }
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // Progress stays 0 through the delay, then climbs linearly. For example, age 1.0 with
            // delay 0.3 gives 0.7 / 1.65 ≈ 0.42.
            float t = Mathf.Clamp01((_age - _delay) / Duration);
            Apply(t);

            // _nextEmber starts at 0, so the first burst fires right after the delay and then
            // every 0.14 s. Each burst sits at the burn line's height within the bounds, and its
            // colour changes once progress passes 0.7.
            if (_age > _delay && Time.time >= _nextEmber)
            {
                _nextEmber = Time.time + EmberInterval;
                Vector3 p = _bounds.center;
                p.y = Mathf.Lerp(_bounds.min.y, _bounds.max.y, t);
                Fx.Burst(p, t > 0.7f ? Palette.Rust0 : Palette.Fire5, 2);
            }

            if (t >= 1f) Destroy(gameObject);
        }
    }
}

using System.Collections.Generic;
using GarteTo.Rendering;
using UnityEngine;

namespace GarteTo.Gameplay
{
    // Spherecast camera → focus. Every renderer on a collider in between is
    // faded through the shader's _Fade property and restored once it no
    // longer blocks the view.
    [DefaultExecutionOrder(1100)]
    public sealed class OccluderFader : MonoBehaviour
    {
        private static readonly int FadeId = Shader.PropertyToID("_Fade");
        [SerializeField] private PixelPerfectRig rig;
        [SerializeField] private LayerMask occluderMask = 1;
        [SerializeField] private float radius = 1.2f;
        [SerializeField] private float fade = 0.65f;            // 0 off … 1 gone
        private readonly RaycastHit[] _hits = new RaycastHit[32];
        private readonly HashSet<Renderer> _faded = new();
        private readonly HashSet<Renderer> _current = new();
        private readonly List<Renderer> _restore = new();
        private MaterialPropertyBlock _block;

        private void LateUpdate()
        {
            var subject = CameraFollow.Instance;
            _current.Clear();
            if (subject != null && subject.HasSubject && rig != null)
            {
                Vector3 from = subject.Subject;
                Vector3 cam = rig.WorldCamera.transform.position;
                Vector3 to = from - cam;
                float dist = to.magnitude - radius;
                int n = Physics.SphereCastNonAlloc(cam, radius, to / to.magnitude,
                                                   _hits, dist, occluderMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    var col = _hits[i].collider;
                    if (col == null) continue;
                    // Flat pieces whose top stays under half a metre never
                    // hide anything and are left alone.
                    if (col.bounds.max.y < 0.5f) continue;

                    foreach (var r in col.GetComponentsInChildren<Renderer>())
                        _current.Add(r);
                }
            }

            foreach (var r in _current)
                if (_faded.Add(r)) SetFade(r, fade);

            _restore.Clear();
            foreach (var r in _faded)
                if (!_current.Contains(r)) _restore.Add(r);
            foreach (var r in _restore)
            {
                _faded.Remove(r);
                if (r != null) SetFade(r, 0f);
            }
        }

        private void SetFade(Renderer renderer, float value)
        {
            // One shared block; reading the renderer's block first keeps its
            // other properties intact.
            if (_block == null) _block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(_block);
            _block.SetFloat(FadeId, value);
            renderer.SetPropertyBlock(_block);
        }
    }
}

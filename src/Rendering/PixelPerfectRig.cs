using GarteTo.Gameplay;
using UnityEngine;
using UnityEngine.UI;

namespace GarteTo.Rendering
{
    /// <summary>
    /// Desacopla el mundo del tamaño de la ventana: cada frame se dibuja a un render target de
    /// resolución fija en enteros, se escala a un tamaño entero por arriba y se presenta en el
    /// Canvas. Así el mundo siempre se lee al mismo tamaño lógico y no se muerde en ninguna escala.
    /// El target mide un píxel más que el tamaño lógico por cada lado, como holgura para el
    /// desplazamiento subpíxel de la imagen.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed class PixelPerfectRig : MonoBehaviour
    {
        public static PixelPerfectRig Instance { get; private set; }

        [SerializeField] private Camera worldCamera;
        [SerializeField] private RawImage presentation;
        [SerializeField] private int pixelsPerUnit = 22; // resolución normal.
        // Resolución con el vehículo aparcado para la noche; se pasa de una a otra poco a poco.
        [SerializeField] private int basePixelsPerUnit = 16;
        [SerializeField] private float cameraDistance = 60f;

        private RenderTexture _target;
        private Vector2Int _screen;
        private float _shownPixels;
        public int Scale { get; private set; } = 1;

        /// <summary>Tamaño lógico del mundo, con la misma fórmula que usa el target.</summary>
        public Vector2Int LowRes { get; private set; }

        /// <summary>Punto del mundo que queda centrado.</summary>
        public Vector3 FocusPoint { get; set; }

        public Camera WorldCamera => worldCamera;
        public RenderTexture Target => _target;

        /// <summary>Píxeles del target por unidad de mundo, redondeados a entero.</summary>
        public int PixelsPerUnit => Mathf.Max(1, Mathf.RoundToInt(_shownPixels));
        /// <summary>Tamaño de un píxel del target en unidades de mundo.</summary>
        public float Texel => 1f / PixelsPerUnit;

        private void Awake()
        {
            Instance = this;
            _shownPixels = pixelsPerUnit;
            worldCamera.orthographic = true;
            worldCamera.transform.rotation = IsoMath.CameraRotation;
            EnsureTarget();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            ReleaseTarget();
        }

        private void LateUpdate()
        {
            EnsureTarget();
            var parked = VehicleController.Active != null && VehicleController.Active.IsParkedForNight;
            _shownPixels = Mathf.MoveTowards(
                _shownPixels,
                parked ? basePixelsPerUnit : pixelsPerUnit,
                Time.deltaTime * 10f);
            worldCamera.orthographicSize = _target.height / (2f * PixelsPerUnit);
            SnapCamera();
        }

        private void EnsureTarget()
        {
            var screen = new Vector2Int(Screen.width, Screen.height);
            if (_target != null && screen == _screen) return;

            _screen = screen;
            Scale = PixelScale.ComputeScale(screen.x, screen.y);
            LowRes = PixelScale.ComputeLowRes(screen.x, screen.y, Scale);
            // Un píxel de más por lado, fijo. No se escala con la ventana.
            int totalWidth = LowRes.x + 2 * PixelScale.Margin;
            int totalHeight = LowRes.y + 2 * PixelScale.Margin;

            ReleaseTarget();
            _target = new RenderTexture(totalWidth, totalHeight, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            {
                name = "PixelWorldRT",
                filterMode = FilterMode.Point,
                antiAliasing = 1,
                useMipMap = false
            };
            _target.Create();
            worldCamera.targetTexture = _target;
            worldCamera.orthographicSize = totalHeight / (2f * PixelsPerUnit);

            presentation.texture = _target;
            presentation.rectTransform.sizeDelta = new Vector2(totalWidth * Scale, totalHeight * Scale);
        }

        private void ReleaseTarget()
        {
            if (_target == null) return;
            if (worldCamera != null && worldCamera.targetTexture == _target) worldCamera.targetTexture = null;
            _target.Release();
            Destroy(_target);
            _target = null;
        }

        private void SnapCamera()
        {
            float texel = Texel;
            Quaternion rotation = worldCamera.transform.rotation;
            Vector3 idealPosition = FocusPoint - rotation * Vector3.forward * cameraDistance;

            // Se redondea en el espacio de la cámara girada, no en el del mundo, para que el paso
            // coincida con la rejilla de píxeles del target. El resto se compensa desplazando la imagen.
            Vector3 idealLocal = Quaternion.Inverse(rotation) * idealPosition;
            Vector3 snappedLocal = new Vector3(
                Mathf.Round(idealLocal.x / texel) * texel,
                Mathf.Round(idealLocal.y / texel) * texel,
                idealLocal.z);
            worldCamera.transform.position = rotation * snappedLocal;

            Vector2 remainder = new Vector2(idealLocal.x - snappedLocal.x, idealLocal.y - snappedLocal.y) / texel;
            presentation.rectTransform.anchoredPosition = -remainder * Scale;
        }

        public bool WorldToGui(Vector3 world, out Vector2 gui)
        {
            gui = default;
            if (_target == null) return false;
            Vector3 viewport = worldCamera.WorldToViewportPoint(world);
            RectTransform rect = presentation.rectTransform;
            Vector2 size = rect.sizeDelta;
            Vector2 center = new Vector2(Screen.width, Screen.height) * 0.5f + rect.anchoredPosition;
            Vector2 screen = center - size * 0.5f + new Vector2(viewport.x * size.x, viewport.y * size.y);
            gui = new Vector2(screen.x, Screen.height - screen.y);
            return viewport.z > 0 && screen.x >= 0 && screen.x <= Screen.width && screen.y >= 0 && screen.y <= Screen.height;
        }

        /// <summary>Lanza un rayo desde la posición en pantalla hasta el plano horizontal a la altura planeY.</summary>
        public bool ScreenToGround(Vector2 screenPosition, float planeY, out Vector3 world)
        {
            world = default;
            if (_target == null) return false;
            RectTransform rect = presentation.rectTransform;
            Vector2 size = rect.sizeDelta;
            Vector2 center = new Vector2(Screen.width, Screen.height) * 0.5f + rect.anchoredPosition;
            Vector2 viewport = (screenPosition - (center - size * 0.5f)) / size;
            Ray ray = worldCamera.ViewportPointToRay(new Vector3(viewport.x, viewport.y, 0));
            var plane = new Plane(Vector3.up, new Vector3(0, planeY, 0));
            if (!plane.Raycast(ray, out float enter)) return false;
            world = ray.GetPoint(enter);
            return true;
        }

        /// <summary>Impactos para elegir el enemigo visible más cercano bajo el dedo. Si lo más cercano no es
        /// un enemigo, no hay objetivo. Incluye triggers.</summary>
        private readonly RaycastHit[] _aimHits = new RaycastHit[32];
        public bool ScreenToVisibleEnemy(Vector2 screenPosition, out Vector3 point)
        {
            point = default;
            if (_target == null) return false;
            RectTransform rect = presentation.rectTransform;
            Vector2 size = rect.sizeDelta;
            Vector2 center = new Vector2(Screen.width, Screen.height) * 0.5f + rect.anchoredPosition;
            Vector2 viewport = (screenPosition - (center - size * 0.5f)) / size;
            Ray ray = worldCamera.ViewportPointToRay(new Vector3(viewport.x, viewport.y, 0));

            int mask = ~((1 << 6) | (1 << 8) | (1 << 9));
            int hits = Physics.RaycastNonAlloc(
                ray, _aimHits, worldCamera.farClipPlane,
                mask, QueryTriggerInteraction.Collide);
            EnemyBase best = null;
            float near = float.MaxValue;
            for (var i = 0; i < hits; i++)
            {
                RaycastHit hit = _aimHits[i];
                EnemyBase enemy = hit.collider.GetComponentInParent<EnemyBase>();
                if (enemy != null && !enemy.IsVisible) continue;
                if (hit.distance >= near) continue;
                near = hit.distance;
                best = enemy;
            }
            if (best == null) return false;
            point = best.AimCenter;
            return true;
        }
    }
}

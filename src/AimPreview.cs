/*
 * Draws and times a lobbed throw. ThrowArc gives the position along a parabola over a fixed
 * 0.9-second flight. AimPreview draws the same curve, plus a ring at the landing point, with two
 * line renderers. Both interpolate from start to target and add an upward bulge of 8·t·(1−t), so
 * the preview matches the flight. AimPreview builds its objects on the first Show, Hide
 * deactivates them, and after Destroy the next Show rebuilds them.
 */
using UnityEngine;

namespace IxleLio
{
    internal static class ThrowArc
    {
        public const float Duration = 0.9f;

        public static bool Evaluate(Vector3 from, Vector3 to, double startTime, out Vector3 pos)
        {
            // t runs from 0 to 1 over the flight. 0.45 s after the start, t is 0.5 and the bulge
            // peaks at 8·0.25 = 2 units above the midpoint. Outside that range the result snaps to
            // the target, and false reports that the flight is over.
            var t = (float)(Util.Now - startTime) / Duration;
            if (t >= 1f || t < 0f) { pos = to; return false; }
            pos = Vector3.Lerp(from, to, t) + Vector3.up * (8f * t * (1f - t));
            return true;
        }
    }

    internal sealed class AimPreview
    {
        private const int ArcPoints = 24;
        private const int RingPoints = 33;
        private GameObject _root;
        private LineRenderer _arc, _ring;
        /// <summary>
        /// Static, so one material is shared by every preview and outlives Destroy.
        /// </summary>
        private static Material _material;

        public void Show(Vector3 from, Vector3 to, bool good)
        {
            if (_root == null) Create();
            if (!_root.activeSelf) _root.SetActive(true);
            var color = good ? new Color(0.45f, 1f, 0.55f, 0.85f) : new Color(1f, 0.45f, 0.35f, 0.85f);
            _arc.startColor = _arc.endColor = color;
            _ring.startColor = _ring.endColor = color;
            for (var i = 0; i < ArcPoints; i++)
            {
                // Dividing by ArcPoints − 1 puts the first point exactly on from and the last
                // exactly on to.
                var t = i / (float)(ArcPoints - 1);
                _arc.SetPosition(i, Vector3.Lerp(from, to, t) + Vector3.up * (8f * t * (1f - t)));
            }
            for (var i = 0; i < RingPoints; i++)
            {
                // The last of the 33 points reaches 2π and lands on the first, so the 0.6-radius
                // ring closes. The 0.05 offset lifts it just above the target.
                var angle = i / (float)(RingPoints - 1) * Mathf.PI * 2f;
                _ring.SetPosition(i, to + new Vector3(Mathf.Cos(angle) * 0.6f,
                    0.05f, Mathf.Sin(angle) * 0.6f));
            }
        }

        public void Hide()
        {
            if (_root != null) _root.SetActive(false);
        }

        public void Destroy()
        {
            if (_root != null) Object.Destroy(_root);
            _root = null;
        }

        private void Create()
        {
            if (_material == null)
                _material = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended"))
                {
                    color = Color.white
                };
            _root = new GameObject("BradatroFishing_AimPreview");
            _arc = NewLine("arc", ArcPoints, 0.035f);
            _ring = NewLine("ring", RingPoints, 0.05f);
        }

        private LineRenderer NewLine(string name, int points, float width)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_root.transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = points;
            lr.startWidth = lr.endWidth = width;
            lr.material = _material;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }
    }
}

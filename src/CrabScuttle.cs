using UnityEngine;

namespace IxleLio
{
    /// <summary>
    /// Purely visual scurry for the crab model: bobs and sways it in time with its
    /// steps, scaled by how fast the parent is actually moving, so a crab at rest is
    /// fully still and a walking one looks like it is scuttling. Runs on every
    /// instance (it only moves the model transform, so nothing is synced).
    /// </summary>
    public sealed class CrabScuttle : MonoBehaviour
    {
        /// <summary>
        /// Peak upward bob in local units, reached at full movement.
        /// </summary>
        public float m_bob = 0.015f;

        private Vector3 _basePos;
        private Quaternion _baseRot;
        private Vector3 _lastRootPos;
        private float _phase;
        private float _amount;

        private void OnEnable()
        {
            // The base pose is captured once, and each frame's offset is applied from it, so
            // offsets never accumulate.
            _basePos = transform.localPosition;
            _baseRot = transform.localRotation;
            _lastRootPos = transform.parent != null ? transform.parent.position : transform.position;
        }

        private void LateUpdate()
        {
            // Runs after the Animator, so the override sticks for the frame.
            Transform root = transform.parent;
            float dt = Time.deltaTime;
            if (root == null || dt <= 0f)
                return;

            // Height is ignored, so falling or climbing does not count as walking.
            Vector3 delta = root.position - _lastRootPos;
            _lastRootPos = root.position;
            delta.y = 0f;

            float speed = delta.magnitude / dt;
            if (speed > 20f)
                speed = 0f; // teleports are not a walk
            // The target amount is full at 1.2 units/s and changes by at most 4 per second. For
            // example, 0.6 units/s targets 0.5, and a stop fades out within 0.25 s.
            _amount = Mathf.MoveTowards(_amount, Mathf.Clamp01(speed / 1.2f), dt * 4f);

            // Step rate rises with speed.
            _phase += dt * (9f + speed * 8f);
            // Abs gives two bobs per sine cycle. The phase advances 9 rad/s at rest and 17 rad/s
            // at 1 unit/s.
            float bob = Mathf.Abs(Mathf.Sin(_phase)) * m_bob * _amount;
            transform.localPosition = _basePos + Vector3.up * bob;
            // Yaw sways at half the step rate by up to 7 degrees, and roll follows the step by up
            // to 3 degrees.
            transform.localRotation = _baseRot * Quaternion.Euler(
                0f,
                Mathf.Sin(_phase * 0.5f) * 7f * _amount,
                Mathf.Sin(_phase) * 3f * _amount);
        }
    }
}

using UnityEngine;

namespace Runeforged
{
    // The dash's holder: re-sets the dash's horizontal velocity every fixed step
    // until its time runs out.
    public class DashDriver : MonoBehaviour
    {
        private Rigidbody body;
        private Vector3 velocity;
        private float until;

        /// <summary>
        /// Calling Go again re-arms the same driver and restarts its timer.
        /// </summary>
        public void Go(Vector3 v, float seconds)
        {
            body = GetComponent<Rigidbody>();
            velocity = v;
            until = Time.time + seconds;
            enabled = true;
        }

        private void FixedUpdate()
        {
            if (body == null || Time.time >= until) { enabled = false; return; }
            Vector3 cur = body.linearVelocity;
            // The vertical velocity is kept, so the jump's lift and gravity still act during the
            // hold.
            body.linearVelocity = new Vector3(velocity.x, cur.y, velocity.z);
        }
    }
}

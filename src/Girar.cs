/*
 * Spins its object about Axis at Speed degrees per second in local space and, when Bob is
 * positive, swings it up and down around its starting local position.
 */
using UnityEngine;

namespace Runeforged
{
    /// <summary>Slowly spins whatever carries it, optionally bobbing it up and down.</summary>
    public class Girar : MonoBehaviour
    {
        public Vector3 Axis = Vector3.up;
        public float Speed = 40f;
        public float Bob = 0f;
        public float BobSpeed = 1.3f;

        private Vector3 basePos;

        private void Awake() { basePos = transform.localPosition; }

        private void Update()
        {
            transform.Rotate(Axis, Speed * Time.deltaTime, Space.Self);
            if (Bob > 0f)
                transform.localPosition = basePos + Vector3.up * (Mathf.Sin(Time.time * BobSpeed) * Bob);
        }
    }
}

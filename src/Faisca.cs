/*
 * Makes a renderer's emission flicker. Every 0.04 to 0.16 s Update picks a new random brightness
 * level, and each frame it writes white emission scaled by Intensity and that level through a
 * MaterialPropertyBlock, leaving the shared material untouched.
 */
using UnityEngine;

namespace Runeforged
{
    // Flickers the renderer's emission like crackling sparks.
    public class Faisca : MonoBehaviour
    {
        public float Intensity = 6f;

        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        private Renderer rend;
        private MaterialPropertyBlock block;
        private float next;
        private float level = 1f;

        private void Awake()
        {
            rend = GetComponent<Renderer>();
            block = new MaterialPropertyBlock();
        }

        private void Update()
        {
            if (rend == null) return;

            if (Time.time >= next)
            {
                // now and then a bright flash, otherwise a dimmer crackle
                level = Random.value < 0.25f ? Random.Range(1.3f, 2f) : Random.Range(0.45f, 1f);
                next = Time.time + Random.Range(0.04f, 0.16f);
            }

            rend.GetPropertyBlock(block);
            block.SetColor(EmissionId, Color.white * (Intensity * level));
            rend.SetPropertyBlock(block);
        }
    }
}

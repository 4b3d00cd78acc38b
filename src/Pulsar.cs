/*
 * Makes a renderer's emission throb in a double beat every Period seconds, between Low and full
 * Intensity. A MaterialPropertyBlock sets the colour without a separate material per object.
 */
using UnityEngine;

namespace Runeforged
{
    public class Pulsar : MonoBehaviour
    {
        public float Intensity = 6f;
        public float Low = 0.35f;
        public float Period = 1.4f;

        private Renderer rend;
        private MaterialPropertyBlock block;
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        private void Awake()
        {
            rend = GetComponent<Renderer>();
            block = new MaterialPropertyBlock();
        }

        private void Update()
        {
            if (rend == null)
            {
                return;
            }

            // beat runs from 0 to 1 each period; pulse combines a full bump at 0 and a 0.7 bump at
            // 0.22, so beat 0 gives level 1 and emission equal to Intensity.
            float beat = (Time.time % Period) / Period;
            float pulse = Mathf.Max(Bump(beat, 0f), 0.7f * Bump(beat, 0.22f));
            float level = Low + (1f - Low) * pulse;

            rend.GetPropertyBlock(block);
            block.SetColor(EmissionId, Color.white * (Intensity * level));
            rend.SetPropertyBlock(block);
        }

        private static float Bump(float t, float center)
        {
            float u = (t - center) / 0.12f;
            return Mathf.Exp(-u * u * 4f);
        }
    }
}

/*
 * Removes its object after Lifetime seconds and fades an optional flash light out.
 */
using UnityEngine;

namespace OriginsStaffs
{
    public class StaffTimedEffect : MonoBehaviour
    {
        public float Lifetime = 2f;
        public Light FlashLight;
        public float LightFadeTime = 0.35f;

        private float m_age;
        private float m_startIntensity;

        private void Start()
        {
            if (FlashLight != null) m_startIntensity = FlashLight.intensity;
        }

        private void Update()
        {
            m_age += Time.deltaTime;
            if (FlashLight != null)
            {
                // k falls linearly from 1 to 0 and intensity follows k², so halfway through the
                // fade it is a quarter of the start value; a zero fade time turns the light off at
                // once.
                float k = LightFadeTime > 0f ? Mathf.Clamp01(1f - m_age / LightFadeTime) : 0f;
                FlashLight.intensity = m_startIntensity * k * k;
                FlashLight.enabled = k > 0f;
            }
            if (m_age >= Lifetime) Destroy(gameObject);
        }
    }
}

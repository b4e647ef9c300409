using FistVR;
using System.Collections;
using UnityEngine;

namespace OriginsStaffs
{
    // Sets a sosig on fire: flames on its torso, a first tick after half a second, then damage every second
    // for the duration. A tick that would kill kills outright and ends the burn. One burn per sosig.
    public class StaffBurn : MonoBehaviour
    {
        public static void Apply(Sosig s, float bo2PerSecond, float duration, int iff, GameObject flames)
        {
            // A second Apply while this component is still on the sosig is ignored, so burns
            // neither stack nor restart their timer.
            if (s == null || s.BodyState == Sosig.SosigBodyState.Dead || s.GetComponent<StaffBurn>() != null) return;
            StaffBurn b = s.gameObject.AddComponent<StaffBurn>();
            b.StartCoroutine(b.Run(s, bo2PerSecond, duration, iff, flames));
        }

        private IEnumerator Run(Sosig s, float bo2PerSecond, float duration, int iff, GameObject flames)
        {
            SosigLink torso = StaffDamage.Torso(s);
            // Without a torso link there are no flames, but the damage ticks still run.
            GameObject onFire = torso == null ? null : StaffDamage.SpawnOn(flames, torso.transform, torso.transform.position);

            yield return new WaitForSeconds(0.5f); // the first tick comes after half a second
            float t = 0f;
            // The loop counts whole seconds, so a duration of 3 gives ticks at 0.5, 1.5 and 2.5 s,
            // 2.5 also gives three, and 0 gives none.
            while (t < duration)
            {
                if (s == null || s.BodyState == Sosig.SosigBodyState.Dead) break;
                if (StaffDamage.WouldKill(s, bo2PerSecond)) // the killing blow drops the victim
                {
                    StaffDamage.Kill(s, iff);
                    break;
                }
                StaffDamage.Hurt(s, bo2PerSecond, Vector3.down, iff, s.transform.position);
                yield return new WaitForSeconds(1f);
                t += 1f;
            }
            if (onFire != null) Destroy(onFire, 1f);
            // Removing the component lets a later Apply burn this sosig again.
            Destroy(this);
        }
    }
}

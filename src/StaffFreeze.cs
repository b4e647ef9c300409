/*
 * Freezes one sosig for a random time and then shatters it or lets it take the hit and thaw. Apply
 * adds a StaffFreeze component to the sosig itself and starts Run on that component. The
 * component's presence is the frozen flag that IsOnIce reads, so a second Apply on an iced sosig
 * does nothing until Finish removes it. Run sticks the icicle and frost to the torso, applies a
 * short heavy-blush power and waits. It then gibs the sosig when alwaysKill is set or the damage
 * would kill, and otherwise hurts it and drops the icicle.
 */
using System.Collections;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace OriginsStaffs
{
    // BO2 BLACK_ICE hit: an icicle stuck to the torso with frost on it. Frozen for 1.8-2.3 s
    // (BLACK_ICE momentary_time 1.8 to 2.3), then the shatter effect; a sosig the hit would kill shatters,
    // a tougher one takes the hit and thaws.
    public class StaffFreeze : MonoBehaviour
    {
        public static bool IsOnIce(Sosig s)
        {
            return s.GetComponent<StaffFreeze>() != null;
        }

        public static void Apply(Sosig s, float bo2Damage, int iff, Vector3 source, GameObject icicle, GameObject frost, GameObject shatter)
        {
            // Defaults to a 1.8 to 2.3 s freeze that shatters only a sosig the damage would kill.
            Apply(s, bo2Damage, iff, source, icicle, frost, shatter, new Vector2(1.8f, 2.3f), false);
        }

        public static void Apply(Sosig s, float bo2Damage, int iff, Vector3 source, GameObject icicle, GameObject frost, GameObject shatter, Vector2 delay, bool alwaysKill)
        {
            // Null, already-frozen and dead sosigs are ignored, so overlapping hits never stack
            // freezes.
            if (s == null || IsOnIce(s) || s.BodyState == Sosig.SosigBodyState.Dead) return;
            StaffFreeze f = s.gameObject.AddComponent<StaffFreeze>();
            f.StartCoroutine(f.Run(s, bo2Damage, iff, source, icicle, frost, shatter, delay, alwaysKill));
        }

        private IEnumerator Run(Sosig s, float bo2Damage, int iff, Vector3 source, GameObject icicle, GameObject frost, GameObject shatter, Vector2 delay, bool alwaysKill)
        {
            SosigLink torso = StaffDamage.Torso(s);
            // Direction from the source to the torso, falling back to forward; it aims the icicle
            // and later pushes the Hurt.
            Vector3 d = torso != null ? (torso.transform.position - source).normalized : Vector3.forward;

            GameObject stuck = null;
            if (torso != null)
            {
                // The icicle sits 8 cm back towards the source along d and is turned to point
                // along d, so it looks driven in.
                stuck = StaffDamage.SpawnOn(icicle, torso.transform, torso.transform.position - d * 0.08f);
                if (stuck != null) stuck.transform.rotation = Quaternion.LookRotation(d);
                StaffDamage.SpawnOn(frost, torso.transform, torso.transform.position);
            }
            Debug.Log("[OriginsStaffs] Ice: froze " + s.name);

            s.ActivatePower(PowerupType.HeavyBlush, PowerUpIntensity.High, PowerUpDuration.VeryShort, false, true);

            // Random.Range on floats picks any time within the delay, e.g. 1.8 to 2.3 s by
            // default.
            yield return new WaitForSeconds(Random.Range(delay.x, delay.y));

            // The sosig may have died or been destroyed during the wait; then only cleanup runs.
            if (s == null || s.BodyState == Sosig.SosigBodyState.Dead)
            {
                Finish(stuck);
                yield break;
            }

            if (alwaysKill || StaffDamage.WouldKill(s, bo2Damage))
            {
                Vector3 at = torso != null ? torso.transform.position : s.transform.position;
                StaffDamage.SpawnOn(shatter, null, at);
                Debug.Log("[OriginsStaffs] Ice: shattered " + s.name);
                StaffDamage.Gib(s, iff, FistVR.Damage.DamageClass.Projectile);
                Finish(stuck);
            }
            else
            {
                // too tough to shatter: the hit lands and the ice breaks off
                s.ActivatePower(PowerupType.HeavyBlush, PowerUpIntensity.High, PowerUpDuration.VeryShort, false, false);
                StaffDamage.Hurt(s, bo2Damage, d, iff, source);
                Debug.Log("[OriginsStaffs] Ice: " + s.name + " too tough to shatter, took the hit and thawed");
                if (stuck != null) Destroy(stuck);
                // Keeping the component for another 0.5 s keeps IsOnIce true, so a fresh freeze
                // cannot start the instant the sosig thaws.
                yield return new WaitForSeconds(0.5f);
                Finish(null);
            }
        }

        private void Finish(GameObject stuck)
        {
            // The icicle lingers 1 s before removal; Destroy(this) removes only this component,
            // which clears IsOnIce.
            if (stuck != null) Destroy(stuck, 1f);
            Destroy(this);
        }
    }
}

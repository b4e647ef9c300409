using FistVR;
using System.Collections;
using UnityEngine;

namespace OriginsStaffs
{
    // The staff's charged shot: fire lobs grenades (with follow-ups), ice and wind fire a bolt,
    // lightning sends an orb along the aim that stops short of walls.
    public class StaffChargedShot : MonoBehaviour
    {
        public StaffElement Element = StaffElement.Fire;
        [Tooltip("BO2 charge level: 2 or 3.")]
        public int Level = 2;
        public LayerMask BlockerMask;

        [Header("Ice and wind")]
        public StaffBolt BoltPrefab;
        [Tooltip("Metres per second (BO2 projectileSpeed: ice 2000 in/s, wind 1500 in/s).")]
        public float BoltSpeed = 38.1f;

        [Header("Fire")]
        public StaffFireGrenade GrenadePrefab;
        /// <summary>
        /// 1300 in/s × 0.0254 = 33.02 m/s; 200 in/s gives the 5.08 m/s lift.
        /// </summary>
        [Tooltip("BO2 projectileSpeed / projectileSpeedUp: 1300 in/s forward, 200 in/s up.")]
        public float GrenadeSpeed = 33.02f;
        public float GrenadeLift = 5.08f;
        [Tooltip("BO2 fire_additional_shots: 1 more at level 2, 2 more at level 3.")]
        public int ExtraGrenades = 1;
        public float ExtraDelay = 0.35f;

        [Header("Lightning")]
        public StaffLightningOrb OrbPrefab;
        [Tooltip("BO2 spawns the ball 100 in in front of the muzzle...")]
        public float OrbStartDistance = 2.54f;
        /// <summary>
        /// 800 in = 20.32 m; 1200 in at level 3 = 30.48 m.
        /// </summary>
        [Tooltip("...and sends it 800 in (level 3: 1200 in) along the aim, stopping at walls.")]
        public float OrbRange = 20.32f;
        [Tooltip("BO2: the full range takes 8 s.")]
        public float OrbTravelTime = 8f;

        public void Fire(OriginsStaff staff)
        {
            Transform muzzle = transform;
            switch (Element)
            {
                case StaffElement.Fire:
                    Lob(muzzle.position, muzzle.rotation);
                    // The follow-ups run on this component, so destroying it cancels the ones
                    // still pending.
                    if (ExtraGrenades > 0) StartCoroutine(ExtraShots(staff));
                    break;
                case StaffElement.Ice:
                case StaffElement.Wind:
                    if (BoltPrefab != null)
                    {
                        GameObject go = Instantiate(BoltPrefab.gameObject, muzzle.position, muzzle.rotation);
                        StaffBolt bolt = go.GetComponent<StaffBolt>();
                        bolt.OnSosigHit = link => { }; // a handler makes the bolt stop on sosig bodies
                        bolt.Launch(muzzle.forward * BoltSpeed);
                    }
                    break;
                case StaffElement.Lightning:
                    if (OrbPrefab != null)
                    {
                        Vector3 start = muzzle.position + muzzle.forward * OrbStartDistance;
                        Vector3 end = muzzle.position + muzzle.forward * OrbRange;
                        RaycastHit hit;
                        if (Physics.Raycast(muzzle.position, muzzle.forward, out hit, OrbRange, BlockerMask, QueryTriggerInteraction.Ignore))
                            end = hit.point - muzzle.forward * 0.3f;
                        // A wall nearer than the start distance: the ball starts where it stops,
                        // this side of the wall.
                        if (Vector3.Dot(end - start, muzzle.forward) < 0f) start = end;
                        GameObject go = Instantiate(OrbPrefab.gameObject, start, muzzle.rotation);
                        // 20.32 m / 8 s = 2.54 m/s, worked out from the full range even when a
                        // wall shortens the path.
                        go.GetComponent<StaffLightningOrb>().Launch(end, OrbRange / OrbTravelTime);
                    }
                    break;
            }
        }

        private void Lob(Vector3 from, Quaternion aim)
        {
            if (GrenadePrefab == null) return;
            GameObject go = Instantiate(GrenadePrefab.gameObject, from, aim);
            // The lift is along world up, so it stays 5.08 m/s whatever the pitch of the aim.
            go.GetComponent<StaffFireGrenade>().Launch(aim * Vector3.forward * GrenadeSpeed + Vector3.up * GrenadeLift);
        }

        // Follow-up grenades, each a little higher and spread sideways, while the staff is still held.
        private IEnumerator ExtraShots(OriginsStaff staff)
        {
            for (int i = 1; i <= ExtraGrenades; i++)
            {
                yield return new WaitForSeconds(ExtraDelay);
                // A dropped or destroyed staff cancels all remaining follow-ups.
                if (staff == null || !staff.IsHeld) yield break;
                // The muzzle is read again for each follow-up, so it follows where the staff
                // points now.
                Transform muzzle = staff.GetMuzzle();
                // Follow-up i pitches up 5 × i degrees (a negative turn about the muzzle's x axis),
                // 10 for the second, plus a random turn within ±15 degrees about y.
                Lob(muzzle.position, muzzle.rotation * Quaternion.Euler(-5f * i, Random.Range(-15f, 15f), 0f));
                staff.ExtraShotEffects();
            }
        }
    }
}

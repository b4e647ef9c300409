/*
 * Spins its object about its own up axis, frame-rate independent.
 */
using UnityEngine;

namespace OriginsStaffs
{
    public class StaffSpin : MonoBehaviour
    {
        public float DegreesPerSecond = 180f;

        private void Update()
        {
            transform.Rotate(Vector3.up, DegreesPerSecond * Time.deltaTime, Space.Self);
        }
    }
}

using UnityEngine;

namespace OriginsStaffs
{
    public static class physicsLib
    {
        // The level's floor and walls.
        private static readonly int s_worldMask = 1 << LayerMask.NameToLayer("Environment");

        /// <summary>
        /// The first point where the line from one point to another meets the level, else its end.
        /// </summary>
        public static Vector3 LinecastWorld(Vector3 from, Vector3 to)
        {
            RaycastHit hit;
            return Physics.Linecast(from, to, out hit, s_worldMask) ? hit.point : to;
        }
    }
}

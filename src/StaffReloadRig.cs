using UnityEngine;

namespace OriginsStaffs
{
    // Plays back a baked reload animation on a set of bones. Each bone has LastFrame+1 keys of position
    // offsets (added to its bind position) and rotations; Sample() picks a frame and interpolates
    // between the two nearest keys.
    public class StaffReloadRig : MonoBehaviour
    {
        public Transform[] Bones;
        public Vector3[] BindPositions;
        public bool[] HasPosition;
        public bool[] HasRotation;
        /// <summary>
        /// Flat layout: bone i's key for frame f is at i * (LastFrame + 1) + f; with LastFrame 75,
        /// bone 2 frame 10 is index 162.
        /// </summary>
        public Vector3[] PositionOffsets; // LastFrame+1 per bone, bind excluded
        public Quaternion[] Rotations;
        public int LastFrame = 75;
        public float FramesPerSecond = 30f;

        /// <summary>
        /// -1 so the first Sample(0) in Awake is not skipped by the same-frame check.
        /// </summary>
        private float m_frame = -1f;
        public float CurrentFrame { get { return m_frame; } }

        private void Awake()
        {
            Sample(0f);
        }

        public void Sample(float frame)
        {
            frame = Mathf.Clamp(frame, 0f, LastFrame);
            // A frame almost equal to the last one sampled is not applied again.
            if (Mathf.Abs(frame - m_frame) < 0.0005f) return;
            m_frame = frame;

            int a = Mathf.FloorToInt(frame);
            // At the last frame b equals a, so reads never run past the bone's block of keys.
            int b = Mathf.Min(a + 1, LastFrame);
            float t = frame - a;
            int stride = LastFrame + 1;

            for (int i = 0; i < Bones.Length; i++)
            {
                Transform bone = Bones[i];
                if (bone == null) continue;
                int o = i * stride;

                // keys are offsets from the bind position; bones without a channel keep their pose
                if (HasPosition[i])
                    bone.localPosition = BindPositions[i] + Vector3.Lerp(PositionOffsets[o + a], PositionOffsets[o + b], t);
                if (HasRotation[i])
                    bone.localRotation = Quaternion.Slerp(Rotations[o + a], Rotations[o + b], t);
            }
        }
    }
}

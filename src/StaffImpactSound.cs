/*
 * When spawned, it picks one clip from Clips at random, gives it a random volume and pitch, and
 * plays it; with no clips it stays silent.
 */
using UnityEngine;

namespace OriginsStaffs
{
    // Plays one randomly chosen impact clip, with random volume and pitch, when spawned.
    [RequireComponent(typeof(AudioSource))]
    public class StaffImpactSound : MonoBehaviour
    {
        public AudioClip[] Clips;
        /// <summary>
        /// Equal endpoints make the default volume a fixed 0.9 and the default pitch a fixed 1.0.
        /// </summary>
        public Vector2 VolumeRange = new Vector2(0.9f, 0.9f);
        public Vector2 PitchRange = new Vector2(1.0f, 1.0f);

        private void Start()
        {
            if (Clips == null || Clips.Length == 0) return;
            AudioSource src = GetComponent<AudioSource>();
            // The integer Random.Range excludes its upper bound, so any index from 0 to Length-1
            // can be chosen.
            src.clip = Clips[Random.Range(0, Clips.Length)];
            src.volume = Random.Range(VolumeRange.x, VolumeRange.y);
            src.pitch = Random.Range(PitchRange.x, PitchRange.y);
            src.Play();
        }
    }
}

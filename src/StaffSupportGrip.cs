using FistVR;
using UnityEngine;

namespace OriginsStaffs
{
    // A second handle: grabbing it while the staff is not held hands the staff itself to that hand.
    public class StaffSupportGrip : FVRInteractiveObject
    {
        public OriginsStaff Staff;

        public override bool IsInteractable()
        {
            // The grip is usable only while the staff itself is.
            return Staff != null && Staff.IsInteractable();
        }

        public override void BeginInteraction(FVRViveHand hand)
        {
            if (Staff != null && !Staff.IsHeld)
            {
                // The hand is given the staff before its interaction begins, and the return keeps
                // the grip itself from being held.
                hand.ForceSetInteractable(Staff);
                Staff.BeginInteraction(hand);
                return;
            }

            // the staff is already held: the grip itself is held by this hand
            base.BeginInteraction(hand);
            if (Staff != null) Staff.PlayHandleSound(transform.position);
            hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
        }
    }
}

/*
 * An interactable orrery: using it passes itself to DetectiveGame.EnterOrrery, which can read a
 * view point from it and turn its hour hand.
 */
using UnityEngine;

namespace Game.Detective
{
    // The orrery: using it hands control to the game's orrery view.
    public sealed class DetectiveOrrery : DetectiveTarget
    {
        [SerializeField] Transform m_ViewTarget;
        [SerializeField] Transform m_HourHand;

        public Vector3 ViewTarget => m_ViewTarget != null ? m_ViewTarget.position : transform.position + Vector3.forward * 8f;

        public override string Prompt(DetectiveGame game) => "Use the orrery";
        public override void Interact(DetectiveGame game) => game.EnterOrrery(this);

        // The hand shows the hour, thirty degrees per hour.
        public void ShowHour(float hour)
        {
            // A negative Z angle turns the hand clockwise. Hour 15 gives -450 degrees, the same
            // position as hour 3.
            if (m_HourHand != null)
                m_HourHand.localRotation = Quaternion.Euler(0f, 0f, -hour * 30f);
        }
    }
}

/*
 * Wake exit or wake totem object in a dream room: it shows a locked message while the room's exit
 * is unavailable, and otherwise hands a local player's tap to DreamRoom.Interact as a
 * non-next-floor exit, passing its DreamWakeTotem if it has one.
 */
using UnityEngine;

namespace ElbeTec.Dreams
{
    public sealed class DreamExit : MonoBehaviour, Hoverable, Interactable
    {
        private void Awake()
        {
            DreamMarkerEffects.Attach(transform, true);
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverName()
        {
            // A DreamWakeTotem on the same object switches the naming and prompt to the totem's
            // text.
            return global::Localization.instance.Localize(GetComponent<DreamWakeTotem>() ? "$braviro_dream_totem_name" : "$braviro_dream_exit_action");
        }

        public string GetHoverText()
        {
            DreamRoom room = GetComponentInParent<DreamRoom>();
            if (!room.ExitAvailable(false))
            {
                return global::Localization.instance.Localize("$braviro_dream_trial_locked");
            }

            return GetComponent<DreamWakeTotem>()
                ? GetHoverName() + " — " + DreamInteractionPrompt.Action("$braviro_dream_totem_action")
                : DreamInteractionPrompt.Action("$braviro_dream_exit_action");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses and anything other than the local player are ignored.
            if (hold || !(user is Player player) || player != Player.m_localPlayer)
            {
                return false;
            }

            // false marks this as the wake exit rather than the next floor; the candle argument is
            // always null here.
            return GetComponentInParent<DreamRoom>()
                .Interact(player, false, GetComponent<DreamWakeTotem>(), null);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}

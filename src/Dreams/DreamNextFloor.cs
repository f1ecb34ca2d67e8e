/*
 * Next-floor exit or candle in a dream room: it shows a locked message until the room allows going
 * deeper, and otherwise passes a local player's tap to DreamRoom.Interact as a next-floor exit,
 * handing over its DreamCandle if it has one.
 */
using UnityEngine;

namespace ElbeTec.Dreams
{
    public sealed class DreamNextFloor : MonoBehaviour, Hoverable, Interactable
    {
        private void Awake()
        {
            // Candle versions get no added marker effects; plain exits get them through
            // DreamMarkerEffects.
            if (!GetComponent<DreamCandle>())
            {
                DreamMarkerEffects.Attach(transform, true);
            }
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverName()
        {
            return global::Localization.instance.Localize(GetComponent<DreamCandle>()
                ? "$braviro_dream_candle_name" : "$braviro_dream_next_floor");
        }

        public string GetHoverText()
        {
            DreamRoom room = GetComponentInParent<DreamRoom>();
            if (!room.ExitAvailable(true))
            {
                return global::Localization.instance.Localize("$braviro_dream_trial_locked");
            }

            // The candle version puts its name before the action prompt, and the plain exit shows
            // only the prompt.
            return GetComponent<DreamCandle>()
                ? GetHoverName() + " — " + DreamInteractionPrompt.Action("$braviro_dream_candle_action")
                : DreamInteractionPrompt.Action("$braviro_dream_next_floor");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses and anything other than the local player are ignored.
            if (hold || !(user is Player player) || player != Player.m_localPlayer)
            {
                return false;
            }

            // true marks this as the next-floor exit; the totem argument is always null here.
            return GetComponentInParent<DreamRoom>()
                .Interact(player, true, null, GetComponent<DreamCandle>());
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}

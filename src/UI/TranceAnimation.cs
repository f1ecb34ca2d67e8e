/*
 * Fades a CanvasGroup in over 0.35 seconds. After Close is called, it fades the group out over
 * 0.25 seconds and then destroys its GameObject. Initialize has to supply the group before the
 * first Update, because Update reads it every frame.
 */
using UnityEngine;

namespace ElbeTec.UI
{
    internal sealed class TranceAnimation : MonoBehaviour
    {
        private CanvasGroup group;
        private float elapsed;
        private bool closing;

        internal void Initialize(CanvasGroup canvasGroup)
        {
            group = canvasGroup;
            group.alpha = 0f;
        }

        internal void Close()
        {
            closing = true;
            // Restarting the timer lets the fade-out curve run from 0 to 0.25 seconds, measured
            // from the moment Close is called.
            elapsed = 0f;
            group.interactable = group.blocksRaycasts = false;
        }

        private void Update()
        {
            // Unscaled time keeps both fades running while Time.timeScale is 0.
            elapsed += Time.unscaledDeltaTime;
            if (closing)
            {
                group.alpha = 1f - Mathf.SmoothStep(0f, 1f, elapsed / 0.25f);
                if (elapsed >= 0.25f)
                {
                    Destroy(gameObject);
                }
                return;
            }

            if (elapsed < 0.35f)
            {
                group.alpha = Mathf.SmoothStep(0f, 1f, elapsed / 0.35f);
                return;
            }

            // The last fade-in frame can leave alpha just under 1, so it is set exactly once the
            // 0.35 seconds have passed.
            if (group.alpha != 1f)
            {
                group.alpha = 1f;
            }
        }
    }
}

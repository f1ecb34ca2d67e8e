// The host's part for progression and concentration: the game's HUD layout (its root, the stamina bar
// and the eitr bar with fill, slow drain and value label) that the plug-in's concentration bar copies,
// and the game's Rested and Resting status effects in ObjectDB.
using UnityEngine;
using UnityEngine.UI;

namespace UtilitySorcery.Example
{
    public sealed partial class StandInWorld
    {
        partial void AddProgressionPrefabs()
        {
            foreach (string name in new[] { "Rested", "Resting" })
            {
                var effect = ScriptableObject.CreateInstance<SE_Stats>();
                effect.name = name;
                effect.m_name = "$se_" + name.ToLowerInvariant() + "_name";
                ObjectDB.instance.m_StatusEffects.Add(effect);
            }
            // The game's player prefab carries its Skills, which receive the mods' skill definitions.
            ZNetScene.instance.GetPrefab("Player").AddComponent<Skills>();
            var hud = Hud.instance;
            if (!hud || hud.m_rootObject) return;
            var root = new GameObject("hudroot", typeof(RectTransform), typeof(Canvas));
            root.transform.SetParent(hud.transform, false);
            hud.m_rootObject = root;
            hud.m_staminaBar2Root = HudBar(root.transform, "staminapanel", -40f, out hud.m_staminaBar2Fast);
            hud.m_eitrBarRoot = HudBar(root.transform, "eitrpanel", -64f, out hud.m_eitrBarFast);
        }

        /// <summary>A bar panel: a content row holding the fast bar, the slow-drain bar and the value text.</summary>
        private static RectTransform HudBar(Transform parent, string name, float y, out GuiBar fast)
        {
            var panel = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            panel.SetParent(parent, false);
            panel.sizeDelta = new Vector2(128f, 20f);
            var content = new GameObject("bar", typeof(RectTransform)).GetComponent<RectTransform>();
            content.SetParent(panel, false);
            content.anchoredPosition = new Vector2(0f, y);
            GuiBar slow = Fill(content, "slow");
            slow.m_smoothDrain = true;
            fast = Fill(content, "fast");
            var label = new GameObject("value", typeof(RectTransform)).AddComponent<Text>();
            label.transform.SetParent(content, false);
            return panel;
        }

        private static GuiBar Fill(RectTransform content, string name)
        {
            var holder = new GameObject(name, typeof(RectTransform));
            holder.transform.SetParent(content, false);
            var fill = new GameObject("bar", typeof(RectTransform));
            fill.transform.SetParent(holder.transform, false);
            fill.AddComponent<Image>();
            var bar = holder.AddComponent<GuiBar>();
            bar.m_bar = fill.GetComponent<RectTransform>();
            return bar;
        }
    }
}

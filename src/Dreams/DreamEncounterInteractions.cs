/*
 * Hover and interaction components for dream floor content. A find shows its name and amount, an
 * action chosen from the local player's inventory, and a Shift sell line when it has a sale value.
 * Interact forwards a loot or sell request to the current run, but only when the room still
 * matches that run's id and revision. Craftsmen use the base behaviour, which opens the encounter
 * UI. Merchants override it to show a browse hint and to reject Interact.
 */
using BepInEx;
using UnityEngine;

namespace ElbeTec.Dreams;

public sealed class DreamFindInteraction : MonoBehaviour, Hoverable, Interactable
{
    private DreamRoom room;
    private DreamFind find;
    private string itemName;

    internal void Initialize(DreamRoom source, DreamFind data, string name)
    {
        room = source; find = data; itemName = name;
        DreamMarkerEffects.Attach(transform, false);
    }
    public float GetHoverOffset() => 0;
    public string GetHoverName() => global::Localization.instance.Localize(itemName);
    public string GetHoverText()
    {
        // A duplicate is looked up only for gear finds while a local player exists; otherwise the
        // prompt is plain pickup.
        var duplicate = Player.m_localPlayer && DreamContentTransactions.Gear(find)
            ? DreamContentTransactions.Duplicate(Player.m_localPlayer.GetInventory(), find.prefab) : null;
        // With a duplicate, the chosen action is upgrade (if allowed and below max quality), else
        // repair (if improvable), else sell-only.
        var action = duplicate == null ? "$inventory_pickup"
            : DreamUpgradeRules.CanUpgrade(duplicate, DreamRunManager.Current?.RunId) && duplicate.m_quality < duplicate.m_shared.m_maxQuality
                ? "$reddequs_dream_upgrade_find"
                : DreamContentTransactions.CanImproveDuplicate(duplicate, DreamRunManager.Current?.RunId) ? "$reddequs_dream_repair_find"
                : "$reddequs_dream_sell_only";
        string text = GetHoverName() + (find.amount > 1 ? " x" + find.amount : "") + "\n" + DreamInteractionPrompt.Action(action);
        int value = DreamContentTransactions.Sale(find);
        // The Shift sell line appears only when Sale reports a positive value, which is the same
        // test Interact uses.
        if (value > 0) text += "\n" + global::Localization.instance.Localize("[<color=yellow><b>Shift + $KEY_Use</b></color>] ")
            + ElbeTec.Localization.SorceryLocalization.Format("$reddequs_dream_sell_find", value);
        return text;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        var run = DreamRunManager.Current;
        // Rejects held presses, other players and unusable runs, and also rooms whose run id or
        // revision no longer match the current run.
        if (hold || user != Player.m_localPlayer || !run || !run.CanUseContent
            || room.Data.GetString("torrorex.utilitysorcery.zdo.dream.run", "") != run.RunId
            || room.Data.GetInt("torrorex.utilitysorcery.zdo.dream.revision", 0) != run.Revision) return false;
        bool sell = (UnityInput.Current.GetKey(KeyCode.LeftShift) || UnityInput.Current.GetKey(KeyCode.RightShift))
                    && DreamContentTransactions.Sale(find) > 0;
        run.UseContent(sell ? "sell" : "loot", find.id, -1, -1, 0);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public abstract class DreamEncounterInteraction : MonoBehaviour, Hoverable, Interactable
{
    private DreamRoom room;
    private string npcName;
    internal void Initialize(DreamRoom source, string name) { room = source; npcName = name; }
    public float GetHoverOffset() => 0;
    public string GetHoverName() => global::Localization.instance.Localize(npcName);
    public virtual string GetHoverText() => GetHoverName() + "\n" + DreamInteractionPrompt.Action("$raven_interact");
    public virtual bool Interact(Humanoid user, bool hold, bool alt)
        => !hold && user == Player.m_localPlayer && DreamEncounterUI.Open(room);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public sealed class DreamMerchant : DreamEncounterInteraction
{
    public override string GetHoverText() => GetHoverName() + "\n" + global::Localization.instance.Localize("$reddequs_dream_merchant_browse");
    /// <summary>
    /// Always returns false, so a merchant never opens the encounter UI through interaction.
    /// </summary>
    public override bool Interact(Humanoid user, bool hold, bool alt) => false;
}

public sealed class DreamCraftsman : DreamEncounterInteraction { }

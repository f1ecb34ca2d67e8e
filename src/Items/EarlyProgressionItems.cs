/*
 * Registers five custom items cloned from vanilla prefabs once Jotunn reports those prefabs are
 * available. Each item gets its stack, type and weight tweaks, an embedded PNG icon when one
 * loads, and visual changes from EarlyProgressionItemVisuals. EarlyProgressionItemIcons caches one
 * sprite per item id and owns the Unity textures it creates. EarlyProgressionItems keeps the food
 * item so configured food values can be reapplied later, and disposes both helpers.
 */
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using ElbeTec.Effects;
using ElbeTec.Progression;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace ElbeTec.Items;

internal sealed class EarlyProgressionItemIcons : IDisposable
{
    const string ResourcePrefix = "ElbeTec.ItemIcons.";
    readonly ManualLogSource log;
    readonly Dictionary<string, Sprite?> sprites = new(StringComparer.Ordinal);

    internal EarlyProgressionItemIcons(ManualLogSource log) => this.log = log;

    /// <summary>
    /// Headless or dedicated-server runs and ids without an icon file return null without caching.
    /// Every other id loads at most once, because failures are cached as null alongside sprites, so
    /// a broken PNG is not retried.
    /// </summary>
    internal Sprite? Resolve(string itemId)
    {
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null ||
            ZNet.instance && ZNet.instance.IsDedicated())
            return null;
        var file = itemId switch
        {
            "TorrorexUS_SorceryDust" => "sorcery_dust.png",
            "TorrorexUS_RunicAntler" => "runic_antler.png",
            "TorrorexUS_TremblingNeckTail" => "trembling_neck_tail.png",
            "TorrorexUS_RunicClaw" => "runic_claw.png",
            "TorrorexUS_TremblingDust" => "trembling_dust.png",
            "TorrorexUS_WeightlessDust" => "weightless_dust.png",
            _ => null
        };
        if (file == null) return null;
        if (sprites.TryGetValue(itemId, out var cached)) return cached;
        Texture2D? texture = null;
        Sprite? sprite = null;
        try
        {
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(ResourcePrefix + file);
            // The stream is copied into memory because LoadImage takes the whole PNG as a byte
            // array.
            using var copy = new MemoryStream();
            if (stream == null)
                throw new InvalidOperationException("Embedded item icon missing: " + file);
            stream.CopyTo(copy);
            // LoadImage replaces the 2x2 size with the PNG's own dimensions, and its true argument
            // marks the texture non-readable.
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            { name = itemId + "InventoryTexture", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            if (!ImageConversion.LoadImage(texture, copy.ToArray(), true))
                throw new InvalidOperationException("Item icon PNG could not be decoded: " + file);
            sprite = Sprite.Create(texture,
                new Rect(0f, 0f, texture.width, texture.height),
                Vector2.one * .5f, 100f, 0, SpriteMeshType.FullRect);
            sprite.name = itemId + "InventoryIcon";
        }
        catch (Exception error)
        {
            // Partly created objects are destroyed so a failed load leaves nothing behind, and the
            // cached null keeps the vanilla icon.
            if (sprite) UnityEngine.Object.Destroy(sprite);
            if (texture) UnityEngine.Object.Destroy(texture);
            sprite = null;
            log.LogWarning("Inventory icon unavailable for " + itemId +
                           "; retaining vanilla icon: " + error);
        }
        sprites.Add(itemId, sprite);
        return sprite;
    }

    public void Dispose()
    {
        // Each cached sprite owns its texture, so both are destroyed; null entries from failed
        // loads are skipped.
        foreach (var sprite in sprites.Values)
        {
            if (!sprite) continue;
            var texture = sprite.texture;
            UnityEngine.Object.Destroy(sprite);
            if (texture) UnityEngine.Object.Destroy(texture);
        }
        sprites.Clear();
    }
}

internal sealed class EarlyProgressionItems : IDisposable
{
    readonly EarlyProgressionConfig config; readonly ManualLogSource log;
    CustomItem? food;
    readonly EarlyProgressionItemIcons icons;
    readonly EarlyProgressionItemVisuals visuals;

    /// <summary>
    /// One runic antler at a level 1 workbench yields four trembling dust.
    /// </summary>
    internal static ItemConfig TremblingDustRecipe()
        => new()
        {
            Enabled = true,
            CraftingStation = "piece_workbench",
            MinStationLevel = 1,
            Amount = 4,
            Requirements =
            [
                new RequirementConfig("TorrorexUS_RunicAntler", 1, 0, true)
            ]
        };

    /// <summary>
    /// Registration waits for the vanilla prefabs because Add clones them.
    /// </summary>
    internal EarlyProgressionItems(EarlyProgressionConfig config,ManualLogSource log,
        ElbeTec.Effects.SorceryEffectRegistry effects)
    {
        this.config=config;this.log=log;
        icons = new(log);
        visuals = new(log, effects);
        PrefabManager.OnVanillaPrefabsAvailable+=Register;
    }

    /// <summary>
    /// Runs once, because finally unsubscribes it whether or not registration succeeds. An
    /// exception stops every later Add and is only logged, and food stays null unless the last Add
    /// succeeds.
    /// </summary>
    void Register()
    {
        try
  {
   Add("TorrorexUS_RunicAntler","HardAntler","$reddequs_item_runic_antler_name","$reddequs_item_runic_antler_description");
   Add("TorrorexUS_RunicClaw","WolfFang","$reddequs_item_runic_claw_name","$reddequs_item_runic_claw_description");
   Add("TorrorexUS_WeightlessDust","BarleyFlour","$reddequs_item_weightless_dust_name","$reddequs_item_weightless_dust_description");
   Add("TorrorexUS_TremblingDust","BarleyFlour","$reddequs_item_trembling_dust_name","$reddequs_item_trembling_dust_description",
       TremblingDustRecipe());
   food=Add("TorrorexUS_TremblingNeckTail","NeckTailGrilled","$reddequs_item_trembling_neck_tail_name","$reddequs_item_trembling_neck_tail_description");
   ApplyConfiguration();
  }
  catch(Exception error){log.LogError("Early progression item registration failed: "+error);}
  finally{PrefabManager.OnVanillaPrefabsAvailable-=Register;}
 }

 /// <summary>
 /// Without a recipe the item gets a disabled, requirement-free ItemConfig that still carries the
 /// name and description. Throws if the source prefab is missing or ItemManager rejects the item.
 /// </summary>
 CustomItem Add(string id,string source,string name,string description,ItemConfig? recipe=null)
 {
  if(!PrefabManager.Instance.GetPrefab(source))throw new InvalidOperationException("Vanilla ingredient/model prefab unavailable: "+source);
  recipe??=new ItemConfig{Enabled=false,Requirements=[]};recipe.Name=name;recipe.Description=description;
  var item=new CustomItem(id,source,recipe);
  // Every item except the neck tail food stacks to 50; the two dusts also become weight-1
  // materials instead of keeping the source's type and weight.
  if(id!="TorrorexUS_TremblingNeckTail"){item.ItemDrop.m_itemData.m_shared.m_maxStackSize=50;item.ItemDrop.m_itemData.m_shared.m_questItem=false;}
  if(id=="TorrorexUS_TremblingDust"||id=="TorrorexUS_WeightlessDust"){item.ItemDrop.m_itemData.m_shared.m_itemType=
            ItemDrop.ItemData.ItemType.Material;item.ItemDrop.m_itemData.m_shared.m_weight=1f;}
  var icon=icons.Resolve(id);
  if(icon)item.ItemDrop.m_itemData.m_shared.m_icons=[icon];
  visuals.Apply(item.ItemPrefab,id);
  if(!ItemManager.Instance.AddItem(item))throw new InvalidOperationException("Item registration rejected: "+id);
  return item;
 }

 /// <summary>
 /// Does nothing until Register has stored the food, and can be called again after config values
 /// change.
 /// </summary>
 internal void ApplyConfiguration()
 {
  if(food==null)return;
  var shared=food.ItemDrop.m_itemData.m_shared;
  shared.m_food=config.FoodHealth.Value;shared.m_foodStamina=config.FoodStamina.Value;
  shared.m_foodEitr=config.FoodEitr.Value;shared.m_foodBurnTime=config.FoodDuration.Value;
 }

 public void Dispose(){PrefabManager.OnVanillaPrefabsAvailable-=Register;icons.Dispose();visuals.Dispose();}
}

/*
 * Holds three pieces of the dream feature: pickup feedback driven by comparing two run snapshots,
 * a population planner that picks spawn, exit and wake markers on a floor layout, and the potion
 * item with its consumption gate. The planner's Plan writes the chosen spawn, next and wake
 * markers straight into the shared layout. It leans on CanFill, Distance, Reserved and the point
 * filters, which all map cap sections onto the rooms they hang from. DreamPotion subscribes
 * Register to the vanilla-prefab event, and Register builds the status effect, the item and its
 * rendered icon. A Harmony prefix on Player.ConsumeItem lets the potion be drunk only when the
 * current run manager allows it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using ElbeTec.Core;
using ElbeTec.Effects;
using ElbeTec.Items;
using UnityEngine;

namespace ElbeTec.Dreams
{
    internal static class DreamPickupFeedback
    {
        /// <summary>
        /// Returns the find only when a loot request is confirmed by the received snapshot; in
        /// every other case it returns null.
        /// </summary>
        internal static DreamFind ConfirmedFind(DreamRun previous,DreamRun received,string request,string operation,string target)
        {
            // Both snapshots must be the same run, floor and revision, and the request must be
            // absent before and present after, so a replayed or stale reply yields nothing.
            if(operation!="loot"||string.IsNullOrEmpty(request)||string.IsNullOrEmpty(target)||previous?.content==null||received?.content==null||previous.id!=received.id||previous.floor!=received.floor||previous.revision!=received.revision||previous.content.operations.Contains(request)||!received.content.operations.Contains(request))return null;
            DreamFind before=DreamFloorContent.AllFinds(previous.content).FirstOrDefault(f=>f.id==target),after=DreamFloorContent.AllFinds(received.content).FirstOrDefault(f=>f.id==target);
            // A find missing before but taken after counts only if it is a dream fragment or one
            // of the received content's enemy drops.
            if(before==null&&after!=null&&after.taken&&(after.prefab=="TorrorexUS_DreamFragment"||DreamEnemyLoot.Drops(received.content).Contains(after)))return after;
            // Otherwise the find must exist in both snapshots, turn from untaken to taken, and
            // keep the same prefab and amount.
            return before==null||before.taken||after==null||!after.taken||before.prefab!=after.prefab||before.amount!=after.amount?null:after;
        }

        /// <summary>
        /// Runs only for the local owner on a non-dedicated peer, and shows nothing if no inventory
        /// item has the find's prefab.
        /// </summary>
        internal static void Show(Player player,DreamFind find)
        {
            if(!PlayerAuthority.IsLocalOwner(player)||!ZNet.instance||ZNet.instance.IsDedicated())return;
            ItemDrop.ItemData item=player.GetInventory().GetAllItems().Find(i=>i.m_dropPrefab&&i.m_dropPrefab.name==find.prefab);
            if(item==null)return;
            player.ShowPickupMessage(item,find.amount);
            GameObject sound=ZNetScene.instance?ZNetScene.instance.GetPrefab("sfx_pickable_pick"):null;
            if(!sound)throw new InvalidOperationException("Native stone pickup sound is unavailable: sfx_pickable_pick");
            // The flag is saved and set so the instantiated sound prefab skips network view setup,
            // and the finally block restores it even if instantiation throws.
            bool previous=ZNetView.m_forceDisableInit;
            try
            {
                ZNetView.m_forceDisableInit=true;
                // A spatial blend of 0 plays the pickup sound as 2D, so its volume does not depend
                // on position.
                UnityEngine.Object.Instantiate(sound,player.transform.position,Quaternion.identity).GetComponent<AudioSource>().spatialBlend=0f;
            }
            finally{ZNetView.m_forceDisableInit=previous;}
        }
    }

    internal static class DreamPopulationPlanner
    {
        /// <summary>
        /// Cycles floors through stages 1 to 10, and floors below 1 count as 1; floor 13 gives
        /// 1+12%10=3, floor 10 gives 10, and floor 11 gives 1.
        /// </summary>
        internal static int StageFloor(int floor){return 1+(Math.Max(1,floor)-1)%10;}
        /// <summary>
        /// Before generator 16 the raw floor is the minimum, so floor 23 needs 23 enemy positions;
        /// from 16 on, floor 23 needs 3.
        /// </summary>
        internal static int Minimum(DreamFloorLayout layout){return layout.generator<16?layout.floor:StageFloor(layout.floor);}
        /// <summary>
        /// Rises from 0.2 at stage 1 by 0.05 per stage, reaching 0.65 at stage 10.
        /// </summary>
        internal static double AdditionalChance(int floor){return .2+.05*(StageFloor(floor)-1);}
        internal static int StartRoom(DreamFloorLayout layout){return layout.generator<13?0:layout.spawnRoom;}
        /// <summary>
        /// Sections list rooms first and then caps, which count only from generator 13; with 5
        /// rooms, section 6 is caps[1] and is owned by caps[1].room.
        /// </summary>
        internal static int SectionCount(DreamFloorLayout layout){return layout.rooms.Count+(layout.generator>=13?layout.caps.Count:0);}
        internal static int OwnerRoom(DreamFloorLayout layout,int section){return section<layout.rooms.Count?section:layout.caps[section-layout.rooms.Count].room;}
        internal static DreamPlacement Placement(DreamFloorLayout layout,int section)
        {
            if(section<layout.rooms.Count)return layout.rooms[section];
            DreamCap cap=layout.caps[section-layout.rooms.Count];
            // A cap's placement is derived from its host room's placement and the port it closes.
            return DreamEndCaps.Placement(layout.rooms[cap.room],cap.port,layout.catalog,cap.template);
        }
        internal static bool Contains(DreamFloorLayout layout,int section,DreamPoint point)
        {
            if(section<0||section>=SectionCount(layout))return false;
            DreamPlacement placement=Placement(layout,section);
            // Moves the point into the section's local frame by subtracting its position and
            // undoing its turn, then tests the authoring bounds with no margin.
            DreamPoint local=DreamFloorPlanner.Rotate(DreamFloorPlanner.Sub(point,placement.position),-placement.turn);
            return DreamSpawnPointCatalog.AuthoringBounds(DreamFloorPlanner.Definition(placement.room)).Contains(local,0f);
        }
        internal static DreamVolume Bounds(DreamFloorLayout layout,int section)
        {
            DreamPlacement placement=Placement(layout,section);
            DreamVolume local=DreamSpawnPointCatalog.AuthoringBounds(DreamFloorPlanner.Definition(placement.room));
            // Both corners are rotated into world space and then re-sorted per axis, because a
            // turn can swap which corner holds the smaller coordinate.
            DreamPoint first=DreamFloorPlanner.Add(placement.position,DreamFloorPlanner.Rotate(local.min,placement.turn)),second=DreamFloorPlanner.Add(placement.position,DreamFloorPlanner.Rotate(local.max,placement.turn));
            return new DreamVolume{min=DreamFloorPlanner.P(Math.Min(first.x,second.x),Math.Min(first.y,second.y),Math.Min(first.z,second.z)),max=DreamFloorPlanner.P(Math.Max(first.x,second.x),Math.Max(first.y,second.y),Math.Max(first.z,second.z))};
        }

        /// <summary>
        /// True when both sections share an owner room, so a cap counts as reserved along with its
        /// host room.
        /// </summary>
        internal static bool Reserved(DreamFloorLayout layout,int section,int room){return OwnerRoom(layout,section)==OwnerRoom(layout,room);}

        internal static bool IsSpawn(DreamFloorLayout layout,DreamMarkerPlacement point)=>layout.generator>=13&&point.room==layout.spawnRoom&&point.id==layout.spawnMarker;

        /// <summary>
        /// Drops the spawn marker, the NPC room, and the next and wake positions, then keeps only
        /// the first marker at each position.
        /// </summary>
        internal static List<DreamMarkerPlacement> LootPoints(DreamFloorLayout layout,DreamSpawnPointCatalog markers,int npcRoom=-1)=>markers.Points(layout,DreamMarkerType.Loot).Where(p=>!IsSpawn(layout,p)&&(npcRoom<0||!Reserved(layout,p.room,npcRoom))&&!p.position.Equals(layout.next)&&!p.position.Equals(layout.wake)).GroupBy(p=>p.position).Select(g=>g.First()).ToList();

        /// <summary>
        /// Unlike loot, enemies exclude the whole start room, caps included.
        /// </summary>
        internal static List<DreamMarkerPlacement> EnemyPoints(DreamFloorLayout layout,DreamSpawnPointCatalog markers,int npcRoom=-1)=>markers.Points(layout,DreamMarkerType.Enemy).Where(p=>!Reserved(layout,p.room,StartRoom(layout))&&(npcRoom<0||!Reserved(layout,p.room,npcRoom))&&!p.position.Equals(layout.next)&&!p.position.Equals(layout.wake)).GroupBy(p=>p.position).Select(g=>g.First()).ToList();

        internal static bool CanFill(DreamFloorLayout layout,DreamSpawnPointCatalog markers,int npcRoom=-1,IEnumerable<DreamPoint>finds=null,int lootNeeded=0)
        {
            HashSet<DreamPoint>used=new HashSet<DreamPoint>(finds??Enumerable.Empty<DreamPoint>());
            var enemies=new HashSet<DreamPoint>(EnemyPoints(layout,markers,npcRoom).Select(p=>p.position).Where(p=>!used.Contains(p)));
            DreamMarkerPlacement[]loot=LootPoints(layout,markers,npcRoom).Where(p=>!used.Contains(p.position)).ToArray();
            // Loot that does not sit on an enemy position is taken first, and any shortfall is
            // taken from enemy positions; with 8 enemy positions, 3 loot points of which 1 is
            // off-enemy, and 3 needed, 8-2=6 remain, which must reach Minimum.
            return loot.Length>=lootNeeded&&enemies.Count-Math.Max(0,lootNeeded-loot.Count(p=>!enemies.Contains(p.position)))>=Minimum(layout);
        }

        /// <summary>
        /// Counts room steps through the parent tree to the nearest shared ancestor, plus one for
        /// each endpoint that is a cap.
        /// </summary>
        internal static int Distance(DreamFloorLayout layout,int from,int to)
        {
            int crossedCaps=(from>=layout.rooms.Count?1:0)+(to>=layout.rooms.Count?1:0);
            from=OwnerRoom(layout,from);
            to=OwnerRoom(layout,to);
            var distances=new Dictionary<int,int>();
            int d=0;
            // Records each ancestor of from with its depth; the walk stops at a negative parent,
            // which marks the root.
            for(int r=from;r>=0;r=layout.rooms[r].parent)distances.Add(r,d++);
            d=0;
            // With from 4 (parent 1, then 0) and to 3 (parent 0), the table is {4:0,1:1,0:2}, so
            // room 0 is hit at d=1 and the result is 1+2=3.
            for(int r=to;r>=0;r=layout.rooms[r].parent,d++)if(distances.TryGetValue(r,out int rd))return crossedCaps+d+rd;
            throw new InvalidOperationException("Disconnected dream room graph.");
        }

        /// <summary>
        /// Random stream key for the spawn pick, kept separate from ExitStream so that the two
        /// draws do not share a sequence.
        /// </summary>
        private const ulong SpawnStream=13091206342165455529;
        /// <summary>
        /// Mutates the layout and returns false when no arrangement fits; a false result can leave
        /// spawn, next and wake partly written.
        /// </summary>
        internal static bool Plan(DreamFloorLayout layout,DreamSpawnPointCatalog markers)
        {
            DreamEncounterKind?encounter=DreamEncounter.Kind(layout,markers);
            bool campfire=encounter==DreamEncounterKind.Campfire;
            // An existing spawn marker is kept; a new one is drawn only from enemy markers in real
            // rooms of kind Room, never from caps.
            if(layout.spawnMarker==null)
            {
                List<DreamMarkerPlacement>authored=markers.Points(layout,DreamMarkerType.Enemy).Where(p=>p.room<layout.rooms.Count&&DreamFloorPlanner.Definition(layout.rooms[p.room].room).kind==DreamRoomKind.Room).ToList();
                if(authored.Count==0)return false;
                DreamMarkerPlacement spawn=authored[markers.Random(layout,SpawnStream).Next(authored.Count)];
                layout.spawnRoom=spawn.room;
                layout.spawnMarker=spawn.id;
                layout.spawnYaw=spawn.yaw;
                // The spawn is lifted 0.2 on the y axis above the marker.
                layout.spawn=DreamFloorPlanner.Add(spawn.position,DreamFloorPlanner.P(0,.2f,0));
            }
            if(markers.Points(layout,DreamMarkerType.Enemy).Where(p=>!DreamPopulationPlanner.Reserved(layout,p.room,layout.spawnRoom)).Select(p=>p.position).Distinct().Count()<Minimum(layout))return false;

            DreamRandom rng=markers.Random(layout,DreamSpawnPointCatalog.ExitStream);
            double SpawnDistance(DreamPoint p){DreamPoint d=DreamFloorPlanner.Sub(p,layout.spawn);return d.x*d.x+d.y*d.y+d.z*d.z;}
            // Exits are ranked by room distance from spawn, then by squared straight-line
            // distance, then by a random tie; the ties are drawn in marker order, so a given
            // layout and fingerprint rank the same way each time.
            List<DreamMarkerPlacement> goals=markers.Points(layout,DreamMarkerType.Exit).Where(p=>!DreamPopulationPlanner.Reserved(layout,p.room,layout.spawnRoom)).Select(p=>new{point=p,distance=DreamPopulationPlanner.Distance(layout,layout.spawnRoom,p.room),tie=rng.Next(1000000)}).OrderByDescending(p=>p.distance).ThenByDescending(p=>SpawnDistance(p.point.position)).ThenBy(p=>p.tie).Select(p=>p.point).ToList();
            foreach(DreamMarkerPlacement first in goals)
            {
                // The wake marker can be any goal that is Separate from the first; the pairs are
                // tried in ranked order and the first one that passes is kept.
                foreach(DreamMarkerPlacement second in goals.Where(p=>DreamSpawnPointCatalog.Separate(first.position,p.position)))
                {
                    layout.next=first.position;
                    layout.nextRoom=first.room;
                    layout.nextMarker=first.id;
                    layout.nextYaw=first.yaw;
                    layout.wake=second.position;
                    layout.wakeRoom=second.room;
                    layout.wakeMarker=second.id;
                    layout.wakeYaw=second.yaw;
                    if(!CanFill(layout,markers,-1,null,DreamAuthoredContent.GuaranteeCount(layout)))continue;
                    if(campfire&&DreamEncounter.CampfirePoints(layout,markers).Count==0)continue;
                    // From generator 15, a merchant or craftsman needs a marker outside the start,
                    // next and wake rooms, with enough left to fill when that room is reserved for
                    // the NPC.
                    if(layout.generator>=15&&encounter!=null&&!campfire&&!markers.Points(layout,encounter==DreamEncounterKind.Merchant?DreamMarkerType.Merchant:DreamMarkerType.Craftsman).Any(p=>!DreamPopulationPlanner.Reserved(layout,p.room,DreamPopulationPlanner.StartRoom(layout))&&!Reserved(layout,p.room,layout.nextRoom)&&!Reserved(layout,p.room,layout.wakeRoom)&&CanFill(layout,markers,p.room,null,DreamAuthoredContent.GuaranteeCount(layout))))continue;
                    layout.spawnPointVersion=2;
                    layout.spawnPointHash=markers.Fingerprint;
                    return true;
                }
            }
            return false;
        }
    }

    internal sealed class DreamPotion:IDisposable
    {
        private readonly ManualLogSource log;
        private StatusEffect effect;
        private readonly EarlyProgressionItemVisuals visuals;
        private Sprite icon;

        /// <summary>
        /// Crafted from the inventory with no station, using one each of three ingredients.
        /// </summary>
        internal static ItemConfig Recipe()
        {
            ItemConfig recipe=new ItemConfig{Name="$reddequs_item_dream_potion_name",Description="$reddequs_item_dream_potion_description",Amount=1,Enabled=true,CraftingStation=null};
            recipe.Requirements=new[]
            {
                new RequirementConfig("TorrorexUS_TremblingDust",1,0,true),
                new RequirementConfig("Mushroom",1,0,true),
                new RequirementConfig("Honey",1,0,true)
            };
            return recipe;
        }

        /// <summary>
        /// Registration waits for vanilla prefabs, because the potion is cloned from
        /// MeadHealthMinor.
        /// </summary>
        internal DreamPotion(ManualLogSource log,SorceryEffectRegistry effects)
        {
            this.log=log;visuals=new EarlyProgressionItemVisuals(log,effects);
            DreamConfiguration.DirectoryPath=Path.Combine(Paths.ConfigPath,"UtilitySorcery","Dreams");
            PrefabManager.OnVanillaPrefabsAvailable+=Register;
        }

        /// <summary>
        /// Runs once: the finally block unsubscribes whether registration succeeds or fails, and
        /// failures are only logged.
        /// </summary>
        private void Register()
        {
            try
            {
                DreamFragments.Register();
                CustomItem item=new CustomItem("TorrorexUS_DreamPotion","MeadHealthMinor",Recipe());
                var shared=item.ItemDrop.m_itemData.m_shared;
                effect=ScriptableObject.CreateInstance<StatusEffect>();
                effect.name="TorrorexUS_SE_Dreaming";
                effect.m_name="$reddequs_effect_dreaming_name";
                effect.m_tooltip="$reddequs_effect_dreaming_description";
                // Starts with the cloned base icon; RenderIcon replaces it when a render succeeds.
                effect.m_icon=shared.m_icons[0];
                effect.m_ttl=DreamSettings.PotionDuration;
                if(!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect,false)))throw new InvalidOperationException("Dream effect registration rejected.");
                shared.m_consumeStatusEffect=effect;
                // Clears food values inherited from the cloned mead, so drinking applies only the
                // dreaming effect.
                shared.m_food=0;
                shared.m_foodStamina=0;
                shared.m_foodEitr=0;
                shared.m_itemType=ItemDrop.ItemData.ItemType.Consumable;
                shared.m_maxStackSize=10;
                shared.m_weight=.2f;
                shared.m_value=0;
                shared.m_questItem=false;
                shared.m_useDurability=false;
                visuals.Apply(item.ItemPrefab,"TorrorexUS_DreamPotion");
                if(!ItemManager.Instance.AddItem(item))throw new InvalidOperationException("Dream potion registration rejected.");
                RenderIcon(item);
                log.LogInfo("[Dream] Registered potion and Drowsiness with an inventory crafting recipe.");
            }
            catch(Exception e){log.LogError("[Dream] Item registration failed: "+e);}
            finally{PrefabManager.OnVanillaPrefabsAvailable-=Register;}
        }

        private void RenderIcon(CustomItem item)
        {
            // No render is attempted without a graphics device or on a dedicated server.
            if(SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null||(ZNet.instance&&ZNet.instance.IsDedicated()))return;
            RenderManager.RenderRequest request=new RenderManager.RenderRequest(item.ItemPrefab){UseCache=false};
            try
            {
                icon=RenderManager.Instance.Render(request);
                if(!icon)throw new InvalidOperationException("Potion model render returned no sprite.");
                // The rendered sprite replaces all item icons and the effect icon; if rendering
                // fails, the cloned icons stay in place.
                item.ItemDrop.m_itemData.m_shared.m_icons=new[]{icon};
                if(effect)effect.m_icon=icon;
            }
            catch(Exception e){log.LogWarning("[Dream] Potion icon render failed; native icon retained: "+e);}
        }

        /// <summary>
        /// Destroys both the sprite and its texture, because the icon was rendered with caching
        /// turned off.
        /// </summary>
        private static void DestroyIcon(Sprite sprite)
        {
            Texture2D texture=sprite.texture;
            UnityEngine.Object.Destroy(sprite);
            if(texture)UnityEngine.Object.Destroy(texture);
        }

        public void Dispose()
        {
            PrefabManager.OnVanillaPrefabsAvailable-=Register;
            visuals.Dispose();
            if(icon)DestroyIcon(icon);
        }

        [HarmonyPatch(typeof(Player),nameof(Player.ConsumeItem))]
        private static class Consumption
        {
            private static bool Prefix(Player __instance,ItemDrop.ItemData item,ref bool __result)
            {
                // Other items pass through; the potion proceeds only when a current run manager
                // exists and its CanConsume allows it, and otherwise the original method is
                // skipped and false is reported.
                if(item?.m_dropPrefab?.name!="TorrorexUS_DreamPotion")return true;
                DreamRunManager manager=DreamRunManager.Current;
                if(manager&&manager.CanConsume(__instance))return true;
                __result=false;
                return false;
            }
        }
    }
}

/*
 * Applies a player's sorcery progression rules as static operations on PlayerSorceryData:
 * mark-derived stats, slot and ability bookkeeping, modifier learning and toggling, awakening
 * steps, and save migrations. Migrations two to five act only on data at exactly that version and
 * raise it by one, so calling them in ascending order upgrades old data step by step. Initiate is
 * the gate: Learn and Selected do nothing for an uninitiated player.
 */
using System; using System.Collections.Generic;

namespace ElbeTec.Progression;
public static class SorceryProgression
{
 public const int MaximumSlots=3;
 public const int MaximumElementLevel=100;
 /// <summary>
 /// With the mark, level is 1 plus both upgrade counts. For example, 2 capacity and 3 regen
 /// upgrades give level 6, max concentration 22 and regen 1.15; without the mark all three are 0.
 /// </summary>
 public static long MarkLevel(PlayerSorceryData data){return HasPermanentMark(data)?1+data.capacityUpgrades+data.regenUpgrades:0;}
 public static float MaxConcentration(PlayerSorceryData data){return HasPermanentMark(data)?20+data.capacityUpgrades:0;}
 public static float BaseConcentrationRegen(PlayerSorceryData data){return HasPermanentMark(data)?1+(.05f*data.regenUpgrades):0;}
 /// <summary>
 /// Passing a modifier looks up that modifier's power on that ability; unknown entries give 0.
 /// </summary>
 public static int Power(PlayerSorceryData data,string ability,string modifier=null)
 {
  if(modifier==null){foreach(var v in data.learnedAbilities)if(v.id==ability)return v.power;}
  else foreach(var v in data.learnedModifiers)if(v.abilityId==ability&&v.id==modifier)return v.power;
  return 0;
 }
 public static void MigrateVersionThree(PlayerSorceryData data){if(data.version!=3)return;
  data.capacityUpgrades=data.regenUpgrades=0;data.fragments=data.capacityFragmentsSpent=data.regenFragmentsSpent=0;
  foreach(var v in data.learnedAbilities){v.level=v.power=1;v.fragmentsSpent=0;}
  foreach(var v in data.learnedModifiers){v.level=v.power=1;v.fragmentsSpent=0;}data.version=4;}
 public static void MigrateVersionFour(PlayerSorceryData data)
 {
  if(data.version!=4)return;
  // Levels and powers drop by one, level is capped at 100 and power is kept at or below level. For
  // example, level 5 with power 3 becomes 4 and 2, and level 150 becomes 100.
  foreach(var ability in data.learnedAbilities){ability.level=Math.Min(ability.level-1,MaximumElementLevel);ability.power=Math.Min(ability.power-1,ability.level);}
  foreach(var modifier in data.learnedModifiers){modifier.level=Math.Min(modifier.level-1,MaximumElementLevel);modifier.power=Math.Min(modifier.power-1,modifier.level);}
  data.version=5;
 }
 public static void MigrateVersionFive(PlayerSorceryData data)
 {
  if(data.version!=5)return;
  // Data that already shows every dream-awakening outcome is marked complete.
  data.DreamAwakeningCompleted=data.FirstAwakeningCompleted&&data.TranceUnlocked&&FindAbility(data,"shift")!=null&&data.slots.Count>0;
  data.version=6;
 }
 public static bool HasPermanentMark(PlayerSorceryData data){return data!=null&&data.FirstAwakeningCompleted;}
 public static bool IsMarkVisible(PlayerSorceryData data){return HasPermanentMark(data)&&(data.MarkVisible??true);}
 public static bool SetMarkVisible(PlayerSorceryData data,bool visible){
  // A null MarkVisible counts as visible; returns false when there is no mark or nothing would
  // change.
  if(!HasPermanentMark(data)||(data.MarkVisible??true)==visible)return false;
  data.MarkVisible=visible;return true;}
 public static bool FirstAwakening(PlayerSorceryData data)
 {
  if(data.FirstAwakeningCompleted)return false;
  // For an uninitiated player, AddSlot initiates, which creates slot 1.
  if(data.slots.Count==0&&!AddSlot(data))return false;
  data.initiated=true;data.highestUnlockedMarkTier=Math.Max(1,data.highestUnlockedMarkTier);
  data.TranceUnlocked=true;data.FirstAwakeningCompleted=true;return true;
 }
 internal static bool AwakenInDream(PlayerSorceryData data)
 {
  // FirstAwakening's result is ignored, so this also works for players who are already awakened.
  if(data.DreamAwakeningCompleted)return false;FirstAwakening(data);data.TranceUnlocked=true;
  // Shift goes into slot 1 only when newly learned and slot 1 is empty; completion is recorded
  // even if learning failed.
  if(data.slots.Count==0)AddSlot(data);if(Learn(data,"shift")){
   var slot=data.slots.Find(s=>s.id==1);
   if(slot!=null&&slot.abilityId==null)Assign(data,1,"shift");}
  data.DreamAwakeningCompleted=true;return true;
 }
 public static void MigrateVersionTwo(PlayerSorceryData data){
  if(data.version!=2)return;data.learnedModifiers=new();
  // Every parameter an ability already stored becomes a learned modifier.
  foreach(var ability in data.learnedAbilities)foreach(var previous in ability.parameters)
   data.learnedModifiers.Add(new LearnedModifierState{abilityId=ability.id,id=previous.id});data.version=3;}
 public static bool ModifierLearned(PlayerSorceryData data,string abilityId,string id){
  return data.learnedModifiers!=null&&data.learnedModifiers.Exists(value=>value.abilityId==abilityId&&value.id==id);}
 public static bool LearnModifier(PlayerSorceryData data,string abilityId,string id){
  if(FindAbility(data,abilityId)==null||string.IsNullOrEmpty(id)||ModifierLearned(data,abilityId,id))return false;
  data.learnedModifiers.Add(new LearnedModifierState{abilityId=abilityId,id=id});return true;}
 public static bool RevokeModifier(PlayerSorceryData data,string abilityId,string id){
  if(!ModifierLearned(data,abilityId,id))return false;
  FindAbility(data,abilityId)?.parameters.RemoveAll(value=>value.id==id);
  data.learnedModifiers.RemoveAll(value=>value.abilityId==abilityId&&value.id==id);
  // The legacy flag is cleared too, because Learn re-grants airShift from it.
  if(abilityId=="shift"&&id=="airShift")data.abilities.shift.airShiftEnabled=false;
  return true;}
 public static bool Revoke(PlayerSorceryData data,string id){
  if(FindAbility(data,id)==null)return false;
  foreach(var slot in data.slots)if(slot.abilityId==id)slot.abilityId=null;
  data.learnedAbilities.RemoveAll(value=>value.id==id);
  if(id=="shift")data.abilities.shift.airShiftEnabled=false;
  return true;}
 public static bool AddSlot(PlayerSorceryData data){
  if(data.slots.Count>=MaximumSlots)return false;
  if(!data.initiated)return Initiate(data);
  // Picks the lowest unused id; with slots 1 and 3 present, the new slot gets id 2.
  var id=1;while(data.slots.Exists(value=>value.id==id))id++;
  data.slots.Add(new AbilitySlotState{id=id});return true;}
 public static bool RemoveSlot(PlayerSorceryData data){
  if(data.slots.Count==0)return false;
  // Removes the highest-id slot; if it was active, the first remaining slot, or 1 when none
  // remain, becomes active.
  var remove=data.slots[0];foreach(var slot in data.slots)if(slot.id>remove.id)remove=slot;
  remove.abilityId=null;data.slots.Remove(remove);
  if(data.activeSlot==remove.id)data.activeSlot=data.slots.Count==0?1:data.slots[0].id;
  return true;}
 public static bool Initiate(PlayerSorceryData data){
  if(data.initiated)return true;
  data.slots.Add(new AbilitySlotState{id=1});data.activeSlot=1;data.highestUnlockedMarkTier=1;data.initiated=true;return true;}
 public static LearnedAbilityState FindAbility(PlayerSorceryData data,string id)
  =>data.learnedAbilities.Find(value=>value.id==id);
 public static bool Learn(PlayerSorceryData data,string id)
 {
  if(!data.initiated||string.IsNullOrEmpty(id)||FindAbility(data,id)!=null)return false;
  data.learnedAbilities.Add(new LearnedAbilityState{id=id});
  // Shift learned while the legacy airShift flag is set starts with airShift learned and enabled.
  if(id=="shift"&&data.abilities.shift.airShiftEnabled){LearnModifier(data,id,"airShift");SetParameter(data,id,"airShift",true);}
  return true;
 }
 public static bool Assign(PlayerSorceryData data,int slotId,string abilityId)
 {
  // A null abilityId is allowed and empties the slot.
  var slot=data.slots.Find(value=>value.id==slotId);if(slot==null||abilityId!=null&&FindAbility(data,abilityId)==null)return false;
  slot.abilityId=abilityId;return true;
 }
 public static string? Selected(PlayerSorceryData data)
 {
  if(!data.initiated)return null;
  var slot=data.slots.Find(value=>value.id==data.activeSlot);
  return slot==null||FindAbility(data,slot.abilityId)==null?null:slot.abilityId;
 }
 public static bool Switch(PlayerSorceryData data)
 {
  // Cycles through slots holding a learned ability, in id order. With slots 1 and 3 filled and 3
  // active, (1+1)%2 = 0 selects slot 1; an active slot outside the list gives index -1, so the
  // first slot is chosen.
  var slots=data.slots.FindAll(slot=>FindAbility(data,slot.abilityId)!=null);
  slots.Sort((left,right)=>left.id.CompareTo(right.id));
  if(slots.Count==0)return false;
  var next=slots.FindIndex(slot=>slot.id==data.activeSlot);
  data.activeSlot=slots[(next+1)%slots.Count].id;return true;
 }
 /// <summary>
 /// True only when the modifier is learned and its parameter exists and is enabled.
 /// </summary>
 public static bool Parameter(PlayerSorceryData data,string abilityId,string parameterId)
  =>ModifierLearned(data,abilityId,parameterId)&&(FindAbility(data,abilityId)?.parameters.Find(value=>value.id==parameterId)?.enabled??false);
 public static bool SetParameter(PlayerSorceryData data,string abilityId,string parameterId,bool enabled)
 {
  var ability=FindAbility(data,abilityId);if(ability==null||!ModifierLearned(data,abilityId,parameterId))return false;
  var parameter=ability.parameters.Find(value=>value.id==parameterId);
  if(parameter==null)ability.parameters.Add(parameter=new AbilityParameterState{id=parameterId});
  parameter.enabled=enabled;return true;
 }
 /// <summary>
 /// Rebuilds version-one data from scratch, keeping only the airShift flag; missing shift state
 /// throws FormatException.
 /// </summary>
 public static void MigrateVersionOne(PlayerSorceryData data)
 {
  if(data.abilities?.shift==null)throw new FormatException("Incomplete version 1 modifier state.");
  var airShift=data.abilities.shift.airShiftEnabled;
  data.slots=new();data.learnedAbilities=new();
  data.abilities=new AbilityModifiers{shift=new ShiftModifierState{airShiftEnabled=airShift}};
  data.initiated=false;data.highestUnlockedMarkTier=0;data.activeSlot=1;data.version=2;
 }
}

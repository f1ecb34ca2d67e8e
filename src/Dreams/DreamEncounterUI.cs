/*
 * Shows a craftsman window during a dream run, where the local player spends coins to upgrade or
 * repair inventory items. Open checks that the room's stored run id and revision match the
 * manager's displayed run, that the player is near the encounter and that gameplay isn't blocked.
 * It then reuses or attaches one component on the manager, builds a root panel and blocks game
 * input. Update closes the window as soon as any of those conditions lapse or Escape is pressed,
 * and otherwise re-renders at most every 0.2 seconds. Buy buttons hand the item's identity and
 * state to the manager's UseContent.
 */
using System;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using ElbeTec.UI;
using UnityEngine;
using UnityEngine.UI;
namespace ElbeTec.Dreams{internal sealed class DreamEncounterUI:MonoBehaviour{static DreamEncounterUI current;RectTransform root;DreamRoom room;int revision,sequence=-1,inventoryStamp,page;bool busy,inputHeld,repairTab,mouseHeld,deferRender;float next;internal static bool Opened=>current&&current.root;
internal static bool Open(DreamRoom source){var manager=DreamRunManager.Current;var run=manager?.DisplayRun;
 // The room's saved run id and revision must equal the displayed run's, so a stale room cannot
 // open a window for a different run or an older revision.
 if(!source||!source.Ready||!manager||!manager.CanUseContent||run?.content?.encounter?.kind!=DreamEncounterKind.Craftsman||source.Data.GetString("torrorex.utilitysorcery.zdo.dream.run","")!=run.id||source.Data.GetInt("torrorex.utilitysorcery.zdo.dream.revision",0)!=run.revision||SorceryUI.GameplayBlocked||!GUIManager.CustomGUIFront||!DreamContentTransactions.Near(run,run.content.encounter.position,Player.m_localPlayer.transform.position))return false;
 // Resetting page, tab and sequence makes a reopened window start on the upgrade tab, page 0, with
 // a forced rebuild.
 current=manager.GetComponent<DreamEncounterUI>()??manager.gameObject.AddComponent<DreamEncounterUI>();current.room=source;current.revision=run.revision;current.sequence=-1;current.page=0;current.repairTab=false;current.mouseHeld=false;current.deferRender=false;current.root=TranceWidgets.Rect("Dream encounter",GUIManager.CustomGUIFront.transform,Vector2.zero,new Vector2(700,540));current.root.gameObject.AddComponent<Image>().color=new Color(.055f,.05f,.04f,.98f);GUIManager.BlockInput(true);current.inputHeld=true;
 // If the first render throws, Close releases the input block and removes the panel before false
 // is returned.
 try{current.Render();return true;}catch(Exception e){current.Close();Debug.LogError("[DreamEncounter] Cannot open window: "+e);return false;}}
/// <summary>
/// deferRender is true while the left button is down and for the frame after release, so widgets
/// are not replaced during a click. If root was destroyed elsewhere, input is still released.
/// </summary>
void Update(){if(!root){if(inputHeld)Close();return;}bool leftDown=UnityInput.Current.GetKey(KeyCode.Mouse0);deferRender=leftDown||mouseHeld;mouseHeld=leftDown;var manager=DreamRunManager.Current;var run=manager?.DisplayRun;
 // Throttling uses realtime, so refreshes continue even when the game's time scale is zero.
 if(!room||run?.content?.encounter?.kind!=DreamEncounterKind.Craftsman||run.revision!=revision||!Player.m_localPlayer||Player.m_localPlayer.IsDead()||manager.Teleport.InFlight||!DreamContentTransactions.Near(run,run.content.encounter.position,Player.m_localPlayer.transform.position)||ZInput.GetKeyDown(KeyCode.Escape))Close();else if(Time.realtimeSinceStartup>=next){next=Time.realtimeSinceStartup+.2f;try{Render();}catch(Exception e){Close();Debug.LogError("[DreamEncounter] Window update failed: "+e);}}}
/// <summary>
/// The stamp fingerprints each item's stack, quality, grid slot, durability and prefab name,
/// starting at 17 and multiplying by 31; int overflow simply wraps. busy mirrors !CanUseContent, so
/// buttons re-enable once the manager is free again.
/// </summary>
void Render(){if(deferRender)return;var manager=DreamRunManager.Current;var run=manager.DisplayRun;var inventory=Player.m_localPlayer.GetInventory();var encounter=run.content.encounter;int stamp=17;foreach(var i in inventory.GetAllItems())stamp=stamp*31+i.m_stack*7+i.m_quality*13+i.m_gridPos.x*17+i.m_gridPos.y*19+i.m_durability.GetHashCode()+(i.m_dropPrefab?i.m_dropPrefab.name.GetStableHashCode():0);if(sequence==run.content.sequence&&stamp==inventoryStamp&&busy==!manager.CanUseContent)return;inventoryStamp=stamp;busy=!manager.CanUseContent;TranceWidgets.Clear(root);sequence=run.content.sequence;
 var title=TranceWidgets.Text(root,Native(DreamNpcVisual.NameToken(encounter.kind)),25,TranceWidgets.Ink);title.rectTransform.anchoredPosition=new Vector2(0,-24);title.alignment=TextAnchor.MiddleCenter;var coins=TranceWidgets.Text(root,Native(DreamContentTransactions.Coins(inventory)+" $item_coins"),19,TranceWidgets.Ink);coins.rectTransform.anchoredPosition=new Vector2(0,-66);coins.alignment=TextAnchor.MiddleCenter;
 // The last button argument is false for the tab already shown, as it is for buy buttons that
 // can't run.
 if(encounter.kind==DreamEncounterKind.Craftsman){var up=TranceWidgets.Button(root,Native("$reddequs_dream_upgrade_tab"),()=>SelectTab(false),repairTab).GetComponent<RectTransform>();up.sizeDelta=new Vector2(190,36);up.anchoredPosition=new Vector2(-100,166);var rep=TranceWidgets.Button(root,Native("$reddequs_dream_repair_tab"),()=>SelectTab(true),!repairTab).GetComponent<RectTransform>();rep.sizeDelta=new Vector2(190,36);rep.anchoredPosition=new Vector2(100,166);RenderUpgrades(manager,run,inventory);}
 var cancel=TranceWidgets.Button(root,Native("$menu_cancel"),Close).GetComponent<RectTransform>();cancel.sizeDelta=new Vector2(180,42);cancel.anchoredPosition=new Vector2(0,-228);}
 /// <summary>
 /// If rendering is deferred by a held click, sequence -1 makes the next throttled Update rebuild
 /// anyway.
 /// </summary>
 void SelectTab(bool repair){repairTab=repair;page=0;sequence=-1;Render();}
 void RenderUpgrades(DreamRunManager manager,DreamRun run,Inventory inventory){string operation=repairTab?"repair":"upgrade";
 // Items are ordered by row and then column to follow the inventory grid, five per page. For
 // example, 11 items give (11+4)/5 = 3 pages. The page is clamped when items drop out of the list.
 var eligible=inventory.GetAllItems().Where(item=>repairTab?DreamRepairRules.Eligible(item,run.id,out _)&&DreamRepairRules.NeedsRepair(item):DreamUpgradeRules.Eligible(item,run.id,out _)).OrderBy(item=>item.m_gridPos.y).ThenBy(item=>item.m_gridPos.x).ToArray();int pages=Math.Max(1,(eligible.Length+4)/5);page=Math.Min(page,pages-1);
 // The basis from DreamRepairRules.Eligible prices both tabs. A base cost of 0 falls back to 8.
 for(int offset=page*5;offset<Math.Min(eligible.Length,page*5+5);offset++){var item=eligible[offset];DreamRepairRules.Eligible(item,run.id,out int basis);bool maxed=!repairTab&&item.m_quality>=item.m_shared.m_maxQuality;int baseCost=run.content.upgradeBaseCost==0?8:run.content.upgradeBaseCost;int cost=repairTab?DreamRepairRules.Price(DreamRepairRules.Value(basis,item.m_quality,baseCost),item.m_durability,item.GetMaxDurability()):DreamUpgradeRules.Price(basis,item.m_quality,baseCost);
  // Card slots sit at y = 110, 42, -26, -94 and -162.
  var card=TranceWidgets.Rect("Equipment",root,new Vector2(0,110-(offset%5)*68),new Vector2(640,62));var icon=item.GetIcon();if(icon)TranceWidgets.Image("Item",card,new Vector2(-282,0),new Vector2(46,46),icon,maxed?Color.gray:Color.white);
  var text=TranceWidgets.Text(card,Native(item.m_shared.m_name)+"\n"+(repairTab?Math.Max(0,item.m_durability).ToString("0.#")+" / "+item.GetMaxDurability().ToString("0.#"):item.m_quality+" → "+Math.Min(item.m_quality+1,item.m_shared.m_maxQuality)),18,maxed?Color.gray:TranceWidgets.Ink);text.rectTransform.anchorMin=text.rectTransform.anchorMax=new Vector2(.5f,.5f);text.rectTransform.sizeDelta=new Vector2(300,54);text.rectTransform.anchoredPosition=new Vector2(-86,0);text.alignment=TextAnchor.MiddleLeft;
  // Grid position and quality are captured at render time, so UseContent receives the item as
  // displayed.
  int x=item.m_gridPos.x,y=item.m_gridPos.y,quality=item.m_quality;bool canRun=!maxed&&manager.CanUseContent&&DreamContentTransactions.Coins(inventory)>=cost;var buy=TranceWidgets.Button(card,maxed?Native("$inventory_maxquality"):Native(cost+" $item_coins"),()=>manager.UseContent(operation,item.m_dropPrefab.name,x,y,quality),canRun).GetComponent<RectTransform>();buy.sizeDelta=new Vector2(178,44);buy.anchoredPosition=new Vector2(220,0);}
 if(pages>1){var prev=TranceWidgets.Button(root,"←",()=>{page--;sequence=-1;Render();},page>0).GetComponent<RectTransform>();prev.sizeDelta=new Vector2(70,42);prev.anchoredPosition=new Vector2(-250,-228);var next=TranceWidgets.Button(root,"→",()=>{page++;sequence=-1;Render();},page+1<pages).GetComponent<RectTransform>();next.sizeDelta=new Vector2(70,42);next.anchoredPosition=new Vector2(250,-228);}}
/// <summary>
/// Close can run repeatedly. The root is deactivated first because Destroy only takes effect at the
/// end of the frame.
/// </summary>
void Close(){if(root){root.gameObject.SetActive(false);Destroy(root.gameObject);}root=null;room=null;if(inputHeld){inputHeld=false;GUIManager.BlockInput(false);}}
 static string Native(string text)=>global::Localization.instance.Localize(text);
 void OnDisable()=>Close();
 /// <summary>
 /// current is cleared only when it still refers to this component.
 /// </summary>
 void OnDestroy(){Close();if(current==this)current=null;}}}

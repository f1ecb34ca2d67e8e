/*
 * Lays out and animates a trance menu, and plays the camera dive that leaves it.
 * TranceAstralLayout is stateless: Build turns the ability registry and a player's sorcery data
 * into a flat node list (one mark, abilities with their modifiers, three slots), and the other
 * helpers give positions, parent links, flight timing, thread wobble and a yaw/pitch-to-screen
 * projection. TranceExitDive is attached by Begin under the menu overlay. Each frame it renders a
 * hidden copy of the game camera, moving from the trance eye back to the live view, into a texture
 * shown full-screen while the overlay fades. When the dive time runs out it destroys the overlay,
 * which also removes the component.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using ElbeTec.Abilities;
using ElbeTec.Progression;
using UnityEngine;
using UnityEngine.UI;
namespace ElbeTec.UI { internal static class TranceAstralLayout {
 internal const float VerticalFov=73f,RuneFlightSeconds=1.25f,RuneStaggerSeconds=.055f,RuneLaunchDelay=.96f,ChildFlightSeconds=.55f;
 /// <summary>
 /// The first rune starts after the launch delay, each later one 0.055 s after the one before, and
 /// each flies for 1.25 s. For index 2 the start is 1.07, so at elapsed 1.695 the linear value is
 /// 0.5 and SmoothStep gives 0.5. A negative index counts as 0.
 /// </summary>
 internal static float RuneArrival(float elapsed,int index){float a=RuneLaunchDelay+Mathf.Max(0,index)*RuneStaggerSeconds;return Mathf.SmoothStep(0,1,Mathf.Clamp01((elapsed-a)/RuneFlightSeconds));}
 /// <summary>
 /// Node order is the mark, then each ability followed by its modifiers, then the slots. Ids with
 /// no handler are skipped, but AbilityLocation still uses the index and count of all ordered ids,
 /// so a skipped id leaves its place empty. Modifiers fan toward the outside of their ability: side
 /// is -1 when x is at or left of zero.
 /// </summary>
 internal static List<TranceAstralNode> Build(AbilityRegistry registry,PlayerSorceryData data){var nodes=new List<TranceAstralNode>{new TranceAstralNode(TranceAstralKind.Mark,null,null,null,0,null,0,22,118,SorceryProgression.HasPermanentMark(data),true,null)};int count=registry.OrderedIds.Count;for(int i=0;i<count;i++){string id=registry.OrderedIds[i];IUtilityAbility handler;if(!registry.TryGet(id,out handler))continue;var definition=handler.Definition;Vector2 abilityLocation=AbilityLocation(i,count);float x=abilityLocation.x;bool learned=SorceryProgression.FindAbility(data,id)!=null;bool activeAbility=learned&&data.slots.Exists(s=>s.abilityId==id);nodes.Add(new TranceAstralNode(TranceAstralKind.Ability,id,null,null,0,definition.NameToken,x,abilityLocation.y,112,learned,activeAbility,null));int side=x<=0?-1:1;for(int p=0;p<definition.Parameters.Count;p++){var parameter=definition.Parameters[p];var offset=ModifierOffset(p,definition.Parameters.Count,side);bool modifierLearned=SorceryProgression.ModifierLearned(data,id,parameter.Id);bool modifierActive=modifierLearned&&SorceryProgression.Parameter(data,id,parameter.Id);nodes.Add(new TranceAstralNode(TranceAstralKind.Modifier,id,parameter.Id,null,0,parameter.NameToken,x+offset.x,abilityLocation.y+offset.y,70,modifierLearned,modifierActive,null));}}
 // Exactly three slot nodes are always added, at x -13, 0 and 13. Missing slots get keys -1, -2
 // and -3 and count as unlearned; slots past the third are ignored. A slot is active when its id
 // equals the active slot.
 for(int i=0;i<3;i++){bool existing=i<data.slots.Count;var slot=existing?data.slots[i]:null;int key=existing?slot.id:-(i+1);nodes.Add(new TranceAstralNode(TranceAstralKind.Slot,null,null,key,i+1,null,(i-1)*13,-28,67,existing,existing&&slot.id==data.activeSlot,existing?slot.abilityId:null));}
 return nodes;}
 /// <summary>
 /// Returns the assigned ability only for an existing slot node that has a non-empty assignment,
 /// otherwise null.
 /// </summary>
 internal static string SlotRuneAbility(TranceAstralNode node){return node!=null&&node.Kind==TranceAstralKind.Slot&&node.Learned&&!string.IsNullOrEmpty(node.AssignedAbility)?node.AssignedAbility:null;}
 /// <summary>
 /// Abilities sit in rows of four, each row 17 units lower. Half-widths are 25, 42 and 56 for rows
 /// of 2, 3 and 4, and a lone item in a row is centred. A single ability overall sits at (-20, 4).
 /// For total 6 and index 5: row 1, count 2, column 1, giving (25, -13). Out-of-range input gives
 /// zero.
 /// </summary>
 internal static Vector2 AbilityLocation(int index,int total){if(total<=0||index<0||index>=total)return Vector2.zero;int row=index/4,start=row*4,count=Mathf.Min(4,total-start),column=index-start;if(total==1)return new Vector2(-20,4);if(count==1)return new Vector2(0,4-17f*row);float half=count==3?42:count==2?25:56;return new Vector2(Mathf.Lerp(-half,half,(float)column/(float)(count-1)),4-17f*row);}
 internal static bool IsRoot(TranceAstralNode node)=>node!=null&&(node.Kind==TranceAstralKind.Mark||node.Kind==TranceAstralKind.Ability); internal static string RootKey(TranceAstralNode node)=>node==null?null:node.Kind==TranceAstralKind.Mark?"@mark":node.Kind==TranceAstralKind.Ability?node.Ability:null;
 /// <summary>
 /// Slots hang under the mark, and modifiers hang under the ability with the same id.
 /// </summary>
 internal static bool IsChildOf(TranceAstralNode child,TranceAstralNode parent){if(child==null||!IsRoot(parent))return false;if(parent.Kind==TranceAstralKind.Mark)return child.Kind==TranceAstralKind.Slot;return child.Kind==TranceAstralKind.Modifier&&child.Ability==parent.Ability;}
 /// <summary>
 /// Slot children line up 0.85 apart, centred, below and slightly in front, so count 3 gives x of
 /// -0.85, 0 and 0.85. Other children sit on an ellipse starting half a step past the top. For
 /// count 4 and index 0 the angle is π/4, giving about (0.99, 0.29, 0.72). ChildArrival staggers
 /// starts by 0.085 s after 0.10 s.
 /// </summary>
 internal static Vector3 ChildOffset(int index,int count,bool slot){if(slot)return new Vector3((index-(count-1)*.5f)*.85f,-.74f,.36f);float angle=(index+.5f)*Mathf.PI*2f/Mathf.Max(1,count);return new Vector3(Mathf.Sin(angle)*1.4f,Mathf.Cos(angle)*.9f-.35f,.72f);}internal static float ChildArrival(float elapsed,int ordinal){float start=.10f+Mathf.Max(ordinal,0)*.085f;return Mathf.SmoothStep(0f,1f,Mathf.Clamp01((elapsed-start)/ChildFlightSeconds));}
 /// <summary>
 /// Enabled threads pulse between 0.72 and 0.96, with each index out of phase. Disabled threads
 /// stay at 0.22.
 /// </summary>
 internal static float ThreadBrightness(bool enabled,float time,int index){return enabled?.84f+.12f*Mathf.Sin(time*2.15f+index*.67f):.22f;}
 /// <summary>
 /// The sin(πt) envelope pins both thread ends to zero offset. The bow is 0.145 for an active
 /// thread or 0.065 otherwise, plus a drifting wobble of up to ±0.059.
 /// </summary>
 internal static float ThreadOffset(float t,float time,int index,bool active){float ward=index*1.31f,current=.033f*Mathf.Sin(time*.86f+ward)+.026f*Mathf.Sin(time*1.57f+ward+t*6.6f);return Mathf.Sin(Mathf.PI*Mathf.Clamp01(t))*((active?.145f:.065f)+current);}
 /// <summary>
 /// Exactly four modifiers use a fixed pattern mirrored by side. Any other count is spaced evenly
 /// on a 16-by-18 ellipse, starting straight right.
 /// </summary>
 internal static Vector2 ModifierOffset(int index,int count,int side){if(count==4)switch(index){case 0:return new Vector2(side*16,13);case 1:return new Vector2(side*18,-12);case 2:return new Vector2(-side*4,-23);default:return new Vector2(-side*16,-12);}float angle=Mathf.PI*2*index/Mathf.Max(1,count);return new Vector2(Mathf.Cos(angle)*16,Mathf.Sin(angle)*18);}
 /// <summary>
 /// Turns a direction into view space by yaw, then by the look pitch, and divides by depth. For a
 /// 1080-high screen the focal length is about 731. Points with depth at or below 0.05, or a
 /// zero-sized screen, return float.MaxValue in both parts as an off-screen marker. Depth is
 /// written even then.
 /// </summary>
 internal static Vector2 Project(float yaw,float pitch,float lookYaw,float lookPitch,float width,float height,out float depth){float rx=(yaw-lookYaw)*Mathf.Deg2Rad,ry=pitch*Mathf.Deg2Rad,p=lookPitch*Mathf.Deg2Rad;float x=Mathf.Sin(rx)*Mathf.Cos(ry),z=Mathf.Cos(rx)*Mathf.Cos(ry),y=Mathf.Sin(ry)*Mathf.Cos(p)-z*Mathf.Sin(p);depth=Mathf.Sin(ry)*Mathf.Sin(p)+z*Mathf.Cos(p);if(depth<=.05f||width<=0||height<=0)return new Vector2(float.MaxValue,float.MaxValue);float focal=.5f*height/Mathf.Tan(VerticalFov*.5f*Mathf.Deg2Rad);return new Vector2(focal*x/depth,focal*y/depth);}
}
internal sealed class TranceExitDive : MonoBehaviour {
 private GameObject overlay;private CanvasGroup backgroundFade;private RawImage preview;private Camera worldCamera,nativeCamera;private RenderTexture target;private GameObject cameraRoot;private Vector3 eyePosition,worldPosition;private Quaternion eyeRotation,worldRotation;private float entryElapsed,worldFov,startedAt;private int width,height;private bool finished;
 /// <summary>
 /// Returns false without side effects when an input or camera is missing. If setup throws, the
 /// host is hidden and destroyed, and false tells the caller to use an ordinary fade.
 /// </summary>
 internal static bool Begin(GameObject overlay,Player player,TrancePlayerFocus entrance,ManualLogSource logger){if(!overlay||!player||!entrance)return false;Camera original=GameCamera.instance?GameCamera.instance.GetComponent<Camera>():Camera.main;if(!original)return false;GameObject host=null;
 try{host=new GameObject("AstralReverseDive",typeof(RectTransform),typeof(RawImage),typeof(CanvasGroup));host.layer=overlay.layer;var rect=host.GetComponent<RectTransform>();rect.SetParent(overlay.transform,false);rect.anchorMin=Vector2.zero;rect.anchorMax=Vector2.one;rect.offsetMin=rect.offsetMax=Vector2.zero;var component=host.AddComponent<TranceExitDive>();component.Initialize(overlay,entrance,original);return true;}
 catch(Exception error){if(host){host.SetActive(false);Destroy(host);}if(logger!=null)logger.LogWarning("Astral reverse camera dive unavailable; falling back to ordinary menu fade: "+error);return false;}}
 /// <summary>
 /// The dive layer's own CanvasGroup ignores parent groups, so fading the overlay does not fade the
 /// preview. The camera stays disabled so it only renders when Render is called, and it leaves out
 /// the trance visual layer. A missing texture throws into Begin's catch.
 /// </summary>
 private void Initialize(GameObject menu,TrancePlayerFocus entrance,Camera original){overlay=menu;backgroundFade=menu.GetComponent<CanvasGroup>()??menu.AddComponent<CanvasGroup>();backgroundFade.alpha=1;backgroundFade.interactable=false;backgroundFade.blocksRaycasts=false;preview=GetComponent<RawImage>();preview.raycastTarget=false;preview.enabled=true;var layer=GetComponent<CanvasGroup>();layer.ignoreParentGroups=true;layer.interactable=false;layer.blocksRaycasts=false;entryElapsed=Mathf.Clamp(entrance.Elapsed,0,TrancePlayerFocus.DiveSeconds);eyePosition=entrance.EyePosition;eyeRotation=Quaternion.Euler(0,entrance.InitialYaw,0);nativeCamera=original;worldPosition=original.transform.position;worldRotation=original.transform.rotation;worldFov=original.fieldOfView;startedAt=Time.unscaledTime;cameraRoot=new GameObject("AstralReverseWorldCamera",typeof(Camera));cameraRoot.hideFlags=HideFlags.HideAndDontSave;worldCamera=cameraRoot.GetComponent<Camera>();worldCamera.CopyFrom(original);worldCamera.enabled=false;worldCamera.cullingMask=original.cullingMask&~(1<<TrancePlayerFocus.VisualLayer);worldCamera.useOcclusionCulling=false;worldCamera.allowMSAA=false;worldCamera.depthTextureMode=DepthTextureMode.None;worldCamera.nearClipPlane=.03f;worldCamera.orthographic=false;ResizeTexture();if(!target)throw new InvalidOperationException("Unable to allocate a temporary reverse-dive render texture.");RenderPreview(0);}
 /// <summary>
 /// Opacities run on unscaled time, so the fade still plays when the game is paused or slowed.
 /// </summary>
 private void Update(){if(finished||!overlay)return;float elapsed=Time.unscaledTime-startedAt;if(elapsed>=TrancePlayerFocus.DiveSeconds){Finish();return;}float progress=TrancePlayerFocus.DiveProgress(elapsed);if(backgroundFade)backgroundFade.alpha=1-progress;if(preview)preview.color=new Color(1,1,1,TrancePlayerFocus.ExitWorldOpacity(entryElapsed,elapsed));}
 /// <summary>
 /// Rendering happens after Update so the copied live camera pose is current for the frame. Any
 /// failure ends the dive at once.
 /// </summary>
 private void LateUpdate(){if(finished||!overlay||!worldCamera)return;try{ResizeTexture();if(target)RenderPreview(Time.unscaledTime-startedAt);}catch(Exception error){Debug.LogWarning("Astral reverse dive stopped: "+error);Finish();}}
 /// <summary>
 /// The live camera is re-read on every call, so the dive lands on where the game camera is now. A
 /// depth of 1 is the trance eye and 0 is the world view.
 /// </summary>
 private void RenderPreview(float elapsed){if(nativeCamera){worldPosition=nativeCamera.transform.position;worldRotation=nativeCamera.transform.rotation;worldFov=nativeCamera.fieldOfView;}float depth=TrancePlayerFocus.ExitCameraDepth(entryElapsed,elapsed);worldCamera.transform.SetPositionAndRotation(Vector3.Lerp(worldPosition,eyePosition,depth),Quaternion.Slerp(worldRotation,eyeRotation,depth));worldCamera.fieldOfView=Mathf.Lerp(worldFov,TrancePlayerFocus.AstralFov,depth);worldCamera.Render();preview.enabled=true;preview.color=new Color(1,1,1,TrancePlayerFocus.ExitWorldOpacity(entryElapsed,elapsed));}
 /// <summary>
 /// The texture is rebuilt only when the screen size changes, and zero sizes are skipped.
 /// </summary>
 private void ResizeTexture(){Vector2Int size=TrancePlayerFocus.TextureSize(Screen.width,Screen.height);if(size.x<1||size.y<1||(target&&size.x==width&&size.y==height))return;ReleaseTexture();width=size.x;height=size.y;target=new RenderTexture(width,height,24,RenderTextureFormat.ARGB32){name="AstralReverseDiveOnly"};target.filterMode=FilterMode.Bilinear;target.wrapMode=TextureWrapMode.Clamp;target.Create();worldCamera.aspect=(float)width/height;worldCamera.targetTexture=target;preview.texture=target;}
 private void ReleaseTexture(){if(worldCamera)worldCamera.targetTexture=null;if(preview)preview.texture=null;if(target){target.Release();Destroy(target);target=null;}}
 /// <summary>
 /// Disabling the component fires OnDisable and so Cleanup. Destroying the overlay also destroys
 /// this host, since it is parented under it.
 /// </summary>
 private void Finish(){if(finished)return;finished=true;enabled=false;if(overlay){var menu=overlay;overlay=null;menu.SetActive(false);Destroy(menu);}}
 private void Cleanup(){ReleaseTexture();worldCamera=null;nativeCamera=null;if(cameraRoot){Destroy(cameraRoot);cameraRoot=null;}}
 /// <summary>
 /// Cleanup may run twice, on disable and then on destroy. Its null checks make the second call do
 /// nothing.
 /// </summary>
 private void OnDisable(){Cleanup();}private void OnDestroy(){Cleanup();}
}}

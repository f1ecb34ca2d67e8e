/*
 * Animates a UI panel's text into view and drifts its sections. An eased reveal value either
 * drives a dissolve shader's _Reveal property, when a shader can be loaded from an AssetBundle, or
 * else drives plain CanvasGroup alpha. The expected order is Initialize, then Attach, then
 * Register for each Text, then SetRestPositions, after which Update offsets each section from its
 * stored origin every frame. CaptureOutgoing moves the previous content into ghost containers that
 * fade out while the new content reveals. All timing uses unscaled time, so it ignores
 * Time.timeScale.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace ElbeTec.UI
{
    internal sealed class TranceFogWriting : MonoBehaviour
    {
        /// <summary>
        /// Revealed gives 0 until RevealDelay, then eases over RevealSeconds; for example, elapsed
        /// 0.945 gives (0.945-0.12)/1.65 = 0.5, and SmoothStep keeps that at 0.5, while 1.77
        /// seconds or more gives 1.
        /// </summary>
        internal const float RevealSeconds = 1.65f;
        internal const float RevealDelay = 0.12f;
        /// <summary>
        /// The horizontal drift repeats every 8.6 seconds and the vertical one every 8.6*1.31,
        /// about 11.3 seconds, so the two axes fall out of step and the hover path does not trace a
        /// simple loop.
        /// </summary>
        internal const float HoverPeriod = 8.6f;
        // Readability inks survive both the dark dissolved frame and the
        // nearly white cloud centre.
        internal static readonly Color BodyInk = new Color(0.095f, 0.20f, 0.25f, 1f);
        internal static readonly Color AccentInk = new Color(0.045f, 0.145f, 0.20f, 1f);
        /// <summary>
        /// Static, so each fallback warning is logged at most once per process across all
        /// instances.
        /// </summary>
        private static bool fallbackLogged;
        private int revealId, modeId, noiseId;
        private RectTransform detailsViewport, actions, balance;
        private Vector2 detailsOrigin, actionsOrigin, balanceOrigin;
        private CanvasGroup panelGroup, detailsGroup, actionsGroup, noticeGroup;
        private bool balanceOriginCaptured;
        private Material material, outgoingMaterial;
        private RectTransform outgoingDetails, outgoingActions;
        private CanvasGroup outgoingDetailsGroup, outgoingActionsGroup;
        private Texture2D noise;
        private AssetBundle shaderBundle;
        private Shader shader;
        /// <summary>
        /// An outgoingAt of -1 marks that no ghost content is fading; Update only runs the fade
        /// while it is zero or more.
        /// </summary>
        private float started, entryOpacity, reveal, outgoingAt = -1f;
        private bool disposed, entryStarted;
        private Effects.TranceMistVfx mist;

        internal static float Revealed(float elapsed)
        {return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((elapsed - RevealDelay) / RevealSeconds));}
        /// <summary>
        /// Progress 0 returns the full (x, y) offset and progress 1 returns zero, so a section
        /// slides from the offset into its rest position as the reveal completes.
        /// </summary>
        internal static Vector2 ArrivalOffset(float progress, float x, float y)
        {return new Vector2(x,y)*(1f-Mathf.SmoothStep(0f,1f,Mathf.Clamp01(progress)));}
        internal static Vector2 Drift(float time, float phase, float horizontal, float vertical)
        {return new Vector2(Mathf.Sin(time*Mathf.PI*2f/HoverPeriod+phase)*horizontal,Mathf.Sin(time*Mathf.PI*2f/(HoverPeriod*1.31f)+phase*1.7f)*vertical);}
        /// <summary>
        /// Any early return or exception leaves material null, and the rest of the class then fades
        /// text through CanvasGroup alpha instead of the shader.
        /// </summary>
        internal void Initialize(CanvasGroup group)
        {
            panelGroup = group; started = Time.unscaledTime;
            try {
                byte[] bytes = ReadShaderBytes();
                if (bytes == null) {if(!fallbackLogged){fallbackLogged=true;Debug.LogWarning("Utility Sorcery: TranceFog UI AssetBundle not built; using safe CanvasGroup dissolve and low-poly mist clearing. Run tools/BuildTranceFog.ps1 in Unity, then rebuild the DLL.");} return;}
                shaderBundle = AssetBundle.LoadFromMemory(bytes); if(!shaderBundle) return;
                // Only the first shader in the bundle is used.
                Shader[] available = shaderBundle.LoadAllAssets<Shader>(); shader = available!=null&&available.Length>0?available[0]:null;
                if(!shader || !shader.isSupported) {shader=null; if(!fallbackLogged){fallbackLogged=true;Debug.LogWarning("Utility Sorcery: TranceFog GPU shader unsupported; using CanvasGroup/mesh fallback.");} return;}
                revealId=Shader.PropertyToID("_Reveal"); modeId=Shader.PropertyToID("_Mode"); noiseId=Shader.PropertyToID("_NoiseTex");
                noise=CreateNoise(); material=new Material(shader){name="TranceFogWritingText"}; material.SetTexture(noiseId,noise); material.SetFloat(modeId,0f); material.SetFloat(revealId,0f);
                // The outgoing copy inherits the noise texture and mode, then starts fully
                // revealed so the ghost text shows before it dissolves.
                outgoingMaterial=new Material(material){name="TranceFogOutgoingText"}; outgoingMaterial.SetFloat(revealId,1f);
            }catch(Exception exception){
                Debug.LogWarning("Utility Sorcery: fog text shader unavailable; using ordinary animated text. "+exception.Message);
                shader=null; if(material)UnityEngine.Object.Destroy(material); material=null; if(noise)UnityEngine.Object.Destroy(noise); noise=null; if(shaderBundle)shaderBundle.Unload(false); shaderBundle=null;
            }
        }
        /// <summary>
        /// A file beside the assembly takes precedence over the embedded resource; null means
        /// neither exists.
        /// </summary>
        private static byte[] ReadShaderBytes()
        {
            string directory=Path.GetDirectoryName(typeof(TranceFogWriting).Assembly.Location);
            string path=Path.Combine(directory,"assets","ui","trance","trancefog");
            if(File.Exists(path)) return File.ReadAllBytes(path);
            using(Stream embedded=Assembly.GetExecutingAssembly().GetManifestResourceStream("ElbeTec.Assets.trancefog")) {
                if(embedded==null) return null;
                using(MemoryStream output=new MemoryStream()){embedded.CopyTo(output);return output.ToArray();}
            }
        }
        private static Texture2D CreateNoise()
        {
            Texture2D result=new Texture2D(64,64,TextureFormat.RGBA32,false,true){name="TranceFogNoise64"};
            result.wrapMode=TextureWrapMode.Repeat; result.filterMode=FilterMode.Bilinear;
            // A fixed seed makes the grey noise identical on every run.
            Color32[] pixels=new Color32[64*64]; System.Random random=new System.Random(71082);
            for(int index=0;index<pixels.Length;index++){byte value=(byte)random.Next(0,256);pixels[index]=new Color32(value,value,value,255);}
            // Apply with makeNoLongerReadable set uploads the pixels and frees the CPU copy.
            result.SetPixels32(pixels); result.Apply(false,true); return result;
        }
        /// <summary>
        /// Must run after Initialize so that the mist receives the loaded shader and noise, which
        /// are null in the fallback path.
        /// </summary>
        internal void Attach(RectTransform viewport, RectTransform details, RectTransform actionArea, RectTransform balanceArea, Text notice, Effects.TranceMistVfx mistEffect)
        {
            detailsViewport=viewport; actions=actionArea; balance=balanceArea;
            detailsGroup=details.gameObject.AddComponent<CanvasGroup>(); actionsGroup=actionArea.gameObject.AddComponent<CanvasGroup>(); noticeGroup=notice.gameObject.AddComponent<CanvasGroup>();
            foreach(CanvasGroup group in new[]{detailsGroup,actionsGroup,noticeGroup}){group.blocksRaycasts=true;group.interactable=true;}
            mist=mistEffect; if(mist) mist.ConfigureTextClearing(shader,noise,transform as RectTransform);
        }
        /// <summary>
        /// Keeps semantic colours readable after they enter the shader.
        /// Pure neutral inks make life, gold and error states visually identical
        /// and the dark dissolved edge can also make them disappear.
        /// </summary>
        internal static Color ReadableInk(Color? semantic,bool accent)
        {
            // With no semantic colour, the fixed accent or body ink is used.
            if(!semantic.HasValue) return accent?AccentInk:BodyInk;
            Color hue=semantic.Value; float strongest=Mathf.Max(hue.r,Mathf.Max(hue.g,hue.b));
            // Black or near-black input has no hue to scale, so it falls back to body ink.
            if(strongest<=0.001f) return BodyInk;
            // Each channel is normalised by the strongest channel and remapped into a dark band;
            // for example, (1, 0.5, 0) gives strongest 1 and yields (0.235, 0.155, 0.080).
            return new Color(0.045f+0.190f*hue.r/strongest,0.065f+0.180f*hue.g/strongest,0.080f+0.170f*hue.b/strongest,1f);
        }
        internal void Register(Text text,bool accent=false,Color? semantic=null)
        {
            if(!text) return;
            // The shared material is assigned only when the shader loaded, so every registered
            // Text dissolves with the same _Reveal.
            text.color=ReadableInk(semantic,accent); if(material) text.material=material;
        }
        internal void SetRestPositions()
        {
            if(detailsViewport) detailsOrigin=detailsViewport.anchoredPosition;
            if(actions) actionsOrigin=actions.anchoredPosition;
            // The balance origin is recorded only on the first call, whereas the details and
            // actions origins are refreshed on every call.
            if(balance&&!balanceOriginCaptured) {balanceOrigin=balance.anchoredPosition;balanceOriginCaptured=true;}
        }
        internal void CaptureOutgoing(RectTransform details,RectTransform actionsArea)
        {
            // Any earlier ghost is destroyed first, so at most one outgoing pair exists; nothing
            // is captured when both areas are empty.
            ClearOutgoing(); if(!details||!actionsArea||details.childCount+actionsArea.childCount==0) return;
            outgoingDetails=MoveChildrenToOutgoing(details,out outgoingDetailsGroup); outgoingActions=MoveChildrenToOutgoing(actionsArea,out outgoingActionsGroup); outgoingAt=Time.unscaledTime;
            if(outgoingMaterial) outgoingMaterial.SetFloat(revealId,1f);
        }
        private RectTransform MoveChildrenToOutgoing(RectTransform source,out CanvasGroup group)
        {
            RectTransform copy=new GameObject("OutgoingGhostWriting",typeof(RectTransform),typeof(CanvasGroup)).GetComponent<RectTransform>();
            // The ghost copies the source's anchors, pivot, size and position, and sits one
            // sibling above the source so it draws over the new content.
            copy.gameObject.layer=source.gameObject.layer; copy.SetParent(source.parent,false); copy.anchorMin=source.anchorMin; copy.anchorMax=source.anchorMax; copy.pivot=source.pivot; copy.sizeDelta=source.sizeDelta; copy.anchoredPosition=source.anchoredPosition; copy.SetSiblingIndex(source.GetSiblingIndex()+1);
            group=copy.GetComponent<CanvasGroup>(); group.blocksRaycasts=false; group.interactable=false;
            // The loop runs backwards because each reparented child leaves the source and shifts
            // the remaining indices.
            for(int index=source.childCount-1;index>=0;index--) source.GetChild(index).SetParent(copy,false);
            if(outgoingMaterial) foreach(Text text in copy.GetComponentsInChildren<Text>(true)) text.material=outgoingMaterial;
            return copy;
        }
        private void ClearOutgoing()
        {
            // Ghosts are deactivated before Destroy because Destroy only takes effect at the end
            // of the frame, and they would otherwise still render until then.
            outgoingAt=-1f; if(outgoingDetails){outgoingDetails.gameObject.SetActive(false);UnityEngine.Object.Destroy(outgoingDetails.gameObject);} if(outgoingActions){outgoingActions.gameObject.SetActive(false);UnityEngine.Object.Destroy(outgoingActions.gameObject);} outgoingDetails=outgoingActions=null; outgoingDetailsGroup=outgoingActionsGroup=null;
        }
        /// <summary>
        /// Restarts the reveal from zero at the current time.
        /// </summary>
        internal void Pulse() {started=Time.unscaledTime;reveal=0f;ApplyReveal();}
        internal void SetEntryOpacity(float alpha)
        {
            alpha=Mathf.Clamp01(alpha);
            // The first visible alpha restarts the reveal, so its timing begins when the panel
            // appears rather than when Initialize ran.
            if(!entryStarted&&alpha>0.001f){entryStarted=true;Pulse();}
            if(Mathf.Abs(entryOpacity-alpha)<0.0001f) return;
            entryOpacity=alpha;ApplyReveal();
        }
        private void ApplyReveal()
        {
            if(!panelGroup) return;
            if(material) material.SetFloat(revealId,reveal);
            panelGroup.alpha=entryOpacity;
            bool settled=entryOpacity>0.98f;
            // Input is enabled only once the panel is nearly opaque.
            panelGroup.blocksRaycasts=panelGroup.interactable=settled;
            // With the shader, the text groups stay opaque and the material dissolves the glyphs;
            // without it, group alpha follows the reveal.
            float textAlpha=material?1f:reveal;
            if(detailsGroup)detailsGroup.alpha=textAlpha; if(actionsGroup)actionsGroup.alpha=textAlpha; if(noticeGroup)noticeGroup.alpha=textAlpha;
            // Mist clearing rises only when the panel is both visible and revealed.
            if(mist) mist.SetTextClearing(entryOpacity*reveal);
        }
        private void Update()
        {
            if(disposed) return;
            if(outgoingAt>=0f){
                // Scaling time by 1.55 makes the ghost fade finish in about 1.14 seconds, that is
                // (0.12+1.65)/1.55, faster than the incoming reveal.
                float leaving=1f-Revealed((Time.unscaledTime-outgoingAt)*1.55f);
                if(outgoingMaterial) outgoingMaterial.SetFloat(revealId,leaving);
                if(outgoingDetailsGroup)outgoingDetailsGroup.alpha=outgoingMaterial?1f:leaving;
                if(outgoingActionsGroup)outgoingActionsGroup.alpha=outgoingMaterial?1f:leaving;
                if(leaving<=0.001f)ClearOutgoing();
            }
            float next=Revealed(Time.unscaledTime-started);
            // The reveal is reapplied only when its value changed, which stops once it reaches 1.
            if(!Mathf.Approximately(reveal,next)){reveal=next;ApplyReveal();}
            float time=Time.unscaledTime;
            // Each section combines a continuous drift with an arrival offset that shrinks to zero
            // as the reveal completes, and uses different phases and amplitudes so the sections
            // move independently.
            if(detailsViewport)detailsViewport.anchoredPosition=detailsOrigin+Drift(time,0.2f,12f,10f)+ArrivalOffset(reveal,9f,-18f);
            if(actions)actions.anchoredPosition=actionsOrigin+Drift(time,2.5f,2.5f,2f)+ArrivalOffset(reveal,3f,-6f);
            if(balance)balance.anchoredPosition=balanceOrigin+Drift(time,4.1f,5f,4f)+ArrivalOffset(reveal,3f,-5f);
        }
        private void OnDestroy()
        {
            // The disposed flag stops Update from touching freed objects; Unload(false) releases
            // the bundle but keeps the shader it already loaded.
            disposed=true; ClearOutgoing(); if(mist)mist.ClearTextClearing(); if(outgoingMaterial)UnityEngine.Object.Destroy(outgoingMaterial); if(material)UnityEngine.Object.Destroy(material); if(noise)UnityEngine.Object.Destroy(noise); if(shaderBundle)shaderBundle.Unload(false);
        }
    }
}

/*
 * Builds a non-removable campfire for a dream encounter by copying the vanilla fire_pit's comfort
 * values, visual states, flickering lights and sounds onto a new object. Near tells whether a
 * position lies inside the copied heat sphere. Create stores that sphere's center in the fire
 * pit's root space and its radius scaled to world size. The root stays inactive while parts are
 * added. Each projected state is switched on only after its lights and sounds are copied.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ElbeTec.Dreams {
  internal sealed class DreamCampfire : MonoBehaviour {
    private Vector3 warmthCenter;
    private float warmthRadius;

    /// <summary>
    /// The check compares squared distances. The center is transformed through this object's
    /// transform, so it follows the encounter position and yaw.
    /// </summary>
    internal bool Near(Vector3 position) =>
      (transform.TransformPoint(warmthCenter) - position).sqrMagnitude <=
        warmthRadius * warmthRadius;

    internal static DreamCampfire Create(
      Transform parent,
      DreamEncounter encounter) {
      var vanilla = Jotunn.Managers.PrefabManager.Instance.GetPrefab("fire_pit");
      var fire = vanilla ? vanilla.GetComponent<Fireplace>() : null;
      var source = vanilla ? vanilla.transform.Find("New") : null;
      if (!fire || !source || !fire.m_enabledObject ||
          !fire.m_enabledObjectHigh) {
        throw new InvalidOperationException(
          "Vanilla dream campfire visual unavailable.");
      }

      // Uses the first effect area whose type has the Heat flag, inactive children included.
      var effect = fire.m_enabledObjectHigh.GetComponentsInChildren<EffectArea>(true)
        .FirstOrDefault(a => (a.m_type & EffectArea.Type.Heat) != 0);
      var heat = effect ? effect.GetComponent<SphereCollider>() : null;
      if (!heat) throw new InvalidOperationException("Vanilla campfire heat definition unavailable.");
      var root = new GameObject("DreamCampfire");
      // Unity delays Awake on components added to an inactive object, so nothing below starts
      // before its settings are copied.
      root.SetActive(false);
      root.transform.SetParent(parent, false);
      root.transform.localPosition = encounter.position;
      root.transform.localRotation = Quaternion.Euler(0f, encounter.yaw, 0f);
      var sourcePiece = vanilla.GetComponent<Piece>();
      if (!sourcePiece) throw new InvalidOperationException("Vanilla campfire comfort definition unavailable.");
      var piece = root.AddComponent<Piece>();
      piece.m_name = sourcePiece.m_name;
      piece.m_comfort = sourcePiece.m_comfort;
      piece.m_comfortGroup = sourcePiece.m_comfortGroup;
      piece.m_comfortObject = root;
      piece.m_canBeRemoved = false;
      var campfire = root.AddComponent<DreamCampfire>();
      campfire.warmthCenter = vanilla.transform.InverseTransformPoint(
        effect.transform.TransformPoint(heat.center));
      var effectScale = effect.transform.lossyScale;
      // This mirrors how a sphere collider scales, using the largest absolute axis: radius 3 under
      // scale (1, 2, -1.5) gives 6.
      campfire.warmthRadius = heat.radius * Mathf.Max(
        Mathf.Abs(effectScale.x),
        Mathf.Abs(effectScale.y),
        Mathf.Abs(effectScale.z));
      foreach (var state in new[] {
        source, fire.m_enabledObject.transform, fire.m_enabledObjectHigh.transform
      }) {
        var projected = DreamGeometry.Project(state, root.transform);
        projected.SetActive(false);
        projected.transform.localPosition = state.localPosition;
        projected.transform.localRotation = state.localRotation;
        foreach (var flicker in state.GetComponentsInChildren<LightFlicker>(true)) {
          // Find returns the matching child on the projected copy, or null when names differ, in
          // which case the flicker is skipped.
          var p = Find(state, flicker.transform, projected.transform);
          if (p)
            CopyFields(flicker, p.gameObject.AddComponent<LightFlicker>());
        }

        foreach (var sfx in state.GetComponentsInChildren<ZSFX>(true)) {
          var p = Find(state, sfx.transform, projected.transform);
          var sourceAudio = sfx.GetComponent<AudioSource>();
          if (!p || !sourceAudio) continue;
          var audio = p.gameObject.AddComponent<AudioSource>();
          audio.outputAudioMixerGroup = sourceAudio.outputAudioMixerGroup;
          audio.loop = sourceAudio.loop;
          audio.playOnAwake = false;
          audio.spatialBlend = sourceAudio.spatialBlend;
          audio.rolloffMode = sourceAudio.rolloffMode;
          audio.minDistance = sourceAudio.minDistance;
          audio.maxDistance = sourceAudio.maxDistance;
          audio.spread = sourceAudio.spread;
          audio.dopplerLevel = sourceAudio.dopplerLevel;
          audio.priority = sourceAudio.priority;
          // Copies every custom curve type, such as volume rolloff and spatial blend, so distance
          // falloff matches the source.
          foreach (AudioSourceCurveType curve in Enum.GetValues(typeof(AudioSourceCurveType)))
            audio.SetCustomCurve(curve, sourceAudio.GetCustomCurve(curve));
          CopyFields(sfx, p.gameObject.AddComponent<ZSFX>());
        }

        projected.SetActive(true);
      }

      root.SetActive(true);
      return campfire;
    }

    /// <summary>
    /// Copies only public instance fields declared on T itself, not inherited fields, properties or
    /// private state.
    /// </summary>
    private static void CopyFields<T>(T source, T target) {
      foreach (var field in typeof(T).GetFields(
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)) {
        field.SetValue(target, field.GetValue(source));
      }
    }

    /// <summary>
    /// Builds a slash path of names from source up to, but not including, root, then looks it up
    /// under target. For root/a/b the path is "a/b". A source that is root itself maps straight to
    /// target.
    /// </summary>
    private static Transform Find(
      Transform root,
      Transform source,
      Transform target) {
      if (source == root)
        return target;
      var path = source.name;
      for (var p = source.parent; p && p != root; p = p.parent)
        path = p.name + "/" + path;
      return target.Find(path);
    }
  }
}

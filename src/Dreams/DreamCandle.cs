/*
 * Creates the candle that leads to the next floor. Every candle gets a capsule collider and a
 * DreamNextFloor component. When not on a dedicated server, it also gets a shrunken copy of
 * Candle_resin's "full" visual plus copies of its flame effect and point light. SetLit toggles
 * those copies and does nothing where they were never made.
 */
using System;
using UnityEngine;

namespace ElbeTec.Dreams {
  internal sealed class DreamCandle : MonoBehaviour {
    internal const string Prefab = "Candle_resin";

    private GameObject flame;
    private Light glow;

    internal static GameObject Create(
      Transform parent,
      DreamPoint position,
      float yaw) {
      var replica = new GameObject("Dream descent candle") {
        layer = LayerMask.NameToLayer("piece_nonsolid")
      };
      replica.transform.SetParent(parent, false);
      replica.transform.localPosition = position;
      replica.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
      var candle = replica.AddComponent<DreamCandle>();
      try {
        // Visuals are skipped on a dedicated server. They are still built when ZNet.instance is
        // absent.
        if (!ZNet.instance || !ZNet.instance.IsDedicated()) {
          var candlePrefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(Prefab);
          if (!candlePrefab)
            throw new InvalidOperationException("Dream candle prefab unavailable: " + Prefab);
          var full = candlePrefab.transform.Find("full");
          var flame = candlePrefab.transform.Find("high/vfx");
          var light = candlePrefab.transform.Find("high/Point Light");
          if (!full || !flame || !light || !light.GetComponent<Light>())
            throw new InvalidOperationException("Vanilla Candle_resin visual hierarchy changed.");
          var visual = DreamContentVisual.Project(full, replica.transform, true);
          DreamContentVisual.Fit(visual, 0.6f);
          candle.flame = UnityEngine.Object.Instantiate(flame.gameObject, visual.transform, false);
          candle.flame.SetActive(true);
          var glow = new GameObject("Candle light");
          glow.transform.SetParent(visual.transform, false);
          glow.transform.localPosition = light.localPosition;
          var source = light.GetComponent<Light>();
          // The light is rebuilt property by property, not instantiated, so only type, color,
          // intensity, range, shadows and culling mask carry over.
          candle.glow = glow.AddComponent<Light>();
          candle.glow.type = source.type;
          candle.glow.color = source.color;
          candle.glow.intensity = source.intensity;
          candle.glow.range = source.range;
          candle.glow.shadows = source.shadows;
          candle.glow.cullingMask = source.cullingMask;
        }

        var collider = replica.AddComponent<CapsuleCollider>();
        collider.radius = 0.4f;
        collider.height = 1.1f;
        // The 1.1-tall capsule is centered at 0.55, so its base sits at the candle's local origin.
        collider.center = Vector3.up * 0.55f;
        replica.AddComponent<DreamNextFloor>();
        return replica;
      } catch {
        // Any failure destroys the partly built candle and rethrows, leaving no half-made object
        // behind.
        UnityEngine.Object.Destroy(replica);
        throw;
      }
    }

    internal void SetLit(bool value) {
      if (flame)
        flame.SetActive(value);
      if (glow)
        glow.enabled = value;
    }
  }
}

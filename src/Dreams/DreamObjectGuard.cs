/*
 * Five times a second of real time, the owning peer checks the object's position relative to its
 * recorded dream origin against the recorded bounds, with a margin of 3. It destroys the object
 * when it lies outside.
 */
namespace ElbeTec.Dreams;

using UnityEngine;

/// <summary>Destroys owned dream objects that leave the dream bounds recorded on them.</summary>
internal sealed class DreamObjectGuard : MonoBehaviour {
  private float next;
  private void FixedUpdate() {
    if (Time.realtimeSinceStartup < next) return;
    next = Time.realtimeSinceStartup + 0.2f;
    var view = GetComponent<ZNetView>(); if (!view || !view.IsValid() || !view.IsOwner()) return;
    var home = view.GetZDO();
    // If no origin is recorded, the current position is used, so the object is tested at relative
    // point zero.
    var origin = home.GetVec3("torrorex.utilitysorcery.zdo.dream.origin", transform.position);
    var bounds = new DreamVolume {
      min = (DreamPoint)home.GetVec3("torrorex.utilitysorcery.zdo.dream.bounds_min", Vector3.zero),
      max = (DreamPoint)home.GetVec3("torrorex.utilitysorcery.zdo.dream.bounds_max", Vector3.zero)
    };
    if (!bounds.Contains((DreamPoint)(transform.position - origin), 3f)) ZNetScene.instance.Destroy(gameObject);
  }
}

/*
 * Holds one player lying on a bed before a dream move. Begin attaches the player to the bed's
 * spawn point and starts a 2.5-second real-time wait that Ready checks. FadeStarted ends the
 * waiting phase. BeforeMove or Stop then detach the player and drop the stored player and bed.
 */
using UnityEngine;

namespace ElbeTec.Dreams {
  internal sealed class DreamBedEntry {
    private const float LieDownSeconds = 2.5f;
    private Player player;
    private Bed bed;
    private float readyAt;

    internal bool Waiting { get; private set; }
    internal bool Valid =>
      player && bed && bed.m_spawnPoint && player.IsAttached() && !player.IsDead();

    internal bool Ready => Time.realtimeSinceStartup >= readyAt;

    internal bool Begin(Player owner, Bed source) {
      if (!owner || !source || !source.m_spawnPoint || owner.IsAttached() || owner.IsDead()) {
        return false;
      }

      player = owner;
      bed = source;
      player.AttachStart(
        bed.m_spawnPoint,
        bed.gameObject,
        true,
        false,
        false,
        "attach_bed",
        new(0f, 0.5f, 0f),
        null);
      // Waiting reflects whether the attach actually took hold, and Begin reports the same value.
      Waiting = player.IsAttached();
      readyAt = Time.realtimeSinceStartup + LieDownSeconds;
      return Waiting;
    }

    internal void FadeStarted() {
      Waiting = false;
    }

    internal void BeforeMove(Player owner, float teleportTime) {
      // The player is detached here only when three things hold: it is the same player, the fade
      // has already started, and the teleport time has reached two seconds.
      if (player == owner && !Waiting && teleportTime >= 2f) {
        Stop();
      }
    }

    internal void Stop() {
      if (player && player.IsAttached()) {
        player.AttachStop();
      }

      player = null;
      bed = null;
      Waiting = false;
    }
  }
}

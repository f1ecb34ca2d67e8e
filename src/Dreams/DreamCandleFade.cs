/*
 * Times a 0.15-second fade. Alpha ramps from 0 to 1 after Begin, so 0.075 s in gives 0.5.
 * ReadyToSend turns true only on the call after the first one to see full alpha, so one fully
 * faded frame is shown first.
 */
using System;

namespace ElbeTec.Dreams {
  internal sealed class DreamCandleFade {
    internal const float Seconds = .15f;
    private float started;
    private bool presented;

    internal bool Active { get; private set; }

    internal bool Begin(float now) {
      if (Active) return false;
      started = now;
      presented = false;
      Active = true;
      return true;
    }

    internal float Alpha(float now) =>
      Active ? Math.Max(0f, Math.Min(1f, (now - started) / Seconds)) : 0f;

    internal bool ReadyToSend(float now) {
      if (!Active || Alpha(now) < 1f) return false;
      if (presented) return true;
      presented = true;
      return false;
    }

    internal void Clear() {
      Active = false;
    }
  }
}

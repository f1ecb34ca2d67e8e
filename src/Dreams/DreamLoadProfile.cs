/*
 * Times a dream transition in named phases and logs each phase's duration as it ends. A finished
 * profile is queued, and Flush reports its total time and worst frame once a later frame has
 * begun. Scope is a using-block timer that logs only when forced or when preparation profiling is
 * enabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace ElbeTec.Dreams
{
  internal sealed class DreamLoadProfile
  {
    readonly long started = Stopwatch.GetTimestamp();
    long phaseStarted = Stopwatch.GetTimestamp();
    string phase = "request";
    double worstFrame;
    double elapsed;
    int finishedFrame;
    bool success;
    /// <summary>
    /// Converts Stopwatch ticks to milliseconds, e.g. 25,000 ticks at a frequency of 10,000,000
    /// gives 2.5.
    /// </summary>
    internal static double Elapsed(long start) => (Stopwatch.GetTimestamp() - start) * 1000.0 /
                                                  Stopwatch.Frequency;
    /// <summary>
    /// Up to three decimals with invariant culture, so 2.5 prints as "2.5" on every locale.
    /// </summary>
    internal static string Number(double value) => value.ToString("0.###",
        System.Globalization.CultureInfo.InvariantCulture);
    internal void ObserveFrame() => worstFrame = Math.Max(worstFrame, Time.unscaledDeltaTime * 1000.0);
    internal void Phase(string next)
    {
      UnityEngine.Debug.Log("[DreamTransition] phase=" + phase + " elapsed_ms=" + Number(Elapsed(phaseStarted)));
      phase = next;
      phaseStarted = Stopwatch.GetTimestamp();
    }
    internal void Finish(bool success)
    {
      Phase("finished");
      elapsed = Elapsed(started);
      this.success = success;
      finishedFrame = Time.frameCount;
      pending.Add(this);
    }
    static readonly List<DreamLoadProfile> pending = new();
    internal static void Flush()
    {
      // Walks backward so RemoveAt doesn't shift entries that have not been visited yet.
      for (int i = pending.Count - 1; i >= 0; i--)
      {
        DreamLoadProfile profile = pending[i];
        // Skips profiles finished this frame, so the report includes the first frame after control
        // returns.
        if (Time.frameCount <= profile.finishedFrame) continue;
        profile.ObserveFrame();
        pending.RemoveAt(i);
        UnityEngine.Debug.Log("[DreamTransition] ok=" + profile.success +
            " total_to_control_ms=" + Number(profile.elapsed) +
            " worst_frame_ms=" + Number(profile.worstFrame));
      }
    }
    internal readonly struct Scope : IDisposable
    {
      readonly string stage;
      readonly long started;
      internal Scope(string stage, bool force)
      {
        this.stage = stage;
        // A timestamp of 0 marks a disabled scope, and Dispose then logs nothing.
        started = force || DreamPreparationProfile.Enabled ? Stopwatch.GetTimestamp() : 0L;
      }
      public void Dispose()
      {
        if (started != 0L) UnityEngine.Debug.Log("[DreamLoad] stage=" + stage +
                                     " work_ms=" + Number(Elapsed(started)));
      }
    }
    internal static Scope Measure(string stage, bool force = false) => new(stage, force);
  }
}

/*
 * Measures Stopwatch time since construction; Exhausted becomes true once three milliseconds have
 * passed.
 */
using System.Diagnostics;

namespace ElbeTec.Dreams;

internal readonly struct DreamFrameBudget
{
    internal const double Milliseconds=3;
    private readonly long started;
    internal DreamFrameBudget(bool start){started=Stopwatch.GetTimestamp();}
    internal bool Exhausted=>(Stopwatch.GetTimestamp()-started)*1000.0/Stopwatch.Frequency>=Milliseconds;
}

/*
 * When a configuration change takes effect: immediately, at the next action, or on restart.
 */
namespace ElbeTec.Core;

internal enum ConfigApplyTiming
{
    Immediate,
    NextAction,
    Restart
}

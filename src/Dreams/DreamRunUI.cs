using UnityEngine;

namespace ElbeTec.Dreams;

/// <summary>
/// The dream run's screen component, added by the plug-in when graphics are present. Nothing calls
/// it; run state shows through the messages, hover texts and the encounter screens.
/// </summary>
internal sealed class DreamRunUI : MonoBehaviour
{
}

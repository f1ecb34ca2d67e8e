using System.Collections.Generic;

namespace ElbeTec.Abilities.Telekinesis;

/// <summary>
/// Request orders must rise strictly per peer; a repeated or older order is dropped. Orders start
/// at 1, so 0 is never accepted.
/// </summary>
internal sealed class TelekinesisRequestOrder
{
    private readonly Dictionary<long, long> last = new Dictionary<long, long>();

    internal bool Accept(long peer, long order)
    {
        last.TryGetValue(peer, out long previous);
        if (order <= previous) return false;
        last[peer] = order;
        return true;
    }
}

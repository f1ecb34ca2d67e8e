using System.Collections.Generic;

namespace ElbeTec.Abilities.Telekinesis;

/// <summary>
/// One lease per object, and one active lease per player. Suspended and flying quick leases give
/// up the player slot but keep the object.
/// </summary>
internal sealed class TelekinesisReservationBook
{
    private readonly Dictionary<string, string> objects = new Dictionary<string, string>();
    private readonly Dictionary<long, string> players = new Dictionary<long, string>();

    internal bool Reserve(long peer, string objectKey, string id)
    {
        if (objects.ContainsKey(objectKey) || players.ContainsKey(peer)) return false;
        objects.Add(objectKey, id);
        players.Add(peer, id);
        return true;
    }

    /// <summary>
    /// Only entries that still name this lease are removed.
    /// </summary>
    internal void Release(long peer, string objectKey, string id)
    {
        if (objects.TryGetValue(objectKey, out string holder) && holder == id) objects.Remove(objectKey);
        ReleasePlayer(peer, id);
    }

    internal void ReleasePlayer(long peer, string id)
    {
        if (players.TryGetValue(peer, out string active) && active == id) players.Remove(peer);
    }

    /// <summary>
    /// A lease that still holds its object takes the player slot back, if the slot is free or
    /// already its own.
    /// </summary>
    internal bool ResumePlayer(long peer, string objectKey, string id)
    {
        if (!objects.TryGetValue(objectKey, out string holder) || holder != id ||
            (players.TryGetValue(peer, out string active) && active != id)) return false;
        players[peer] = id;
        return true;
    }

    /// <summary>
    /// Moves the lease's object reservation to another object, which must be free.
    /// </summary>
    internal bool Retarget(string previous, string next, string id)
    {
        if (!objects.TryGetValue(previous, out string holder) || holder != id ||
            (previous != next && objects.ContainsKey(next))) return false;
        objects.Remove(previous);
        objects[next] = id;
        return true;
    }
}

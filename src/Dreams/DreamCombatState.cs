/*
 * Stores the latest combat grant per run key in a shared static dictionary. Apply accepts only
 * strictly newer sequences, and Enabled holds only for an enabled grant with the exact floor and
 * revision. DreamScalar is a serializable owner, name and value string triple.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElbeTec.Dreams;

internal static class DreamCombatState {
    internal readonly struct Grant {
        internal readonly int Floor, Revision;
        internal readonly long Sequence;
        internal readonly bool Enabled;
        internal Grant(int floor, int revision, long sequence, bool enabled) { Floor=floor; Revision=revision; Sequence=sequence; Enabled=enabled; }
    }
    private static readonly Dictionary<string,Grant> grants=new Dictionary<string,Grant>(); internal static IEnumerable<KeyValuePair<string,Grant>> Grants => grants;
    internal static void Clear()=>grants.Clear();
    /// <summary>
    /// An incoming sequence equal to or below the stored one returns false and leaves the entry
    /// alone, so replayed or reordered updates cannot roll it back. For example, with 5 stored, a 5
    /// is rejected and a 6 replaces it.
    /// </summary>
    internal static bool Apply(string run,int floor,int revision,long sequence,bool enabled) { if(grants.TryGetValue(run,out Grant current)&&current.Sequence>=sequence)return false; grants[run]=new Grant(floor,revision,sequence,enabled); return true; }
    internal static bool Enabled(string run,int floor,int revision) { return grants.TryGetValue(run,out Grant g)&&g.Enabled&&g.Floor==floor&&g.Revision==revision; }
}
[Serializable][DataContract] internal sealed class DreamScalar { [DataMember] public string owner; [DataMember] public string name; [DataMember] public string value; }

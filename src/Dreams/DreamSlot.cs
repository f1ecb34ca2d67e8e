/*
 * Serializable grid slot holding a presence flag and integer x and y coordinates.
 */
using System;
using System.Runtime.Serialization;

namespace ElbeTec.Dreams;

[Serializable]
[DataContract]
internal struct DreamSlot
{
    [DataMember] public bool present;
    [DataMember] public int x;
    [DataMember] public int y;
}

/*
 * Encodes, parses and checks the recall ownership lease stored as a string on a network object.
 * RecallLeaseMarker is the parsed value. TryParse accepts only text shaped like Encode's output,
 * and BoundTo ties a marker to one object, owner and prefab with a near expiry. RecallLease.Read
 * fetches the string and caches the parse per ZDO. It then checks the object's prefab against the
 * lease kind and whether the named character is the owner's player. Its three helpers filter the
 * result by kind.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis;

/// <summary>
/// Ownership lease stored as ten '|'-separated fields: version "1", throw id in N format, object user
/// and id, character user and id, owner, prefab, kind and expiry ticks.
/// </summary>
public readonly struct RecallLeaseMarker
{
    public readonly Guid Throw;public readonly ZDOID Object,Character;
    public readonly long Owner,Until;public readonly int Prefab;
    public readonly RecallObjectKind Kind;
    public RecallLeaseMarker(Guid shot,ZDOID obj,ZDOID character,
        long owner,int prefab,RecallObjectKind kind,long until)
    {Throw=shot;Object=obj;Character=character;Owner=owner;
        Prefab=prefab;Kind=kind;Until=until;}
    public static bool TryParse(string text,out RecallLeaseMarker marker)
    {
        marker=default;
        // Text over 512 characters is rejected before splitting.
        if(string.IsNullOrEmpty(text)||text.Length>512)return false;
        string[] parts=text.Split('|');
        // Zero ids, owner or prefab, an empty throw id, and a kind outside Projectile through
        // ReturningItem all fail; the expiry is checked later by BoundTo.
        if(parts.Length!=10||parts[0]!="1"||
            !Guid.TryParseExact(parts[1],"N",out Guid shot)||shot==Guid.Empty||
            !long.TryParse(parts[2],NumberStyles.Integer,
                CultureInfo.InvariantCulture,out long objectUser)||
            !uint.TryParse(parts[3],NumberStyles.Integer,
                CultureInfo.InvariantCulture,out uint objectId)||
            !long.TryParse(parts[4],NumberStyles.Integer,
                CultureInfo.InvariantCulture,out long characterUser)||
            !uint.TryParse(parts[5],NumberStyles.Integer,
                CultureInfo.InvariantCulture,out uint characterId)||
            !long.TryParse(parts[6],NumberStyles.Integer,
                CultureInfo.InvariantCulture,out long owner)||
            !int.TryParse(parts[7],NumberStyles.Integer,
                CultureInfo.InvariantCulture,out int prefab)||
            !int.TryParse(parts[8],NumberStyles.Integer,
                CultureInfo.InvariantCulture,out int kind)||
            !long.TryParse(parts[9],NumberStyles.Integer,
                CultureInfo.InvariantCulture,out long until)||
            objectUser==0||objectId==0||characterUser==0||characterId==0||
            owner==0||prefab==0||kind<(int)RecallObjectKind.Projectile||
            kind>(int)RecallObjectKind.ReturningItem)return false;
        marker=new(shot,new(objectUser,objectId),new(characterUser,characterId),
            owner,prefab,(RecallObjectKind)kind,until);return true;
    }
    /// <summary>
    /// Writes the ten fields in the order TryParse reads them, invariant culture.
    /// </summary>
    public string Encode()
    {
        CultureInfo c=CultureInfo.InvariantCulture;
        return string.Join("|","1",Throw.ToString("N"),
            Object.UserID.ToString(c),Object.ID.ToString(c),
            Character.UserID.ToString(c),Character.ID.ToString(c),
            Owner.ToString(c),Prefab.ToString(c),((int)Kind).ToString(c),
            Until.ToString(c));
    }
    /// <summary>
    /// The expiry must be in the future and at most 8 s ahead: a lease 6 s out passes, while one 9
    /// s out or already past fails.
    /// </summary>
    public bool BoundTo(ZDOID id,long owner,int prefab,long now)
    {return Throw!=Guid.Empty&&Object==id&&Owner==owner&&owner!=0&&
            Character!=ZDOID.None&&(int)Kind>=(int)RecallObjectKind.Projectile&&
            (int)Kind<=(int)RecallObjectKind.ReturningItem&&
            Prefab==prefab&&
            Until>now&&Until-now<=TimeSpan.FromSeconds(8).Ticks;}
    public bool SameIdentity(RecallLeaseMarker verified)
    {return Throw==verified.Throw&&Object==verified.Object&&
            Character==verified.Character&&Owner==verified.Owner&&
            Prefab==verified.Prefab;}
    /// <summary>
    /// If the character object is loaded, the caller's check decides. Otherwise the peer's
    /// character must match, or the marker must match a previously verified one whose expiry has
    /// not passed.
    /// </summary>
    public bool CharacterAuthorized(
        bool present,bool valid,ZDOID peerCharacter,
        RecallLeaseMarker verified,long now
    )
    {
        if(present)return valid;
        return peerCharacter==Character||
            SameIdentity(verified)&&verified.Until>now;
    }
}

internal static class RecallLease
{
    /// <summary>
    /// Keyed weakly by ZDO, so entries go away with their objects; text is parsed again only when
    /// it changes.
    /// </summary>
    static readonly System.Runtime.CompilerServices.
        ConditionalWeakTable<ZDO,Cached> Cache=new();
    sealed class Cached
    {
        internal string Text;internal bool Valid;
        internal RecallLeaseMarker Marker,Verified;
    }
    internal static bool Read(
        ZDO zdo,out RecallLeaseMarker marker,
        bool requireCharacter=true)
    {
        marker=default;
        if(zdo==null||!zdo.IsValid())return false;
        string text=zdo.GetString(
            "torrorex.utilitysorcery.zdo.recall.ownership_lease.v1","");
        if(string.IsNullOrEmpty(text))return false;
        Cached cached=Cache.GetOrCreateValue(zdo);
        if(cached.Text!=text)
        {
            cached.Text=text;
            cached.Valid=RecallLeaseMarker.TryParse(
                text,out cached.Marker);
        }
        // BoundTo runs on every read, because the owner and the time change even when the text
        // does not.
        if(!cached.Valid||
            !cached.Marker.BoundTo(zdo.m_uid,zdo.GetOwner(),
                zdo.GetPrefab(),RecallFlight.Now))return false;
        RecallLeaseMarker m=cached.Marker;
        ZDO character=
            ZDOMan.instance?.GetZDO(m.Character);
        GameObject characterPrefab=
            TelekinesisNetworkObject.Prefab(character);
        GameObject objectPrefab=
            TelekinesisNetworkObject.Prefab(zdo);
        if(!objectPrefab)return false;
        // Projectile leases need a Projectile prefab; all other kinds need an ItemDrop prefab.
        if(m.Kind==RecallObjectKind.Projectile)
        {if(!objectPrefab.GetComponent<Projectile>())return false;}
        else if(!objectPrefab.GetComponent<ItemDrop>())return false;
        // Local means the character is loaded, owned by the lease owner and built from a Player
        // prefab.
        bool local=character!=null&&
            character.GetOwner()==m.Owner&&
            characterPrefab&&
            characterPrefab.GetComponent<Player>()!=null;
        ZDOID peerCharacter=ZDOID.None;
        // When the character is not loaded, its id is taken from the owner's ready peer, or from
        // the local player if this client is the owner.
        if(character==null&&requireCharacter&&ZNet.instance)
        {
            ZNetPeer peer=ZNet.instance.GetPeer(m.Owner);
            if(peer!=null&&peer.IsReady())
                peerCharacter=peer.m_characterID;
            else if(ZNet.GetUID()==m.Owner)
                peerCharacter=ZNet.instance.LocalPlayerCharacterID;
        }
        // A loaded character that fails the local test rejects the lease even when
        // requireCharacter is false.
        if(character!=null&&!local)return false;
        if(requireCharacter&&!m.CharacterAuthorized(
            character!=null,local,peerCharacter,cached.Verified,
            RecallFlight.Now))return false;
        // Verified is updated only on direct confirmation; it lets later reads pass while the
        // character is unloaded until that copy's expiry.
        if(local||peerCharacter==m.Character)cached.Verified=m;
        marker=m;return true;
    }
    internal static bool ProtectsOwner(ZDO zdo)
    {
        // Every lease kind except LandedItem protects the owner.
        return Read(zdo,out RecallLeaseMarker m)&&
            m.Kind!=RecallObjectKind.LandedItem;
    }
    internal static bool Returning(ZDO zdo)
    {
        return Read(zdo,out RecallLeaseMarker m)&&
            m.Kind==RecallObjectKind.ReturningItem;
    }
    internal static bool ReturningVisual(ZDO zdo)
    {
        // Skips the character requirement, so the visual check needs no peer lookup.
        return Read(zdo,out RecallLeaseMarker m,false)&&
            m.Kind==RecallObjectKind.ReturningItem;
    }
}

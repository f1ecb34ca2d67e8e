// Stand-in for the game's ZPackage, ZDOID and StringExtensionMethods: a binary package that round-trips what it writes, object ids, a stable string hash.
using System;
using System.IO;
using UnityEngine;

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_writer.Flush();
        m_stream.Position = 0;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    public int GetPos() => (int)m_stream.Position;

    public void SetPos(int pos)
    {
        m_writer.Flush();
        m_stream.Position = pos;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(short data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(byte[] array)
    {
        array ??= Array.Empty<byte>();
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(Vector3 v3)
    {
        m_writer.Write(v3.x);
        m_writer.Write(v3.y);
        m_writer.Write(v3.z);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public short ReadShort() => m_reader.ReadInt16();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public byte ReadByte() => m_reader.ReadByte();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();

    public byte[] ReadByteArray()
    {
        int length = m_reader.ReadInt32();
        byte[] data = m_reader.ReadBytes(length);
        if (data.Length != length) throw new EndOfStreamException("ZPackage: byte array runs past the end");
        return data;
    }

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(), z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    public Quaternion ReadQuaternion()
    {
        float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(), z = m_reader.ReadSingle(), w = m_reader.ReadSingle();
        return new Quaternion(x, y, z, w);
    }

    public ZDOID ReadZDOID()
    {
        long user = m_reader.ReadInt64();
        uint id = m_reader.ReadUInt32();
        return new ZDOID(user, id);
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same text gives the same hash in every process.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // This algorithm is not the one the game uses for its stable hash, so a value computed
            // here does not match the same name hashed by the game.
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash ^= c;
                hash *= 16777619u;
            }
            return (int)hash;
        }
    }
}

// RPC arguments travel through a ZPackage: written by their runtime type, read back by the handler's parameter types.
internal static class RpcArgs
{
    public static void Write(ZPackage pkg, object[] args)
    {
        foreach (object arg in args ?? Array.Empty<object>())
        {
            switch (arg)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case ulong v: pkg.Write(v); break;
                case short v: pkg.Write(v); break;
                case ushort v: pkg.Write(v); break;
                case byte v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                default: throw new NotSupportedException("RPC argument type not supported: " + (arg?.GetType().Name ?? "null"));
            }
        }
    }

    public static T Read<T>(ZPackage pkg) => (T)Read(pkg, typeof(T));

    private static object Read(ZPackage pkg, Type type)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(uint)) return pkg.ReadUInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(ulong)) return pkg.ReadULong();
        if (type == typeof(short)) return pkg.ReadShort();
        if (type == typeof(ushort)) return pkg.ReadUShort();
        if (type == typeof(byte)) return pkg.ReadByte();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(double)) return pkg.ReadDouble();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        throw new NotSupportedException("RPC parameter type not supported: " + type.Name);
    }
}

internal abstract class RoutedMethodBase
{
    public abstract void Invoke(long sender, ZPackage pkg);
}

internal sealed class RoutedMethod : RoutedMethodBase
{
    private readonly Action<long> m_action;
    public RoutedMethod(Action<long> action) => m_action = action;
    public override void Invoke(long sender, ZPackage pkg) => m_action(sender);
}

internal sealed class RoutedMethod<T> : RoutedMethodBase
{
    private readonly Action<long, T> m_action;
    public RoutedMethod(Action<long, T> action) => m_action = action;
    public override void Invoke(long sender, ZPackage pkg) => m_action(sender, RpcArgs.Read<T>(pkg));
}

internal sealed class RoutedMethod<T, U> : RoutedMethodBase
{
    private readonly Action<long, T, U> m_action;
    public RoutedMethod(Action<long, T, U> action) => m_action = action;
    public override void Invoke(long sender, ZPackage pkg)
    {
        T t = RpcArgs.Read<T>(pkg);
        U u = RpcArgs.Read<U>(pkg);
        m_action(sender, t, u);
    }
}

internal sealed class RoutedMethod<T, U, V> : RoutedMethodBase
{
    private readonly Action<long, T, U, V> m_action;
    public RoutedMethod(Action<long, T, U, V> action) => m_action = action;
    public override void Invoke(long sender, ZPackage pkg)
    {
        T t = RpcArgs.Read<T>(pkg);
        U u = RpcArgs.Read<U>(pkg);
        V v = RpcArgs.Read<V>(pkg);
        m_action(sender, t, u, v);
    }
}

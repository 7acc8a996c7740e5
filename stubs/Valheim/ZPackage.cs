// Stand-in for the game's own assemblies: ZPackage, a byte buffer that values are written to and read back from in order.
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
        m_stream.Position = 0;
    }

    public ZPackage(string base64String) : this()
    {
        if (!string.IsNullOrEmpty(base64String)) m_writer.Write(Convert.FromBase64String(base64String));
        m_stream.Position = 0;
    }

    public void Write(int data) { m_writer.Write(data); }
    public void Write(long data) { m_writer.Write(data); }
    public void Write(float data) { m_writer.Write(data); }
    public void Write(bool data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data ?? ""); }

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(ZPackage pkg)
    {
        Write(pkg.GetArray());
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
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

    public int ReadInt() { return m_reader.ReadInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public string ReadString() { return m_reader.ReadString(); }

    private byte[] ReadByteArray()
    {
        int count = m_reader.ReadInt32();
        return m_reader.ReadBytes(count);
    }

    public ZPackage ReadPackage()
    {
        return new ZPackage(ReadByteArray());
    }

    public ZDOID ReadZDOID()
    {
        long userID = m_reader.ReadInt64();
        uint id = m_reader.ReadUInt32();
        return new ZDOID(userID, id);
    }

    public Vector3 ReadVector3()
    {
        Vector3 v;
        v.x = m_reader.ReadSingle();
        v.y = m_reader.ReadSingle();
        v.z = m_reader.ReadSingle();
        return v;
    }

    public Quaternion ReadQuaternion()
    {
        Quaternion q;
        q.x = m_reader.ReadSingle();
        q.y = m_reader.ReadSingle();
        q.z = m_reader.ReadSingle();
        q.w = m_reader.ReadSingle();
        return q;
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public string GetBase64()
    {
        return Convert.ToBase64String(GetArray());
    }

    public void SetPos(int pos)
    {
        m_stream.Position = pos;
    }

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }
}

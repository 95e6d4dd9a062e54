// Stand-in for the game's network package: plain, lets the plug-in run; not the game.
using System.IO;
using UnityEngine;

// A binary package: values are written in order and read back in the same order.
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_stream = new MemoryStream();
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    // A package to read, holding these bytes.
    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_writer.Flush();
        m_stream.Position = 0;
    }

    // Everything written, whatever has been read.
    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public void Write(int data) { m_writer.Write(data); }

    public void Write(long data) { m_writer.Write(data); }

    public void Write(float data) { m_writer.Write(data); }

    public void Write(bool data) { m_writer.Write(data); }

    public void Write(string data) { m_writer.Write(data ?? ""); }

    public void Write(byte[] data)
    {
        data = data ?? new byte[0];
        m_writer.Write(data.Length);
        m_writer.Write(data);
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

    // A nested package goes in as its byte array.
    public void Write(ZPackage pkg) { Write(pkg.GetArray()); }

    public int ReadInt() { return m_reader.ReadInt32(); }

    public long ReadLong() { return m_reader.ReadInt64(); }

    public float ReadSingle() { return m_reader.ReadSingle(); }

    public bool ReadBool() { return m_reader.ReadBoolean(); }

    public string ReadString() { return m_reader.ReadString(); }

    public byte[] ReadByteArray()
    {
        int count = m_reader.ReadInt32();
        if (count < 0 || count > m_stream.Length - m_stream.Position)
            throw new EndOfStreamException("byte array of " + count + " bytes runs past the package");
        return m_reader.ReadBytes(count);
    }

    public ZDOID ReadZDOID()
    {
        long user = m_reader.ReadInt64();
        uint id = m_reader.ReadUInt32();
        return new ZDOID(user, id);
    }

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    public Quaternion ReadQuaternion()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        float w = m_reader.ReadSingle();
        return new Quaternion(x, y, z, w);
    }

    public ZPackage ReadPackage() { return new ZPackage(ReadByteArray()); }
}

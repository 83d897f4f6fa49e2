// Stand-in for the host platform: its binary result storage.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Syrofen.Support.User;

namespace Syrofen.Support.Storage
{
    public interface IStorageWriteStream { }

    public interface IStorageReadStream { }

    public interface IStorageBinaryWriteStream : IStorageWriteStream
    {
        void Write(int value);
        void Write(bool value);
        void WriteFloat(float value);
    }

    public interface IStorageBinaryReadStream : IStorageReadStream
    {
        int ReadInt();
        bool ReadBoolean();
        float ReadFloat();
        /// <summary>Moves to an offset from the start of the element's data.</summary>
        void Seek(long offset);
    }

    public interface IStorageElement
    {
        int Id { get; }
        string Name { get; }
        bool LazyRead { get; }
        int Version { get; }
        void Write(IStorageWriteStream astream);
        void Read(IStorageReadStream astream, int aiVersion);
        void PostRead();
    }

    public interface IStorageWriteContext { }

    public class StorageWriteContext : IStorageWriteContext
    {
        public enum EnumStorageElementVersionIdentifier { MainScoresStorageElementsVersion }

        public StorageWriteContext(EnumStorageElementVersionIdentifier identifier, Version version, string description)
        {
        }
    }

    public interface IStorageFile
    {
        bool IsOpen { get; }
        void OpenRead();
        void OpenWrite(IStorageWriteContext context);
        void Read(IStorageElement element);
        void ReadUsing(IDictionary elementMap);
        void Write(IStorageElement element);
        void Close();
    }

    public interface IStorageManager
    {
        int Count { get; }
        void Close();
        void Register(IStorageElement aelement);
        void Unregister(IStorageElement aelement);
        void Read(IStorageElement aelement);
        void Read();
        void Write(IStorageWriteContext acontext);
        IProgressIndicator ProgressIndicator { get; set; }
    }

    public static class StoredSize
    {
        public const int OfFloat = sizeof(float);
    }

    internal class BinaryElementStream : IStorageBinaryWriteStream, IStorageBinaryReadStream
    {
        private readonly MemoryStream m_stream;
        private readonly BinaryWriter m_writer;
        private readonly BinaryReader m_reader;

        public BinaryElementStream(MemoryStream stream)
        {
            m_stream = stream;
            m_writer = new BinaryWriter(stream);
            m_reader = new BinaryReader(stream);
        }

        public void Write(int value) { m_writer.Write(value); }
        public void Write(bool value) { m_writer.Write(value); }
        public void WriteFloat(float value) { m_writer.Write(value); }
        public int ReadInt() { return m_reader.ReadInt32(); }
        public bool ReadBoolean() { return m_reader.ReadBoolean(); }
        public float ReadFloat() { return m_reader.ReadSingle(); }
        public void Seek(long offset) { m_stream.Position = offset; }
    }

    /// <summary>
    /// A binary file: the name given, then per element its ID, version, data length and data,
    /// in the order written.
    /// </summary>
    public class BinaryStorageFileBase : IStorageFile
    {
        private readonly string m_name;
        private readonly string m_fileName;
        private BinaryWriter m_writer;
        private BinaryReader m_reader;
        private List<int[]> m_entries;

        public BinaryStorageFileBase(string name, string fileName)
        {
            m_name = name;
            m_fileName = fileName;
        }

        public bool IsOpen { get { return m_writer != null || m_reader != null; } }

        public void OpenWrite(IStorageWriteContext context)
        {
            Close();
            m_writer = new BinaryWriter(File.Create(m_fileName), Encoding.UTF8);
            m_writer.Write(m_name);
        }

        public void Write(IStorageElement element)
        {
            MemoryStream data = new MemoryStream();
            element.Write(new BinaryElementStream(data));
            m_writer.Write(element.Id);
            m_writer.Write(element.Version);
            m_writer.Write((int)data.Length);
            m_writer.Write(data.ToArray());
        }

        /// <summary>Opens the file and notes where each stored element's data lies.</summary>
        public void OpenRead()
        {
            Close();
            m_reader = new BinaryReader(File.OpenRead(m_fileName), Encoding.UTF8);
            m_reader.ReadString();
            m_entries = new List<int[]>();
            while (m_reader.BaseStream.Position < m_reader.BaseStream.Length)
            {
                int id = m_reader.ReadInt32();
                int version = m_reader.ReadInt32();
                int length = m_reader.ReadInt32();
                m_entries.Add(new int[] { id, version, length, (int)m_reader.BaseStream.Position });
                m_reader.BaseStream.Seek(length, SeekOrigin.Current);
            }
        }

        public void Read(IStorageElement element)
        {
            foreach (int[] entry in m_entries)
            {
                if (entry[0] == element.Id)
                {
                    ReadEntry(element, entry);
                    return;
                }
            }
        }

        public void ReadUsing(IDictionary elementMap)
        {
            foreach (int[] entry in m_entries)
            {
                if (elementMap.Contains(entry[0]))
                {
                    ReadEntry((IStorageElement)elementMap[entry[0]], entry);
                }
            }
        }

        private void ReadEntry(IStorageElement element, int[] entry)
        {
            m_reader.BaseStream.Position = entry[3];
            MemoryStream data = new MemoryStream(m_reader.ReadBytes(entry[2]));
            element.Read(new BinaryElementStream(data), entry[1]);
        }

        public void Close()
        {
            if (m_writer != null)
            {
                m_writer.Dispose();
                m_writer = null;
            }
            if (m_reader != null)
            {
                m_reader.Dispose();
                m_reader = null;
            }
        }
    }
}

/*
 * Base class that lets derived types save themselves as XML, optionally compressed, and load back
 * from either plain or compressed XML. Load first tries plain deserialization; if that throws, it
 * rewinds, decompresses and tries again, then calls the virtual PostLoad hook on the result. Save
 * serializes into memory and passes the bytes through CompressionHelper.Compress, with
 * CompressionType.None as the default. The stream and file-name overloads all lead to the two core
 * Load and Save methods.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using UpdaterClassLibrary.Helpers;
using UpdaterClassLibrary;
using UpdaterClassLibrary.Compression;

namespace UpdaterClassLibrary.Updates
{
    public class XmlSerializeable
    {
        public static object Load(Stream stream, Type type)
        {
            return Load(stream, type, new Type[] { });
        }
        public static object Load(Stream stream, Type type, Type[] ExtraTypes)
        {
            XmlSerializer mySerializer = new XmlSerializer(type, ExtraTypes);
            XmlSerializeable tmp;

            Stream tmpStream = stream;
            // A non-seekable stream is buffered into memory first, because the fallback path must
            // seek back to the start.
            if (!stream.CanSeek)
            {
                tmpStream = new MemoryStream();
                StreamHelper.CopyStream(stream, tmpStream);
                tmpStream.Seek(0, SeekOrigin.Begin);
            }
            try
            {
                // The cast requires the type argument to derive from XmlSerializeable.
                tmp = (XmlSerializeable)mySerializer.Deserialize(tmpStream);
            }
            catch (Exception e1)
            {
                tmpStream.Seek(0, SeekOrigin.Begin);

                MemoryStream unpackedms = new MemoryStream();
                try
                {
                    // If decompression also fails, the original deserialization exception is
                    // rethrown instead of the decompression error.
                    CompressionHelper.Decompress(tmpStream, unpackedms);
                }
                catch (Exception)
                {
                    throw e1;
                }
                unpackedms.Seek(0, SeekOrigin.Begin);
                tmp = (XmlSerializeable)mySerializer.Deserialize(unpackedms);
            }
            // Runs on both the plain and the decompressed path, so an override sees every loaded
            // object.
            tmp.PostLoad();
            return tmp;
        }
        public static object Load(string fileName, Type type, Type[] ExtraTypes)
        {
            using (FileStream reader = File.OpenRead(fileName))
            {
                return Load(reader, type, ExtraTypes);
            }
        }
        public static object Load(string fileName, Type type)
        {
            return Load(fileName, type, new Type[] { });
        }

        public void Save(Stream stream)
        {
            Save(stream, CompressionType.None);
        }
        public void Save(Stream stream, CompressionType compressionType, Type[] ExtraTypes)
        {
            XmlSerializer mySerializer = new XmlSerializer(GetType(), ExtraTypes);
            MemoryStream ms = new MemoryStream();
            // Serializing into a MemoryStream first lets the whole document be handed to the
            // compressor from position zero.
            mySerializer.Serialize(ms, this);
            ms.Seek(0, SeekOrigin.Begin);
            CompressionHelper.Compress(ms, stream, compressionType);
        }
        public void Save(Stream stream, Compression.CompressionType compressionType)
        {
            Save(stream, compressionType, new Type[] { });
        }
        public void Save(string fileName, Type[] ExtraTypes)
        {
            Save(fileName, CompressionType.None, ExtraTypes);
        }
        public void Save(string fileName)
        {
            Save(fileName, CompressionType.None, new Type[]{});
        }
        public void Save(string fileName, Compression.CompressionType compressionType, Type[] ExtraTypes)
        {
            // File.Create overwrites any existing file.
            using (FileStream writer = File.Create(fileName))
            {
                Save(writer, compressionType, ExtraTypes);
            }
        }
        public void Save(string fileName, Compression.CompressionType compressionType)
        {
            using (FileStream writer = File.Create(fileName))
            {
                Save(writer, compressionType, new Type[] { });
            }
        }

        public virtual void PostLoad() { }
    }
}

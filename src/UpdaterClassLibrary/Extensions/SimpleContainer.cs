/*
 * Packs a directory tree into one byte array with an XML index of names, offsets and lengths, and
 * writes it to or reads it from a single encrypted stream. The layout is a 12-byte plain header
 * (magic, Key1, Key2), a 16-byte encrypted pair of lengths, the encrypted XML index and the
 * encrypted file data. The key is the MD5 of Key1 XOR Key2 XOR a fixed constant. One XoredCryptor
 * handles all three encrypted parts in order, since its state carries from one part to the next.
 * Files are read back as read-only views over the decrypted data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UpdaterClassLibrary.Helpers;
using UpdaterClassLibrary.Updates;
using System.Xml.Serialization;

namespace UpdaterClassLibrary.Extensions
{
  public class SimpleContainer
  {
    /// <summary>
    /// Name is relative to the scanned root with the platform separator; Pos and Len locate the
    /// file's bytes in Data.
    /// </summary>
    public class FileNode
    {
      [XmlAttribute]
      public string Name;
      [XmlAttribute]
      public long Pos;
      [XmlAttribute]
      public long Len;
    }

    public class Contents : XmlSerializeable
    {
      public List<FileNode> Files;

      public Contents()
      {
        Files = new List<FileNode>();
      }

      static new public Contents Load(Stream inStream)
      {
        return (Contents)XmlSerializeable.Load(inStream, typeof(Contents));
      }
    }

    /// <summary>
    /// The default constructor picks random key halves for writing; the reading constructor rejects
    /// any stream whose first uint differs from the fixed magic value.
    /// </summary>
    private class StreamHeader
    {
      public uint Magic;
      public uint Key1, Key2;

      public StreamHeader()
      {
        Random rnd = new Random();
        // Random.Next returns 0 to int.MaxValue, so each key half has its top bit clear.
        Key1 = (uint)rnd.Next();
        Key2 = (uint)rnd.Next();
        Magic = 0x52444855;
      }
      public StreamHeader(BinaryReader br)
      {
        Magic = br.ReadUInt32();
        Key1 = br.ReadUInt32();
        Key2 = br.ReadUInt32();

        if (Magic != 0x52444855) throw new Exception("Invalid container header");
      }

      public void WriteToStream(BinaryWriter bw)
      {
        bw.Write(Magic);
        bw.Write(Key1);
        bw.Write(Key2);
      }
    }

    /// <summary>
    /// All file contents back to back; FileNode.Pos indexes into this array.
    /// </summary>
    byte[] Data;
    public Contents FileList;

    /// <summary>
    /// StartRemLen is the root length including its trailing separator, so removing it leaves a
    /// relative name, e.g. root C:\pack\ and file C:\pack\maps\a.bsp give maps\a.bsp.
    /// </summary>
    private void ScanDirectoryRecursively(string ScanDir, int StartRemLen, Stream wContent)
    {
      if (ScanDir[ScanDir.Length - 1] != Path.DirectorySeparatorChar)
        ScanDir += Path.DirectorySeparatorChar;

      string[] Files = Directory.GetFiles(ScanDir);
      foreach (string s in Files)
      {
        FileNode fn = new FileNode();
        fn.Name = ScanDir.Remove(0, StartRemLen) + Path.GetFileName(s);
        FileStream fs = new FileStream(s, FileMode.Open, FileAccess.Read);
        fn.Len = fs.Length;
        // Pos is taken before the copy, so it is the offset of the file's first byte in wContent.
        fn.Pos = wContent.Position;
        StreamHelper.CopyStream(fs, wContent);

        FileList.Files.Add(fn);

        fs.Close();
      }

      // Subfolders are visited after this folder's files, so the index lists files depth-first.
      string[] Dirs = Directory.GetDirectories(ScanDir);
      foreach (string s in Dirs)
      {
        ScanDirectoryRecursively(s, StartRemLen, wContent);
      }
    }


    public SimpleContainer(string ScanDir)
    {
      // The trailing separator makes ScanDir.Length exactly the prefix to strip from each file
      // path.
      if (ScanDir[ScanDir.Length - 1] != Path.DirectorySeparatorChar)
        ScanDir += Path.DirectorySeparatorChar;

      MemoryStream msContent = new MemoryStream();
      FileList = new Contents();

      ScanDirectoryRecursively(ScanDir, ScanDir.Length, msContent);

      msContent.Position = 0;
      Data = new byte[msContent.Length];
      msContent.Read(Data, 0, (int)msContent.Length);
    }
    public SimpleContainer(Stream inStream)
    {
      BinaryReader br = new BinaryReader(inStream);

      StreamHeader sHdr = new StreamHeader(br);

      // The index length and the data length follow the 12-byte header, still encrypted here.
      byte[] bHdrBytes = br.ReadBytes(16);      /* 2 longs here */
      if (bHdrBytes.Length != 16) throw new Exception("Invalid container header");
      
      MD5CryptoServiceProvider md = new MD5CryptoServiceProvider();

      // Must match WriteToStream: the uint is written as 4 little-endian bytes and MD5 turns them
      // into a 16-byte key.
      uint uintKey = sHdr.Key1 ^ 0xC7A13D69 ^ sHdr.Key2;

      MemoryStream ms = new MemoryStream();
      BinaryWriter bwKey = new BinaryWriter(ms);
      bwKey.Write(uintKey);

      ms.Position = 0;
      byte[] bKey = md.ComputeHash(ms);
      bwKey.Close();
      
      XoredCryptor enc = new XoredCryptor(bKey);
      // The lengths are decrypted first; the same enc then goes on with the index and the data, in
      // the order WriteToStream encrypted them.
      enc.Decrypt(bHdrBytes);

      BinaryReader brHdrBytes = new BinaryReader(new MemoryStream(bHdrBytes));
      long contentsLength, dataLength;
      contentsLength = brHdrBytes.ReadInt64();
      dataLength = brHdrBytes.ReadInt64();
      brHdrBytes.Close();

      // Rejects lengths larger than what remains in the stream; reading Length and Position needs
      // a seekable stream.
      if (contentsLength + dataLength > inStream.Length - inStream.Position)
        throw new Exception("Container stream has invalid size");

      byte[] bContents = br.ReadBytes((int)contentsLength);
      if (bContents.Length != (int)contentsLength) throw new Exception("Container stream has invalid size");

      enc.Decrypt(bContents);

      ms = new MemoryStream(bContents);

      FileList = Contents.Load(ms);
      // A null result from parsing the index becomes an exception.
      if(FileList==null)
        throw new Exception("Container stream has invalid content");

      ms.Close();

      this.Data = br.ReadBytes((int)dataLength);
      if (this.Data.Length != (int)dataLength) throw new Exception("Container stream has invalid size");
      
      enc.Decrypt(this.Data);
    }

    public Stream GetFileStream(string FileName)
    {
      // Lookup is by exact, case-sensitive name; with duplicates the first match wins.
      FileNode fIn = FileList.Files.Find(delegate(FileNode x) { return x.Name == FileName; });
      if (fIn == null) return null;

      // Returns a non-writable stream over the shared Data array without copying; an unknown name
      // gives null.
      MemoryStream res = new MemoryStream(Data, (int)fIn.Pos, (int)fIn.Len, false);

      return res;
    }
    public int GetFileLength(string FileName)
    {
      FileNode fIn = FileList.Files.Find(delegate(FileNode x) { return x.Name == FileName; });
      // An unknown name returns 0, the same as an empty file.
      if (fIn == null) return 0;

      return (int)fIn.Len;
    }

    public void WriteToStream(Stream outStream)
    {
      // A fresh header brings new random keys, so two writes of the same container give different
      // bytes.
      StreamHeader sHdr = new StreamHeader();
      BinaryWriter bw = new BinaryWriter(outStream);
      
      uint uKey = sHdr.Key1 ^ 0xC7A13D69 ^ sHdr.Key2;

      MemoryStream ms = new MemoryStream();
      BinaryWriter bwKey = new BinaryWriter(ms);
      bwKey.Write(uKey);

      ms.Position = 0;
      MD5CryptoServiceProvider md = new MD5CryptoServiceProvider();
      byte[] bKey = md.ComputeHash(ms);
      XoredCryptor enc = new XoredCryptor(bKey);
      bwKey.Close();

      ms = new MemoryStream();
      FileList.Save(ms);
      ms.Position = 0;
      byte[] bContent = new byte[ms.Length];
      ms.Read(bContent, 0, (int)ms.Length);
      ms.Close();

      ms = new MemoryStream();
      BinaryWriter bwHead = new BinaryWriter(ms);
      // Index length then data length as two longs, 16 bytes, which the reading constructor
      // expects.
      bwHead.Write((long)(bContent.Length));
      bwHead.Write((long)(Data.Length));
      ms.Position = 0;
      byte[] bHdrBytes = new byte[ms.Length];
      ms.Read(bHdrBytes, 0, (int)ms.Length);
      bwHead.Close();
      // Lengths, index, then data on one enc: the reading constructor must decrypt in this same
      // order, since the cipher state carries across calls.
      enc.Encrypt(bHdrBytes);

      enc.Encrypt(bContent);
      // Data is cloned because Encrypt works in place, so the container stays usable after
      // writing.
      byte[] bData = (byte[])Data.Clone();
      enc.Encrypt(bData);

      sHdr.WriteToStream(bw);
      bw.Write(bHdrBytes);
      bw.Write(bContent);
      bw.Write(bData);
    }
  }
}

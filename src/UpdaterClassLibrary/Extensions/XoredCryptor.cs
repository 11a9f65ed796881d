/*
 * Byte cipher that XORs each byte with a repeating key and adds the previous ciphertext byte,
 * modulo 256. The key position and the previous byte persist across calls, so successive calls on
 * one instance form one continuous stream, and decryption must follow the same call order as
 * encryption.
 */
namespace UpdaterClassLibrary.Extensions
{
  public class XoredCryptor
  {
    private byte _prev;
    private byte[] Hash;
    private int _hashPos;

    public XoredCryptor(byte[] Key)
    {
      Hash = (byte[])Key.Clone();
      _prev = 0;
      _hashPos = 0;
    }

    public void Encrypt(byte[] Buf)
    {
      for (int bufPos = 0; bufPos < Buf.Length; bufPos++)
      {
        // E.g. byte 0x10, key byte 0x03, previous 0x05: (0x10 ^ 0x03) + 0x05 = 0x13 + 0x05 = 0x18.
        Buf[bufPos] = (byte)((Buf[bufPos] ^ Hash[_hashPos]) +_prev);
        if ((++_hashPos) >= Hash.Length) _hashPos = 0;
        _prev = Buf[bufPos];
      }
    }

    public void Decrypt(byte[] Buf)
    {
      //  Xor ciphering
      for (int bufPos = 0; bufPos < Buf.Length; bufPos++)
      {
        // The incoming ciphertext byte is kept as _prev, matching Encrypt's stored output; e.g.
        // (0x18 - 0x05) ^ 0x03 = 0x10.
        byte cur = Buf[bufPos];
        Buf[bufPos] = (byte)((Buf[bufPos] - _prev) ^ Hash[_hashPos]);
        if ((++_hashPos) >= Hash.Length) _hashPos = 0;
        _prev = cur;
      }
    }
  }
}

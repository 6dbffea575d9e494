/*
 * Wraps a COM IStream so binary values can be read and written in machine byte order through
 * BitConverter: doubles and 32-bit unsigned ints take a fixed width, and strings take a length
 * prefix of variable width. Every fixed-size value passes through ReadSome or WriteSome, while the
 * string body goes straight to the stream. A string is stored as its character count, then either
 * one byte per char (old style) or UTF-16 with two bytes per char. On reading, a decoded length of
 * 0xffffffff yields a null string.
 */
using System.Text;
using System;
using System.Runtime.InteropServices.ComTypes;

namespace Mathcad.Components
{
    /// <summary>
    /// Reads and writes binary values on a COM stream.
    /// </summary>
    class BitStream
    {
        /// <summary>
        /// A single shared instance is thrown for every serialization failure, including lengths
        /// too large for the prefix.
        /// </summary>
        public static readonly Exception SerializeException = new Exception("serialize exception");

        private IStream stream;
        public byte[] ReadSome(int cb)
        {
            IntPtr pcb = IntPtr.Zero;
            byte[] buf = new byte[cb];
            stream.Read(buf, cb, pcb);
            if (pcb != IntPtr.Zero)
            {
                throw SerializeException;
            }
            return buf;
        }
        public void WriteSome(byte[] buf)
        {
            IntPtr pcb = IntPtr.Zero;
            stream.Write(buf, buf.Length, pcb);
            if (pcb != IntPtr.Zero)
            {
                throw SerializeException;
            }
        }


        /// <summary>
        /// A length below 0xff takes one byte; up to 0xfffd it is 0xff followed by a ushort (300
        /// gives 3 bytes); larger values are 0xff, 0xffff, then a uint (70000 gives 7 bytes). The
        /// value 0xffffffff is rejected because readers treat it as null.
        /// </summary>
        public void WriteStringLength(uint nLength)
        {
            if (nLength < 0xff)
            {
            
                byte[] buf = new byte[1];
                buf[0] = (byte)nLength;
                WriteSome(buf);
            } else if (nLength < 0xfffe)
            {
                byte[] buf = new byte[1];
                buf[0] = 0xff;
                WriteSome(buf);
                WriteSome(BitConverter.GetBytes((ushort)nLength));
            } else if (nLength < 0xffffffff)
            {
                byte[] buf = new byte[1];
                buf[0] = 0xff;
                WriteSome(buf);
                WriteSome(BitConverter.GetBytes((ushort)0xffff));
                WriteSome(BitConverter.GetBytes(nLength));
            } else
            {
                throw SerializeException;
            }
        }

        /// <summary>
        /// This reverses WriteStringLength: the escape byte 0xff leads to a ushort, and a ushort of
        /// 0xffff leads to a full uint.
        /// </summary>
        private uint ReadStringLength()
        {
            byte[] buf = ReadSome(1);
            if (buf[0] != 0xff)
            {
                return buf[0];
            } else
            {
                buf = ReadSome(2);
                ushort ushLength = BitConverter.ToUInt16(buf, 0);
                if (ushLength < 0xffff)
                { 
                    return ushLength; 
                } else
                {
                    buf = ReadSome(4);
                    return BitConverter.ToUInt32(buf, 0);
                }
            }
        }

        public BitStream(IStream stm)
        {
            stream = stm;

        }
        public double ReadDouble() { return BitConverter.ToDouble(ReadSome(8), 0); }
        public void WriteDouble(double val) { WriteSome(BitConverter.GetBytes(val)); }
        public UInt32 ReadUInt() { return BitConverter.ToUInt32(ReadSome(4), 0); }
        public void WriteUInt(UInt32 val) { WriteSome(BitConverter.GetBytes(val)); }

        /// <summary>
        /// Each byte becomes the char with the same code, so bytes 0–255 map to U+0000–U+00FF.
        /// </summary>
        public String BytesToString(byte[] buf)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < buf.Length; i++)
            {
                sb.Append((char)buf[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Only the low byte of each char is kept, so this reverses BytesToString only for chars up
        /// to U+00FF.
        /// </summary>
        public byte[] StringToBytes(String str)
        {
            byte[] buf = new byte[str.Length];
            for (int i = 0; i < str.Length; i++)
            {
                buf[i] = (byte)str[i];
            }
            return buf;

        }
        public string ReadString(bool oldStyle) 
        {
            IntPtr pcb = IntPtr.Zero;
            uint dwLength = ReadStringLength();
            if (dwLength == 0xffffffff)
            {
                return null;
            } else
            {
                // dwLength counts characters, so the UTF-16 form needs twice as many bytes.
                byte[] buf = new byte[oldStyle ? dwLength : dwLength * 2];
                stream.Read(buf, buf.Length, pcb);
                if (!oldStyle)
                {
                    return Encoding.Unicode.GetString(buf);
                } else
                {
                    return BytesToString(buf);
                }
            }
        }

        public void WriteString(string val, bool oldStyle) 
        {
            IntPtr pcb = IntPtr.Zero;
            // The character count is written, not the byte count, which matches the doubling that
            // ReadString applies for UTF-16.
            WriteStringLength((uint)val.Length);
            byte[] buf = oldStyle ? StringToBytes(val) : Encoding.Unicode.GetBytes(val);
            stream.Write(buf, buf.Length, pcb);
        }


    }
}

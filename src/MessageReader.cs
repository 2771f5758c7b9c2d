/*
 * Reads message bodies from a byte array, using BinaryReader's little-endian primitives plus this
 * protocol's formats: zero-terminated strings, count-prefixed arrays, ARGB colors, raw 32-bit
 * images and three-float vectors. Read(Type) maps a parameter type to the matching reader, which
 * is how IncomingMessageDescriptor turns a message into method arguments.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Telterex.Framework;

namespace Telterex.Nexus
{
    public class MessageReader : BinaryReader
    {
        public MessageReader(byte[] data)
            :base(new MemoryStream(data))
        {
        }

        /// <summary>
        /// Replaces BinaryReader's length-prefixed strings with characters read up to a zero
        /// character. Hitting the end of the stream after the first character ends the string
        /// quietly, but an empty stream throws from the first ReadChar.
        /// </summary>
        public override string ReadString()
        {
            string sRet = String.Empty;

            char c = this.ReadChar();

            while(c != (char)0)
            {
                sRet += c;
                try
                {
                    c = this.ReadChar();
                }
                catch
                {
                    break;
                }
            }

            return sRet;
        }

        /// <summary>
        /// A uint32 count followed by that many elements, each read with Read(t). The check rejects
        /// a count of 1000 with 200 bytes left before anything is allocated.
        /// </summary>
        public Array ReadArray(Type t)
        {
            uint count = this.ReadUInt32();
            // Every element occupies at least one byte of the message.
            if (count > this.RemainingBytes())
            {
                throw new EndOfStreamException("Array length " + count + " exceeds the remaining message data.");
            }
            Array arr = Array.CreateInstance(t, count);
            for(uint i=0;i<count;++i)
            {
                arr.SetValue(this.Read(t), i);
            }
            return arr;
        }

        /// <summary>
        /// One Int32 passed to Color.FromArgb, so alpha is the highest byte.
        /// </summary>
        public Color ReadColor()
        {
            int iValue = this.ReadInt32();
            return Color.FromArgb(iValue);
        }

        /// <summary>
        /// Width and height as uint32, then width*height*4 raw bytes copied into a 32bpp ARGB
        /// bitmap, so 2x3 takes 24 bytes. The size is computed as a long so it can't overflow
        /// before the check.
        /// </summary>
        public Image ReadImage()
        {
            uint width = this.ReadUInt32();
            uint height = this.ReadUInt32();

            long lSize = (long)width * (long)height * 4L;
            if (width > int.MaxValue || height > int.MaxValue || lSize > this.RemainingBytes())
            {
                throw new EndOfStreamException("Image size " + width + "x" + height + " exceeds the remaining message data.");
            }

            Bitmap oImage = new Bitmap((int)width, (int)height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            System.Drawing.Imaging.BitmapData oData =
                oImage.LockBits(new Rectangle(0, 0, (int)width, (int)height), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            int size = (int)lSize;
            byte[] data = this.ReadBytes(size);
            // One block copy is enough because a 32bpp bitmap's stride is width*4, so the rows are
            // contiguous.
            Marshal.Copy(data, 0, oData.Scan0, size);

            oImage.UnlockBits(oData);


            return oImage;
        }

        private long RemainingBytes()
        {
            return this.BaseStream.Length - this.BaseStream.Position;
        }

        public Vec3 ReadVec3()
        {
            return new Vec3(this.ReadSingle(), this.ReadSingle(), this.ReadSingle());
        }

        /// <summary>
        /// Supports exactly the listed types. Arrays recurse by element type, so int[][] works,
        /// while any other type, such as byte or double, throws.
        /// </summary>
        public object Read(Type t)
        {
            if(t == typeof(bool))
            {
                return this.ReadBoolean();
            }
            if(t == typeof(short))
            {
                return this.ReadInt16();
            }
            if(t == typeof(int))
            {
                return this.ReadInt32();
            }
            if(t == typeof(long))
            {
                return this.ReadInt64();
            }
            if(t == typeof(ushort))
            {
                return this.ReadUInt16();
            }
            if(t == typeof(uint))
            {
                return this.ReadUInt32();
            }
            if(t == typeof(ulong))
            {
                return this.ReadUInt64();
            }
            if(t == typeof(float))
            {
                return this.ReadSingle();
            }
            if(t == typeof(string))
            {
                return this.ReadString();
            }
            if(t == typeof(Color))
            {
                return this.ReadColor();
            }
            if(t == typeof(Image))
            {
                return this.ReadImage();
            }
            if(t.IsArray)
            {
                return this.ReadArray(t.GetElementType());
            }
            if(t == typeof(Vec3))
            {
                return this.ReadVec3();
            }
            throw new Exception("Can't read type: \"" + t.Name + "\"");
        }
    }
}

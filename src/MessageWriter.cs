using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

using Telterex.Framework;

namespace Telterex.Nexus
{
    /// <summary>
    /// Writes the game's wire format, the mirror of MessageReader: strings end with a zero char,
    /// arrays carry a uint count, images are raw 32-bit ARGB pixels.
    /// </summary>
    public class MessageWriter : BinaryWriter
    {
        public MessageWriter(Stream oStream)
            : base(oStream)
        {
        }

        /// <summary>
        /// Replaces BinaryWriter's length prefix with a terminating zero char for every string
        /// written, including strings inside arrays. "Hi" gives 'H', 'i', 0, which is three bytes
        /// in the default UTF-8.
        /// </summary>
        public override void Write(string value)
        {
            this.Write(value.ToCharArray());
            this.Write((char)0);
        }

        /// <summary>
        /// The cast in each branch unboxes, so value must be exactly of type t; a boxed int written
        /// as short throws InvalidCastException.
        /// </summary>
        public void Write(object value, Type t)
        {
            if (t == typeof(bool))
            {
                this.Write((bool)value);
            }
            else if (t == typeof(short))
            {
                this.Write((short)value);
            }
            else if (t == typeof(int))
            {
                this.Write((int)value);
            }
            else if (t == typeof(long))
            {
                this.Write((long)value);
            }
            else if (t == typeof(ushort))
            {
                this.Write((ushort)value);
            }
            else if (t == typeof(uint))
            {
                this.Write((uint)value);
            }
            else if (t == typeof(ulong))
            {
                this.Write((ulong)value);
            }
            else if (t == typeof(float))
            {
                this.Write((float)value);
            }
            else if (t == typeof(string))
            {
                this.Write((string)value);
            }
            else if (t == typeof(Color))
            {
                this.Write(((Color)value).ToArgb());
            }
            else if (t == typeof(Image))
            {
                this.WriteImage((Image)value);
            }
            else if (t.IsArray)
            {
                Array arr = (Array)value;
                // Writes a count and then each element by its element type. new[] { 4, 5 } gives
                // 2u, 4, 5, which is twelve bytes.
                this.Write((uint)arr.Length);
                foreach (object o in arr)
                {
                    this.Write(o, t.GetElementType());
                }
            }
            else if (t == typeof(Vec3))
            {
                Vec3 v = (Vec3)value;
                this.Write(v.X);
                this.Write(v.Y);
                this.Write(v.Z);
            }
            else
            {
                throw new Exception("Can't write type: \"" + t.Name + "\"");
            }
        }

        private void WriteImage(Image oImage)
        {
            // Copying into a Bitmap accepts any Image, and LockBits with Format32bppArgb converts
            // its pixels to four bytes each.
            Bitmap oBitmap = new Bitmap(oImage);
            this.Write((uint)oBitmap.Width);
            this.Write((uint)oBitmap.Height);

            System.Drawing.Imaging.BitmapData oData =
                oBitmap.LockBits(new Rectangle(0, 0, oBitmap.Width, oBitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // At four bytes a pixel each row fills its stride exactly, so one copy takes the rows
            // back to back; a 3x2 image gives 24 bytes.
            byte[] data = new byte[oBitmap.Width * oBitmap.Height * 4];
            Marshal.Copy(oData.Scan0, data, 0, data.Length);
            oBitmap.UnlockBits(oData);
            oBitmap.Dispose();

            // No count precedes these bytes, because the width and height written before them fix
            // their length.
            this.Write(data);
        }
    }
}

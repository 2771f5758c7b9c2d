/*
 * Round-trips values through MessageWriter and MessageReader. It checks how
 * OutgoingMessageDescriptor reads a definition made of type names and writes a message. A
 * definition with an unknown type fails, and arguments that do not match the definition are
 * refused.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Telterex.Framework;
using Xunit;

// Windows Forms under Mono wants one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telterex.Nexus.Tests
{
    /// <summary>
    /// The wire format that every message job rests on.
    /// </summary>
    public class MessageTests
    {
        /// <summary>
        /// Writes into a memory stream and returns a reader over exactly the bytes that the
        /// delegate wrote.
        /// </summary>
        private static MessageReader Written(Action<MessageWriter> write)
        {
            MemoryStream oStream = new MemoryStream();
            write(new MessageWriter(oStream));
            return new MessageReader(oStream.ToArray());
        }

        [Fact]
        public void EveryTypeReadComesBackAsWritten()
        {
            Bitmap oImage = new Bitmap(2, 1);
            oImage.SetPixel(0, 0, Color.FromArgb(255, 20, 30, 40));
            oImage.SetPixel(1, 0, Color.FromArgb(255, 1, 2, 3));
            // Covers each scalar type, a string, a colour with alpha, a Vec3 and a string array
            // holding an empty element.
            object[] aValues = { true, (short)-2, -3, -4L, (ushort)5, 6u, 7UL, 8.5f, "text", Color.FromArgb(1, 2, 3, 4), new Vec3(1, 2, 3), new[] { "a", "" } };

            MessageReader oReader = Written(w =>
            {
                foreach (object o in aValues)
                {
                    w.Write(o, o.GetType());
                }
                w.Write(oImage, typeof(Image));
            });

            foreach (object o in aValues)
            {
                Assert.Equal(o, oReader.Read(o.GetType()));
            }
            Bitmap oRead = (Bitmap)oReader.Read(typeof(Image));
            Assert.Equal(new[] { 2, 1 }, new[] { oRead.Width, oRead.Height });
            Assert.Equal(Color.FromArgb(255, 20, 30, 40).ToArgb(), oRead.GetPixel(0, 0).ToArgb());
            Assert.Equal(Color.FromArgb(255, 1, 2, 3).ToArgb(), oRead.GetPixel(1, 0).ToArgb());
            // A position at the end shows that the image, written last, was read fully and that
            // nothing was left over.
            Assert.Equal(oReader.BaseStream.Length, oReader.BaseStream.Position);
        }

        [Fact]
        public void UnknownTypeFailsItsDefinitionOnly()
        {
            MessageReader oReader = Written(w =>
            {
                // Two definitions follow each other, each a count and then that many type names;
                // the first, holding "double", is expected to fail.
                w.Write((ushort)2);
                w.Write("double");
                w.Write("int[]");
                w.Write((ushort)2);
                w.Write("Vec3");
                w.Write("string[]");
            });

            Assert.False(new OutgoingMessageDescriptor().Init(0, "Bad", oReader));
            OutgoingMessageDescriptor oGood = new OutgoingMessageDescriptor();
            // This succeeds only if the failed Init still consumed all of its type names, which
            // leaves the reader at the second definition.
            Assert.True(oGood.Init(1, "Good", oReader));

            MessageReader oMessage = Written(w => oGood.WriteMessage(w, new Vec3(1, 2, 3), new[] { "x" }));
            // A written message starts with the descriptor's id, 1, followed by its arguments in
            // definition order.
            Assert.Equal((ushort)1, oMessage.ReadUInt16());
            Assert.Equal(new Vec3(1, 2, 3), oMessage.ReadVec3());
            Assert.Equal(new[] { "x" }, oMessage.Read(typeof(string[])));
        }

        [Fact]
        public void WrongArgumentsAreRefused()
        {
            OutgoingMessageDescriptor oDescriptor = new OutgoingMessageDescriptor();
            oDescriptor.Init(0, "Move", Written(w =>
            {
                w.Write((ushort)1);
                w.Write("float");
            }));
            MessageWriter oWriter = new MessageWriter(new MemoryStream());

            // The definition takes a single float, so no argument, two floats, an int and a null
            // are each refused.
            Assert.ThrowsAny<Exception>(() => oDescriptor.WriteMessage(oWriter));
            Assert.ThrowsAny<Exception>(() => oDescriptor.WriteMessage(oWriter, 1f, 2f));
            Assert.ThrowsAny<Exception>(() => oDescriptor.WriteMessage(oWriter, 1));
            Assert.ThrowsAny<Exception>(() => oDescriptor.WriteMessage(oWriter, new object[] { null }));
            // An empty stream shows that a refused call writes nothing, not even the id.
            Assert.Equal(0, oWriter.BaseStream.Length);
        }
    }
}

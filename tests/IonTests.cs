using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using PELMEDEX.Ion.Serialization;
using Xunit;
using IonBinaryReader = PELMEDEX.Ion.Serialization.BinaryReader;
using IonBinaryWriter = PELMEDEX.Ion.Serialization.BinaryWriter;
using IonTextWriter = PELMEDEX.Ion.Serialization.TextWriter;

namespace Tests
{
    public class IonTests
    {
        /// <summary>
        /// Implements both pairs of interfaces so one type serves Serialize/Deserialize and the
        /// IWritable/IReadable overloads. Read must consume exactly the marker that Write produced.
        /// </summary>
        class Point : Writer.ISerializable<Point>, Reader.ISerializable<Point>, Writer.IWritable, Reader.IReadable
        {
            public int X; public string Name;
            public void Write(Writer writer) { writer.WriteMarkerStart(); writer.Write(X); writer.Write(Name); writer.WriteMarkerEnd(); }
            public void Read(Reader reader) { reader.ReadMarkerStart(); X = reader.ReadInt32(); Name = reader.ReadString(); reader.ReadMarkerEnd(); }
            public void WriteInto(Writer writer) => Write(writer);
            public void ReadFrom(Reader reader) => Read(reader);
        }

        static IonBinaryReader RoundTrip(Action<Writer> write)
        {
            var stream = new MemoryStream();
            var writer = new IonBinaryWriter(stream);
            write(writer);
            // Flushed so every written byte is in the stream before it is copied.
            writer.Flush();
            // The reader gets a new stream over the copy, so it starts at position 0.
            return new IonBinaryReader(new MemoryStream(stream.ToArray()));
        }

        [Fact]
        public void BinaryRoundTripOfEveryValueKind()
        {
            // Over 255 characters and ending in non-ASCII characters.
            string longText = new string('x', 300) + "é€";
            var guid = Guid.NewGuid();
            // Kind is Utc, and the read value is compared after ToUniversalTime because the reader
            // may return another kind.
            var time = new DateTime(2020, 4, 12, 3, 59, 1, DateTimeKind.Utc);
            var dict = new StringDictionary { { "k1", "v1" }, { "k2", "v2" } };
            var reader = RoundTrip(w =>
            {
                w.Write(true); w.Write(false);
                w.Write(0); w.Write(1); w.Write(-1);
                // The extremes of every integer type, each read back with the matching Read
                // method.
                w.Write(sbyte.MinValue); w.Write(byte.MaxValue); w.Write(short.MinValue); w.Write(ushort.MaxValue);
                w.Write(int.MinValue); w.Write(uint.MaxValue); w.Write(long.MinValue); w.Write(ulong.MaxValue);
                w.Write(1.5f); w.Write(Math.PI); w.Write(-1.0); w.Write(0.0);
                w.Write(""); w.Write("abc"); w.Write(longText); w.Write("déjà vu");
                w.Write(guid); w.Write(time);
                w.Write(TimeSpan.FromSeconds(90)); w.Write(TimeSpan.MaxValue);
                // An empty array written with offset and count reads back as an empty binary
                // value.
                w.Write(new byte[] { 1, 2, 3 }); w.Write(new byte[0], 0, 0);
                // What goes into the binary stream becomes one binary value. The stream is closed
                // twice, here and by using.
                using (var s = w.GetBinaryWriteStream()) { s.Write(new byte[] { 9, 8 }, 0, 2); s.Close(); }
                using (var s = w.GetStringWriteStream()) s.Write("streamed");
                w.WriteNull();
                w.Write(new List<int> { 1, 2, 3 });
                // A lazy enumerable is written as a sequence too and is read into an existing
                // list.
                w.Write(Enumerable.Range(5, 2));
                // StringDictionary stores keys in lower case, so the keys are already lower case
                // to match when read back. It is read as a sequence of string pairs.
                w.Write(dict);
                // A KeyValuePair is written as two plain values, key then value.
                w.Write(new KeyValuePair<string, int>("answer", 42));
                Writer.Serialize(new Point { X = 7, Name = "p" }, w);
                w.Write((Writer.IWritable)new Point { X = 8, Name = "q" });
            });

            Assert.True(reader.ReadBool()); Assert.False(reader.ReadBool());
            Assert.Equal(0, reader.ReadInt32()); Assert.Equal(1, reader.ReadInt32()); Assert.Equal(-1, reader.ReadInt32());
            Assert.Equal(sbyte.MinValue, reader.ReadSByte()); Assert.Equal(byte.MaxValue, reader.ReadByte());
            Assert.Equal(short.MinValue, reader.ReadInt16()); Assert.Equal(ushort.MaxValue, reader.ReadUInt16());
            Assert.Equal(int.MinValue, reader.ReadInt32()); Assert.Equal(uint.MaxValue, reader.ReadUInt32());
            Assert.Equal(long.MinValue, reader.ReadInt64()); Assert.Equal(ulong.MaxValue, reader.ReadUInt64());
            Assert.Equal(1.5f, reader.ReadFloat()); Assert.Equal(Math.PI, reader.ReadDouble());
            Assert.Equal(-1.0, reader.ReadDouble()); Assert.Equal(0.0, reader.ReadDouble());
            Assert.Equal("", reader.ReadString()); Assert.Equal("abc", reader.ReadString());
            Assert.Equal(longText, reader.ReadString()); Assert.Equal("déjà vu", reader.ReadString());
            Assert.Equal(guid, reader.ReadGuid()); Assert.Equal(time, reader.ReadAbsoluteTime().ToUniversalTime());
            Assert.Equal(TimeSpan.FromSeconds(90), reader.ReadRelativeTime()); Assert.Equal(TimeSpan.MaxValue, reader.ReadRelativeTime());
            Assert.Equal(new byte[] { 1, 2, 3 }, reader.ReadBinary()); Assert.Empty(reader.ReadBinary());
            Assert.Equal(new byte[] { 9, 8 }, reader.ReadBinary());
            Assert.Equal("streamed", reader.ReadStringStream().ReadToEnd());
            // The value written by WriteNull is read by TryReadNull, which returns true.
            Assert.True(reader.TryReadNull());
            Assert.Equal(new[] { 1, 2, 3 }, reader.ReadSequence<int>().ToArray());
            var list = new List<int>(); reader.ReadSequence(list);
            Assert.Equal(new[] { 5, 6 }, list);
            reader.ReadSequenceStart();
            var read = new Dictionary<string, string>();
            while (reader.ReadSequenceNext()) read[reader.ReadString()] = reader.ReadString();
            Assert.Equal("v2", read["k2"]); Assert.Equal(2, read.Count);
            Assert.Equal("answer", reader.ReadString()); Assert.Equal(42, reader.ReadInt32());
            var p = Reader.Deserialize<Point>(reader);
            Assert.Equal(7, p.X); Assert.Equal("p", p.Name);
            var q = new Point(); reader.Read(q);
            Assert.Equal(8, q.X); Assert.Equal("q", q.Name);
            // Every written value has been read, so nothing is left.
            Assert.True(reader.IsEof);

            // Sized markers, as other writers make them: the rest of the marker is skipped to its
            // end tag, after a partial read or as a whole element.
            reader = new IonBinaryReader(new MemoryStream(new byte[] { 0xB4, 0x04, 0x21, 0x21, 0xBF, 0xB4, 0x03, 0x21, 0xBF, 0x20 }));
            reader.ReadMarkerStart(); Assert.Equal(1, reader.ReadInt32()); reader.ReadMarkerEnd();
            reader.SkipElement();
            Assert.Equal(0, reader.ReadInt32());
        }

        [Fact]
        public void TextWriterWritesTheSameValuesAsText()
        {
            var text = new StringBuilder();
            var writer = new IonTextWriter(text);
            writer.WriteMarkerStart();
            writer.Write(true); writer.Write(-42); writer.Write(ulong.MaxValue); writer.Write(2.5);
            writer.Write("a\"b"); writer.Write(new List<int> { 1, 2 }); writer.WriteNull();
            writer.Write(Guid.Empty); writer.Write(new byte[] { 1, 2, 3 }); writer.Write(new byte[0], 0, 0);
            writer.Write(double.Epsilon);
            writer.Write(new DateTime(2020, 4, 12, 3, 59, 1, 345));
            writer.WriteMarkerEnd();
            writer.Flush();
            // The expected text fixes the exact form of each value, in write order, including a
            // DateTime with milliseconds.
            Assert.Equal("{Y-42XffffffffffffffffR4004\"a~22b\"(2+1,+2)ZK[AQID][]R0000000000000001T20200412035901.345}", text.ToString());
        }

        [Fact]
        public void ErrorPaths()
        {
            var writer = new IonBinaryWriter(new MemoryStream());
            // Ending a marker or a sequence that was never started throws.
            Assert.Throws<MarkerNestingException>(() => writer.WriteMarkerEnd());
            Assert.ThrowsAny<SequenceException>(() => writer.WriteSequenceEnd());
            writer.Close();
            // Any write after Close throws.
            Assert.Throws<WriterClosedException>(() => writer.Write(1));

            var reader = RoundTrip(w => w.Write("text"));
            // Reading a value as another type throws instead of converting it.
            Assert.Throws<ReaderDataTypeMismatchException>(() => reader.ReadInt32());

            reader = RoundTrip(w => w.Write(1));
            reader.ReadInt32();
            Assert.Throws<ReaderEofException>(() => reader.ReadInt32());

            reader = new IonBinaryReader(new MemoryStream(new byte[] { 0x21, 0x21 }), 1);
            reader.ReadInt32();
            reader.Close();
            // After Close, a read throws even though a second int is still in the data.
            Assert.Throws<ReaderClosedException>(() => reader.ReadInt32());
        }
    }
}

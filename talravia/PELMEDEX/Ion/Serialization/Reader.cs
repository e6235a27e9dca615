using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PELMEDEX.Ion.Serialization {
    public abstract class Reader : IDisposable {
        #region 'READABLE' AND 'SERIALIZER' INTERFACE AND DELEGATE

        public delegate T SequenceItemSerializer<T>(Reader reader);
        public interface IReadable {
            void ReadFrom(Reader reader);
        }
        public interface ISerializable<CLASS_T>{
            void Read(Reader reader);
        }
        #endregion
        #region PUBLIC INTERFACE

        public Reader(System.IO.Stream input) {
            // The stream must be readable when the reader is created. It is not checked again
            // later.
            if (null == input)
                throw new ArgumentNullException("input");
            if (false == input.CanRead)
                throw new ArgumentException("input");

            m_baseStream = input;
        }

        /// <summary>
        /// Close only drops the reference to the stream. The stream itself is not closed here, and
        /// it still belongs to the caller.
        /// </summary>
        public virtual void Close() { m_baseStream = null; }
        public virtual void Dispose() { }

        public sbyte ReadSByte() {
            byte[] p = new byte[1];
            // ReadIntBigEndian fills the buffer with the value sign-extended to the requested
            // size. The single byte is then reinterpreted as signed.
            ReadIntBigEndian(p, 1);
            return (sbyte)p[0];
        }

        public byte ReadByte() {
            byte[] p = new byte[1];
            ReadUIntBigEndian(p, 1);
            return p[0];
        }

        public Int16 ReadInt16() {
            byte[] temp = new byte[2];
            ReadIntBigEndian(temp, 2);
            // The encoding supplies bytes in big-endian order. from_big_endian reorders them in
            // place so BitConverter, which uses the host order, reads the correct value.
            intrinsics.from_big_endian(temp);
            return BitConverter.ToInt16(temp, 0);
        }

        public UInt16 ReadUInt16() {
            byte[] temp = new byte[2];
            ReadUIntBigEndian(temp, 2);
            intrinsics.from_big_endian(temp);
            return BitConverter.ToUInt16(temp, 0);
        }

        public Int32 ReadInt32() {
            byte[] temp = new byte[4];
            ReadIntBigEndian(temp, 4);
            intrinsics.from_big_endian(temp);
            return BitConverter.ToInt32(temp, 0);
        }

        public UInt32 ReadUInt32() {
            byte[] temp = new byte[4];
            ReadUIntBigEndian(temp, 4);
            intrinsics.from_big_endian(temp);
            return BitConverter.ToUInt32(temp, 0);
        }

        public Int64 ReadInt64() {
            byte[] temp = new byte[8];
            ReadIntBigEndian(temp, 8);
            intrinsics.from_big_endian(temp);
            return BitConverter.ToInt64(temp, 0);
        }

        public UInt64 ReadUInt64() {
            byte[] temp = new byte[8];
            ReadUIntBigEndian(temp, 8);
            intrinsics.from_big_endian(temp);
            return BitConverter.ToUInt64(temp, 0);
        }
        public int ReadInt() {
            return ReadInt32();
        }

        public uint ReadUInt() {
            return ReadUInt32();
        }

        public long ReadLong() {
            return ReadInt64();
        }

        public ulong ReadULong() {
            return ReadUInt64();
        }

        public sbyte ReadInt8(){
            return ReadSByte();
        }

        public byte ReadUInt8() {
            return ReadByte();
        }

        public float ReadFloat() {
            // Floats are stored as doubles. A finite value outside the float range throws instead
            // of becoming infinity; infinities and NaN pass through unchanged.
            double d = ReadDouble();
            if (!double.IsInfinity(d) && (d < float.MinValue || d > float.MaxValue))
                throw new ArgumentOutOfRangeException("Value is outside of the 'float' range");
            return (float)d;
        }

        /// <summary>
        /// Like ReadRelativeTimeNs() but converts to a standard .NET timespan object
        /// </summary>
        /// <returns></returns>
        public virtual TimeSpan ReadRelativeTime() {
            long nanoseconds = ReadRelativeTimeNs();
            // long.MaxValue nanoseconds maps to TimeSpan.MaxValue. Any other value is truncated to
            // whole 100 ns ticks; for example, 1,050 ns becomes 10 ticks.
            if (nanoseconds == long.MaxValue)
                return TimeSpan.MaxValue; // Special case, Long.MaxValue represents Infinity
            else
                return new TimeSpan(nanoseconds / 100); // Convert from nanoseconds to ticks (1 tick = 100ns)
        }

        /// <summary>
        /// Read into a readable object
        /// </summary>
        /// <param name="obj">The object to read into</param>
        public virtual void ReadReadable(IReadable obj) {
            // A null target throws before any token is consumed, so the stream position stays
            // unchanged.
            if (null == obj)
                throw new ArgumentNullException("obj");
            obj.ReadFrom(this);
        }

        /// <summary>
        /// Read a series of items generically into an IList
        /// </summary>
        /// <typeparam name="T">
        /// Type to read. Handled natively are:
        /// sbyte, byte, short, ushort, int, uint, long, ulong, float, double, Guid, DateTime, TimeSpan.
        /// Other types must implement the IReadable interface
        /// </typeparam>
        /// <param name="value">The list to fill</param>
        public virtual void ReadSequence<T>(IList<T> value) {
            if (null == value)
                throw new ArgumentNullException("value");
            // The list is cleared before anything is read, so if a read throws partway through,
            // the list holds only the items read up to that point.
            value.Clear();
            // Types that implement IReadable take priority over the built-in Read overloads. They
            // need a public parameterless constructor, which is checked before any token is read.
            if (typeof(IReadable).IsAssignableFrom(typeof(T))) {
                System.Reflection.ConstructorInfo ctor = GetCreateMethodFor<T>();
                ReadSequenceStart();
                while (ReadSequenceNext()) {
                    // Each item gets its own new instance, so items read earlier are not changed
                    // by later reads.
                    IReadable itemValue = ctor.Invoke(null) as IReadable;
                    ReadReadable(itemValue);
                    value.Add((T)(object)itemValue);
                }
            }
            else {
                System.Reflection.MethodInfo method = GetReadMethodFor<T>();
                Object[] args = new Object[1];
                ReadSequenceStart();
                while (ReadSequenceNext()) {
                    args[0] = null;
                    // Read(out T) is found by reflection, so the value comes back through args[0]
                    // rather than a return; it is reset to null each pass so one item never
                    // carries into the next.
                    method.Invoke(this, args);
                    value.Add((T)args[0]);
                }
            }
        }

        /// <summary>
        /// Read a generic IList using a custom delegate to read the item
        /// </summary>
        /// <typeparam name="T">The list item type</typeparam>
        /// <param name="value">The list to fill</param>
        /// <param name="serializer">The delegate to read the list item</param>
        public virtual void ReadSequence<T>(IList<T> value, SequenceItemSerializer<T> serializer) {
            if (null == value)
                throw new ArgumentNullException("value");
            // Both arguments are checked before the list is cleared, so a bad call leaves the list
            // untouched.
            if (null == serializer)
                throw new ArgumentNullException("serializer");
            value.Clear();
            ReadSequenceStart();
            while (ReadSequenceNext())
                value.Add(serializer(this));
        }

        /// <summary>
        /// An I.O.N. sequence is a list of items. You don't know how many items are in the list until you've iterated through it. This is a coroutine for iterating through the list, returning items as they're read.
        /// </summary>
        /// <typeparam name="T">The item type</typeparam>
        /// <returns>A sequence-like object</returns>
        public IEnumerable<T> ReadSequence<T>() {
            // This is an iterator, so nothing is read from the stream until enumeration starts,
            // and every enumeration reads a new sequence from the current position. If enumeration
            // stops early, the rest of the sequence is not consumed.
            if (typeof(IReadable).IsAssignableFrom(typeof(T))) {
                System.Reflection.ConstructorInfo ci = GetCreateMethodFor<T>();
                ReadSequenceStart();
                while (ReadSequenceNext()) {
                    IReadable readable = ci.Invoke(null) as IReadable;
                    ReadReadable(readable);
                    yield return (T)(object)readable;
                }
            }
            else {
                Object[] args = new Object[1];
                System.Reflection.MethodInfo mi = GetReadMethodFor<T>();
                ReadSequenceStart();
                while (ReadSequenceNext()) {
                    args[0] = null;
                    mi.Invoke(this, args);
                    yield return (T)args[0];
                }
            }
        }
        public static CLASS_T Deserialize<CLASS_T>(Reader reader) where CLASS_T : ISerializable<CLASS_T>, new() {
            // For a reference type default(CLASS_T) is null, so a new instance is created; for a
            // struct the default value is used as is. Read is then called on that local copy, so
            // whatever it sets is what gets returned.
            CLASS_T ret = null == ((CLASS_T)default(CLASS_T)) ? Activator.CreateInstance<CLASS_T>() : (CLASS_T)default(CLASS_T);
            ret.Read(reader);
            return ret;
        }
        /// <summary>
        /// Each overload returns this so calls can be chained. Several of these are also found by
        /// GetReadMethodFor when reading sequences, so their signatures must stay as Read(out T).
        /// </summary>
        public Reader Read(out bool value) { value = ReadBool(); return this; }
        public Reader Read(out sbyte value) { value = ReadInt8(); return this; }
        public Reader Read(out byte value) { value = ReadUInt8(); return this; }
        public Reader Read(out short value) { value = ReadInt16(); return this; }
        public Reader Read(out ushort value) { value = ReadUInt16(); return this; }
        public Reader Read(out int value) { value = ReadInt32(); return this; }
        public Reader Read(out uint value) { value = ReadUInt32(); return this; }
        public Reader Read(out long value) { value = ReadInt64(); return this; }
        public Reader Read(out ulong value) { value = ReadUInt64(); return this; }
        public Reader Read(out float value) { value = ReadFloat(); return this; }
        public Reader Read(out double value) { value = ReadDouble(); return this; }
        public Reader Read(out string value) { value = ReadString(); return this; }
        public Reader Read(out Guid value) { value = ReadGuid(); return this; }
        public Reader Read(out DateTime value) { value = ReadAbsoluteTime(); return this; }
        public Reader Read(out TimeSpan value) { value = ReadRelativeTime(); return this; }
        public Reader Read(IReadable value) { ReadReadable(value); return this; }
        /// <summary>
        /// This forwards to the reflective ReadSequence, so the same type rules apply: T must be
        /// IReadable or have a matching Read(out T) overload.
        /// </summary>
        public Reader Read<T>(IList<T> value) { ReadSequence(value); return this; }
        public Reader Read<T>(IList<T> value, SequenceItemSerializer<T> serializer) { ReadSequence(value, serializer); return this; }

        #endregion

        #region ABSTRACT METHODS
        /// <summary>
        /// The token kinds an encoding's tokenizer can report. EOF is -1 and Unknown is 0, so the
        /// real token kinds start at 1.
        /// </summary>
        internal enum EToken {
            eToken_EOF = -1,
            eToken_Unknown = 0,
            eToken_Null,
            eToken_Boolean,
            eToken_SignedInteger,
            eToken_UnsignedInteger,
            eToken_Double,
            eToken_String,
            eToken_AbsoluteTime,
            eToken_RelativeTime,
            eToken_Uuid,
            eToken_Binary,
            eToken_SequenceStart,
            eToken_SequenceSeparator,
            eToken_SequenceEnd,
            eToken_MarkerStart,
            eToken_MarkerEnd
        }
        internal abstract EToken NextToken();

        public abstract bool IsEof { get; }

        public abstract void SkipElement();

        public abstract void ReadNull();
        public abstract bool TryReadNull();

        /// <summary>
        /// Returns the boolean value of an I.O.N. boolean token.
        /// Throws an exception if the next token does not match the template type.
        /// </summary>
        /// <returns>The parsed bool</returns>
        public abstract bool ReadBool();

        /// <summary>
        /// Reads the next data element as a signed, big endian integer.
        /// </summary>
        /// <param name="p">Buffer to store the number in</param>
        /// <param name="size">The number of bytes in the output value</param>
        public abstract void ReadIntBigEndian(byte[] p, uint size);

        /// <summary>
        /// Reads the next data element as a unsigned, big endian integer.
        /// </summary>
        /// <param name="p">Buffer to store the number in</param>
        /// <param name="size">The number of bytes in the output value</param>
        public abstract void ReadUIntBigEndian(byte[] p, uint size);

        public abstract double ReadDouble();
        public abstract string ReadString();
        public abstract DateTime ReadAbsoluteTime();

        /// <summary>
        /// Reads the next data element as a binary stream
        /// </summary>
        /// <returns></returns>
        public abstract Stream ReadBinaryStream();

        /// <summary>
        /// Reads the next data element as an I.O.N. string (non-binary).
        /// Throws an exception if the next token does not match the template type.
        /// </summary>
        /// <returns>A text read stream</returns>
        public abstract TextReader ReadStringStream();
        public abstract long ReadRelativeTimeNs();
        public abstract Guid ReadGuid();

        /// <summary>
        /// Reads the next data element as a raw binary blob.
        /// </summary>
        /// <returns>A byte array with the contents of the binary blob</returns>
        public abstract byte[] ReadBinary();

        /// <summary>
        /// Must be called before ReadSequenceNext. ReadSequenceNext returns false once the end of
        /// the sequence is reached, which means an empty sequence adds no items.
        /// </summary>
        public abstract uint ReadSequenceStart();
        public abstract bool ReadSequenceNext();
        public abstract void ReadMarkerStart();
        public abstract bool ReadMarkerIsEnd { get; }
        public abstract void ReadMarkerEnd();

        #endregion

        #region UTILITY FUNCTIONS

        protected Stream BaseStream { get { return m_baseStream; } }

        private System.Reflection.ConstructorInfo GetCreateMethodFor<T>() {
            // Type.EmptyTypes selects the public parameterless constructor. Value types have no
            // explicit one, so GetConstructor returns null for them and this throws.
            System.Reflection.ConstructorInfo ctor = typeof(T).GetConstructor(Type.EmptyTypes);
            if (null == ctor)
                throw new NotSupportedException(
                    String.Format("Type {0} is not default constructible", typeof(T).Name)
                );
            return ctor;
        }

        private System.Reflection.MethodInfo GetReadMethodFor<T>() {
            // Looks up an overload Read(out T) on the runtime type, so a derived reader can add
            // overloads that this picks up. T must match a parameter type exactly; an IList<T>
            // overload does not count because it takes no by-ref argument.
            System.Reflection.MethodInfo method = GetType().GetMethod("Read", new Type[] { typeof(T).MakeByRefType() });
            if (null == method)
                throw new NotSupportedException(
                    String.Format("Not supported for type {0}", typeof(T).Name)
                );
            return method;
        }
        #endregion
        private Stream m_baseStream;
    }
}

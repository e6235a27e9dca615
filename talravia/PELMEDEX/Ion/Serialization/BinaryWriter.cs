/*
 * Serializes values to an output stream as tagged binary elements: each element starts with a tag
 * byte built from a type prefix and a subcode, followed by a payload in the smallest form the
 * value fits, with multi-byte numbers written most significant byte first. Every public write,
 * marker and sequence method calls FinalizePreviousElement before writing anything, which finishes
 * a stream handed out by GetBinaryWriteStream or GetStringWriteStream, so that stream's buffered
 * bytes and end tag land before the next element. Open sequences live on a stack of per-sequence
 * counters and open markers in a count, and Close refuses to finish while either is non-empty.
 * Strings and binary data longer than one buffer are sent as a first chunk, continuation chunks of
 * at most 65535 bytes each, and an end tag.
 */
using System;
using System.IO;
using System.Collections.Generic;

using System.Diagnostics;

namespace PELMEDEX.Ion.Serialization
{
    public class BinaryWriter : Writer
    {
        /// <summary>
        /// The stream goes to the base Writer, whose BaseStream both impl_write_byte and impl_write
        /// check before every write; the sequence stack and the marker count start empty.
        /// </summary>
        public BinaryWriter(System.IO.Stream output)
            : base(output)
        {
            m_sequencesStack = new System.Collections.Generic.Stack<SequenceStackItem>();
            m_openMarkerCount = 0;
        }

        public override void Dispose()
        {
            // Dispose flushes without calling FinalizePreviousElement or running the nesting
            // checks that Close runs, so the asserts expect every marker, sequence and write
            // stream to be closed already; Debug.Assert calls are not compiled into release
            // builds.
            Flush();

            Debug.Assert(m_openMarkerCount == 0);
            Debug.Assert(m_sequencesStack.Count == 0);
            Debug.Assert(m_activeStream == null);

            base.Dispose();
        }

        public override void Close()
        {
            // Finishing any active write stream first writes its pending bytes and end tag before
            // the nesting checks and before base.Close.
            FinalizePreviousElement();

            // Each WriteMarkerStart needs a matching WriteMarkerEnd before closing; only a count
            // is kept, so the error cannot say which marker is still open.
            if (m_openMarkerCount != 0)
            {
                throw new MarkerNestingException("Attempt to close writer but there are marker that are still open");
            }

            // Every sequence opened with either WriteSequenceStart overload must have been popped
            // by WriteSequenceEnd.
            if (m_sequencesStack.Count != 0)
            {
                throw new SequenceNestingException("Attempt to close writer that has open sequences");
            }

            base.Close();
        }

        /// <summary>
        /// Starts writing a marker.  
        /// </summary>
        public override void WriteMarkerStart()
        {
            // Markers are counted separately from the sequence stack, so a marker opened inside a
            // sequence may be ended outside it without any error.
            FinalizePreviousElement();

            write_marker_start_tag();
            ++m_openMarkerCount;
        }

        /// <summary>
        /// Ends writing the current marker.  
        /// </summary>
        public override void WriteMarkerEnd()
        {
            FinalizePreviousElement();

            // The check runs after FinalizePreviousElement, so an active write stream is finished
            // even when this call then throws.
            if (m_openMarkerCount == 0)
            {
                throw new MarkerNestingException("Attempt to close marker and none is open");
            }

            --m_openMarkerCount;

            write_marker_end_tag();
        }

        /// <summary>
        /// Every single-byte write goes through here; a null or non-writable BaseStream raises
        /// WriterClosedException instead of a stream error.
        /// </summary>
        private void impl_write_byte(byte data)
        {
            if (BaseStream == null || BaseStream.CanWrite == false)
                throw new WriterClosedException();

            BaseStream.WriteByte(data);
        }

        private void impl_write(byte[] data, uint size)
        {
            impl_write(data, 0, size);
        }

        /// <summary>
        /// The uint offset and length are cast to int for Stream.Write, so callers keep both within
        /// the array and below Int32.MaxValue.
        /// </summary>
        private void impl_write(byte[] data, uint startIndex, uint size)
        {
            if (BaseStream == null || BaseStream.CanWrite == false)
                throw new WriterClosedException();

            BaseStream.Write(data, (int)startIndex, (int)size);
        }

        public override void WriteNull()
        {
            FinalizePreviousElement();

            // Null is a lone tag byte with no payload.
            impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_Null, (byte)impl.ESubcodeNull.eSubcodeNull_Null));
        }

        /// <summary>
        /// Writes a boolean value.
        /// </summary>
        public override void Write(bool value)
        {
            FinalizePreviousElement();

            // true and false differ only in their subcode, so a boolean always takes exactly one
            // byte.
            if (value == true)
            {
                impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_Boolean, (byte)impl.ESubcodeBoolean.eSubcodeBoolean_true));
            }
            else
            {
                impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_Boolean, (byte)impl.ESubcodeBoolean.eSubcodeBoolean_false));
            }
        }
        /// <summary>
        /// Writes a two's-complement big-endian integer of size bytes in its shortest form: leading
        /// bytes that only repeat the sign are dropped, then the remaining length picks a bare tag
        /// for 0, -1 or 1, a one-byte or two-byte payload, or a width of 4, 8, 16, 32 or 64 bytes
        /// padded with the sign byte. For example {0xFF, 0xFF, 0x80}, which is -128, trims to the
        /// single byte 0x80 and goes out as the 8-bit tag followed by 0x80.
        /// </summary>
        public override void WriteIntBigEndian(byte[] p, int size)
        {
            FinalizePreviousElement();

            int numBytes = size;
            int bytesOffset = 0;

            // Check for sign extension prefix
            byte signMask = (byte)((sbyte)p[bytesOffset] >> 7);
            // signMask is 0x00 for a non-negative value and 0xFF for a negative one, copied from
            // the sign bit of the first byte; the loop skips bytes equal to it. At the first other
            // byte, if its top bit disagrees with the sign, one sign byte is put back. Example:
            // {0x00, 0x80}, which is 128, skips 0x00, finds 0x80 whose top bit would read as
            // negative, steps back and keeps both bytes, so numBytes is 2.
            while (numBytes != 0)
            {
                if (p[bytesOffset] != signMask)
                {
                    // Check if sign extension prefix is not required
                    if (((p[bytesOffset] ^ signMask) & 0x80) == 0) break;

                    // Re-including the previous sign byte keeps the trimmed value's sign correct.
                    --bytesOffset;
                    ++numBytes;
                    break;
                }

                ++bytesOffset;
                --numBytes;
            }

            // Check for cases where there is no magnitude
            if (numBytes == 0)
            {
                // Every byte was a sign byte, so the value is 0 (all 0x00) or -1 (all 0xFF), each
                // written as a bare tag.
                if (signMask == 0)
                {
                    // 0
                    impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_SignedInteger, (byte)impl.ESubcodeInteger.eSubcodeInteger_0));
                }
                else
                {
                    // -1
                    impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_SignedInteger, (byte)impl.ESubcodeInteger.eSubcodeInteger_neg1));
                }

                return;
            }

            // Check for small positive numbers
            if (numBytes == 1)
            {
                // A lone byte of 1 has its own one-byte tag; every other single byte falls through
                // to the 8-bit form below, which repeats the numBytes == 1 test.
                if (p[bytesOffset] == 1)
                {
                    // 1
                    impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_SignedInteger, (byte)impl.ESubcodeInteger.eSubcodeInteger_pos1));
                    return;
                }
            }

            // Handle 1 byte numbers
            if (numBytes == 1)
            {
                // One significant byte, such as 0x80 for -128 or 0x7F for 127, written after the
                // 8-bit tag in a single 2-byte write.
                var buf = new Byte[2];

                buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_SignedInteger, (byte)impl.ESubcodeInteger.eSubcodeInteger_8bits);
                buf[1] = p[bytesOffset];

                impl_write(buf, 2);
            }
            else if(numBytes == 2) // Handle 2 byte numbers
            {
                // Two significant bytes go out unpadded after the 16-bit tag, e.g. 00 80 for 128.
                var buf = new Byte[3];

                buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_SignedInteger, (byte)impl.ESubcodeInteger.eSubcodeInteger_16bits);
                buf[1] = p[bytesOffset];
                buf[2] = p[bytesOffset+1];

                impl_write(buf, 3);
            }
            else // Larger numbers
            {
                // 256 bytes holds the tag plus the widest 64-byte payload. From 3 up to 64
                // significant bytes the next width of 4, 8, 16, 32 or 64 is chosen, and more than
                // 64 throws. When p is at least paddedSize long, its last paddedSize bytes are
                // copied as they are, because the trimmed bytes sit at the end of p and everything
                // before them is a sign byte.
                Byte[] buf = new Byte[256];
                uint paddedSize;
                if (numBytes <= 4) // Handle 4 byte numbers
                {
                    buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_SignedInteger, (byte)impl.ESubcodeInteger.eSubcodeInteger_32bits);
                    paddedSize = 4;
                }
                else if (numBytes <= 8) // Handle 8 byte numbers
                {
                    buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_SignedInteger, (byte)impl.ESubcodeInteger.eSubcodeInteger_64bits);
                    paddedSize = 8;
                }
                else if (numBytes <= 16) // Handle 16 byte numbers
                {
                    buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_SignedInteger, (byte)impl.ESubcodeInteger.eSubcodeInteger_128bits);
                    paddedSize = 16;
                }
                else if (numBytes <= 32) // Handle 32 byte numbers
                {
                    buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_SignedInteger, (byte)impl.ESubcodeInteger.eSubcodeInteger_256bits);
                    paddedSize = 32;
                }
                else if (numBytes <= 64) // Handle 64 byte numbers
                {
                    buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_SignedInteger, (byte)impl.ESubcodeInteger.eSubcodeInteger_512bits);
                    paddedSize = 64;
                }
                else
                {
                    // The message reports the trimmed length in bits, e.g. 65 significant bytes
                    // report 520.
                    throw new ArgumentOutOfRangeException(String.Format("Minimum number of bits required to represent the signed integer exceeds supported maximum.  Max={0}bits, Given={1}bits", 512, numBytes * 8));
                }

                // Copy the bytes to the buffer
                if (size >= paddedSize)
                {
                    // Special case for sized greater than or equal data size.
                    System.Array.Copy(p, (long)(size - paddedSize), buf, 1, (long)paddedSize);
                }
                else
                {
                    // Write prefix.
                    int numPrefix = (int)paddedSize - (int)numBytes;
                    // Otherwise the significant bytes are right-aligned in paddedSize and the gap
                    // before them is filled with signMask, so the widened value keeps its sign.
                    // Example: 3 significant bytes in a 3-byte array give paddedSize 4 and
                    // numPrefix 1, so one sign byte then the 3 bytes follow the tag, 5 bytes
                    // written.
                    if (numPrefix != 0)
                    {
                        for (int i = 0; i < numPrefix; ++i)
                            buf[i + 1] = signMask;
                    }

                    // Write bytes.
                    System.Array.Copy(p, bytesOffset, buf, numPrefix + 1, numBytes);
                }

                // Write the whole buffer.
                impl_write(buf, paddedSize + 1);
            }
        }

        /// <summary>
        /// Unsigned counterpart of WriteIntBigEndian: only leading 0x00 bytes are trimmed and
        /// padding is always 0x00, so no byte is ever put back. Example: {0x00, 0x00, 0x01, 0x2C},
        /// which is 300, trims to two bytes and writes the 16-bit tag followed by 01 2C.
        /// </summary>
        public override void WriteUIntBigEndian(byte[] p, int size)
        {
            FinalizePreviousElement();

            int numBytes = size;
            int bytesOffset = 0;

            // numBytes > 0 is tested first, so an all-zero or zero-length array stops at its end
            // without indexing past it.
            while (numBytes > 0 && p[bytesOffset] == 0)
            {
                ++bytesOffset;
                --numBytes;
            }

            // Check for cases where there is no magnitude
            if (numBytes == 0)
            {
                // No nonzero byte remained, so the value is written as the bare zero tag.
                impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_UnsignedInteger, (byte)impl.ESubcodeInteger.eSubcodeInteger_0));

                return;
            }

            // Check for small numbers
            if (numBytes == 1)
            {
                // 1 has a one-byte tag; every other single byte falls through to the 8-bit form
                // below.
                if (p[bytesOffset] == 1)
                {
                    // 1
                    impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_UnsignedInteger, (byte)impl.ESubcodeInteger.eSubcodeInteger_pos1));
                    return;
                }
            }

            // Handle 1 byte numbers
            if (numBytes == 1)
            {
                var buf = new Byte[2];

                buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_UnsignedInteger, (byte)impl.ESubcodeInteger.eSubcodeInteger_8bits);
                buf[1] = p[bytesOffset];

                impl_write(buf, 2);
            }
            else if (numBytes == 2) // Handle 2 byte numbers
            {
                var buf = new Byte[3];

                buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_UnsignedInteger, (byte)impl.ESubcodeInteger.eSubcodeInteger_16bits);
                buf[1] = p[bytesOffset];
                buf[2] = p[bytesOffset + 1];

                impl_write(buf, 3);
            }
            else // Larger numbers
            {
                // As in the signed case, 3 to 64 significant bytes are padded with 0x00 up to 4,
                // 8, 16, 32 or 64 bytes; when p is at least paddedSize long its last paddedSize
                // bytes are copied directly, since any bytes before them are zero.
                Byte[] buf = new Byte[256];
                uint paddedSize;
                if (numBytes <= 4) // Handle 4 byte numbers
                {
                    buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_UnsignedInteger, (byte)impl.ESubcodeInteger.eSubcodeInteger_32bits);
                    paddedSize = 4;
                }
                else if (numBytes <= 8) // Handle 8 byte numbers
                {
                    buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_UnsignedInteger, (byte)impl.ESubcodeInteger.eSubcodeInteger_64bits);
                    paddedSize = 8;
                }
                else if (numBytes <= 16) // Handle 16 byte numbers
                {
                    buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_UnsignedInteger, (byte)impl.ESubcodeInteger.eSubcodeInteger_128bits);
                    paddedSize = 16;
                }
                else if (numBytes <= 32) // Handle 32 byte numbers
                {
                    buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_UnsignedInteger, (byte)impl.ESubcodeInteger.eSubcodeInteger_256bits);
                    paddedSize = 32;
                }
                else if (numBytes <= 64) // Handle 64 byte numbers
                {
                    buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_UnsignedInteger, (byte)impl.ESubcodeInteger.eSubcodeInteger_512bits);
                    paddedSize = 64;
                }
                else
                {
                    throw new ArgumentOutOfRangeException(String.Format("Minimum number of bits required to represent the unsigned integer exceeds supported maximum.  Max={0}bits, Given={1}bits", 512, numBytes * 8));
                }

                // Copy the bytes to the buffer
                if (size >= paddedSize)
                {
                    // Special case for sized greater than or equal data size.
                    System.Array.Copy(p, (long)(size - paddedSize), buf, 1, (long)paddedSize);
                }
                else
                {
                    // Write prefix.
                    int numPrefix = (int)paddedSize - (int)numBytes;
                    // Example: 5 significant bytes in a 5-byte array give paddedSize 8, so three
                    // 0x00 bytes then the 5 bytes follow the tag, 9 bytes in all.
                    if (numPrefix != 0)
                    {
                        for (int i = 0; i < numPrefix; ++i)
                            buf[i + 1] = 0x00;
                    }

                    // Write bytes.
                    System.Array.Copy(p, bytesOffset, buf, 1 + numPrefix, numBytes);
                }

                // Write the whole buffer.
                impl_write(buf, paddedSize + 1);
            }
        }

        /// <summary>
        /// Writes a real value with the best precision that is required.
        /// </summary>
        public override void Write(double value)
        {
            FinalizePreviousElement();

            // Check for 0
            if (value == 0.0)
            {
                // -0.0 compares equal to 0.0, so negative zero is also written as this tag and its
                // sign is not kept.
                impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_IEEE754, (byte)impl.ESubcodeIEEE754.eSubcodeIEEE754_0));
                return;
            }

            // Check for -1
            if (value == -1.0)
            {
                impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_IEEE754, (byte)impl.ESubcodeIEEE754.eSubcodeIEEE754_neg1));
                return;
            }

            // Check for 1
            if (value == 1.0)
            {
                impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_IEEE754, (byte)impl.ESubcodeIEEE754.eSubcodeIEEE754_pos1));
                return;
            }

            // Get the bytes in big endian format
            byte[] data = BitConverter.GetBytes(value);
            // The buffer holds the tag plus at most the full 8-byte double.
            var buf = new byte[1 + sizeof(double)]; // 9 byte buffer
            // Once the bytes are big-endian, data[0] carries the sign and top exponent bits and
            // data[7] the lowest mantissa bits, so trailing zero bytes are the ones that can be
            // dropped.
            intrinsics.to_big_endian(data);

            // Determine how big the value is and write the smallest required form
            if (data[7] == 0x00
                && data[6] == 0x00
                && data[5] == 0x00
                && data[4] == 0x00)
            {
                // When the low four bytes are zero only the leading 2, 3 or 4 bytes are written,
                // dropping nothing but zero bytes from the end. Example: 2.5 is
                // 0x4004000000000000, so bytes 2 to 7 are zero and it goes out in the 2-byte form
                // as 40 04; positive infinity, 0x7FF0000000000000, does the same, while 0.1,
                // 0x3FB999999999999A, needs all 8 bytes.
                if (data[3] == 0x00)
                {
                    if (data[2] == 0x00)
                    {
                        // 2 byte float
                        buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_IEEE754, (byte)impl.ESubcodeIEEE754.eSubcodeIEEE754_double_2);
                        System.Array.Copy(data, 0, buf, 1, 2);

                        impl_write(buf, 3);
                    }
                    else
                    {
                        // 3 byte float
                        buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_IEEE754, (byte)impl.ESubcodeIEEE754.eSubcodeIEEE754_double_3);
                        System.Array.Copy(data, 0, buf, 1, 3);

                        impl_write(buf, 4);
                    }
                }
                else
                {
                    // 4 byte float
                    buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_IEEE754, (byte)impl.ESubcodeIEEE754.eSubcodeIEEE754_double_4);
                    System.Array.Copy(data, 0, buf, 1, 4);

                    impl_write(buf, 5);
                }
            }
            else
            {
                // 8 byte float
                buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_IEEE754, (byte)impl.ESubcodeIEEE754.eSubcodeIEEE754_double_8);
                System.Array.Copy(data, 0, buf, 1, 8);

                impl_write(buf, 9);
            }
        }

        /// <summary>
        /// Writes a string value.
        /// </summary>
        public override void Write(string data)
        {
            FinalizePreviousElement();

            // Encoding.UTF8.GetBytes throws ArgumentNullException for a null string; an empty
            // string gives zero bytes, which write_binary_aux turns into the one-byte empty tag.
            byte[] utf8Data = System.Text.Encoding.UTF8.GetBytes(data);
            write_binary_aux(impl.ETypePrefix.eTypePrefix_String, utf8Data, 0, (uint)utf8Data.Length);
        }

        /// <summary>
        /// Absolute times are stored as signed nanoseconds since the Unix epoch:
        /// DateTime.ToFileTimeUtc gives 100 ns ticks, the epoch offset is subtracted and the result
        /// multiplied by 100, then the smallest of the zero, 4-byte and 8-byte forms is chosen.
        /// DateTime.MaxValue is mapped to the infinite tag before any of that arithmetic.
        /// </summary>
        public override void Write(DateTime value)
        {
            FinalizePreviousElement();

            // Check for DateTime.Max because the normal logic for DateTime.Max would cause it to overflow and wind up being smaller than the
            // min date
            if (value == DateTime.MaxValue)
            {
                // Close to +infinity value.
                impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_AbsoluteTime, (byte)impl.ESubcodeTime.eSubcodeTime_Infinite));
                return;
            }

            // ToFileTimeUtc converts Local-kind values to UTC first. The bound 92233720368547758
            // below is Int64.MaxValue / 100 rounded down, so the multiplication by 100 cannot
            // overflow, and anything before the epoch offset is rejected.
            long ticksUtc = value.ToFileTimeUtc();

            // Check that the datetime is not before Jan 1, 1970, and that it is small enough to be converted to nanoseconds
            // without an overflow
            if (ticksUtc < impl.FILETIME_TO_EPOCH_OFFSET || (ticksUtc - impl.FILETIME_TO_EPOCH_OFFSET) > 92233720368547758L)
            {
                // assume out of range
                throw new ArgumentOutOfRangeException("value");
            }

            // Convert to nanoseconds since Jan 1, 1970.
            ticksUtc = (ticksUtc - impl.FILETIME_TO_EPOCH_OFFSET) * 100L;


            // Exactly the epoch becomes a bare zero tag.
            if (ticksUtc == 0)
            {
                // Smallest allowed value.
                impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_AbsoluteTime, (byte)impl.ESubcodeTime.eSubcodeTime_Zero));
                return;
            }

            // Check for a date that will fit into a 32 bit int
            if (ticksUtc < 0x7FFFFFFFL && ticksUtc >= -2147483648L)
            {
                // 4 byte time value.
                byte[] buf = new byte[5];
                // Being nanoseconds, the 4-byte form only covers about 2.147 seconds after the
                // epoch: 1 s is 1,000,000,000 ns and fits, 3 s is 3,000,000,000 ns and takes the
                // 8-byte form. The strict less-than above also sends 0x7FFFFFFF itself to the
                // 8-byte form. Each byte is taken by shifting and truncating, most significant
                // first.
                buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_AbsoluteTime, (byte)impl.ESubcodeTime.eSubcodeTime_32bits);
                buf[1] = (byte)(ticksUtc >> 24);
                buf[2] = (byte)(ticksUtc >> 16);
                buf[3] = (byte)(ticksUtc >> 8);
                buf[4] = (byte)(ticksUtc);

                impl_write(buf, 5);
                return;
            }

            // Assume date requires a 64 bit int
            {
                // Eight big-endian bytes of the nanosecond count, most significant first.
                byte[] buf = new byte[9];
                // 8 byte time value.
                buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_AbsoluteTime, (byte)impl.ESubcodeTime.eSubcodeTime_64bits);
                buf[1] = (byte)(ticksUtc >> 56);
                buf[2] = (byte)(ticksUtc >> 48);
                buf[3] = (byte)(ticksUtc >> 40);
                buf[4] = (byte)(ticksUtc >> 32);
                buf[5] = (byte)(ticksUtc >> 24);
                buf[6] = (byte)(ticksUtc >> 16);
                buf[7] = (byte)(ticksUtc >> 8);
                buf[8] = (byte)(ticksUtc);

                impl_write(buf, 9);
                return;
            }
        }

        /// <summary>
        /// Relative times arrive in nanoseconds and are written signed without a range check:
        /// Int64.MaxValue means infinite, 0 is a bare tag, values from -2147483648 up to 2147483646
        /// take 4 bytes and every other value, Int64.MinValue included, takes 8.
        /// </summary>
        public override void WriteRelativeTimeNs(long value)
        {
            FinalizePreviousElement();

            if (value == Int64.MaxValue)
            {
                // +Infinity.
                impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_RelativeTime, (byte)impl.ESubcodeTime.eSubcodeTime_Infinite));
                return;
            }

            if (value == 0)
            {
                // 0.
                impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_RelativeTime, (byte)impl.ESubcodeTime.eSubcodeTime_Zero));
                return;
            }

            if (value < 0x7FFFFFFFL && value >= -2147483648L)
            {
                // 4 byte time value.
                byte[] buf = new byte[5];
                buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_RelativeTime, (byte)impl.ESubcodeTime.eSubcodeTime_32bits);
                // Right-shifting a negative long keeps its sign bits, so -1 is written as FF FF FF
                // FF, its 32-bit two's complement form.
                buf[1] = (byte)(value >> 24);
                buf[2] = (byte)(value >> 16);
                buf[3] = (byte)(value >> 8);
                buf[4] = (byte)(value);

                impl_write(buf, 5);
            }
            else
            {
                // 8 byte time value.
                byte[] buf = new byte[9];
                buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_RelativeTime, (byte)impl.ESubcodeTime.eSubcodeTime_64bits);
                buf[1] = (byte)(value >> 56);
                buf[2] = (byte)(value >> 48);
                buf[3] = (byte)(value >> 40);
                buf[4] = (byte)(value >> 32);
                buf[5] = (byte)(value >> 24);
                buf[6] = (byte)(value >> 16);
                buf[7] = (byte)(value >> 8);
                buf[8] = (byte)(value);

                impl_write(buf, 9);
            }
        }

        /// <summary>
        /// Writes a guid value.
        /// </summary>
        public override void Write(Guid value)
        {
            FinalizePreviousElement();

            // Special case for null guid
            if (value == System.Guid.Empty)
            {
                // Guid.Empty gets a one-byte tag instead of 16 zero bytes.
                impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_Uuid, (byte)impl.ESubcodeUuid.eSubcodeUuid_Null));
                return;
            }

            // Guid.ToByteArray puts the first three fields in little-endian order, so the 16 bytes
            // written do not follow the Guid's textual order.
            byte[] data = value.ToByteArray();
            var buf = new byte[1 + 16]; // 17 byte buffer

            buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_Uuid, (byte)impl.ESubcodeUuid.eSubcodeUuid_128bits);
            System.Array.Copy(data, 0, buf, 1, 16);

            impl_write(buf, 17);
        }

        /// <summary>
        /// Reads UTF8 encoded data from reader and writes it as a string.
        /// </summary>
        /// <param name="reader">UTF8 encoded input data.  Cannot be null.</param>
        /// <exception cref="ArgumentNullException">Thrown when reader is null.</exception>
        public override void Write(TextReader reader)
        {
            // The reader is checked before FinalizePreviousElement, so a null argument leaves any
            // active write stream open.
            if(reader == null)
                throw new ArgumentNullException("reader");

            FinalizePreviousElement();

            // We are going to read 1 byte less characters than the buffer size, since the last character may need to lookahead into the
            // next buffer load to determine if it is a surrogate pair.
            Char[] buf = new Char[8192];
            // Reading at most 8191 chars leaves the last slot for the low half of a surrogate
            // pair. ReadBlock returns fewer chars than asked only when the reader is exhausted, so
            // a short first read means the whole text fits one ordinary sized string element.
            int numCharsRead = reader.ReadBlock(buf, 0, 8192 - 1);

            // No characters: the same one-byte empty string that Write(string.Empty) produces.
            if (numCharsRead == 0)
            {
                // Empty string.
                impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_String, (byte)impl.ESubcodeBinary.eSubcodeBinary_Empty));
            }
            else if (numCharsRead < 8192 - 1)
            {
                // Only required a single buffer load.  Write it out!
                byte[] strData = System.Text.Encoding.UTF8.GetBytes(buf, 0, numCharsRead);
                write_binary_aux(impl.ETypePrefix.eTypePrefix_String, strData, 0, (uint)strData.Length);
            }
            else
            {
                // For the time being, we need to play it safe and append a character so that we do not corrupt
                // the data in the case of a surrogate pair.
                if(Char.IsHighSurrogate(buf[numCharsRead-1]))
                {
                    // A full load ending in a high surrogate pulls one more char into slot 8191,
                    // so the pair is encoded together rather than as two invalid halves.
                    reader.ReadBlock(buf, numCharsRead, 1);
                    ++numCharsRead;
                }

                // Convert the unicode text to UTF8.
                byte[] strData = System.Text.Encoding.UTF8.GetBytes(buf, 0, numCharsRead);

                // Always write the first chunk as chunked, so the receiver does not have to buffer everything in memory
                write_binary_aux_chunk_first_multiple(impl.ETypePrefix.eTypePrefix_String, strData, (uint)strData.Length);

                // Every later load of up to 8191 chars becomes one or more continuation chunks: a
                // load of 0 writes only the end tag, a short load writes its chunk and then the
                // end tag, and a full load loops again. Example: a text of exactly 8191 chars
                // sends one first chunk, then the next read returns 0 and only the end tag
                // follows.
                while (true)
                {
                    // Read more
                    numCharsRead = reader.ReadBlock(buf, 0, 8192 - 1);

                    // Check for EOS
                    if (numCharsRead == 0)
                    {
                        // The text length was an exact multiple of the 8191-char load, so only the
                        // end tag remains.
                        impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_String, (byte)impl.ESubcodeBinary.eSubcodeBinary_ChunkEnd));
                        break;
                    }

                    // Check for end of data for the unicode stream
                    if (numCharsRead < 8192 - 1)
                    {
                        // Convert the unicode text to UTF8.
                        strData = System.Text.Encoding.UTF8.GetBytes(buf, 0, numCharsRead);
                        // Last partial load: its chunks and the end tag finish the string.
                        write_binary_aux_chunk_cont_multiple(impl.ETypePrefix.eTypePrefix_String, strData, (uint)strData.Length);


                        // Write null terminator.
                        impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_String, (byte)impl.ESubcodeBinary.eSubcodeBinary_ChunkEnd));
                        break;
                    }

                    // For the time being, we need to play it safe and append a character so that we do not corrupt
                    // the data in the case of a surrogate pair.
                    if(Char.IsHighSurrogate(buf[numCharsRead-1]))
                    {
                        // Same surrogate carry as for the first load.
                        reader.ReadBlock(buf, numCharsRead, 1);
                        ++numCharsRead;
                    }

                    // Convert the unicode text to UTF8.
                    strData = System.Text.Encoding.UTF8.GetBytes(buf, 0, numCharsRead);
                    // Full load: written as continuation chunks, then the loop reads again.
                    write_binary_aux_chunk_cont_multiple(impl.ETypePrefix.eTypePrefix_String, strData, (uint)strData.Length);
                }
            }
        }

        /// <summary>
        /// Chunks data in stream.
        /// </summary>
        public override void Write(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            // Both argument checks come before FinalizePreviousElement, so a bad argument leaves
            // any active write stream untouched.
            if (stream.CanRead == false)
                throw new ArgumentException("stream");

            FinalizePreviousElement();

            // 65535 is the largest length a 16-bit chunk header holds, so a full buffer is exactly
            // one chunk. A block shorter than 65535 is treated as the end of the data.
            byte[] p = new byte[65535];
            int size = Utils.ReadBlock(stream, p, 0, 65535);

            // Check for EOS
            if (size == 0)
            {
                // Empty stream
                impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_Binary, (byte)impl.ESubcodeBinary.eSubcodeBinary_Empty));
                return;
            }

            // Check for EOS
            if (size < 65535)
            {
                // Only required a single buffer load.  Write it out.
                write_binary_aux(impl.ETypePrefix.eTypePrefix_Binary, p, 0, (uint)size);
                return;
            }

            // Write the first chunk.
            write_binary_aux_chunk_first(impl.ETypePrefix.eTypePrefix_Binary, p, 0, (uint)p.Length);

            while (true)
            {
                // Read the next block
                size = Utils.ReadBlock(stream, p, 0, 65535);

                // Check for EOS
                if (size == 0)
                {
                    // Write trailing null terminator.
                    impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_Binary, (byte)impl.ESubcodeBinary.eSubcodeBinary_ChunkEnd));
                    // The stream length was an exact multiple of 65535, so only the end tag
                    // remains.
                    break;
                }

                // Check for EOS
                if (size < 65535)
                {
                    // Write the remaining data
                    write_binary_aux_chunk_cont(impl.ETypePrefix.eTypePrefix_Binary, p, 0, (uint)size);

                    // Write trailing null terminator.
                    impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_Binary, (byte)impl.ESubcodeBinary.eSubcodeBinary_ChunkEnd));
                    break;
                }

                // Write a chunked block
                write_binary_aux_chunk_cont(impl.ETypePrefix.eTypePrefix_Binary, p, 0, (uint)p.Length);
            }
        }

        /// <summary>
        /// startIndex may equal p.Length when size is 0, which writes the empty tag.
        /// </summary>
        public override void Write(byte[] p, int startIndex, int size)
        {
            if (startIndex < 0 || startIndex > p.Length)
                throw new ArgumentOutOfRangeException("startIndex");

            if (size < 0 || startIndex + size > p.Length)
                throw new ArgumentOutOfRangeException("size");

            FinalizePreviousElement();

            // Unlike Write(Stream), an array always becomes one sized element, with a 32-bit
            // length once it reaches 65536 bytes.
            write_binary_aux(impl.ETypePrefix.eTypePrefix_Binary, p, (uint)startIndex, (uint)size);
        }

        /// <summary>
        /// A sequence opened this way has no count hint; its stack item holds 0, which turns off
        /// both element-count checks.
        /// </summary>
        public override void WriteSequenceStart()
        {
            FinalizePreviousElement();
            impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_Sequence, (byte)impl.ESubcodeSequence.eSubcodeSequence_Start));

            m_sequencesStack.Push(new SequenceStackItem());
        }

        /// <summary>
        /// The count hint is written in its smallest form: 0 to 7 go straight into the tag's
        /// subcode, 8 to 254 take one extra byte, 255 to 32766 two, up to Int32.MaxValue - 1 four,
        /// and Int32.MaxValue the nine-byte form. Example: 300 writes the 16-bit tag followed by 01
        /// 2C.
        /// </summary>
        public override void WriteSequenceStart(int countHint)
        {
            if(countHint < 0)
                throw new ArgumentOutOfRangeException("countHint", "countHint cannot be negative");
            
            FinalizePreviousElement();

            if (countHint < 8)
            {
                // No counthint required in this range.
                impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_Sequence, (byte)countHint));
            }
            else if (countHint < 255)
            {
                // BYTE counthint.
                var buf = new byte[2];
                buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_Sequence, (byte)impl.ESubcodeSequence.eSubcodeSequence_Count_8bits);
                buf[1] = (byte)(countHint);
                impl_write(buf, 2);
            }
            else if (countHint < 32767)
            {
                // USHORT counthint.
                var buf = new byte[3];
                buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_Sequence, (byte)impl.ESubcodeSequence.eSubcodeSequence_Count_16bits);
                buf[1] = (byte)(countHint >> 8);
                buf[2] = (byte)(countHint);
                impl_write(buf, 3);
            }
            else if (countHint < Int32.MaxValue)
            {
                // Signed 32-bit counthint;
                var buf = new byte[5];
                buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_Sequence, (byte)impl.ESubcodeSequence.eSubcodeSequence_Count_32bits);
                buf[1] = (byte)(countHint >> 24);
                buf[2] = (byte)(countHint >> 16);
                buf[3] = (byte)(countHint >> 8);
                buf[4] = (byte)(countHint);
                impl_write(buf, 5);
            }
            else
            {
                // Not using 64 bit serialization at this time.  Resolve to 32-bit
                // DWORD counthint
                var buf = new byte[9];
                // This form places the four big-endian bytes of the 32-bit count in bytes 1 to 4
                // and again in bytes 5 to 8.
                buf[0] = impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_Sequence, (byte)impl.ESubcodeSequence.eSubcodeSequence_Count_64bits);
                buf[1] = (byte)(countHint >> 24);
                buf[2] = (byte)(countHint >> 16);
                buf[3] = (byte)(countHint >> 8);
                buf[4] = (byte)(countHint);
                buf[5] = (byte)(countHint >> 24);
                buf[6] = (byte)(countHint >> 16);
                buf[7] = (byte)(countHint >> 8);
                buf[8] = (byte)(countHint);
                impl_write(buf, 9);
            }

            // A hint of 0 is stored as 0 and so, like the overload without a hint, turns off the
            // element-count checks in WriteSequenceSeparator and WriteSequenceEnd.
            m_sequencesStack.Push(new SequenceStackItem(countHint));
        }

        public override void WriteSequenceSeparator()
        {
            FinalizePreviousElement();

            if (m_sequencesStack.Count == 0)
            {
                throw new SequenceNestingException("Attempt to add sequence separator and no sequence is open");
            }

            // SequenceStackItem is a class, so Peek returns the object that stays on the stack and
            // the increment below persists; a struct copy would lose it.
            var stackItem = m_sequencesStack.Peek();

            // Check for separator extension.
            if (stackItem.m_countHint != 0 && stackItem.m_separators >= stackItem.m_countHint - 1)
            {
                // n elements need n - 1 separators, so with a count hint of 3 the third separator,
                // which would start a fourth element, throws before anything is written.
                throw new SequenceElementCountException(String.Format("Attempt to add more sequence elements than the count hint indicated.  CountHint={0}", stackItem.m_countHint));
            }

            ++stackItem.m_separators;
            impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_Sequence, (byte)impl.ESubcodeSequence.eSubcodeSequence_Separator));
        }

        public override void WriteSequenceEnd()
        {
            FinalizePreviousElement();

            if (m_sequencesStack.Count == 0)
            {
                throw new SequenceNestingException("Attempt to close sequence and none is open");
            }

            // The item is popped before the count check, so a mismatch throws with the sequence
            // already removed from the stack.
            var stackItem = m_sequencesStack.Pop();

            // The element count is separators + 1, so a hint of 3 needs exactly 2 separators; a
            // sequence with no separators counts as one element and passes only with a hint of 1
            // or none.
            if (stackItem.m_countHint != 0 && stackItem.m_separators != (stackItem.m_countHint - 1))
            {
                throw new SequenceElementCountException(String.Format("Number of elements added to sequence does not match count hint.  CountHint={0}, Added={1}", stackItem.m_countHint, stackItem.m_separators+1));
            }

            impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_Sequence, (byte)impl.ESubcodeSequence.eSubcodeSequence_End));
        }

        /// <summary>
        /// Gets a write stream.  This is more efficient than using the 'Write' method for binary or text data. Dispose() or Close() should 
        /// be called as soon as data is complete.
        /// </summary>
        /// <param name="internalBufferSize">Sets the internal buffer size used in the stream write implementation.</param>
        /// <returns>Returns a stream, on which .Write() may be performed to store binary data.</returns> 
        /// <exception cref="ArgumentOutOfRangeException">Thrown when internalBufferSize is negative, or internalBufferSize is 0.</exception>
        public override Stream GetBinaryWriteStream(int internalBufferSize)
        {
            // The returned stream writes nothing until it flushes or closes; the next call on this
            // writer closes it through FinalizePreviousElement, so its bytes always precede the
            // next element. StreamWriterImpl rejects sizes outside 1 to 65535, after the previous
            // element has already been finalized.
            FinalizePreviousElement();
           var stream = new StreamWriterImpl(this, internalBufferSize);
           m_activeStream = stream;
            return stream;
        }

        /// <summary>
        /// Gets a TextWriter.  This is more efficient than using the 'Write' method for acquiring TextWriter data.
        /// </summary>
        /// <remarks>Only one stream (binary or text) may be obtained for a single write element.  Closing the TextWriter will finalize the
        /// string.</remarks>
        public override System.IO.TextWriter GetStringWriteStream(int internalBufferSize)
        {
            // Like GetBinaryWriteStream, but TextWriterImpl takes a buffer of 4 to 8192 chars and
            // produces a string element instead of binary.
            FinalizePreviousElement();
            var stream = new TextWriterImpl(this, internalBufferSize);
            m_activeStream = stream;
            return stream;
        }

        private void write_marker_start_tag()
        {
            impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_Marker, (byte)impl.ESubcodeMarker.eSubcodeMarker_Start));
        }

        private void write_marker_end_tag()
        {
            impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_Marker, (byte)impl.ESubcodeMarker.eSubcodeMarker_End));
        }

        private bool has_open_sequences()
        {
            return !(m_sequencesStack.Count == 0);
        }

        /// <summary>
        /// Writes a complete unchunked element: lengths 1 to 7 are carried in the tag's subcode
        /// with the data copied behind it into one write, 8 to 255 get an 8-bit length, 256 to
        /// 65535 a 16-bit length and larger sizes a 32-bit length, all big-endian. Example: 5 bytes
        /// become tag plus 5 bytes, 6 in all; 300 bytes become the tag, 01 2C and then the 300
        /// bytes.
        /// </summary>
        private void write_binary_aux(impl.ETypePrefix typePrefix, byte[] p, uint startIndex, uint size)
        {
            // The small form needs at most 8 of these bytes: the tag plus seven data bytes.
            var buf = new byte[16]; 

            if(size < 8)
            {
                if(size == 0)
                {
                    // Empty
                    impl_write_byte(impl.make_binary_tag_byte(typePrefix, (byte)impl.ESubcodeBinary.eSubcodeBinary_Empty));
                }
                else
                {
                    // Write out in small form
                    buf[0] = impl.make_binary_tag_byte(typePrefix, (byte)size);

                    System.Array.Copy(p, startIndex, buf, 1, size);
                    impl_write(buf, size+1);
                }
            }
            else if(size < 256)
            {
                // Write out header
                buf[0] = impl.make_binary_tag_byte(typePrefix, (byte)impl.ESubcodeBinary.eSubcodeBinary_Size_8bits);
                buf[1] = (byte)size;
                // Header and data go out as separate writes, so larger payloads are written
                // straight from the caller's array without copying.
                impl_write(buf, 2);

                // Write out block of data
                impl_write(p, startIndex, size);
            }
            else if(size < 65536)
            {
                // Write out header
                buf[0] = impl.make_binary_tag_byte(typePrefix, (byte)impl.ESubcodeBinary.eSubcodeBinary_Size_16bits);
                buf[1] = (byte)(size >> 8);
                buf[2] = (byte)(size & 0xFF);
                impl_write(buf, 3);

                // Write out block of data
                impl_write(p, startIndex, size);
            }
            else
            {
                // Write out header
                buf[0] = impl.make_binary_tag_byte(typePrefix, (byte)impl.ESubcodeBinary.eSubcodeBinary_Size_32bits);
                buf[1] = (byte)(size >> 24);
                buf[2] = (byte)(size >> 16);
                buf[3] = (byte)(size >> 8);
                buf[4] = (byte)(size & 0xFF);
                impl_write(buf, 5);

                // Write out block of data
                impl_write(p, startIndex, size);
            }
        }

        /// <summary>
        /// Splits size bytes starting at p[0] into a first chunk of up to 65535 bytes and
        /// continuation chunks of the same limit, so every length fits a 16-bit chunk header.
        /// Example: 70000 bytes become a first chunk of 65535 and one continuation of 4465. No end
        /// tag is written here; the caller adds it.
        /// </summary>
        private void write_binary_aux_chunk_first_multiple(impl.ETypePrefix typePrefix, byte[] p, uint size)
        {
            uint sizeWritten = 0;
            sizeWritten = System.Math.Min(size, 65535u);

            write_binary_aux_chunk_first(typePrefix, p, 0, sizeWritten);

            for (; sizeWritten < size; sizeWritten += (System.Math.Min(size - sizeWritten, 65535u)))
            {
                this.write_binary_aux_chunk_cont(typePrefix, p, (int)sizeWritten, (System.Math.Min(size-sizeWritten, 65535u)));
            }
        }

        /// <summary>
        /// Lengths below 256 take one length byte, others two big-endian bytes, so size must not
        /// exceed 65535 or the high bits are lost in the byte casts.
        /// </summary>
        private void write_binary_aux_chunk_first(impl.ETypePrefix typePrefix, byte[] p, int startOffset, uint size)
        {
            if (size < 256)
            {
                byte[] buf = new byte[2];
                buf[0] = impl.make_binary_tag_byte(typePrefix, (byte)impl.ESubcodeBinary.eSubcodeBinary_ChunkFirst_8bits);
                buf[1] = (byte)size;
                impl_write(buf, 2);
            }
            else
            {
                byte[] buf = new byte[3];
                buf[0] = impl.make_binary_tag_byte(typePrefix, (byte)impl.ESubcodeBinary.eSubcodeBinary_ChunkFirst_16bits);
                buf[1] = (byte)(size >> 8);
                buf[2] = (byte)size;
                impl_write(buf, 3);
            }

            impl_write(p, (uint)startOffset, size);
        }

        /// <summary>
        /// Same splitting as write_binary_aux_chunk_first_multiple, but every piece, the first
        /// included, is a continuation chunk.
        /// </summary>
        private void write_binary_aux_chunk_cont_multiple(impl.ETypePrefix typePrefix, byte[] p, uint size)
        {
            uint sizeWritten = 0;
            sizeWritten = System.Math.Min(size, 65535u);
            write_binary_aux_chunk_cont(typePrefix, p, 0, sizeWritten);
            for (; sizeWritten < size; sizeWritten += (System.Math.Min(size - sizeWritten, 65535u)))
            {
                this.write_binary_aux_chunk_cont(typePrefix, p, (int)sizeWritten, (System.Math.Min(size - sizeWritten, 65535u)));
            }
        }

        /// <summary>
        /// Continuation-chunk counterpart of write_binary_aux_chunk_first with the same one- or
        /// two-byte length rule and the same 65535 limit.
        /// </summary>
        private void write_binary_aux_chunk_cont(impl.ETypePrefix typePrefix, byte[] p, int startOffset, uint size)
        {

            if (size < 256)
            {
                byte[] buf = new byte[2];
                buf[0] = impl.make_binary_tag_byte(typePrefix, (byte)impl.ESubcodeBinary.eSubcodeBinary_ChunkCont_8bits);
                buf[1] = (byte)size;
                impl_write(buf, 2);
            }
            else
            {
                byte[] buf = new byte[3];
                buf[0] = impl.make_binary_tag_byte(typePrefix, (byte)impl.ESubcodeBinary.eSubcodeBinary_ChunkCont_16bits);
                buf[1] = (byte)(size >> 8);
                buf[2] = (byte)size;
                impl_write(buf, 3);
            }

            impl_write(p, (uint)startOffset, size);
        }

        /// <summary>
        /// Every public write, sequence and marker method, both Get...WriteStream methods and Close
        /// call this before writing anything. It finishes a stream left open by
        /// GetBinaryWriteStream or GetStringWriteStream, writing its buffered data and, if it was
        /// chunked, its end tag, then drops the reference so it is finalized only once.
        /// </summary>
        private void FinalizePreviousElement()
        {
            if(m_activeStream != null)
            {
                m_activeStream.FinalizeImpl();
                m_activeStream = null;
            }
        }

        
        /// <summary>
        /// Write-only stream handed out by GetBinaryWriteStream. Bytes collect in an internal
        /// buffer; if Close comes before any flush the data becomes one ordinary binary element,
        /// otherwise each flush emits a first or continuation chunk and Close adds the remainder
        /// and an end tag.
        /// </summary>
        private class StreamWriterImpl : System.IO.Stream, IStreamWriterImplBase
        {
            public StreamWriterImpl(BinaryWriter writer) 
                : this(writer, 4096)
            {
            }

            public StreamWriterImpl(BinaryWriter writer, int internalBufferSize)
            {
                if (internalBufferSize <= 0)
                    throw new System.ArgumentOutOfRangeException("internalBufferSize");

                // A full buffer is sent as one chunk, whose length field is 16 bits, so the buffer
                // cannot exceed 65535 bytes.
                if (internalBufferSize > 65535)
                    throw new System.ArgumentOutOfRangeException("internalBufferSize");

                m_writer = writer;
                m_internalBufferSize = internalBufferSize;
                m_internalBuffer = new byte[internalBufferSize];
                m_internalBufferPos = 0;
                m_wroteBegin = false;
                m_bytesWritten = 0;
            }

            public override bool CanRead
            {
                get { return false; }
            }

            public override bool CanSeek
            {
                get { return false; }
            }

            public override bool CanWrite
            {
                get { return true; }
            }

            /// <summary>
            /// Called by FinalizePreviousElement; the null check makes it do nothing when the
            /// caller has already closed the stream.
            /// </summary>
            public void FinalizeImpl()
            {
                if (m_writer != null)
                {
                    Close();
                }
            }

            public override void Close()
            {
                // Stream.Dispose calls Close, so closing again, as a using block does after an
                // explicit Close or after the next write finished the stream, does nothing.
                if (m_writer == null)
                    return;

                // Never flushed: the whole content, possibly empty, goes out as one sized element.
                // Example: 10 bytes written and then closed give the 8-bit-length tag, 0A and the
                // 10 bytes.
                if (m_wroteBegin == false)
                {
                    m_writer.write_binary_aux(impl.ETypePrefix.eTypePrefix_Binary, m_internalBuffer, (uint)0, (uint)m_internalBufferPos);
                    m_wroteBegin = true;
                    m_internalBufferPos = 0;
                }
                else
                {
                    // Earlier data was chunked, so the rest becomes a continuation chunk, skipped
                    // when empty, and the end tag is always written.
                    if (m_internalBufferPos > 0)
                    {
                        m_writer.write_binary_aux_chunk_cont(impl.ETypePrefix.eTypePrefix_Binary, m_internalBuffer, 0, (uint)m_internalBufferPos);
                        m_internalBufferPos = 0;
                    }


                    m_writer.impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_Binary, (byte)impl.ESubcodeBinary.eSubcodeBinary_ChunkEnd));
                }

                // Clearing m_writer marks the stream as closed. Every member checks it, and
                // Close and FinalizeImpl use it to avoid closing twice.
                m_internalBuffer = null;
                m_writer = null;
                base.Close();
            }

            public override void Flush()
            {
                if (m_writer == null)
                    throw new ObjectDisposedException("Binary stream writer");

                // An empty buffer writes nothing, so a Flush before any Write leaves m_wroteBegin
                // false and Close can still use the unchunked form.
                if (m_internalBufferPos > 0)
                {
                    if (m_wroteBegin == false)
                    {
                        m_writer.write_binary_aux_chunk_first(impl.ETypePrefix.eTypePrefix_Binary, m_internalBuffer, 0, (uint)m_internalBufferPos);
                        m_wroteBegin = true;
                        m_internalBufferPos = 0;
                    }
                    else
                    {
                        m_writer.write_binary_aux_chunk_cont(impl.ETypePrefix.eTypePrefix_Binary, m_internalBuffer, 0, (uint)m_internalBufferPos);
                        m_internalBufferPos = 0;
                    }
                }
            }

            public override long Length
            {
                get { throw new NotSupportedException(); }
            }

            public override long Position
            {
                get
                {
                    if (m_writer == null)
                        throw new ObjectDisposedException("Binary stream writer");

                    // Reports the total bytes accepted by Write, whether flushed yet or not.
                    return m_bytesWritten;
                }
                set { throw new NotSupportedException(); }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }

            public override long Seek(long offset, System.IO.SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (m_writer == null)
                    throw new ObjectDisposedException("Binary stream writer");

                if (buffer == null)
                    throw new ArgumentNullException("buffer");

                if (offset < 0)
                    throw new ArgumentOutOfRangeException("offset");

                if (count < 0)
                    throw new ArgumentOutOfRangeException("count");

                if (offset + count > buffer.Length)
                    throw new ArgumentException();

                // The buffer is flushed only when the next byte needs room, so a write that
                // exactly fills it stays buffered. Example with a 4096-byte buffer: writing 10000
                // bytes sends a first chunk of 4096 and a continuation of 4096, and keeps 1808
                // bytes buffered for the next Write or Close.
                int wanted = count;
                while (wanted > 0)
                {
                    if (m_internalBufferPos == m_internalBufferSize)
                    {
                        Flush();
                    }

                    int allowable = System.Math.Min(wanted, m_internalBufferSize - m_internalBufferPos);

                    // Copy to the internal buffer
                    System.Array.Copy(buffer, offset, m_internalBuffer, m_internalBufferPos, allowable);

                    m_internalBufferPos += allowable;
                    offset += allowable;
                    wanted -= allowable;
                }

                m_bytesWritten += count;
            }
        
            /// <summary>
            /// Null once the stream is closed; every member checks it.
            /// </summary>
            private BinaryWriter m_writer;
            
            private byte[] m_internalBuffer;
            private int m_internalBufferPos;
            private int m_internalBufferSize;

            /// <summary>
            /// Set once the first chunk or the single element has been written; decides whether
            /// Close writes an unchunked element or a final chunk and end tag.
            /// </summary>
            private bool m_wroteBegin;
            private long m_bytesWritten;
        }

        /// <summary>
        /// TextWriter handed out by GetStringWriteStream. It buffers chars and encodes each buffer
        /// load to UTF-8 only when sending it, following the same unchunked-or-chunked rule as
        /// StreamWriterImpl but with string tags.
        /// </summary>
        private class TextWriterImpl : System.IO.TextWriter, IStreamWriterImplBase
        {
            public TextWriterImpl(BinaryWriter writer)
                : this(writer, 4096)
            {
            }

            public TextWriterImpl(BinaryWriter writer, int internalBufferSize)
            {
                if (internalBufferSize <= 3)
                    throw new System.ArgumentOutOfRangeException("internalBufferSize");

                // At 8192 chars a buffer load encodes to at most 8192 * 3 = 24576 UTF-8 bytes,
                // since no UTF-16 char takes more than three, so each load fits one 16-bit chunk
                // length.
                if (internalBufferSize > 8192)
                    throw new System.ArgumentOutOfRangeException("internalBufferSize");

                m_writer = writer;
                m_internalBufferSize = internalBufferSize;
                m_internalBuffer = new char[internalBufferSize];
                m_internalBufferPos = 0;
                m_wroteBegin = false;
            }

            public override System.Text.Encoding Encoding
            {
                get { return System.Text.Encoding.UTF8; }
            }

            /// <summary>
            /// Closes only while still open, because Close throws on a writer that is already
            /// closed.
            /// </summary>
            public void FinalizeImpl()
            {
                if (m_writer != null)
                {
                    Close();
                }
            }

            public override void Close()
            {
                // Unlike StreamWriterImpl.Close, a second Close throws ObjectDisposedException;
                // Dispose and FinalizeImpl check m_writer first to avoid it.
                if (m_writer == null)
                    throw new ObjectDisposedException("Binary stream writer");

                if (m_wroteBegin == false)
                {
                    // Never flushed: the text is encoded in one go and written as one sized string
                    // element.
                    byte[] strData = System.Text.Encoding.UTF8.GetBytes(m_internalBuffer, 0, m_internalBufferPos);
                    m_writer.write_binary_aux(impl.ETypePrefix.eTypePrefix_String, strData, (uint)0, (uint)strData.Length);
                    m_wroteBegin = true;
                    m_internalBufferPos = 0;
                }
                else
                {
                    if (m_internalBufferPos > 0)
                    {
                        byte[] strData = System.Text.Encoding.UTF8.GetBytes(m_internalBuffer, 0, m_internalBufferPos);
                        m_writer.write_binary_aux_chunk_cont(impl.ETypePrefix.eTypePrefix_String, strData, 0, (uint)strData.Length);
                        m_internalBufferPos = 0;
                    }
                    
                    // Write null terminator
                    m_writer.impl_write_byte(impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_String, (byte)impl.ESubcodeBinary.eSubcodeBinary_ChunkEnd));
                }

                m_internalBuffer = null;
                m_writer = null;
                base.Close();
            }

            /// <summary>
            /// TextWriter.Close calls Dispose(true), so base.Close in Close comes back here after
            /// m_writer is cleared; the null check stops that from closing again, and it also keeps
            /// a using block after an explicit Close from throwing.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (m_writer != null)
                {
                    Close();
                }
                
                base.Dispose(disposing);
            }

            public override void Flush()
            {
                if (m_writer == null)
                    throw new ObjectDisposedException("Binary stream writer");

                if (m_internalBufferPos > 0)
                {
                    if (m_wroteBegin == false)
                    {
                        byte[] strData = System.Text.Encoding.UTF8.GetBytes(m_internalBuffer, 0, m_internalBufferPos);
                        m_writer.write_binary_aux_chunk_first(impl.ETypePrefix.eTypePrefix_String, strData, 0, (uint)strData.Length);
                        m_wroteBegin = true;
                        m_internalBufferPos = 0;
                    }
                    else
                    {
                        byte[] strData = System.Text.Encoding.UTF8.GetBytes(m_internalBuffer, 0, m_internalBufferPos);
                        m_writer.write_binary_aux_chunk_cont(impl.ETypePrefix.eTypePrefix_String, strData, 0, (uint)strData.Length);
                        m_internalBufferPos = 0;
                    }
                }

                base.Flush();
            }

            public override void Write(char value)
            {
                // Single chars go through the array overload so they share its buffering and
                // surrogate handling.
                char[] buf = new char[1];
                buf[0] = value;
                this.Write(buf, 0, 1);
            }

            public override void Write(char[] buffer, int index, int count)
            {
                if (m_writer == null)
                    throw new ObjectDisposedException("Binary stream writer");

                if (buffer == null)
                    throw new ArgumentNullException("buffer");

                if (index < 0)
                    throw new ArgumentOutOfRangeException("index");

                if (count < 0)
                    throw new ArgumentOutOfRangeException("count");

                if (index + count > buffer.Length)
                    throw new ArgumentException();

                int wanted = count;
                while (wanted > 0)
                {
                    if (m_internalBufferPos == m_internalBufferSize)
                    {
                        // FlushCheckSurrogatePair rather than Flush, so a pair split at the buffer
                        // boundary is sent whole in the next load.
                        FlushCheckSurrogatePair();
                    }

                    int allowable = System.Math.Min(wanted, m_internalBufferSize - m_internalBufferPos);

                    // Copy to the internal buffer
                    System.Array.Copy(buffer, index, m_internalBuffer, m_internalBufferPos, allowable);
                    

                    m_internalBufferPos += allowable;
                    index += allowable;
                    wanted -= allowable;
                }
            }

            /// <summary>
            /// If the buffer ends in a high surrogate, that char is held back, the rest is flushed,
            /// and the surrogate becomes the first char of the emptied buffer. Without this the two
            /// halves would be encoded in separate GetBytes calls, each as a lone surrogate.
            /// Example: a 4-char buffer holding a, b, c and a high surrogate flushes a, b, c and
            /// keeps the surrogate at index 0 with position 1.
            /// </summary>
            private void FlushCheckSurrogatePair()
            {
                // Check for surrogate pairs and push them to the next buffer cycle
                if (m_internalBufferPos > 0
                    && Char.IsHighSurrogate(m_internalBuffer[m_internalBufferPos - 1]))
                {
                    char lastChar = m_internalBuffer[m_internalBufferPos - 1];
                    --m_internalBufferPos;
                    Flush();
                    m_internalBuffer[0] = lastChar;
                    ++m_internalBufferPos;
                    return;
                }
                else
                {
                    Flush();
                }
            }
            
            private BinaryWriter m_writer;
            
            private char[] m_internalBuffer;
            private int m_internalBufferPos;
            private int m_internalBufferSize;
            private bool m_wroteBegin;
        }

        /// <summary>
        /// Per-sequence state: the count hint, with 0 meaning none, and the number of separators
        /// written so far; m_separators + 1 is the element count the checks compare with
        /// m_countHint.
        /// </summary>
        private class SequenceStackItem
        {
            public SequenceStackItem()
            {
                m_countHint = 0;
                m_separators = 0;
            }

            public SequenceStackItem(int countHint)
            {
                m_countHint = countHint;
                m_separators = 0;
            }

            public int m_countHint;
            public uint  m_separators;
        }

        /// <summary>
        /// The innermost open sequence is on top; WriteSequenceEnd pops it.
        /// </summary>
        private Stack<SequenceStackItem> m_sequencesStack;
        /// <summary>
        /// Markers started and not yet ended.
        /// </summary>
        private uint m_openMarkerCount;

        /// <summary>
        /// Lets FinalizePreviousElement finish either kind of write stream without knowing which
        /// one it holds.
        /// </summary>
        private interface IStreamWriterImplBase
        {
            void FinalizeImpl();
        }
        /// <summary>
        /// The stream from the latest GetBinaryWriteStream or GetStringWriteStream call, or null;
        /// at most one is open at a time, because the next element finalizes it.
        /// </summary>
        private IStreamWriterImplBase m_activeStream;
  }
}

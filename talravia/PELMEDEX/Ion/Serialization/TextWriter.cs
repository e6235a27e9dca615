/*
 * Serializes values into a compact text format where each value starts with a one-character tag,
 * such as 'Z' for null, 'Y'/'N' for booleans, 'T' for dates and '[' for base64 blobs, with '{' '}'
 * markers and '(' ',' ')' sequences giving structure. Every public write first calls
 * FinalizePreviousElement, so a stream from GetBinaryWriteStream or GetStringWriteStream is
 * closed, with its closing bracket or quote, once the next value is written. A stack of StackItem
 * entries tracks open markers and sequences to check nesting and count hints. All output passes
 * through write_char and write_chars, which count the column, wrap at LineWidth and keep raw
 * spaces off a line's edges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PELMEDEX.Ion.Serialization
{
    public class TextWriter : Writer
    {
        /// <summary>
        /// Sentinel for an unbounded relative time; WriteRelativeTimeNs writes it as a bare 'P'.
        /// </summary>
        private const long OBLETIX_DATETIME_INFINITE = Int64.MaxValue;

        /// <summary>
        /// Every character this class emits goes here, not to the MemoryStream handed to the base
        /// constructor.
        /// </summary>
        private System.IO.TextWriter m_textOutput;
        /// <summary>
        /// Holds open markers and sequences with the innermost on top; Close throws while it is
        /// non-empty.
        /// </summary>
        private Stack<StackItem> m_stack;
        private Options m_options;
        /// <summary>
        /// The blob or text stream most recently handed out and not yet finalized, or null.
        /// FinalizePreviousElement closes it before any other value is written.
        /// </summary>
        private IStreamWriterImplBase m_activeStream;
        /// <summary>
        /// Number of characters on the current output line, reset to 0 by write_newline. It starts
        /// at 0 even if the output already holds text.
        /// </summary>
        private uint m_curLinePos;



        /// <summary>
        /// The defaults are all off: no ASCII restriction, LineWidth 0 meaning no wrapping, and
        /// spaces written raw except at the start of a line.
        /// </summary>
        public struct Options
        {
            /// <summary>
            /// When set, every character above '~' is written as one ~xx escape per UTF-8 byte.
            /// </summary>
            public bool AsciiOnly { get; set; }
            public uint LineWidth { get; set; }
            /// <summary>
            /// When set, the space joins the escaped characters and is written as ~20.
            /// </summary>
            public bool EscapeSpaces { get; set; }
        };


        public TextWriter(System.IO.TextWriter output)
            : this(output, new Options())
        {
        }

        /// <summary>
        /// A null output is rejected here, so the write helpers never check m_textOutput
        /// themselves.
        /// </summary>
        public TextWriter(System.IO.TextWriter output, Options options)
            : base(new System.IO.MemoryStream())
        {
            if (output == null)
                throw new ArgumentNullException("output");

            m_options = options;
            m_textOutput = output;
            m_stack = new Stack<StackItem>();
        }

        /// <summary>
        /// The StringBuilder overloads wrap the builder in a StringWriter, so output is appended to
        /// it.
        /// </summary>
        public TextWriter(StringBuilder output)
            : this(new StringWriter(output))
        {
        }

        public TextWriter(StringBuilder output, Options options)
            : this(new StringWriter(output), options)
        {
        }

        /// <summary>
        /// Calls Flush and then drops the output reference. After that, Close no longer closes the
        /// output.
        /// </summary>
        public override void Dispose()
        {
            Flush();
            m_textOutput = null;
            base.Dispose();
        }

        public override void Close()
        {
            // An open blob or text stream is finalized first, so its closing character reaches the
            // output before the output is closed.
            FinalizePreviousElement();
            // The stack holds markers as well as sequences, so any unclosed marker also makes
            // Close throw.
            if (m_stack.Count > 0)
                throw new SequenceNestingException("Attempt to close writer that has open sequences");

            if (m_textOutput != null)
                m_textOutput.Close();

            base.Close();
        }


        //-------------------------------------------------
        //  ISerializeWriter interface
        //-------------------------------------------------
        public override void WriteMarkerStart()
        {
            FinalizePreviousElement();
            m_stack.Push(new StackItem(StackItem.EType.eType_Marker));
            write_char('{');
        }

        public override void WriteMarkerEnd()
        {
            // Only the innermost open item may be closed. A marker therefore cannot end while a
            // sequence opened inside it is still open.
            if (m_stack.Count == 0 ||
                m_stack.Peek().m_type != StackItem.EType.eType_Marker)
                throw new MarkerNestingException("Attempt to close marker and no marker is open or on top of stack");

            FinalizePreviousElement();
            m_stack.Pop();
            write_char('}');
        }

        public override void WriteNull()
        {
            FinalizePreviousElement();
            write_char('Z');
        }

        public override void Write(bool value)
        {
            FinalizePreviousElement();
            if (value)
                write_char('Y');
            else
                write_char('N');
        }

        public override void WriteIntBigEndian(byte[] p, int size)
        {
            FinalizePreviousElement();

            // Count the number of leading 0x00 bytes, as those can be dropped
            // starting with a negative number, equally for leading 0xff bytes
            int trim_bytes = size;
            int trim_offset = 0;
            // This is the sign-extension byte of the first byte: 0x00 for a non-negative value and
            // 0xff for a negative one. Bytes equal to it carry no information.
            byte leading_byte = (byte)((((sbyte)p[trim_offset]) >> 7) & 0xff);
            // Trimming stops at the first byte that differs from the sign byte. If that byte's top
            // bit disagrees with the sign, one sign byte is put back so the sign survives: 00 00
            // 80 trims to 00 80 (128), and ff ff 7f trims to ff 7f (-129). A step back only
            // follows a skip, so trim_offset never goes below 0.
            while (trim_bytes > 0)
            {
                if (p[trim_offset] == leading_byte)
                {
                    trim_offset++;
                    trim_bytes--;
                    continue;
                }

                if (((p[trim_offset] ^ leading_byte) & 0x80) == 0)
                {
                    break;
                }

                trim_offset--;
                ++trim_bytes;
                break;
            }


            // Turn into a .NET integer type and emit accordingly
            if (trim_bytes <= 3)
            {
                // Fits into int32 in native .NET width

                if (trim_bytes == 0)
                {
                    // Special case that some .NET implementations still complain about...
                    if (leading_byte == 0x00)
                        write_char('+');
                    else
                        write_chars("-1");
                    return;
                }

                // Pad up to int32 in big-endian byte order
                var normalized_byte_array = new byte[4];
                if (trim_bytes < 4)
                {
                    for (int i = 0; i < (4 - trim_bytes); ++i)
                        normalized_byte_array[i] = leading_byte;
                }
                if (trim_bytes > 0)
                    System.Array.Copy(p, trim_offset, normalized_byte_array, 4 - trim_bytes, trim_bytes);


                // Convert to host byte order and value
                intrinsics.from_big_endian(normalized_byte_array);
                int native_val = System.BitConverter.ToInt32(normalized_byte_array, 0);


                if (native_val >= 0)
                    write_char('+');
                write_chars(native_val.ToString());
            }
            else if (trim_bytes <= 8)
            {
                // Fits into native int64 in .NET

                // Pad up to int64 in big-endian byte order
                var normalized_byte_array = new byte[] { leading_byte, leading_byte, leading_byte, leading_byte,
                             leading_byte, leading_byte, leading_byte, leading_byte};
                System.Array.Copy(p, trim_offset, normalized_byte_array, 8 - trim_bytes, trim_bytes);


                // Convert to host byte order and value
                intrinsics.from_big_endian(normalized_byte_array);
                Int64 native_val = System.BitConverter.ToInt64(normalized_byte_array, 0);


                string str = native_val.ToString("x");
                if (native_val < 0)
                {
                    // Remove leading 'f's
                    while (str.Length > 1)
                    {
                        if (str[0] != 'f' || str[1] < '8')
                            break;
                        str = str.Substring(1);
                    }
                }
                else
                {
                    // make sure we had a leading 0 to prevent it being interpreted as negative
                    if (str.Length > 0 && str[0] >= '8')
                        str = "0" + str;
                }

                write_char('I');
                write_chars(str);
            }
            else
            {
                // More than eight significant bytes cannot be held in an Int64.
                throw new ArgumentOutOfRangeException("p");
            }


        }


        public override void WriteUIntBigEndian(byte[] p, int size)
        {
            FinalizePreviousElement();


            // Count the number of leading 0x00 bytes, as those can be dropped
            int trim_bytes = size;
            int trim_offset = 0;
            // Only zero bytes are dropped, because unsigned values need no sign byte.
            while (trim_bytes > 0)
            {
                if (p[trim_offset] != 0x00)
                    break;

                trim_offset++;
                trim_bytes--;
            }


            // Turn into a .NET integer type and emit accordingly
            if (trim_bytes == 0)
            {
                // Special case that some .NET implementations still complain about...
                write_char('U');
            }
            else if (trim_bytes <= 3)
            {
                // Fits into uint32 in native .NET width

                // Pad up to int32 in big-endian byte order
                var normalized_byte_array = new byte[4];
                if (trim_bytes > 0)
                    System.Array.Copy(p, trim_offset, normalized_byte_array, 4 - trim_bytes, trim_bytes);


                // Convert to host byte order and value
                intrinsics.from_big_endian(normalized_byte_array);
                UInt32 native_val = System.BitConverter.ToUInt32(normalized_byte_array, 0);

                write_char('U');
                write_chars(native_val.ToString());
            }
            else if (trim_bytes <= 8)
            {
                // Fits into native int64 in .NET

                // Pad up to int64 in big-endian byte order
                var normalized_byte_array = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                System.Array.Copy(p, trim_offset, normalized_byte_array, 8 - trim_bytes, trim_bytes);


                // Convert to host byte order and value
                intrinsics.from_big_endian(normalized_byte_array);
                UInt64 native_val = System.BitConverter.ToUInt64(normalized_byte_array, 0);


                string str = native_val.ToString("x");

                write_char('X');
                write_chars(str);
            }
            else
            {
                throw new ArgumentOutOfRangeException("p");
            }
        }


        /// <summary>
        /// Writes the IEEE bit pattern as 16 hex digits with trailing zeros dropped, so 1.0
        /// (0x3ff0000000000000) becomes "R3ff" and +0.0 becomes a bare 'R'. Leading zeros are
        /// kept, so the smallest denormal is "R0000000000000001".
        /// </summary>
        public override void Write(double value)
        {
            FinalizePreviousElement();


            // Get binary data to work on
            var byteArray = System.BitConverter.GetBytes(value);
            if (!System.BitConverter.IsLittleEndian)
                intrinsics.to_big_endian(byteArray);


            // Convert binary data to a value and trim away unneeded chars
            ulong val = System.BitConverter.ToUInt64(byteArray, 0);
            string byteString = val.ToString("x16").TrimEnd('0');

            write_char('R');
            if (!string.IsNullOrEmpty(byteString))
                write_chars(byteString);
        }



        public override void Write(string data)
        {
            FinalizePreviousElement();


            // A null string is written exactly like an empty one, as a bare 'S', so the two cannot
            // be told apart in the output.
            if (data == null)
                render_string("");
            else
                render_string(data);
        }

        public override void Write(DateTime value)
        {
            FinalizePreviousElement();


            // DateTime.MaxValue is written as a bare 'T' with no digits.
            if (value == DateTime.MaxValue)
            {
                write_char('T');
                return;
            }


            int year = value.Year;
            int month = value.Month;
            int day = value.Day;
            int hour = value.Hour;
            int minute = value.Minute;
            int second = value.Second;
            // Only whole milliseconds reach the output, scaled to microseconds, so ticks below one
            // millisecond are dropped.
            int microSecond = value.Millisecond * 1000;
            string timeStr = string.Format("T{0:D4}{1:D2}{2:D2}", year, month, day);
            // Each time unit is appended only if it or any smaller unit is nonzero, and the
            // fraction loses its trailing zeros. So 03:00:00.250 appends "030000.25" after the
            // date, while midnight appends nothing.
            if (hour != 0 || minute != 0 || second != 0 || microSecond != 0)
                timeStr += hour.ToString("D2");
            if (minute != 0 || second != 0 || microSecond != 0)
                timeStr += minute.ToString("D2");
            if (second != 0 || microSecond != 0)
                timeStr += second.ToString("D2");
            if (microSecond != 0)
                timeStr += "." + microSecond.ToString("D6").TrimEnd('0');


            write_chars(timeStr);
        }



        public override void WriteRelativeTimeNs(Int64 ns)
        {
            FinalizePreviousElement();


            // Special infinite-value case
            if (ns == OBLETIX_DATETIME_INFINITE)
            {
                write_char('P');
                return;
            }

            // Special zero-value case
            if (ns == 0)
            {
                write_chars("P0");
                return;
            }


            // Determine sign offset
            bool isNegative = false;
            // The sign is carried by the tag, 'Q' for negative and 'P' otherwise, so only the
            // magnitude is formatted.
            if (ns < 0)
            {
                isNegative = true;
                ns = -ns;
            }


            // Output the value, including a period
            string str = ns.ToString();
            // Padding to at least nine digits lets the period go nine places from the right,
            // turning nanoseconds into seconds. For example, 1500000000 becomes "1.500000000" and
            // 1 becomes ".000000001".
            if (str.Length < 9)
                str = str.PadLeft(9, '0');
            str = str.Substring(0, str.Length - 9) + "." + str.Substring(str.Length - 9);


            // Trim out any trailing zeros after the period, or leading up to the period
            int lastChar = str.LastIndexOfAny(new char[] { '1', '2', '3', '4', '5', '6', '7', '8', '9', '.' });
            if (str[lastChar] != '.')
                lastChar++;
            str = str.Substring(0, lastChar);


            // Write to the output
            if (isNegative)
                write_char('Q');
            else
                write_char('P');
            write_chars(str);
        }

        public override void Write(Guid value)
        {
            FinalizePreviousElement();
            // Guid.Empty is written as a bare 'K'. Any other GUID follows the tag as 32 lowercase
            // hex digits without hyphens.
            write_char('K');


            if (value.CompareTo(Guid.Empty) != 0)
            {
                var bytes = value.ToString("N");
                write_chars(bytes);
            }
        }

        public override void Write(TextReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");


            FinalizePreviousElement();


            var buffer = new char[2048];


            // Read once
            int charsRead = reader.ReadBlock(buffer, 0, 2048);


            // An empty reader produces 'S', the same as an empty string.
            if (charsRead == 0)
            {
                // Special case for empty stream
                write_char('S');
            }
            else
            {
                write_char('"');

                // Write the data we already received
                render_string_data(buffer, 0, charsRead);


                // Keep reading until we receive a block less then the entire buffer
                while (charsRead == 2048)
                {
                    // ReadBlock returns a full buffer unless the reader has ended, so the first
                    // short block ends the loop. Input of exactly 2048 characters costs one extra
                    // read that returns 0 and writes nothing.
                    charsRead = reader.ReadBlock(buffer, 0, 2048);

                    // Write the data now
                    render_string_data(buffer, 0, charsRead);
                }


                write_char('"');
            }
        }

        public override void Write(System.IO.Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");
            if (!stream.CanRead)
                throw new ArgumentException("stream");


            FinalizePreviousElement();
            write_char('[');


            // 2049 is a multiple of 3, so every full chunk encodes to base64 without '=' padding
            // and consecutive chunks join into one continuous base64 text. Only the last, short
            // chunk can end unevenly, and render_base64 strips its padding.
            const int internalBufferSize = 2049;
            var buffer = new byte[internalBufferSize];
            int read;
            do
            {
                // Read one buffer worth of data
                read = Utils.ReadBlock(stream, buffer, 0, internalBufferSize);

                // Write one buffer worth of data
                render_base64(buffer, 0, read);

            } while (read == internalBufferSize);


            write_char(']');
        }

        public override void Write(byte[] p, int startIndex, int size)
        {
            // startIndex may equal p.Length when size is 0, which writes an empty "[]".
            if (startIndex < 0 || startIndex > p.Length)
                throw new ArgumentOutOfRangeException("startIndex");
            if (size < 0 || (startIndex + size) > p.Length)
                throw new ArgumentOutOfRangeException("size");


            FinalizePreviousElement();
            write_char('[');
            render_base64(p, startIndex, size);
            write_char(']');
        }



        public override void WriteSequenceStart()
        {
            FinalizePreviousElement();
            write_char('(');
            m_stack.Push(new StackItem(StackItem.EType.eType_Sequence));
        }

        public override void WriteSequenceStart(int countHint)
        {
            if (countHint < 0)
                throw new ArgumentOutOfRangeException("countHint", "countHint cannot be negative");


            FinalizePreviousElement();


            // The hint is written after '(' only for 1 through 9,999,999, as in "(3". Larger hints
            // are still enforced by the separator checks but do not appear in the output.
            if (countHint > 0 && countHint < 10000000)
                write_chars("(" + countHint.ToString());
            else
                write_char('(');


            m_stack.Push(new StackItem(StackItem.EType.eType_Sequence, countHint));
        }

        public override void WriteSequenceSeparator()
        {
            FinalizePreviousElement();


            if (m_stack.Count == 0 ||
                m_stack.Peek().m_type != StackItem.EType.eType_Sequence)
                throw new SequenceNestingException("Attempt to add sequence separator and no sequence is open at top of stack");

            var item = m_stack.Peek();
            // A hint of n allows at most n-1 separators, so a hint of 3 permits two commas. A hint
            // of 0 disables the check.
            if (item.m_countHint != 0 &&
                item.m_separators >= (item.m_countHint - 1))
                throw new SequenceElementCountException("Attempt to add more sequence elements than the count hint indicated.");


            item.m_separators++;
            write_char(',');
        }

        public override void WriteSequenceEnd()
        {
            FinalizePreviousElement();


            if (m_stack.Count == 0 ||
                m_stack.Peek().m_type != StackItem.EType.eType_Sequence)
                throw new SequenceNestingException("Attempt to close sequence and no sequence is open or on top of stack");

            StackItem item = m_stack.Pop();
            // Closing requires exactly n-1 separators, so a hinted sequence with too few elements
            // also fails here.
            if (item.m_countHint != 0 &&
                item.m_separators != (item.m_countHint - 1))
                throw new SequenceElementCountException("Number of elements added to sequence does not match count hint.");


            write_char(')');
        }



        /// <summary>
        /// The returned stream writes '[' at once. It must be fully written before any other call
        /// on this writer, because the next call closes it and writes ']'.
        /// </summary>
        public override System.IO.Stream GetBinaryWriteStream(int internalBufferSize)
        {
            FinalizePreviousElement();


            var stream = new BinaryWriterImpl(this, internalBufferSize);
            m_activeStream = stream;
            return stream;
        }

        public override System.IO.TextWriter GetStringWriteStream(int internalBufferSize)
        {
            FinalizePreviousElement();


            // This has the same lifetime as the binary stream, but text is escaped immediately and
            // wrapped in quotes. An empty text stream therefore yields "" rather than 'S'.
            var tw = new TextWriterImpl(this, internalBufferSize);
            m_activeStream = tw;
            return tw;
        }


        private void render_base64(byte[] data, int startOffset, int size)
        {
            // Padding '=' is removed; callers that emit one value in several chunks keep every
            // chunk but the last a multiple of three bytes, so no padding would arise mid-value.
            string base64Str = Convert.ToBase64String(data, startOffset, size, Base64FormattingOptions.None).TrimEnd('=');
            write_chars(base64Str);
        }

        private void render_string(string str)
        {
            // The empty string is written as 'S' instead of a pair of quotes.
            if (str.Length == 0)
            {
                // Special case for empty string
                write_char('S');
                return;
            }


            write_char('"');


            render_string_data(str);


            write_char('"');
        }

        private void render_string_data(string str)
        {
            render_string_data(str.ToCharArray(), 0, str.Length);
        }

        /// <summary>
        /// Lowercase hex digits used for the ~xx escapes.
        /// </summary>
        private static readonly char[] sg_hexChars = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'a', 'b', 'c', 'd', 'e', 'f' };
        private void render_string_data(char[] data, int startOffset, int dataSize)
        {
            // With EscapeSpaces the threshold rises from ' ' to '!', so the space itself falls
            // below it and gets escaped.
            char lowSpace;
            if (this.m_options.EscapeSpaces)
                lowSpace = '!';
            else
                lowSpace = ' ';


            int dataRemaining = dataSize;
            int inputOffset = startOffset;
            int prevSegmentOffset = startOffset;
            int endOffset = startOffset + dataRemaining;
            // Unescaped characters build up as a run starting at prevSegmentOffset. The run is
            // written in one write_chars call when an escape or the end of the data is reached.
            if (m_options.AsciiOnly)
            {
                while (inputOffset != endOffset)
                {
                    char ch = data[inputOffset];
                    // Control characters, '"', the escape character '~' and, in this branch,
                    // everything above '~' become one ~xx per UTF-8 byte, so 'é' (U+00E9) becomes
                    // "~c3~a9".
                    if (ch < lowSpace || ch == '"' || ch == '~' || ch > '~')
                    {
                        if (prevSegmentOffset != inputOffset)
                            write_chars(data, prevSegmentOffset, inputOffset - prevSegmentOffset);

                        var utf8Bytes = System.Text.Encoding.UTF8.GetBytes(new char[] { ch });
                        for (int i = 0; i < utf8Bytes.Length; ++i)
                        {
                            write_char('~');
                            write_char(sg_hexChars[utf8Bytes[i] >> 4]);
                            write_char(sg_hexChars[utf8Bytes[i] & 0x0f]);
                        }

                        prevSegmentOffset = ++inputOffset;
                    }
                    else
                    {
                        ++inputOffset;
                    }
                }
            }
            else
            {
                while (inputOffset != endOffset)
                {
                    char ch = data[inputOffset];
                    // Without AsciiOnly, only 0x7f is escaped above '~'. Every escaped character
                    // is below 0x80, so two hex digits always suffice; for example '"' becomes
                    // "~22".
                    if (ch < lowSpace || ch == '"' || ch == '~' || ch == 0x7f)
                    {
                        if (prevSegmentOffset != inputOffset)
                            write_chars(data, prevSegmentOffset, inputOffset - prevSegmentOffset);

                        write_char('~');
                        write_char(sg_hexChars[ch >> 4]);
                        write_char(sg_hexChars[ch & 0x0f]);

                        prevSegmentOffset = ++inputOffset;
                    }
                    else
                    {
                        ++inputOffset;
                    }
                }
            }


            // Writes the run left over after the last escape.
            if (prevSegmentOffset != inputOffset)
                write_chars(data, prevSegmentOffset, inputOffset - prevSegmentOffset);
        }

        /// <summary>
        /// Clearing m_activeStream ensures each handed-out stream is finalized only once.
        /// </summary>
        private void FinalizePreviousElement()
        {
            if (m_activeStream != null)
            {
                m_activeStream.FinalizeImpl();
                m_activeStream = null;
            }
        }




        /// <summary>
        /// Represents one open marker or sequence. An m_countHint of 0 means no count was given,
        /// and m_separators counts the commas written so far.
        /// </summary>
        private class StackItem
        {
            public enum EType
            {
                eType_Unknown,
                eType_Sequence,
                eType_Marker
            };
            public EType m_type;

            public int m_countHint;
            public uint m_separators;

            public StackItem()
            {
                m_type = EType.eType_Unknown;
                m_countHint = 0;
                m_separators = 0;
            }

            public StackItem(EType type)
            {
                m_type = type;
                m_countHint = 0;
                m_separators = 0;
            }

            public StackItem(EType type, int countHint)
            {
                m_type = type;
                m_countHint = countHint;
                m_separators = 0;
            }
        };

        /// <summary>
        /// Lets FinalizePreviousElement close either kind of handed-out stream without knowing its
        /// type.
        /// </summary>
        private interface IStreamWriterImplBase
        {
            void FinalizeImpl();
        }



        /// <summary>
        /// Buffers bytes and passes them to render_base64 in multiples of three. It writes '[' on
        /// construction and the remaining bytes plus ']' on Close.
        /// </summary>
        private class BinaryWriterImpl : System.IO.Stream, IStreamWriterImplBase
        {
            private TextWriter m_writer;
            private byte[] m_internalBuffer;
            private int m_internalBufferPos;
            private int m_internalBufferSize;
            private long m_bytesWritten;



            public BinaryWriterImpl(TextWriter writer)
                : this(writer, 4097)
            {
            }

            public BinaryWriterImpl(TextWriter writer, int internalBufferSize)
            {
                // The requested size must be between 1 and 65535 before rounding.
                if (internalBufferSize <= 0)
                    throw new ArgumentOutOfRangeException("internalBufferSize");
                if (internalBufferSize > 65535)
                    throw new ArgumentOutOfRangeException("internalBufferSize");


                // We must align the buffer size on 3-byte boundaries
                // to ensure clean base64 encoding without being forced
                // to use padding
                if ((internalBufferSize % 3) != 0)
                    internalBufferSize = (internalBufferSize / 3 + 1) * 3;

                // The rounded size is kept, so the default 4097 becomes 4098 and 100 becomes 102,
                // and a full buffer always encodes without padding.
                m_writer = writer;
                m_internalBufferSize = internalBufferSize;
                m_internalBuffer = new byte[internalBufferSize];
                m_internalBufferPos = 0;
                m_bytesWritten = 0;

                m_writer.write_char('[');
            }


            //-------------------------------------------------
            //	IStreamWriterImplBase interface
            //-------------------------------------------------
            public void FinalizeImpl()
            {
                // A stream the caller already closed has a null m_writer, so finalizing it again
                // does nothing.
                if (m_writer != null)
                    Close();
            }



            //-------------------------------------------------
            //	For derived stream
            //-------------------------------------------------
            // Can't read for write-only streams
            public override bool CanRead
            {
                get
                {
                    return false;
                }
            }

            // Can't seek
            public override bool CanSeek
            {
                get
                {
                    return false;
                }
            }

            // Can write
            public override bool CanWrite
            {
                get
                {
                    return true;
                }
            }



            //-------------------------------------------------
            //	For System.IO.Stream
            //-------------------------------------------------

            // Finalizes the blob written in text format
            public override void Close()
            {
                if (m_writer == null)
                    throw new ObjectDisposedException("Text stream writer");


                // The leftover bytes need not be a multiple of three, and render_base64 drops the
                // padding of this final piece.
                if (m_internalBufferPos > 0)
                    m_writer.render_base64(m_internalBuffer, 0, m_internalBufferPos);

                m_writer.write_char(']');
                // Nulling m_writer marks the stream as closed, so a later Write, Flush, Position
                // read or second Close throws ObjectDisposedException.
                m_internalBuffer = null;
                m_writer = null;
                base.Close();
            }

            public override void Flush()
            {
                if (m_writer == null)
                    throw new ObjectDisposedException("Binary stream writer");


                // Only a buffer holding a multiple of three bytes is emitted, so an explicit Flush
                // never puts padding mid-value. Otherwise the bytes wait for a later flush or for
                // Close.
                if (m_internalBufferPos > 0 &&
                    (m_internalBufferPos % 3) == 0)
                {
                    m_writer.render_base64(m_internalBuffer, 0, m_internalBufferPos);
                    m_internalBufferPos = 0;
                }
            }



            public override Int64 Length
            {
                get
                {
                    throw new NotSupportedException();
                }
            }

            public override Int64 Position
            {
                get
                {
                    if (m_writer == null)
                        throw new ObjectDisposedException("Text stream writer");


                    // Counts every byte accepted by Write, whether or not it has been emitted yet.
                    return m_bytesWritten;
                }
                set
                {
                    throw new NotSupportedException();
                }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }


            public override Int64 Seek(Int64 offset, System.IO.SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(Int64 value)
            {
                throw new NotSupportedException();
            }

            // Writes the next block of data
            public override void Write(byte[] buffer, int offset, int count)
            {
                if (m_writer == null)
                    throw new ObjectDisposedException("Text stream writer");
                if (buffer == null)
                    throw new ArgumentNullException("buffer");
                if (offset < 0)
                    throw new ArgumentOutOfRangeException("offset");
                if (count < 0)
                    throw new ArgumentOutOfRangeException("count");
                if (offset + count > buffer.Length)
                    throw new ArgumentException();


                int remaining = count;
                // Data is copied in pieces that fit the buffer, and a full buffer is flushed
                // first; because its size is a multiple of three, that flush always empties it.
                // With size 6, 2 bytes buffered and 10 written, the loop copies 4, flushes 6, then
                // copies 6.
                while (remaining > 0)
                {
                    if (m_internalBufferPos == m_internalBufferSize)
                        Flush();

                    int copySize = Math.Min(remaining, m_internalBufferSize - m_internalBufferPos);
                    System.Array.Copy(buffer, offset, m_internalBuffer, m_internalBufferPos, copySize);
                    m_internalBufferPos += copySize;
                    offset += copySize;
                    remaining -= copySize;
                }
                m_bytesWritten += count;
            }
        };

        /// <summary>
        /// A text stream that writes '"' on construction, escapes each write straight into the
        /// parent writer without buffering, and writes the closing '"' on Close.
        /// </summary>
        private class TextWriterImpl : System.IO.TextWriter, IStreamWriterImplBase
        {
            TextWriter m_writer;



            public TextWriterImpl(TextWriter writer)
                : this(writer, 4096)
            {
            }

            public TextWriterImpl(TextWriter writer, int internalBufferSize)
            {
                // Must have space for at least the escape sequence plus something
                if (internalBufferSize <= 3)
                    throw new ArgumentOutOfRangeException("internalBufferSize");
                if (internalBufferSize > 8192)
                    throw new ArgumentOutOfRangeException("internalBufferSize");


                // internalBufferSize is only range-checked to 4 through 8192; no buffer is
                // allocated.
                m_writer = writer;


                m_writer.write_char('"');
            }



            //-------------------------------------------------
            //	IStreamWriterImplBase interface
            //-------------------------------------------------
            public void FinalizeImpl()
            {
                if (m_writer != null)
                    Close();
            }



            //-------------------------------------------------
            //	For System.IO.TextWriter
            //-------------------------------------------------



            public override System.Text.Encoding Encoding
            {
                get
                {
                    return System.Text.Encoding.Unicode;
                }
            }

            public override void Close()
            {
                if (m_writer == null)
                    throw new ObjectDisposedException("Text stream writer");


                m_writer.write_char('"');

                m_writer = null;
                base.Close();
            }

            /// <summary>
            /// Disposing a stream that is still open runs Close, so the closing quote is still
            /// written.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (m_writer != null)
                {
                    try
                    {
                        Close();
                    }
                    catch (Exception)
                    {
                        // Ignore exceptions during finalize
                    }
                }


                base.Dispose(disposing);
            }

            public override void Flush()
            {
                if (m_writer == null)
                    throw new ObjectDisposedException("Text stream writer");
                base.Flush();
            }



            // Writes the next block of data
            public override void Write(char value)
            {
                // Single characters go through the array overload, so they get the same checks and
                // escaping.
                Write(new char[] { value }, 0, 1);
            }

            public override void Write(char[] buffer, int index, int count)
            {
                if (m_writer == null)
                    throw new ObjectDisposedException("Text stream writer");
                if (buffer == null)
                    throw new ArgumentNullException("buffer");
                if (index < 0)
                    throw new ArgumentOutOfRangeException("index");
                if (count < 0)
                    throw new ArgumentOutOfRangeException("count");
                if (index + count > buffer.Length)
                    throw new ArgumentException();


                m_writer.render_string_data(buffer, index, count);
            }
        };



        /// <summary>
        /// Writes one character while tracking the column. A space at column 0 becomes "~20", and
        /// at the last column of a wrapping line it becomes '~', a line break and then "20", so raw
        /// spaces stay off both edges of a line.
        /// </summary>
        private void write_char(char ch)
        {
            if (m_curLinePos == 0)
            {
                if (ch == ' ')
                {
                    // Escape spaces at the beginning of the line
                    m_textOutput.Write("~20");
                    m_curLinePos = 3;
                }
                else
                {
                    m_textOutput.Write(ch);
                    m_curLinePos++;
                }
            }
            else if (m_options.LineWidth != 0 &&
                    m_curLinePos == (m_options.LineWidth - 1))
            {
                // Line is about to wrap around

                if (ch == ' ')
                {
                    // Split our long escape over multiple lines
                    m_textOutput.Write('~');
                    write_newline();
                    m_textOutput.Write("20");
                    m_curLinePos = 2;
                }
                else
                {
                    // No need to handle an escape sequence
                    // just write the first char
                    m_textOutput.Write(ch);
                    // The character fills the last column, and write_newline resets the column to
                    // 0.
                    write_newline();
                }
            }
            else
            {
                m_textOutput.Write(ch);
                m_curLinePos++;
            }
        }


        private void write_chars(string str)
        {
            // A null string writes nothing.
            if (str == null)
                return;
            write_chars(str.ToCharArray(), 0, str.Length);
        }
        private void write_chars(string str, int pos, int size)
        {
            write_chars(str.ToCharArray(), pos, size);
        }
        private void write_chars(char[] data, int pos, int size)
        {
            if (data == null)
                return;
            if (pos >= data.Length)
                return;
            if (size > (data.Length + pos))
                return;


            // A LineWidth of 0 means no wrapping: the column limit is then close to uint.MaxValue
            // and is never reached.
            uint lineWidthm1 = m_options.LineWidth == 0 ? uint.MaxValue - 1 : (m_options.LineWidth - 1);
            while (size > 0)
            {
                // Make sure we don't split our escape sequence at the beginning of the line
                if (m_curLinePos == 0 &&
                    data[pos] == ' ')
                {
                    // Recursively rewrite the spaces
                    m_textOutput.Write("~20");
                    m_curLinePos = 3;
                    // The rest of the data continues through recursion, with the column now at 3.
                    write_chars(data, pos + 1, size - 1);
                    return;
                }

                // freeSpace is how many characters fit before the last column. With LineWidth 10,
                // column 7 and input "abcdef", freeSpace is 2; 'c' is not a space, so "abc" fills
                // the line to 10 characters, a newline follows, and "def" starts the next line.
                uint freeSpace = lineWidthm1 - m_curLinePos;
                if (size <= freeSpace)
                {
                    // This block will fit completely on the current line
                    m_textOutput.Write(data, pos, size);
                    m_curLinePos += (uint)size;
                    size = 0;
                }
                else
                {
                    // Don't split our escape sequence at the end of the line
                    if (data[pos + freeSpace] == ' ')
                    {
                        // Split the line before the escape char
                        m_textOutput.Write(data, pos, (int)freeSpace);
                        // A space that would land in the last column is written as '~' there, with
                        // "20" opening the next line.
                        m_curLinePos += freeSpace;
                        pos += (int)freeSpace;
                        size -= (int)freeSpace;


                        m_textOutput.Write('~');
                        write_newline();
                        m_textOutput.Write("20");
                        m_curLinePos = 2;

                        pos++;
                        size--;
                    }
                    else
                    {
                        // Split the line after the escape char
                        ++freeSpace;
                        // The extra character takes the last column, so each wrapped line holds
                        // exactly LineWidth characters.
                        m_textOutput.Write(data, pos, (int)freeSpace);
                        size -= (int)freeSpace;
                        pos += (int)freeSpace;

                        // m_curLinePos is not advanced here because write_newline resets it to 0
                        // anyway.
                        write_newline();
                    }
                }
            }
        }


        private void write_newline()
        {
            // Uses the output's own newline string.
            m_textOutput.Write(m_textOutput.NewLine);
            m_curLinePos = 0;
        }
    }
}

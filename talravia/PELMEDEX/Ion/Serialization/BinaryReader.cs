using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PELMEDEX.Ion.Serialization
{
    /// <summary>
    ///  Reads data from an ION bit stream.  The ION bit stream must be written
    ///  in its binary form.
    /// </summary>
    public class BinaryReader
        : Reader
    {
        // Constructors

        /// <summary>
        ///  Initializes a new instance of BinaryReader using the specified
        ///  Stream as its underlying data source.
        /// </summary>
        /// <param name="stream">
        ///  The underlying stream where this reader reads serialized data from.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        ///  <paramref name="stream">stream</paramref> was null.
        /// </exception>
        public BinaryReader(Stream stream)
            : this(stream, 2048)
        {
        }


        /// <summary>
        ///  Initializes a new instance of BinaryReader using the specified
        ///  Stream as its underlying data source and specifying the size of
        ///  the internal buffer (see remarks).
        /// </summary>
        /// <param name="stream">
        ///  The underlying stream where this reader reads serialized data from.
        /// </param>
        /// <param name="bufferSize">
        ///  The size of the internal buffer, in bytes.  Zero size buffers are
        ///  substituted with a non-zero size of 1.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        ///  <paramref name="stream">stream</paramref> was null.
        /// </exception>
        /// <remarks>
        ///  The size of the internal buffer is not related to the amount of
        ///  memory that may be needed to serialize objects out of the input
        ///  data.  Its only purpose is to amortize the cost of reading from
        ///  the underlying input stream by reading in large blocks and
        ///  buffering the data internally, instead of requesting smaller
        ///  amounts of data every time an element is deserialized.
        /// </remarks>
        public BinaryReader(Stream stream, uint bufferSize)
            : base(stream)
        {
            // Stream is checked here, after base(stream) has already received it; a null stream
            // reaches the base constructor first.
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            this.m_bytesRead = 0;
            this.m_markerStack = new Stack<MarkerStackItem>();
            this.m_curTag = 0;
            this.m_sequencesStack = new Stack<SequenceStackItem>();

            // A zero buffer size is raised to 1 so the buffer array is never empty and
            // RefillBuffer always asks for at least one byte.
            this.m_bufferCapacity = Math.Max(1, bufferSize);
            this.m_bufferSize = this.m_bufferCapacity;
            // Starting with position equal to size marks the buffer as fully consumed, so the
            // first check_eof or read_aux triggers a refill from the stream.
            this.m_bufferPos = this.m_bufferCapacity;
            this.m_pBuffer = new byte[this.m_bufferCapacity];
        }


        /// <summary>
        ///  Closes the current reader and the underlying stream.
        /// </summary>
        public override void Close()
        {
            // Closing with markers still open is an error; sequences are not checked here.
            if (this.m_markerStack.Count != 0)
            {
                throw new MarkerNestingException(
                    "Attempt to close reader with open markers");
            }

 // Any blob or string stream still handed out is finalized before the base stream closes, so it
 // can no longer pull bytes from it.
 this.PrepareNext ();

            base.Close();
        }


        /// <summary>
        ///  Gets a value indicating whether the reader has reached the end
        ///  of the input stream or not.
        /// </summary>
        public override bool IsEof
		{
			get
			{
                return this.check_eof();
			}
		}


        // Public methods

        /// <summary>
        ///  Reads a binary data block from the stream and returns it.
        /// </summary>
        /// <returns>An array of bytes with the binary data block.</returns>
        /// <remarks>
        ///  Use ReadBinaryStream when the binary data blob is expected to be
        ///  of considerable size.
        /// </remarks>
        public override byte[] ReadBinary()
        {
            // Default initializations to make compiling happy
            int subcode = this.impl_read_tag_check_type(
                                        impl.ETypePrefix.eTypePrefix_Binary);

            // Subcodes up to Size_32bits carry the length in the tag or in a following size field;
            // higher subcodes start a chunked blob.
            if (subcode <= (int) impl.ESubcodeBinary.eSubcodeBinary_Size_32bits)
            {
                uint size = 0;

                // Subcodes 0 to 7 are the byte count itself, so a 5-byte blob costs only the tag
                // byte plus its data.
                if (subcode <= (int) impl.ESubcodeBinary.eSubcodeBinary_Size_7)
                {
                    size = (uint) subcode;
                }
                else if (subcode == (int) impl.ESubcodeBinary.eSubcodeBinary_Size_8bits)
                {
                    byte[] buffer = new byte[1];

                    this.impl_read_checked(buffer, 1);
                    size = buffer[0];
                }
                else if (subcode == (int) impl.ESubcodeBinary.eSubcodeBinary_Size_16bits)
                {
                    byte[] buffer = new byte[2];

                    this.impl_read_checked(buffer, 2);
                    // Size fields are stored big endian and are converted to host order before
                    // BitConverter reads them, e.g. bytes 01 00 give 256.
                    intrinsics.from_big_endian(buffer);
                    size = BitConverter.ToUInt16(buffer, 0);
                }
                else if (subcode == (int) impl.ESubcodeBinary.eSubcodeBinary_Size_32bits)
                {
                    byte[] buffer = new byte[4];

                    this.impl_read_checked(buffer, 4);
                    intrinsics.from_big_endian(buffer);
                    size = BitConverter.ToUInt32(buffer, 0);

                    // Only the 32-bit size form is checked against the inline limit; 8- and 16-bit
                    // sizes are at most 65535 and always fit under 1 MiB.
                    if (size > maxStringValueSize)
                    {
                        throw new InvalidOperationException(
                            "Binary blob is too large to read inline, use the stream method instead");
                    }
                }
                else
                {
                    this.impl_throw_unexpected_tag();
                }

                // A zero size gives an empty array and a zero-byte read.
                byte[] data = new byte[size];
                this.impl_read_checked(data, (uint) size);
                return data;
            }
            else
            {
                // Chunked form: a first chunk with an 8- or 16-bit size, then any number of
                // continuation chunks, closed by a ChunkEnd tag.
                uint totalDataSize = 0;
                uint chunkDataSize = 0;

                if (subcode ==
                       (int) impl.ESubcodeBinary.eSubcodeBinary_ChunkFirst_8bits)
                {
                    byte[] buffer = new byte[1];

                    this.impl_read_checked(buffer, 1);
                    chunkDataSize = buffer[0];
                }
                else if (subcode ==
                       (int) impl.ESubcodeBinary.eSubcodeBinary_ChunkFirst_16bits)
                {
                    byte[] buffer = new byte[2];

                    this.impl_read_checked(buffer, 2);
                    intrinsics.from_big_endian(buffer);
                    chunkDataSize = BitConverter.ToUInt16(buffer, 0);
                }
                else
                {
                    this.impl_throw_unexpected_tag();
                }

                // The buffer starts exactly as large as the first chunk and is enlarged only when
                // a continuation chunk arrives.
                uint dataBufferCapacity = chunkDataSize;
                byte[] dataBuffer = new byte[dataBufferCapacity];
                this.impl_read_checked(dataBuffer, (uint) chunkDataSize);
                totalDataSize = chunkDataSize;

                byte[] moreChunkDataSize = new byte[2];
                for ( ; ; )
                {
                    // All these reads are guaranteed to succeed as there was
                    // at least one previous successful read
                    subcode = this.impl_read_tag_check_type(
                                        impl.ETypePrefix.eTypePrefix_Binary);
                    switch ((byte) subcode)
                    {
                        case (byte) impl.ESubcodeBinary.eSubcodeBinary_ChunkEnd:
                            return dataBuffer;

                        case (byte) impl.ESubcodeBinary.eSubcodeBinary_ChunkCont_8bits:
                            this.impl_read_checked(moreChunkDataSize, 1);
                            chunkDataSize = moreChunkDataSize[0];
                            break;

                        case (byte) impl.ESubcodeBinary.eSubcodeBinary_ChunkCont_16bits:
                            this.impl_read_checked(moreChunkDataSize, 2);
                            intrinsics.from_big_endian(moreChunkDataSize);
                            chunkDataSize = BitConverter.ToUInt16(moreChunkDataSize, 0);
                            break;

                        default:
                            this.impl_throw_unexpected_tag();
                            break;
                    }

                    // The running total is checked against the 1 MiB limit before growing the
                    // buffer, so a long chain of chunks cannot force an unbounded allocation.
                    totalDataSize += chunkDataSize;
                    if (totalDataSize > maxStringValueSize)
                    {
                        throw new InvalidOperationException(string.Format(
                            "Data is too large to read by value, it must be read as stream.  " +
                                "Size={0}, MaxSize={1}",
                            (long) totalDataSize, (long) maxStringValueSize));
                    }

                    if (totalDataSize > dataBufferCapacity)
                    {
                        // The new capacity is the exact running total, so each continuation chunk
                        // copies everything read so far.
                        uint newBufferCapacity = Math.Max(totalDataSize, dataBufferCapacity);

                        byte[] newDataBuffer = new byte[newBufferCapacity];
                        // Only the bytes already filled (total minus the new chunk) are copied
                        // into the larger buffer.
                        Array.Copy(dataBuffer, newDataBuffer, (long) totalDataSize - chunkDataSize);
                        dataBuffer = newDataBuffer;
                        dataBufferCapacity = newBufferCapacity;
                    }

                    // The new chunk is appended right after the bytes already held, at offset
                    // total minus chunk size.
                    this.impl_read_checked(dataBuffer, 
                                           (int) totalDataSize - (int) chunkDataSize,
                                           chunkDataSize);
                }
            }
        }


        /// <summary>
        ///  Reads bytes from the next binary data block available as a Stream.
        /// </summary>
        /// <returns>An open Stream reader.</returns>
        public override Stream ReadBinaryStream()
        {
            // Default initializations to make compiling happy
            int subcode = this.impl_read_tag_check_type(
                                        impl.ETypePrefix.eTypePrefix_Binary);

            // Same size decoding as ReadBinary, but sizes above the inline limit are streamed
            // instead of rejected.
            if (subcode <= (int) impl.ESubcodeBinary.eSubcodeBinary_Size_32bits)
            {
                uint size = 0;

                if (subcode <= (int) impl.ESubcodeBinary.eSubcodeBinary_Size_7)
                {
                    size = (uint) subcode;
                }
                else if (subcode == (int) impl.ESubcodeBinary.eSubcodeBinary_Size_8bits)
                {
                    byte[] buffer = new byte[1];

                    this.impl_read_checked(buffer, 1);
                    size = buffer[0];
                }
                else if (subcode == (int) impl.ESubcodeBinary.eSubcodeBinary_Size_16bits)
                {
                    byte[] buffer = new byte[2];

                    this.impl_read_checked(buffer, 2);
                    intrinsics.from_big_endian(buffer);
                    size = BitConverter.ToUInt16(buffer, 0);
                }
                else if (subcode == (int) impl.ESubcodeBinary.eSubcodeBinary_Size_32bits)
                {
                    byte[] buffer = new byte[4];

                    this.impl_read_checked(buffer, 4);
                    intrinsics.from_big_endian(buffer);
                    size = BitConverter.ToUInt32(buffer, 0);
                }
                else
                {
                    this.impl_throw_unexpected_tag();
                }

                // Blobs up to 1 MiB are read whole and wrapped in a MemoryStream, which never
                // holds a link back to this reader.
                if (size <= maxStringValueSize)
                {
                    byte[] data = new byte[size];
                    this.impl_read_checked(data, size);
                    return new MemoryStream(data);
                }
                else
                {
                    // Larger blobs are read lazily; the stream is recorded as active so the next
                    // tag read finalizes it and stops it reading further.
                    NonChunkedBinaryBlobReader stream = new NonChunkedBinaryBlobReader(this, size);

                    this.m_pActiveBinaryStream = stream;
                    return stream;
                }
            }
            else
            {
                // Chunked blobs are always streamed, whatever their total size, because that total
                // is not known in advance.
                byte[] buffer = new byte[2];
                uint size = 0;

                if (subcode ==
                       (int) impl.ESubcodeBinary.eSubcodeBinary_ChunkFirst_8bits)
                {
                    this.impl_read_checked(buffer, 1);
                    size = buffer[0];
                }
                else if (subcode ==
                       (int) impl.ESubcodeBinary.eSubcodeBinary_ChunkFirst_16bits)
                {
                    this.impl_read_checked(buffer, 2);
                    // The 16-bit first chunk size is assembled big endian by hand, e.g. bytes 0x01
                    // 0x02 give 258.
                    size = ((uint) buffer[0] << 8) + buffer[1];
                }
                else
                {
                    this.impl_throw_unexpected_tag();
                }

                // The first chunk is read by the constructor; continuation chunks are read on
                // demand as the caller consumes the stream.
                ChunkedBinaryBlobReader stream = new ChunkedBinaryBlobReader(this, size);
                this.m_pActiveBinaryStream = stream;
                return stream;
            }
        }


        /// <summary>
        ///  Reads bytes from the next string data block available as a TextReader.
        /// </summary>
        /// <returns>An open TextReader reader.</returns>
        public override TextReader ReadStringStream()
        {
            // Default initializations to make compiling happy
            int subcode = this.impl_read_tag_check_type(
                                        impl.ETypePrefix.eTypePrefix_String);

            // Strings share the binary size encoding, so the binary subcode limits are used for
            // the string type prefix too.
            if (subcode <= (int) impl.ESubcodeBinary.eSubcodeBinary_Size_32bits)
            {
                uint size = 0;

                if (subcode <= (int) impl.ESubcodeBinary.eSubcodeBinary_Size_7)
                {
                    size = (uint) subcode;
                }
                else if (subcode == (int) impl.ESubcodeBinary.eSubcodeBinary_Size_8bits)
                {
                    byte[] buffer = new byte[1];

                    this.impl_read_checked(buffer, 1);
                    size = buffer[0];
                }
                else if (subcode == (int) impl.ESubcodeBinary.eSubcodeBinary_Size_16bits)
                {
                    byte[] buffer = new byte[2];

                    this.impl_read_checked(buffer, 2);
                    intrinsics.from_big_endian(buffer);
                    size = BitConverter.ToUInt16(buffer, 0);
                }
                else if (subcode == (int) impl.ESubcodeBinary.eSubcodeBinary_Size_32bits)
                {
                    byte[] buffer = new byte[4];

                    this.impl_read_checked(buffer, 4);
                    intrinsics.from_big_endian(buffer);
                    size = BitConverter.ToUInt32(buffer, 0);
                }
                else
                {
                    this.impl_throw_unexpected_tag();
                }

                // Strings up to the inline size limit are decoded whole and
                // served from memory through a WholeStringTextReader.
                if (size <= maxStringValueSize)
                {
                    // The whole UTF-8 payload is decoded at once, so a multi-byte sequence is
                    // never split.
                    byte[] buffer = new byte[size];
                    impl_read_checked(buffer, size);
                    // Even the in-memory reader is registered as active so that the next tag read
                    // moves it to its end.
                    WholeStringTextReader stream = new WholeStringTextReader(Encoding.UTF8.GetChars(buffer));
                    this.m_pActiveBinaryStream = stream;
                    return stream;
                }
                else
                {
                    // For very large strings, we will read UTF-8 sequences and convert them to
                    // characters on demand, possibly breaking encoding sequences in the process.
                    NonChunkedStringTextReader stream = new NonChunkedStringTextReader(this, size);

                    this.m_pActiveBinaryStream = stream;
                    return stream;
                }
            }
            else
            {
                // Chunked strings are always streamed, whatever their total size, because that
                // total is not known in advance.
                byte[] buffer = new byte[2];
                uint size = 0;

                if (subcode ==
                       (int)impl.ESubcodeBinary.eSubcodeBinary_ChunkFirst_8bits)
                {
                    this.impl_read_checked(buffer, 1);
                    size = buffer[0];
                }
                else if (subcode ==
                       (int)impl.ESubcodeBinary.eSubcodeBinary_ChunkFirst_16bits)
                {
                    this.impl_read_checked(buffer, 2);
                    size = ((uint)buffer[0] << 8) + buffer[1];
                }
                else
                {
                    this.impl_throw_unexpected_tag();
                }

                // For very large strings, we will read UTF-8 sequences and convert them to
                // characters on demand, possibly breaking encoding sequences in the process.
                ChunkedStringTextReader stream = new ChunkedStringTextReader(this, size);

                this.m_pActiveBinaryStream = stream;
                return stream;
            }
        }


        /// <summary>
        ///  Reads an ION marker start tag and records the position where the
        ///  marker is expected to end.
        /// </summary>
        public override void ReadMarkerStart()
        {
            // The marker position is taken before the start tag is read, so the recorded size
            // counts from the tag byte.
            MarkerStackItem marker = new MarkerStackItem();

            marker.m_startPos = this.m_bytesRead;
            // An unsized marker gives size 0, so end equals start; ReadMarkerEnd uses that to
            // choose tag scanning over a byte skip.
            marker.m_endPos = marker.m_startPos + this.read_marker_start_tag();
            this.m_markerStack.Push(marker);
        }


        /// <summary>
        ///  Gets a value indicating whether the next tag in the input stream
        ///  is the end tag of the innermost open marker.
        /// </summary>
        public override bool ReadMarkerIsEnd
        {
            get
            {
                // Asking for the end of a marker when none is open is treated as a nesting error
                // rather than answering false.
                if (this.m_markerStack.Count == 0)
                {
                    throw new MarkerNestingException(
                        "No markers are currently open");
                }

                // Any active blob or string stream is finalized before peeking, so the byte looked
                // at is the next tag and not leftover payload.
                this.PrepareNext();

                // At end of input there is no end tag to see; the answer is false and no exception
                // is raised here.
                if (this.check_eof())
                {
                    return false;
                }

                // The check compares the whole tag byte against the marker end tag, so both type
                // prefix and subcode must match.
                return this.m_pBuffer[this.m_bufferPos] ==
                       impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_Marker,
                                                 (byte) impl.ESubcodeMarker.eSubcodeMarker_End);
            }
        }


        /// <summary>
        ///  Skips any remaining elements of the innermost open marker and
        ///  reads its end tag.
        /// </summary>
        public override void ReadMarkerEnd()
        {
            if (this.m_markerStack.Count == 0)
            {
                throw new MarkerNestingException(
                    "No markers are currently open");
            }

            // Peeking first lets the common case, where the caller has already read every element,
            // pop the marker without skipping anything.
            int nextTag = this.impl_peek_next_tag();
            if (nextTag < 0)
            {
                throw new ReaderEofException(
                    "Unexpected end of data in marker, expecting marker end tag");
            }

            if ((byte) nextTag ==
                   impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_Marker,
                                        (byte) impl.ESubcodeMarker.eSubcodeMarker_End))
            {
                // The marker is popped before its end tag is consumed; if that read throws, the
                // marker is already gone from the stack.
                this.m_markerStack.Pop();
                this.impl_read_tag_check_type(impl.ETypePrefix.eTypePrefix_Marker);
                return;
            }

            MarkerStackItem marker = this.m_markerStack.Peek();

            // Sized marker: the remaining content is skipped as raw bytes instead of parsing each
            // element.
            if (marker.m_startPos < marker.m_endPos)
            {
                // If the caller has already read past the recorded end, the declared size was
                // wrong.
                if (this.m_bytesRead > marker.m_endPos)
                {
                    throw new MarkerException(string.Format(
                        "Marker size mismatch; reader has already passed calculated marker end.  " +
                            "MarkerEnd={0}, ReaderPos={1}",
                        marker.m_endPos, this.m_bytesRead));
                }

                // Only the bytes still left before the end tag are skipped; the tag and size field,
                // and any elements already read, are behind the reader.
                uint remaining = (uint) (marker.m_endPos - this.m_bytesRead);
                uint skipped = this.skip_aux(remaining);
                if (skipped != remaining)
                {
                    throw new ReaderEofException(string.Format(
                        "End of data reached skipping to end of marker, pos={0} size={1}",
                        marker.m_endPos, this.m_bytesRead));
                }

                // After a sized skip the next byte must be the end tag; anything else means the
                // declared size did not match the content.
                nextTag = this.impl_peek_next_tag();
                if (nextTag < 0 ||
                    (byte) nextTag !=
                       impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_Marker,
                                            (byte) impl.ESubcodeMarker.eSubcodeMarker_End))
                {
                    throw new MarkerException(
                        "Inconsistent marker size: no end tag at end position");
                }

                this.m_markerStack.Pop();
                this.impl_read_tag_check_type(impl.ETypePrefix.eTypePrefix_Marker);
                return;
            }

            // Unsized marker: elements are skipped one by one until the end tag shows up.
            this.skip_to_marker_end_tag();
            this.m_markerStack.Pop();
            this.impl_read_tag_check_type(impl.ETypePrefix.eTypePrefix_Marker);
        }



        /// <summary>
        ///  Reads an ION sequence start tag and prepares the reader to read
        ///  subsequent elements until the corresponding sequence end tag.
        /// </summary>
        /// <returns>
        ///  0  if the sequence has an unknown number of elements (normal) or
        ///  the expected sequence element count otherwise (hint).
        /// </returns>
        public override uint ReadSequenceStart()
        {
            uint countHint;
            int subcode = this.impl_read_tag_check_type(
                                        impl.ETypePrefix.eTypePrefix_Sequence);

            // Subcodes 0 to 7 are the count hint itself, with 0 meaning the element count is
            // unknown.
            if (subcode >= 0 && subcode <= (int) impl.ESubcodeSequence.eSubcodeSequence_Count_7)
            {
                countHint = (uint) subcode;
            }
            else if (subcode >= (int) impl.ESubcodeSequence.eSubcodeSequence_Count_8bits &&
                     subcode <= (int) impl.ESubcodeSequence.eSubcodeSequence_Count_64bits)
            {
                // Subcodes 8 to 11 select a 1-, 2-, 4- or 8-byte count field; read_size takes the
                // power of two, e.g. subcode 10 means a 4-byte count.
                countHint = this.read_size(subcode - (int) impl.ESubcodeSequence.eSubcodeSequence_Count_8bits);
            }
            else
            {
                this.impl_throw_unexpected_tag();
                countHint = 0;
            }

            // The count hint is stored so ReadSequenceNext can check the actual number of elements
            // against it.
            this.m_sequencesStack.Push(new SequenceStackItem(countHint));
            return countHint;
        }


        /// <summary>
        ///  Given the sequence start tag has been read (see ReadSequenceStart
        ///  public method), reads the next element separator tag and prepares
        ///  the reader to read the next element in the sequence or notifies
        ///  about the end of the sequence.
        /// </summary>
        /// <returns>
        ///  true if the reader has advanced to the next element in the
        ///  sequence or false if the end of the sequence has been reached.
        /// </returns>
        public override bool ReadSequenceNext()
        {
            if (this.m_sequencesStack.Count == 0)
            {
                throw new SequenceNestingException(
                    "Attempt to advance to next element in sequence but no sequence is open");
            }

            // With zero elements so far no separator comes before the first element, so the next
            // tag is peeked without being consumed.
            if (this.m_sequencesStack.Peek().m_elements == 0)
            {
                int nextTag = this.impl_peek_next_tag();
                if (nextTag < 0)
                {
                    throw new ReaderEofException(
                        "End of data reached in sequence");
                }

                // We don't want to merge this if..else with the internals 
                // below, because there we need to distinguish an eEnd tag
                // from a regular tag.
                if ((byte) nextTag != impl.make_binary_tag_byte(
                                          impl.ETypePrefix.eTypePrefix_Sequence,
                                          (byte) impl.ESubcodeSequence.eSubcodeSequence_End))
                {
                    // The first element's tag is left in the stream for the caller to read.
                    ++this.m_sequencesStack.Peek().m_elements;
                    return true;
                }
                else
                {
                	// The end tag is only consumed once it has been seen; the return value is not
                	// needed.
                	nextTag = this.impl_read_tag_check_type(impl.ETypePrefix.eTypePrefix_Sequence);
                    SequenceStackItem p = this.m_sequencesStack.Pop();

                    // An empty sequence is only valid with count hint 0; any non-zero hint means
                    // elements were expected.
                    if (p.m_countHint != 0)
                    {
                        throw new SequenceElementCountException(string.Format(
                            "Count hint of sequence does not match number of elements in sequence.  " +
                                "CountHint={0}, ElementCount={1}",
                            p.m_countHint, p.m_elements));
                    }

                    return false;
                }
            }
            else
            {
                // After the first element, each further element must be preceded by a separator
                // tag, which is consumed here.
                int subcode = this.impl_read_tag_check_type(
                                                impl.ETypePrefix.eTypePrefix_Sequence);

                // We know this isn't zero because a different type would have
                // thrown an exception
                if (subcode == (int) impl.ESubcodeSequence.eSubcodeSequence_Separator)
                {
                    // Very important, this test must be done before incrementing
                    // the element count
                    if (this.m_sequencesStack.Peek().m_countHint != 0 &&
                        this.m_sequencesStack.Peek().m_elements >=
                             this.m_sequencesStack.Peek().m_countHint)
                    {
                        throw new SequenceNestingException(
                            string.Format("Expecting end of sequence but found " +
                                          "separator.  CountHint={0}, ElementCount={1}",
                                          this.m_sequencesStack.Peek().m_countHint,
                                          this.m_sequencesStack.Peek().m_elements));
                    }

                    ++this.m_sequencesStack.Peek().m_elements;
                    return true;
                }
                else if (subcode == (int) impl.ESubcodeSequence.eSubcodeSequence_End)
                {
                    SequenceStackItem p = this.m_sequencesStack.Pop();

                    // Ending with fewer elements than a non-zero hint is an error; with hint 0 any
                    // count is accepted.
                    if (p.m_countHint != 0 && p.m_elements != p.m_countHint)
                    {
                        throw new SequenceElementCountException(string.Format(
                            "Premature end of sequence, expecting separator.  " +
                                "CountHint={0}, ElementCount={1}",
                                p.m_countHint, p.m_elements));
                    }

                    return false;
                }
                else
                {
                    // Sequence-start subcodes cannot appear at this point; a nested sequence would
                    // follow a separator, not take its place.
                    throw new SequenceElementCountException(
                        "Unexpected sequence start element (expecting separator or end)");
                }
            }
        }


        #region Private members

        // Private constructs

        // (none)


        // Private methods

        private void impl_read_checked(byte[] data, uint size)
        {
            // Offset 0 overload; a short read raises ReaderEofException with the expected and
            // actual byte counts.
            this.impl_read_checked(data, 0, size);
        }


        private void impl_read_checked(byte[] data, int startOffset, uint size)
        {
            // The read returns the bytes actually obtained; any shortfall is turned into an EOF
            // exception instead of a partial result.
            uint actualSize = this.impl_read(data, startOffset, size);
            if (actualSize != size)
            {
                BinaryReader.throw_eof_error(size, actualSize);
            }
        }


        /// <summary>
        /// Used by the stream readers; it goes through impl_read_aux so that reading payload does
        /// not finalize the active stream.
        /// </summary>
        private void impl_read_checked_aux(byte[] data, int startOffset, uint size)
        {
            uint actualSize = this.impl_read_aux(data, startOffset, size);
            if (actualSize != size)
            {
                BinaryReader.throw_eof_error(size, actualSize);
            }
        }


        /// <summary>
        /// Unlike skip_aux, which returns the count it skipped, this variant throws if fewer bytes
        /// than asked could be skipped.
        /// </summary>
        private void impl_skip_checked(uint size)
        {
            uint actualSize = this.impl_skip(size);
            if (actualSize != size)
            {
                BinaryReader.throw_eof_error(size, actualSize);
            }
        }


        private bool has_open_sequences()
        {
            return this.m_sequencesStack.Count != 0;
        }


        /// <summary>
        /// Returns the declared marker size in bytes, or 0 for an unsized Start subcode.
        /// </summary>
        private uint read_marker_start_tag()
        {
            int subcode = this.impl_read_tag_check_type(
                                  impl.ETypePrefix.eTypePrefix_Marker);

            uint markerSize = 0;
            if (subcode >= (int) impl.ESubcodeMarker.eSubcodeMarker_Size_8bits &&
                subcode <= (int) impl.ESubcodeMarker.eSubcodeMarker_Size_64bits)
            {
                // Marker size subcodes run in the order 8, 16, 32, 64 bits, so their offset from
                // Size_8bits is the power-of-two width read_size expects.
                markerSize = this.read_size(subcode - (int) impl.ESubcodeMarker.eSubcodeMarker_Size_8bits);
            }
            else if (subcode != (int) impl.ESubcodeMarker.eSubcodeMarker_Start)
            {
                this.impl_throw_unexpected_tag();
            }

            return markerSize;
        }


        private void skip_to_marker_end_tag()
        {
            // Each element is skipped whole, nested containers included, so an end tag inside a
            // child is never taken for this marker's end.
            for ( ; ; )
            {
                int nextTag = this.impl_peek_next_tag();
                if (nextTag < 0)
                {
                    throw new ReaderEofException(
                        "Unexpected end of data in marker, expecting marker end tag");
                }

                // We've reached the end
                if ((byte) nextTag ==
                       impl.make_binary_tag_byte(impl.ETypePrefix.eTypePrefix_Marker,
                                            (byte) impl.ESubcodeMarker.eSubcodeMarker_End))
                {
                    return;
                }

                this.SkipElement();
            }
        }


        private static void throw_eof_error(uint expected, uint actual)
        {
            throw new ReaderEofException(string.Format(
                "End of data reached reading from source.  ExpectedBytes={0}, ReadBytes={1}",
                expected, actual));
        }


        /// <summary>
        /// Reads a big-endian unsigned size field of 2^fieldSizePow2 bytes: 0→1, 1→2, 2→4, 3→8
        /// bytes.
        /// </summary>
        private uint read_size(int fieldSizePow2)
        {
            switch (fieldSizePow2)
            {
                case 0:
                    {
                        byte[] bytes = new byte[1];
                        this.impl_read_checked(bytes, 1);
                        return bytes[0];
                    }

                case 1:
                    {
                        byte[] bytes = new byte[2];
                        this.impl_read_checked(bytes, 2);
                        intrinsics.from_big_endian(bytes);
                        return BitConverter.ToUInt16(bytes, 0);
                    }

                case 2:
                    {
                        byte[] bytes = new byte[4];
                        this.impl_read_checked(bytes, 4);
                        intrinsics.from_big_endian(bytes);
                        return BitConverter.ToUInt32(bytes, 0);
                    }

                case 3:
                    {
                        byte[] bytes = new byte[8];
                        this.impl_read_checked(bytes, 8);
                        intrinsics.from_big_endian(bytes);
                        ulong bigValue = BitConverter.ToUInt64(bytes, 0);
                        // 64-bit sizes are accepted only if they fit in 32 bits, since all lengths
                        // here are uint.
                        if (bigValue > 0xffffffff)
                        {
                            throw new NotSupportedException(
                                "Not supported to marshal objects bigger than 4GB");
                        }
                        return (uint) bigValue;
                    }

                default:
                    // Widths above 8 bytes are rejected the same way as sizes of 4 GiB or more.
                    throw new NotSupportedException(
                        "Not supported to marshal objects bigger than 4GB");
            }
        }


        /// <summary>
        /// Shared by strings and binary blobs, which use the same size and chunk encoding under
        /// different type prefixes.
        /// </summary>
        private void skip_binary_aux(impl.ETypePrefix typePrefix)
        {
            int subcode = this.impl_read_tag_check_type(typePrefix);

            if (subcode <= (int) impl.ESubcodeBinary.eSubcodeBinary_Size_32bits)
            {
                if (subcode == (int) impl.ESubcodeBinary.eSubcodeBinary_Empty)
                {
                    // When reading an empty string, it's very fast...
                    return;
                }
                else if (subcode <= (int) impl.ESubcodeBinary.eSubcodeBinary_Size_7)
                {
                    // Subcodes 1 to 7 are the payload length, so the skip count is the subcode
                    // itself.
                    this.impl_skip_checked((uint) subcode);
                }
                else if (subcode == (int) impl.ESubcodeBinary.eSubcodeBinary_Size_8bits)
                {
                    byte[] buffer = new byte[1];

                    this.impl_read_checked(buffer, 1);
                    this.impl_skip_checked(buffer[0]);
                }
                else if (subcode == (int) impl.ESubcodeBinary.eSubcodeBinary_Size_16bits)
                {
                    byte[] buffer = new byte[2];

                    this.impl_read_checked(buffer, 2);
                    intrinsics.from_big_endian(buffer);
                    this.impl_skip_checked(BitConverter.ToUInt16(buffer, 0));
                }
                else if (subcode == (int) impl.ESubcodeBinary.eSubcodeBinary_Size_32bits)
                {
                    byte[] buffer = new byte[4];

                    this.impl_read_checked(buffer, 4);
                    intrinsics.from_big_endian(buffer);
                    this.impl_skip_checked(BitConverter.ToUInt32(buffer, 0));
                }
            }
            else
            {
                byte[] buffer = new byte[2];

                // The first chunk size comes straight from the tag's size field; continuation
                // chunks are then skipped until ChunkEnd.
                if (subcode == (int) impl.ESubcodeBinary.eSubcodeBinary_ChunkFirst_8bits)
                {
                    this.impl_read_checked(buffer, 1);
                    this.impl_skip_checked(buffer[0]);
                }
                else if (subcode ==
                         (int) impl.ESubcodeBinary.eSubcodeBinary_ChunkFirst_16bits)
                {
                    this.impl_read_checked(buffer, 2);
                    intrinsics.from_big_endian(buffer);
                    this.impl_skip_checked(BitConverter.ToUInt16(buffer, 0));
                }
                else
                {
                    this.impl_throw_unexpected_tag();
                }

                for ( ; ; )
                {
                    // All these reads are guaranteed to succeed as there was
                    // at least one previous successful read
                    subcode = this.impl_read_tag_check_type(typePrefix);
                    // Cases end in return or continue, so falling out of the switch means an
                    // unexpected subcode.
                    switch ((impl.ESubcodeBinary) subcode)
                    {
                        case impl.ESubcodeBinary.eSubcodeBinary_ChunkEnd:
                            return;

                        case impl.ESubcodeBinary.eSubcodeBinary_ChunkCont_8bits:
                            this.impl_read_checked(buffer, 1);
                            this.impl_skip_checked(buffer[0]);
                            continue;

                        case impl.ESubcodeBinary.eSubcodeBinary_ChunkCont_16bits:
                            this.impl_read_checked(buffer, 2);
                            intrinsics.from_big_endian(buffer);
                            this.impl_skip_checked(BitConverter.ToUInt16(buffer, 0));
                            continue;
                    }

                    // If we get here we have an error
                    this.impl_throw_unexpected_tag();
                }
            }
        }


		/// <summary>
		/// Called by ReadString for subcodes beyond the inline and 8-bit forms: 16- or 32-bit
		/// sizes, or chunked data.
		/// </summary>
		private string read_large_string_aux(impl.ESubcodeBinary subcode)
		{
            if (subcode <= impl.ESubcodeBinary.eSubcodeBinary_Size_32bits)
            {
                byte[] buffer;
                uint actualSize;

                // Any non-16-bit subcode in the sized range is taken as a 4-byte size here.
                if (subcode == impl.ESubcodeBinary.eSubcodeBinary_Size_16bits)
                {
                    buffer = new byte[2];
                    this.impl_read_checked(buffer, 2);
                    intrinsics.from_big_endian(buffer);
                    actualSize = BitConverter.ToUInt16(buffer, 0);
                }
                else
                {
                    buffer = new byte[4];
                    this.impl_read_checked(buffer, 4);
                    intrinsics.from_big_endian(buffer);
                    actualSize = BitConverter.ToUInt32(buffer, 0);
                }

                // Small strings are read at once before the remaining-bytes check, which only
                // applies from 64 KiB up.
                if (actualSize <= 2048)
                {
                    buffer = new byte[actualSize];
                    this.impl_read_checked(buffer, actualSize);
                    return Encoding.UTF8.GetString(buffer, 0, (int)actualSize);
                }

                // Before allocating a large buffer, a claimed size bigger than what the stream
                // still holds is rejected, so a corrupt length cannot force a huge allocation.
                if (actualSize >= 65536)
                {
                    // This is a sanity check that the actual size reported wouldn't cause
                    // reading to fail due to insufficient data being available (which would
                    // mean an unexpected EOF is coming, which would be an error).  This
                    // means we need the reader to be able to report the number of bytes
                    // that are still available to be read or we can't guarantee this check.
                    uint bytesRemaining = this.impl_bytes_remaining();
                    // uint.MaxValue means the remaining length is unknown (for example a
                    // non-seekable stream), so the check is skipped.
                    if (bytesRemaining != uint.MaxValue &&
                        actualSize > bytesRemaining)
                    {
                        throw new InvalidOperationException(string.Format(
                            "Invalid string length: number of bytes remaining in stream " +
                                "is smaller than string length: StringSize={0}, BytesRemaining={1}",
                            actualSize, bytesRemaining));
                    }
                }

                // Strings over 1 MiB must be read through ReadStringStream.
                if (actualSize > maxStringValueSize)
                {
                    throw new InvalidOperationException(string.Format(
                        "String is too large to read by value, it must be read as stream.  " +
                            "ActualSize={0}, MaxSize={1}",
                            actualSize, maxStringValueSize));
                }

                buffer = new byte[actualSize];
                this.impl_read_checked(buffer, actualSize);
                return System.Text.Encoding.UTF8.GetString(buffer, 0, (int)actualSize);
			}

			uint totalDataSize = 0;
			uint chunkDataSize = 0;

			if (subcode == impl.ESubcodeBinary.eSubcodeBinary_ChunkFirst_8bits)
			{
				byte[] buffer = new byte[1];

				this.impl_read_checked(buffer, 1);
				chunkDataSize = buffer[0];
			}
			else if (subcode == impl.ESubcodeBinary.eSubcodeBinary_ChunkFirst_16bits)
			{
				byte[] buffer = new byte[2];

				this.impl_read_checked(buffer, 2);
                intrinsics.from_big_endian(buffer);
				chunkDataSize = BitConverter.ToUInt16(buffer, 0);
			}
			else
			{
				this.impl_throw_unexpected_tag();
			}

			// At least 4 KiB is reserved up front, so small chunked strings need no reallocation.
			uint dataBufferCapacity = System.Math.Max(chunkDataSize, 4096);
			byte[] moreChunkDataSize = new byte[2];
			byte[] dataBuffer = new byte[dataBufferCapacity];

			this.impl_read_checked(dataBuffer, chunkDataSize);
			totalDataSize = chunkDataSize;

			for ( ; ; )
			{
				// All these reads are guaranteed to succeed as there was
				// at least one previous successful read
				subcode = (impl.ESubcodeBinary)this.impl_read_tag_check_type(
                                    impl.ETypePrefix.eTypePrefix_String);
				switch (subcode)
				{
					case impl.ESubcodeBinary.eSubcodeBinary_ChunkEnd:
						// Decoding happens once, after all chunks are joined, so UTF-8 sequences
						// split across chunk boundaries decode correctly.
						return System.Text.Encoding.UTF8.GetString(dataBuffer, 0, (int)totalDataSize);

					case impl.ESubcodeBinary.eSubcodeBinary_ChunkCont_8bits:
						this.impl_read_checked(moreChunkDataSize, 1);
						chunkDataSize = moreChunkDataSize[0];
						break;

					case impl.ESubcodeBinary.eSubcodeBinary_ChunkCont_16bits:
						this.impl_read_checked(moreChunkDataSize, 2);
                        intrinsics.from_big_endian(moreChunkDataSize);
						chunkDataSize = BitConverter.ToUInt16(moreChunkDataSize, 0);
						break;

					default:
						this.impl_throw_unexpected_tag();
						break;
				}

				totalDataSize += chunkDataSize;
				// The running total is checked against the 1 MiB limit before growing, so a chain
				// of chunks cannot force an unbounded allocation.
				if (totalDataSize > maxStringValueSize)
				{
					throw new InvalidOperationException(string.Format(
						"String is too large to read by value, it must be read as stream.  " +
							"Size={0}, MaxSize={1}",
						totalDataSize, maxStringValueSize));
				}

				if (totalDataSize > dataBufferCapacity)
				{
					// Capacity at least doubles, so appending many small chunks costs amortized
					// linear copying, e.g. 4096 → 8192 → 16384.
					uint newBufferCapacity = System.Math.Max(totalDataSize, dataBufferCapacity * 2);

					byte[] newDataBuffer = new byte[newBufferCapacity];
					System.Array.Copy(dataBuffer, newDataBuffer, (long)totalDataSize - chunkDataSize);
					dataBuffer = newDataBuffer;
					dataBufferCapacity = newBufferCapacity;
				}

				this.impl_read_checked(dataBuffer, (int)totalDataSize - (int)chunkDataSize, chunkDataSize);
			}
		}


        private uint read_aux(byte[] buffer, uint size)
        {
            return this.read_aux(buffer, 0, size);
        }


        /// <summary>
        /// Serves first from the internal buffer, then either reads large remainders straight from
        /// the stream or refills once; it may return fewer bytes than asked.
        /// </summary>
        private uint read_aux(byte[] buffer, int startOffset, uint size)
        {
            uint totalSizeRead = 0;
            int bufferOffset = 0;

            if (this.m_bufferPos < this.m_bufferSize)
            {
                // toCopy is capped by the bytes left in the buffer, so a request larger than the
                // buffer is split between buffer and stream.
                uint toCopy = Math.Min(size, this.m_bufferSize - this.m_bufferPos);

                System.Array.Copy(this.m_pBuffer, this.m_bufferPos,
                                  buffer, startOffset,
                                  (int) toCopy);

                size -= toCopy;
                totalSizeRead += toCopy;
                bufferOffset += (int) toCopy;

                this.m_bufferPos += toCopy;
                this.m_bytesRead += toCopy;
            }

            if (size != 0)
            {
                // Remainders at least as large as the whole buffer skip it and go straight into
                // the caller's array, avoiding a double copy.
                if (size >= this.m_bufferCapacity)
                {
                    this.throw_if_closed();

                    // ReadBlock is expected to keep reading until the count is met or the stream
                    // ends; a short result means end of data.
                    uint readNow = (uint)Utils.ReadBlock(this.BaseStream, buffer, startOffset + bufferOffset, (int)size);
                    totalSizeRead += readNow;
                    this.m_bytesRead += readNow;
                }
                else
                {
                    // If we relected here it means the request cannot be satisfied from
                    // user buffer (nothing more to read), and we must read from the
                    // underlying stream to satisfy the request, which means it's time
                    // to try to refill the buffer.
                    this.RefillBuffer();

                    uint toCopy = System.Math.Min(size, this.m_bufferSize - this.m_bufferPos);

                    System.Array.Copy(this.m_pBuffer, this.m_bufferPos,
                                      buffer, startOffset + bufferOffset,
                                      (int) toCopy);

                    totalSizeRead += toCopy;

                    this.m_bufferPos += toCopy;
                    this.m_bytesRead += toCopy;
                }
            }

            return totalSizeRead;
        }


        /// <summary>
        /// Skips count bytes, first from the internal buffer and then by seeking or reading the
        /// stream; returns how many bytes were actually skipped.
        /// </summary>
        private uint skip_aux(uint count)
        {
            uint bytesSkipped = 0;

            if (this.m_bufferPos < this.m_bufferSize)
            {
                uint toCopy = Math.Min(count, this.m_bufferSize - this.m_bufferPos);
                count -= toCopy;
                bytesSkipped = toCopy;

                this.m_bufferPos += toCopy;
                this.m_bytesRead += toCopy;
            }

            byte[] buffer = null;

            while (count != 0)
            {
                this.throw_if_closed();

                // Seekable streams skip by moving the position, so no data is read.
                if (this.BaseStream.CanSeek)
                {
                    // Positions are truncated to uint; the difference between them is the number
                    // of bytes actually moved.
                    uint orgPos = (uint) this.BaseStream.Position;
                    uint newPos = (uint) this.BaseStream.Seek(count, 
                                                              SeekOrigin.Current);
                    uint delta = newPos - orgPos;
                    bytesSkipped += delta;
                    this.m_bytesRead += delta;
                    count -= delta;

                    // A seek that moved less than requested (past end of data) stops the loop, and
                    // the caller sees the shortfall in the return value.
                    if (delta < count)
                    {
                        break;
                    }

                    continue;
                }

                if (buffer == null)
                {
                    buffer = new byte[2048];
                }

                // This will deal itself with updating this.m_bytesRead
                uint readNow = this.impl_read(buffer, Math.Min(count, 2048));
                bytesSkipped += readNow;
                count -= readNow;

                // Underlying stream stopped reading for some reason, it
                // won't continue because this is a max-size buffer request,
                // we expect to read enough or we were demanded to wait...
                if (readNow < Math.Min(count, 1024))
                {
                    throw new ReaderEofException("Unexepcted EOF");
                }
            }

            // At this point we left count at 0, but the underlying
            // stream may not have been able to read to the point the
            // user asks.
            return bytesSkipped;
        }


        #region Very basic and simple buffering members

        /// <summary>
        ///  Reads more data from the underlying stream that we are reading
        /// </summary>
        private void RefillBuffer()
        {
            // RefillBuffer replaces the buffer contents; callers call it only after every buffered
            // byte has been consumed.
            this.throw_if_closed();

            // A returned size of 0 makes the buffer empty, which check_eof takes as end of stream.
            this.m_bufferSize = (uint)Utils.ReadBlock(this.BaseStream, this.m_pBuffer, 0, (int)this.m_bufferCapacity);
            this.m_bufferPos = 0;
        }


        #endregion


        /// <summary>
        /// An outstanding blob or string stream is finalized before the reader moves on, so it
        /// cannot read bytes that now belong to later elements.
        /// </summary>
        private void PrepareNext()
        {
            if (this.m_pActiveBinaryStream != null)
            {
                this.m_pActiveBinaryStream.FinalizeImpl();
                this.m_pActiveBinaryStream = null;
            }
        }


        private void throw_if_closed()
        {
            if (this.BaseStream == null ||
                !this.BaseStream.CanRead)
            {
                this.throw_closed_error();
            }
        }


        private void throw_closed_error()
        {
            throw new ReaderClosedException();
        }


        /// <summary>
        /// Per open sequence: the count hint from its start tag (0 for unknown) and the number of
        /// elements seen so far.
        /// </summary>
        private class SequenceStackItem
        {
            // Constructors
            public SequenceStackItem()
            {
                m_countHint = 0;
                m_elements = 0;
            }


            public SequenceStackItem(uint countHint)
            {
                m_countHint = countHint;
                m_elements = 0;
            }

            // Members
            public uint m_countHint;
            public uint m_elements;
        }


        /// <summary>
        /// Serves an already decoded string from memory; finalizing only moves the position to the
        /// end.
        /// </summary>
        private class WholeStringTextReader
          : TextReader
            , IStreamReaderImplBase
        {
            // Constructors
            public WholeStringTextReader(char[] data)
            {
                this.m_data = data;
                this.m_pos = 0;
            }


            // Methods
            public void FinalizeImpl ()
            {
                this.m_pos = this.m_data.Length;
            }


            public override int Peek ()
            {
                if (this.m_pos < this.m_data.Length)
                {
                    return this.m_data[this.m_pos];
                }
                else
                {
                    return -1;
                }
            }

            
            public override int Read ()
            {
                if (this.m_pos < this.m_data.Length)
                {
                    int value = this.m_data[this.m_pos];
                    ++this.m_pos;
                    return value;
                }
                else
                {
                    return -1;
                }
            }


            //
            //  Summary:
            //     Reads a maximum of count characters from the current stream into buffer, beginning
            //     at index.
            //
            //  Parameters:
            //   buffer:
            //     When this method returns, contains the specified character array with the values
            //     between index and (index + count -1) replaced by the characters read from the
            //     current source.
            //
            //   index:
            //     The place in buffer at which to begin writing.
            //
            //   count:
            //     The maximum number of characters to read. If the end of the stream is reached
            //     before count of characters is read into buffer, the current method returns.
            //
            //  Returns:
            //     The number of characters that have been read. The number will be less than or
            //     equal to count, depending on whether all input characters have been read.
            //
            //  Exceptions:
            //  System.ArgumentException:
            //     The buffer length minus index is less than count.
            //
            //  System.ArgumentNullException:
            //     buffer is null.
            //
            //  System.ArgumentOutOfRangeException:
            //     index or count is negative.
            //
            //  System.ObjectDisposedException:
            //     The System.IO.TextReader is closed.
            //
            //  System.IO.IOException:
            //     An I/O error occurs.
            public override int Read(char[] buffer, int index, int count)	
            {
                if (buffer == null)
                {
                    throw new ArgumentNullException("buffer");
                }

                if (index < 0)
                {
                    throw new ArgumentOutOfRangeException("index");
                }

                if (count < 0)
                {
                    throw new ArgumentOutOfRangeException("count");
                }

                if (buffer.Length - index < count)
                {
                    throw new ArgumentException();
                }

                // Reading past the end copies zero characters and returns 0.
                int toCopy = Math.Min(count, this.m_data.Length - this.m_pos);

                Array.Copy(this.m_data, this.m_pos,
                           buffer, index,
                           toCopy);

                this.m_pos += toCopy;
                return toCopy;
            }

            // Members
            private int m_pos;
            private char[] m_data;
        }


		/// <summary>
		/// Shared char buffering for streamed strings; a null m_reader means the stream is finished
		/// or finalized, and every read then returns -1 or 0.
		/// </summary>
		private abstract class StringStreamTextReaderBase
			: TextReader
			, IStreamReaderImplBase
        {
			// Constructors
			public StringStreamTextReaderBase(BinaryReader reader)
			{
				this.m_reader = reader;
			}


			// Methods
			public void FinalizeImpl ()
			{
				// Detaching from the reader means no more chunks are pulled from it after the
				// owning reader moves on.
				this.m_reader = null;
				this.m_outputPos = -1;
			}


			public override int Peek()
			{
                if (this.m_reader == null)
                {
                    return -1;
                }

                // The output buffer is refilled only once it is fully used up; a refill that finds
                // no more data detaches the reader.
                if (this.m_outputPos == this.m_outputBuffer.Length)
                {
                    this.RefillBuffer();

                    if (this.m_reader == null)
                    {
                        return -1;
                    }
                }

                if (this.m_outputPos < this.m_outputBuffer.Length)
                {
					return this.m_outputBuffer[this.m_outputPos];
                }

                return -1;
			}

            
            public override int Read ()
            {
                if (this.m_reader == null)
                {
                    return -1;
                }

                if (this.m_outputPos == this.m_outputBuffer.Length)
                {
                    this.RefillBuffer();

                    if (this.m_reader == null)
                    {
                        return -1;
                    }
                }

                if (this.m_outputPos < this.m_outputBuffer.Length)
                {
                    int value = this.m_outputBuffer[this.m_outputPos];
                    ++this.m_outputPos;
                    return value;
                }
                else
                {
                    return -1;
                }
            }


            //
            //  Summary:
            //     Reads a maximum of count characters from the current stream into buffer, beginning
            //     at index.
            //
            //  Parameters:
            //   buffer:
            //     When this method returns, contains the specified character array with the values
            //     between index and (index + count -1) replaced by the characters read from the
            //     current source.
            //
            //   index:
            //     The place in buffer at which to begin writing.
            //
            //   count:
            //     The maximum number of characters to read. If the end of the stream is reached
            //     before count of characters is read into buffer, the current method returns.
            //
            //  Returns:
            //     The number of characters that have been read. The number will be less than or
            //     equal to count, depending on whether all input characters have been read.
            //
            //  Exceptions:
            //  System.ArgumentException:
            //     The buffer length minus index is less than count.
            //
            //  System.ArgumentNullException:
            //     buffer is null.
            //
            //  System.ArgumentOutOfRangeException:
            //     index or count is negative.
            //
            //  System.ObjectDisposedException:
            //     The System.IO.TextReader is closed.
            //
            //  System.IO.IOException:
            //     An I/O error occurs.
            public override int Read(char[] buffer, int index, int count)	
            {
                if (buffer == null)
                {
                    throw new ArgumentNullException("buffer");
                }

                if (index < 0)
                {
                    throw new ArgumentOutOfRangeException("index");
                }

                if (count < 0)
                {
                    throw new ArgumentOutOfRangeException("count");
                }

                if (buffer.Length - index < count)
                {
                    throw new ArgumentException();
                }

                int totalRead = 0;

                while (totalRead < count)
                {
                    if (this.m_reader == null)
                    {
                        return totalRead;
                    }

                    if (this.m_outputPos == this.m_outputBuffer.Length)
                    {
                        this.RefillBuffer();

                        if (this.m_reader == null)
                        {
                            return totalRead;
                        }
                    }

                    // Reading stops when the refilled buffer is empty, so an empty decoded chunk
                    // cannot cause an endless loop.
                    int toCopy = Math.Min(count - totalRead, this.m_outputBuffer.Length - this.m_outputPos);

                    if (toCopy == 0)
                    {
                        return totalRead;
                    }

                    Array.Copy(this.m_outputBuffer, this.m_outputPos,
                                buffer,      totalRead + index,
                               toCopy);

                    this.m_outputPos += toCopy;
                    totalRead += toCopy;
                }

                return totalRead;
            }


            // Abstract members
            abstract protected void RefillBuffer();

            // Members
            protected BinaryReader m_reader;
            protected char[] m_outputBuffer;
            protected int m_outputPos;
		}


		/// <summary>
		/// Streams a string of known byte length, decoding it in blocks while keeping each UTF-8
		/// sequence whole inside a block.
		/// </summary>
		private class NonChunkedStringTextReader
			: StringStreamTextReaderBase
		{
			// Constructors
			public NonChunkedStringTextReader(BinaryReader reader, uint size)
                : base(reader)
            {
                // We must still know how much data to rad and untill we read all
                // of it all other reader APIs must remain blocked.
				this.m_readerBytesRemaining = size;
                // 65535 bytes per block, with 12 bytes held back for completing a split UTF-8
                // sequence.
                this.m_internalBuffer = new byte[65535];
                this.m_outputBuffer = null;

                // Will cause the first chunk of data to be read and buffered...
                this.RefillBuffer();
			}


			// Implementation of abstract members
			protected override void RefillBuffer()
			{
                if (this.m_readerBytesRemaining == 0)
                {
                    this.m_reader = null;
                    this.m_outputPos = -1;
                    return;
                }

                // At most 65523 bytes are read up front; the held-back space is used only for the
                // bytes of an unfinished sequence.
                uint readSoFar = Math.Min(this.m_readerBytesRemaining, 
                                          (uint) (this.m_internalBuffer.Length - 12));
                this.m_reader.impl_read_checked_aux(this.m_internalBuffer, 
                                                    0, readSoFar);
                this.m_readerBytesRemaining -= readSoFar;

                // We may have broken a UTF-8 sequence and must read from the reader
                // until we complete at least one UTF-8 sequence in the internal buffer.
                // The weird loop logic below is to determine how many bytes we need to
                // expect to read ahead of time (depends on the prefix of the UTF-8 sequence,
                // which always starts at byte 0 of the buffer being encoded) and request
                // the reader to read exactly as many bytes as needed.
                byte b;

                while (true)
                {
                    // The last byte read decides how many more bytes are needed to finish a UTF-8
                    // sequence that the block size cut.
                    b = this.m_internalBuffer[readSoFar - 1];
                    if (b >= 0 && b <= 127)
                    {
                        break;
                    }
                    else if (b >= 128 && b <= 191)
                    {
                        // A continuation byte: one more byte is pulled and the new last byte is
                        // checked again, until a lead byte or ASCII ends the loop.
                        if (this.m_readerBytesRemaining == 0)
                        {
                            break;
                        }

                        if (readSoFar + 1 >= this.m_internalBuffer.Length)
                        {
                            this.m_reader = null;
                            this.m_outputPos = -1;
                            throw new Exception("Invalid UTF-8 sequence!");
                        }

                        this.m_reader.impl_read_checked_aux(this.m_internalBuffer, 
                                                            (int) readSoFar, 
                                                            1);
                        ++readSoFar;
                        --this.m_readerBytesRemaining;

                        continue;
                    }
                    else if (b >= 192 && b <= 193)
                    {
                        this.m_reader = null;
                        this.m_outputPos = -1;
                        throw new Exception("Invalid overlong UTF-8 sequence detected");
                    }
                    else if (b >= 194 && b <= 223)
                    {
                        // A 2-byte lead byte at the end needs exactly one more byte, e.g. 0xC3
                        // pulls in its single follow byte.
                        if (this.m_readerBytesRemaining < 1 ||
                            readSoFar + 1 >= this.m_internalBuffer.Length)
                        {
                            this.m_reader = null;
                            this.m_outputPos = -1;
                            throw new Exception("Invalid UTF-8 sequence!");
                        }

                        this.m_reader.impl_read_checked_aux(this.m_internalBuffer, (int) readSoFar, 1);
                        ++readSoFar;
                        --this.m_readerBytesRemaining;
                    }
                    else if (b >= 224 && b <= 239)
                    {
                        // A 3-byte lead needs two more bytes.
                        if (this.m_readerBytesRemaining < 2 ||
                            readSoFar + 2 >= this.m_internalBuffer.Length)
                        {
                            this.m_reader = null;
                            this.m_outputPos = -1;
                            throw new Exception("Invalid UTF-8 sequence!");
                        }

                        this.m_reader.impl_read_checked_aux(this.m_internalBuffer, (int) readSoFar, 2);
                        readSoFar += 2;
                        this.m_readerBytesRemaining -= 2;
                    }
                    else if (b >= 240 && b <= 244)
                    {
                        // A 4-byte lead needs three more bytes; bytes above 0xF4 can never start a
                        // valid sequence.
                        if (this.m_readerBytesRemaining < 3 ||
                            readSoFar + 3 >= this.m_internalBuffer.Length)
                        {
                            this.m_reader = null;
                            this.m_outputPos = -1;
                            throw new Exception("Invalid UTF-8 sequence!");
                        }

                        this.m_reader.impl_read_checked_aux(this.m_internalBuffer, (int) readSoFar, 3);
                        readSoFar += 3;
                        this.m_readerBytesRemaining -= 3;
                    }
                    else
                    {
                        this.m_reader = null;
                        this.m_outputPos = -1;
                        throw new Exception("Invalid UTF-8 sequence!");
                    }

                    break;
                }

                // Decoding now sees whole UTF-8 sequences, so no replacement characters appear at
                // block boundaries.
                this.m_outputBuffer = Encoding.UTF8.GetChars(this.m_internalBuffer, 0, (int) readSoFar);
                this.m_outputPos = 0;
			}


            // Members
            private uint m_readerBytesRemaining;
            private byte[] m_internalBuffer;
        }


        /// <summary>
        /// Streams a chunked string, holding any incomplete trailing UTF-8 bytes back to the front
        /// of the next chunk.
        /// </summary>
        private class ChunkedStringTextReader
         : StringStreamTextReaderBase
        {
            // Constructors
            public ChunkedStringTextReader(BinaryReader reader, uint initialChunkSize)
                : base(reader)
            {
                // We must still know how much data to rad and untill we read all
                // of it all other reader APIs must remain blocked.
                this.m_internalBuffer = new byte[65535 + 12];
                // 65535 bytes of chunk data plus 12 spare bytes, enough for the largest chunk and
                // any bytes carried over from the previous one.
                this.m_residualBuffer = new byte[0];
                this.m_outputBuffer = null;

                // Will cause the first chunk of data to be read and buffered...
                this.RefillBuffer(initialChunkSize);
            }


            // Implementation of abstract members
            protected override void RefillBuffer()
            {
                byte[] moreChunkDataSize = new byte[2];
                uint chunkSize = 0;

                // The _aux variant is used so that reading the next chunk tag does not finalize
                // this same stream.
                int subcode = this.m_reader.impl_read_tag_check_type_aux(
                                        impl.ETypePrefix.eTypePrefix_String);
                switch ((byte) subcode)
                {
                    case (byte) impl.ESubcodeBinary.eSubcodeBinary_ChunkEnd:
                        // Leftover bytes at ChunkEnd mean the string ended partway through a UTF-8
                        // sequence.
                        if (this.m_residualBuffer.Length > 0)
                        {
                            this.m_reader = null;
                            this.m_outputPos = -1;
                            throw new Exception("Invalid UTF-8 sequence!");
                        }

                        this.m_reader = null;
                        this.m_outputPos = -1;
                        break;

                    case (byte) impl.ESubcodeBinary.eSubcodeBinary_ChunkCont_8bits:
                        this.m_reader.impl_read_checked_aux(moreChunkDataSize, 0, 1);
                        chunkSize = moreChunkDataSize[0];
                        this.RefillBuffer(chunkSize);
                        break;

                    case (byte) impl.ESubcodeBinary.eSubcodeBinary_ChunkCont_16bits:
                        this.m_reader.impl_read_checked_aux(moreChunkDataSize, 0, 2);
                        intrinsics.from_big_endian(moreChunkDataSize);
                        chunkSize = BitConverter.ToUInt16(moreChunkDataSize, 0);
                        this.RefillBuffer(chunkSize);
                        break;

                    default:
                        // The reader reference is kept locally, because m_reader is cleared before
                        // the exception is raised.
                        BinaryReader reader = this.m_reader;
                        this.m_reader = null;
                        this.m_outputPos = -1;
                        reader.impl_throw_unexpected_tag();
                        break;
                }
            }


            /// <summary>
            ///  Refills the buffer with a new chunk of at most the specified size.
            /// </summary>
            /// <param name="chunkSize">The size of the new buffer.</param>
            private void RefillBuffer(uint chunkSize)
            {
                // Residual bytes from the previous chunk come first, so a sequence split across
                // chunks is joined before decoding.
                Array.Copy(this.m_residualBuffer,
                           this.m_internalBuffer,
                           this.m_residualBuffer.Length);

                this.m_reader.impl_read_checked_aux(this.m_internalBuffer,
                                                    this.m_residualBuffer.Length,
                                                    Math.Min(65535, chunkSize));

                // Valid bytes = new chunk + carried residual, e.g. 2 residual bytes + 100 chunk
                // bytes give 102.
                uint totalDataSize = Math.Min(65535, chunkSize) + (uint)this.m_residualBuffer.Length;

                // Here, we look backwards in the buffer for the first byte
                // that is the start of an UTF-8 sequence (< 128 or >= 194),
                // then we decode this byte to see how many bytes we need to go
                // backward to get the full UTF-8 sequence and decode it.
                // If we find an error, it must be reported and we raise an
                // exception.
                int sequenceLength = 0;

                for ( ; ; )
                {
                    // Whole buffer is one unfinished sequence: it is all kept as residual, and the
                    // next chunk is fetched at once.
                    if (sequenceLength == totalDataSize)
                    {
                        // Buffer only contained one big incomplete encoding,
                        // this chunk doesn't have enough length
                        this.m_residualBuffer = new byte[totalDataSize];
                        Array.Copy(this.m_internalBuffer, this.m_residualBuffer, totalDataSize);
                        this.RefillBuffer();
                        return;
                    }

                    // The buffer is scanned backwards, sequenceLength counting trailing bytes that
                    // might belong to an incomplete sequence.
                    byte b = this.m_internalBuffer[totalDataSize - sequenceLength - 1];

                    if (b >= 0 && b <= 127)
                    {
                        break;
                    }
                    else if (b >= 128 && b <= 191)
                    {
                        ++sequenceLength;
                    }
                    else if (b >= 192 && b <= 193)
                    {
                        // 'Overlong' encodings.  There are "holes" in the UTF-8 encoding
                        // scheme that shouldn't be used to represent any character identifier
                        // as a mind may try to exploit them to circumvent filtering or
                        // approval rules.
                        this.m_reader = null;
                        this.m_outputPos = -1;
                        throw new Exception("Invalid overlong UTF-8 sequence detected");
                    }
                    else if (b >= 194 && b <= 223)
                    {
                        // A 2-byte lead with its follow byte present means the tail is complete;
                        // the count minus one is then left over.
                        if (sequenceLength >= 1)
                        {
                            sequenceLength -= 1;
                            break;
                        }
                        else
                        {
                            ++sequenceLength;
                        }
                    }
                    else if (b >= 224 && b <= 239)
                    {
                        if (sequenceLength >= 2)
                        {
                            sequenceLength -= 2;
                            break;
                        }
                        else
                        {
                            ++sequenceLength;
                        }
                    }
                    else if (b >= 240 && b <= 244)
                    {
                        if (sequenceLength >= 3)
                        {
                            sequenceLength -= 3;
                            break;
                        }
                        else
                        {
                            ++sequenceLength;
                        }
                    }
                    else
                    {
                        this.m_reader = null;
                        this.m_outputPos = -1;
                        throw new Exception("Invalid UTF-8 sequence!");
                    }
                }

                // Need a new residual buffer.
                this.m_residualBuffer = new byte[sequenceLength];
                Array.Copy(this.m_internalBuffer, totalDataSize - sequenceLength,
                           this.m_residualBuffer, 0,
                           sequenceLength);

                // Only the bytes before the held-back tail are decoded; the tail waits for the
                // next chunk.
                this.m_outputBuffer = Encoding.UTF8.GetChars(this.m_internalBuffer, 0,
                                                             (int) totalDataSize - sequenceLength);
                this.m_outputPos = 0;
            }


            // Members
            private byte[] m_internalBuffer;
            private byte[] m_residualBuffer;
        }


		/// <summary>
		/// Streams a blob of known length, at most 65535 bytes per refill.
		/// </summary>
		private class NonChunkedBinaryBlobReader
			: BinaryBlobReaderBase
		{
			// Constructors
			public NonChunkedBinaryBlobReader(BinaryReader reader, uint size)
                : base(reader)
            {
                this.m_totalLength = size;
                this.m_bytesRead = 0;
			}


			// Implementation of abstract members
			public override long Length
			{
				get {	return this.m_totalLength;	}
			}


			protected override void RefillBuffer()
			{
                uint bytesToRead = Math.Min(this.m_totalLength - this.m_bytesRead,
                                            65535);
                // Once every byte has been delivered the stream detaches and later reads return 0.
                if (bytesToRead == 0)
                {
                    this.m_outputBufferPos = -1;
                    this.m_reader = null;
                    return;
                }
                this.m_reader.impl_read_checked_aux(this.m_outputBuffer, 0, bytesToRead);
                this.m_outputBufferSize = (int) bytesToRead;
                this.m_outputBufferPos = 0;
                this.m_bytesRead += bytesToRead;
			}


			// Members

			// Total number of bytes that are part of this blob
			private uint m_totalLength;

            // Number of bytes of this blob already read
            private uint m_bytesRead;
		}


		/// <summary>
		/// Streams a chunked blob; the total length is not known until ChunkEnd.
		/// </summary>
		private class ChunkedBinaryBlobReader
			: BinaryBlobReaderBase
		{
			// Constructors
			public ChunkedBinaryBlobReader(BinaryReader reader, uint initialSize)
                : base(reader)
            {
                this.RefillBuffer(initialSize);
			}


			// Implementation of abstract members
			public override long Length
			{
                // We use a get property here to make sure that a reader that doesn't
                // know about the total length of the blob cannot use this as valid
                // as we are reporting an invalid length.
				get {	throw new NotSupportedException("Stream doesn't support this operation");	}
			}


			protected override void RefillBuffer ()
			{
                byte[] moreChunkDataSize = new byte[2];
                uint chunkSize = 0;

                // The _aux variant keeps this stream from finalizing itself while it fetches its
                // own next chunk.
                int subcode = this.m_reader.impl_read_tag_check_type_aux(impl.ETypePrefix.eTypePrefix_Binary);
                switch ((byte) subcode)
                {
                    case (byte) impl.ESubcodeBinary.eSubcodeBinary_ChunkEnd:
                        this.m_outputBufferPos = -1;
                        this.m_reader = null;
                        break;

                    case (byte) impl.ESubcodeBinary.eSubcodeBinary_ChunkCont_8bits:
                        this.m_reader.impl_read_checked_aux(moreChunkDataSize, 0, 1);
                        chunkSize = moreChunkDataSize[0];
                        this.RefillBuffer(chunkSize);
                        break;

                    case (byte) impl.ESubcodeBinary.eSubcodeBinary_ChunkCont_16bits:
                        this.m_reader.impl_read_checked_aux(moreChunkDataSize, 0, 2);
                        intrinsics.from_big_endian(moreChunkDataSize);
                        chunkSize = BitConverter.ToUInt16(moreChunkDataSize, 0);
                        this.RefillBuffer(chunkSize);
                        break;

                    default:
                        BinaryReader reader = this.m_reader;
                        this.m_outputBufferPos = -1;
                        this.m_reader = null;
                        reader.impl_throw_unexpected_tag();
                        break;
                }
			}


            /// <summary>
            ///  Refills the buffer with a new chunk of at most the specified size.
            /// </summary>
            /// <param name="chunkSize">The size of the new buffer.</param>
            private void RefillBuffer(uint chunkSize)
            {
                // Chunk sizes are at most 16 bits, so each chunk fits in the 65535-byte output
                // buffer.
                this.m_reader.impl_read_checked_aux(this.m_outputBuffer, 0, chunkSize);
                this.m_outputBufferPos = 0;
                this.m_outputBufferSize = (int) chunkSize;
            }
        }


        /// <summary>
        /// Open marker range in reader byte offsets; for an unsized marker end equals start.
        /// </summary>
        private class MarkerStackItem
        {
            // Constructors
            public MarkerStackItem()
            {
                m_startPos = 0;
                m_endPos = 0;
            }

            // Members
            public ulong m_startPos;
            public ulong m_endPos;
        }


        /// <summary>
        /// Read-only, forward-only Stream over blob payload; a null m_reader means the blob is
        /// exhausted or finalized.
        /// </summary>
        private abstract class BinaryBlobReaderBase
            : Stream
            , IStreamReaderImplBase
        {
            // Constructors
            public BinaryBlobReaderBase (BinaryReader reader)
            {
                this.m_reader = reader;
                this.m_outputBuffer = new byte[65535];
                this.m_outputBufferSize = 0;
                this.m_outputBufferPos = 0;
                this.m_outputTotalPos = 0;
            }


            // Methods
            public void FinalizeImpl ()
            {
                this.m_reader = null;
                this.m_outputBufferPos = -1;
            }


            // Implementation of abstract members of Stream
            public override bool CanRead
            {
                get {   return true;    }
            }


            public override bool CanSeek
            {
                get {   return false;   }
            }


            public override bool CanWrite
            {
                get {   return false;   }
            }


            public override long Position
            {
                get { return this.m_outputTotalPos; }

                set
                {
                    throw new NotSupportedException(
                        "Stream does not support seeking");
                }
            }


            public override void Flush()
            {
            }


            public override int Read (byte[] buffer, int offset, int count)
            {
                #region Validation logic

                if (buffer == null)
                {
                    throw new ArgumentNullException("buffer");
                }

                if (offset < 0)
                {
                    throw new ArgumentOutOfRangeException("offset");
                }

                if (count < 0)
                {
                    throw new ArgumentOutOfRangeException("count");
                }

                if (offset + count > buffer.Length)
                {
                    throw new ArgumentException();
                }

                // A zero-byte request returns at once, without refilling or blocking.
                if (count == 0)
                {
                    // Don't block, reader extensions use this kind of check.
                    return 0;
                }

                if (this.m_reader == null)
                {
                    return 0;
                }

                #endregion

                // The issue of whether a call to this Read method may block or
                // not is a hot topic in .NET.  We consider returning zero as
                // meaning to stop reading from the stream.  Otherwise we never
                // return zero and always fulfill the request of bytes (which may
                // mean blocking).
                if (this.m_outputBufferPos == this.m_outputBufferSize)
                {
                    this.RefillBuffer();

                    if (this.m_reader == null)
                    {
                        return 0;
                    }
                }

                int toRead = count;
                int totalBytesRead = 0;
                int bufferCopyOffset = 0;

                int copySize = Math.Min(count,
                                        this.m_outputBufferSize -
                                            this.m_outputBufferPos);

                Array.Copy(this.m_outputBuffer, this.m_outputBufferPos,
                           buffer, offset,
                           copySize);

                toRead -= copySize;
                totalBytesRead += copySize;
                bufferCopyOffset += copySize;

                this.m_outputBufferPos += copySize;
                this.m_outputTotalPos += copySize;

                // Chunks keep being pulled until the request is met, so a short return always
                // means the blob has ended.
                while (toRead != 0)
                {
                    this.RefillBuffer();
                    if (this.m_reader == null)
                    {
                        break;
                    }

                    copySize = Math.Min(toRead,
                                        this.m_outputBufferSize -
                                            this.m_outputBufferPos);

                    Array.Copy(this.m_outputBuffer, this.m_outputBufferPos,
                               buffer, offset + bufferCopyOffset,
                               copySize);
                    toRead -= copySize;
                    totalBytesRead += copySize;
                    bufferCopyOffset += copySize;

                    this.m_outputBufferPos += copySize;
                    this.m_outputTotalPos += copySize;
                }

                return totalBytesRead;
            }


            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException("Stream doesn't support seeking");
            }


            public override void SetLength(long value)
            {
                throw new NotSupportedException("Stream doesn't support this operation");
            }


            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException("Stream doesn't support writing");
            }

            // Abstract and virtual methods
            abstract protected void RefillBuffer();

            // Members
            protected BinaryReader m_reader;
            protected byte[] m_outputBuffer;
            protected int m_outputBufferSize;
            protected int m_outputBufferPos;
            protected long m_outputTotalPos;
        }


        private interface IStreamReaderImplBase
        {
            void FinalizeImpl ();
        }


        // Private serialization constructs

        // Private serialization methods

        private int impl_read_tag_check_type(impl.ETypePrefix typePrefix)
        {
            this.PrepareNext ();
            return this.impl_read_tag_check_type_aux(typePrefix);
        }


        /// <summary>
        /// Reads and checks one tag byte without finalizing the active stream; stream readers rely
        /// on this for their own chunk tags.
        /// </summary>
        private int impl_read_tag_check_type_aux(impl.ETypePrefix typePrefix)
        {
            if (this.check_eof())
            {
                throw new ReaderEofException(
                    "Unable to read tag byte, reader is EOF");
            }

            // A tag of the wrong type throws before the tag is consumed, so the position stays on
            // the offending tag.
            if (impl.type_prefix_from_binary_tag_byte(this.m_pBuffer[this.m_bufferPos]) != typePrefix)
            {
                throw new ReaderDataTypeMismatchException(string.Format(
                    "Current tag has unexpected type prefix.  Expected={0}, Actual={1} (ActualTag=0x{2:x})",
                    impl.type_prefix_as_string(typePrefix),
                    impl.type_prefix_as_string(impl.type_prefix_from_binary_tag_byte(this.m_pBuffer[this.m_bufferPos])),
                    this.m_pBuffer[this.m_bufferPos]));
            }

            // The tag is kept in m_curTag so impl_throw_unexpected_tag can report it after the
            // subcode checks.
            this.m_curTag = this.m_pBuffer[this.m_bufferPos];
            ++this.m_bufferPos;
            ++this.m_bytesRead;

            return impl.subcode_from_binary_tag_byte(this.m_curTag);
		}


        /// <summary>
        /// Returns the next tag byte without consuming it, or -1 at end of data.
        /// </summary>
        private int impl_peek_next_tag()
        {
            this.PrepareNext();

            if (this.check_eof())
            {
                return -1;
            }

            return this.m_pBuffer[this.m_bufferPos];
        }


        private uint impl_read(byte[] data, uint size)
        {
            return this.read_aux(data, size);
        }


        private uint impl_read(byte[] data, int startOffset, uint size)
        {
            return this.read_aux(data, startOffset, size);
        }


        private uint impl_read_aux(byte[] data, int startOffset, uint size)
        {
            return this.read_aux(data, startOffset, size);
        }


        private uint impl_skip(uint count)
        {
            return this.skip_aux(count);
        }


        /// <summary>
        /// Returns remaining bytes in stream plus buffer, or uint.MaxValue if the stream cannot
        /// report its length.
        /// </summary>
        private uint impl_bytes_remaining()
        {
            this.throw_if_closed();

			uint totalAvailable;

			try
			{
				// Length and Position throw on non-seekable streams; the catch turns that into the
				// unknown value.
				totalAvailable = (uint)(this.BaseStream.Length - this.BaseStream.Position);

                totalAvailable += this.m_bufferSize - this.m_bufferPos;
			}
			catch (Exception)
			{
				totalAvailable = uint.MaxValue;
			}

            return totalAvailable;
        }


        private void impl_throw_unexpected_tag()
        {
            throw new ReaderDataTypeMismatchException(string.Format(
                "Tag has unexpected value.  Type={0}, Value=0x{1:x}",
                impl.type_prefix_as_string(impl.type_prefix_from_binary_tag_byte(this.m_curTag)),
                this.m_curTag));
        }


        /// <summary>
        /// Reports end of data, refilling the buffer first if it has been used up.
        /// </summary>
        private bool check_eof()
        {
            if (this.m_bufferPos != this.m_bufferSize)
            {
                return false;
            }
            else if (this.m_bufferSize == 0)
            {
                return true;
            }
            else
            {
                this.RefillBuffer();

                // If the buffer refresh didn't bring in any data, then it means
                // the stream is EOF.  Otherwise we wouldn't have been allowed
                // to continue.
                return this.m_bufferSize == 0;
            }
        }


        // Public serialization methods

        /// <summary>
        ///  Checks the next tag available in the input data stream and returns
        ///  a token describing what kind of element the callee can expect.
        /// </summary>
        /// <returns>
        ///  A token representing the type of the next element or
        ///  eToken_EOF if the input data has been read entirely and there are
        ///  no elements left to read.
        /// </returns>
        internal override Reader.EToken NextToken ()
        {
            // Peeking also finalizes any active stream, so the token reflects the next real
            // element.
            int nextTag = this.impl_peek_next_tag();
            if (nextTag < 0)
            {
                return EToken.eToken_EOF;
            }

            impl.ETypePrefix prefixType = impl.type_prefix_from_binary_tag_byte(nextTag);
            switch (prefixType)
            {
                case impl.ETypePrefix.eTypePrefix_Null:
                    return EToken.eToken_Null;

                case impl.ETypePrefix.eTypePrefix_Boolean:
                    return Reader.EToken.eToken_Boolean;

                case impl.ETypePrefix.eTypePrefix_SignedInteger:
                    return Reader.EToken.eToken_SignedInteger;

                case impl.ETypePrefix.eTypePrefix_UnsignedInteger:
                    return Reader.EToken.eToken_UnsignedInteger;

                case impl.ETypePrefix.eTypePrefix_IEEE754:
                    return Reader.EToken.eToken_Double;

                case impl.ETypePrefix.eTypePrefix_String:
                    return Reader.EToken.eToken_String;

                case impl.ETypePrefix.eTypePrefix_AbsoluteTime:
                    return Reader.EToken.eToken_AbsoluteTime;

                case impl.ETypePrefix.eTypePrefix_RelativeTime:
                    return Reader.EToken.eToken_RelativeTime;

                case impl.ETypePrefix.eTypePrefix_Uuid:
                    return Reader.EToken.eToken_Uuid;

                case impl.ETypePrefix.eTypePrefix_Binary:
                    return Reader.EToken.eToken_Binary;

                case impl.ETypePrefix.eTypePrefix_Sequence:
                {
                    impl.ESubcodeSequence subcode = (impl.ESubcodeSequence)
                                                    impl.subcode_from_binary_tag_byte((byte) nextTag);

                    switch (subcode)
                    {
                        case impl.ESubcodeSequence.eSubcodeSequence_Separator:
                            return Reader.EToken.eToken_SequenceSeparator;

                        case impl.ESubcodeSequence.eSubcodeSequence_End:
                            return Reader.EToken.eToken_SequenceEnd;

                        // Any sequence subcode other than Separator and End is a start form
                        // carrying a count hint.
                        default:
                            // All the other subcodes are sequence start subcodes,
                            // which hold an element count hint.
                            return Reader.EToken.eToken_SequenceStart;
                    }
                }

                case impl.ETypePrefix.eTypePrefix_Marker:
                {
                    impl.ESubcodeMarker subcode = (impl.ESubcodeMarker)
                                                  impl.subcode_from_binary_tag_byte((byte) nextTag);

                    switch (subcode)
                    {
                        case impl.ESubcodeMarker.eSubcodeMarker_Start:
                        case impl.ESubcodeMarker.eSubcodeMarker_Size_8bits:
                        case impl.ESubcodeMarker.eSubcodeMarker_Size_16bits:
                        case impl.ESubcodeMarker.eSubcodeMarker_Size_32bits:
                        case impl.ESubcodeMarker.eSubcodeMarker_Size_64bits:
                            return Reader.EToken.eToken_MarkerStart;

                        case impl.ESubcodeMarker.eSubcodeMarker_End:
                            return Reader.EToken.eToken_MarkerEnd;

                        // Unknown marker subcodes fall through to eToken_Unknown.
                        default:
                            break;
                    }
                }
                break;
            }

            // If we return this, it's a bug in our code, or the input is corrupt
            // at first byte of the next tag.
            return Reader.EToken.eToken_Unknown;
		}


        /// <summary>
        /// Consumes one whole element, including all contents of nested sequences and markers.
        /// </summary>
        public override void SkipElement()
        {
            int subcode;

            // The idea of skipping is to skip one whole element, which might
            // be a container like marker, sequence or a class.  If it's a
            // container, we need to keep an internal tracking of these, so
            // that skipping over marker start and end tags works.

            int currentTag = this.impl_peek_next_tag();
            if (currentTag < 0)
            {
                throw new ReaderEofException(
                    "Unexpected end of data, expecting tag");
            }

            impl.ETypePrefix typePrefix = impl.type_prefix_from_binary_tag_byte(currentTag);
            switch (typePrefix)
            {
                case impl.ETypePrefix.eTypePrefix_Null:
                    if (this.impl_read_tag_check_type(impl.ETypePrefix.eTypePrefix_Null) !=
                        (int) impl.ESubcodeNull.eSubcodeNull_Null)
                    {
                        this.impl_throw_unexpected_tag();
                    }
                    break;

                case impl.ETypePrefix.eTypePrefix_Boolean:
                    subcode = this.impl_read_tag_check_type(impl.ETypePrefix.eTypePrefix_Boolean);
                    if (subcode != (int) impl.ESubcodeBoolean.eSubcodeBoolean_false &&
                        subcode != (int) impl.ESubcodeBoolean.eSubcodeBoolean_true)
                    {
                        this.impl_throw_unexpected_tag();
                    }
                    break;

                case impl.ETypePrefix.eTypePrefix_SignedInteger:
                case impl.ETypePrefix.eTypePrefix_UnsignedInteger:
                    subcode = this.impl_read_tag_check_type(typePrefix);
                    // Integer subcodes from 8bits up to 10 carry 1, 2 or 4 payload bytes; 0, +1
                    // and -1 carry none.
                    if (subcode >= (int) impl.ESubcodeInteger.eSubcodeInteger_8bits &&
                        subcode <= (int) impl.ESubcodeInteger.eSubcodeInteger_512bits)
                    {
                        // Payload width is 2^(subcode − 8bits) bytes, e.g. the first sized subcode
                        // gives 1 byte.
                        this.impl_skip_checked(1U << (subcode - (int) impl.ESubcodeInteger.eSubcodeInteger_8bits));
                    }
                    else if (subcode != (int)impl.ESubcodeInteger.eSubcodeInteger_0 &&
                             subcode != (int)impl.ESubcodeInteger.eSubcodeInteger_pos1 &&
                             subcode != (int)impl.ESubcodeInteger.eSubcodeInteger_neg1)
                    {
                        this.impl_throw_unexpected_tag();
                    }
                    break;

                case impl.ETypePrefix.eTypePrefix_IEEE754:
                    subcode = this.impl_read_tag_check_type(impl.ETypePrefix.eTypePrefix_IEEE754);
                    switch (subcode)
                    {
                        case (int) impl.ESubcodeIEEE754.eSubcodeIEEE754_0:
                        case (int) impl.ESubcodeIEEE754.eSubcodeIEEE754_pos1:
                        case (int) impl.ESubcodeIEEE754.eSubcodeIEEE754_neg1:
                            // No additional data to skip
                            break;

                        case (int) impl.ESubcodeIEEE754.eSubcodeIEEE754_double_2:
                            this.impl_skip_checked(2);
                            break;

                        case (int) impl.ESubcodeIEEE754.eSubcodeIEEE754_double_3:
                            this.impl_skip_checked(3);
                            break;

                        case (int) impl.ESubcodeIEEE754.eSubcodeIEEE754_double_4:
                            this.impl_skip_checked(4);
                            break;

                        case (int) impl.ESubcodeIEEE754.eSubcodeIEEE754_double_8:
                            this.impl_skip_checked(8);
                            break;

                        default:
                            this.impl_throw_unexpected_tag();
                            break;
                    }
                    break;

                case impl.ETypePrefix.eTypePrefix_AbsoluteTime:
                case impl.ETypePrefix.eTypePrefix_RelativeTime:
                    subcode = this.impl_read_tag_check_type(typePrefix);
                    switch (subcode)
                    {
                        case (int) impl.ESubcodeTime.eSubcodeTime_Zero:
                        case (int) impl.ESubcodeTime.eSubcodeTime_Infinite:
                            break;

                        case (int) impl.ESubcodeTime.eSubcodeTime_32bits:
                            this.impl_skip_checked(4);
                            break;

                        case (int) impl.ESubcodeTime.eSubcodeTime_64bits:
                            this.impl_skip_checked(8);
                            break;

                        default:
                            this.impl_throw_unexpected_tag();
                            break;
                    }
                    break;

                case impl.ETypePrefix.eTypePrefix_Uuid:
                    subcode = this.impl_read_tag_check_type(impl.ETypePrefix.eTypePrefix_Uuid);
                    switch (subcode)
                    {
                        case (int) impl.ESubcodeUuid.eSubcodeUuid_Null:
                            break;

                        case (int) impl.ESubcodeUuid.eSubcodeUuid_128bits:
                            this.impl_skip_checked(16);
                            break;

                        default:
                            this.impl_throw_unexpected_tag();
                            break;
                    }
                    break;

                case impl.ETypePrefix.eTypePrefix_String:
                case impl.ETypePrefix.eTypePrefix_Binary:
                    this.skip_binary_aux(typePrefix);
                    break;

                case impl.ETypePrefix.eTypePrefix_Sequence:
                    this.ReadSequenceStart();

                    // Each element may take several elements' worth of data; everything up to the
                    // next separator or end is skipped.
                    while (this.ReadSequenceNext())
                    {
                        // Skip the elements of the current item until the next
                        // separator or the end of the sequence.
                        while (true)
                        {
                            currentTag = this.impl_peek_next_tag();
                            if (impl.type_prefix_from_binary_tag_byte(currentTag) == impl.ETypePrefix.eTypePrefix_Sequence)
                            {
                                impl.ESubcodeSequence sequenceSubcode = (impl.ESubcodeSequence)impl.subcode_from_binary_tag_byte((byte)currentTag);
                                if (sequenceSubcode == impl.ESubcodeSequence.eSubcodeSequence_Separator ||
                                    sequenceSubcode == impl.ESubcodeSequence.eSubcodeSequence_End)
                                {
                                    break;
                                }
                            }

                            SkipElement();
                        }
                    }
                    // The return skips the common break; ReadSequenceNext has already consumed the
                    // end tag.
                    return;

                case impl.ETypePrefix.eTypePrefix_Marker:
                    this.ReadMarkerStart();
                    // ReadMarkerEnd skips the marker's remaining content by size or by scanning
                    // for its end tag.
                    this.ReadMarkerEnd();
                    break;

                default:
                    throw new ReaderDataTypeMismatchException(string.Format(
                        "Current tag has unknown type prefix.  Actual={0} (ActualTag=0x{1:x})",
                        impl.type_prefix_as_string(impl.type_prefix_from_binary_tag_byte(currentTag)),
                        (byte)currentTag));
            }
        }


        /// <summary>
        ///  Reads a null marshaled type from the reader input stream.
        /// </summary>
        public override void ReadNull()
        {
            int subcode = this.impl_read_tag_check_type(impl.ETypePrefix.eTypePrefix_Null);

            if (subcode != (int) impl.ESubcodeNull.eSubcodeNull_Null)
            {
                this.impl_throw_unexpected_tag();
            }
        }


        /// <summary>
        ///  If the next tag has the type null marshaling prefix, reads
        ///  the null element off the reader and returns true.  Otherwise it
        ///  does not modify the reader state and returns false.
        /// </summary>
        /// <returns>True if a null element was actually read.</returns>
        public override bool TryReadNull()
        {
            // If the next tag is not null, nothing is consumed and the reader is left as it was.
            int nextTag = this.impl_peek_next_tag();

            if (nextTag < 0 ||
                impl.type_prefix_from_binary_tag_byte(nextTag) !=
                     impl.ETypePrefix.eTypePrefix_Null)
            {
                return false;
            }

            this.ReadNull();
            return true;
        }


        /// <summary>
        ///  Reads a boolean marshaled type from the reader input stream.
        /// </summary>
        /// <returns>
        ///  The boolean value corresponding to the marshaled representation.
        /// </returns>
        public override bool ReadBool()
        {
            int subcode = this.impl_read_tag_check_type(impl.ETypePrefix.eTypePrefix_Boolean);

            if (subcode == (int) impl.ESubcodeBoolean.eSubcodeBoolean_true)
            {
                return true;
            }
            else if (subcode != (int) impl.ESubcodeBoolean.eSubcodeBoolean_false)
            {
                this.impl_throw_unexpected_tag();
            }

            return false;
        }


        /// <summary>
        ///  Reads a signed integer number marshaled type from the reader input
        ///  stream, using the specified number of bytes.
        /// </summary>
        /// <param name="p">
        ///  The byte array where to store the big endian number with the exact
        ///  same data as read from the reader input stream.
        /// </param>
        /// <param name="size">
        ///  The size of the integer, in bytes.  An exception is thrown if the
        ///  unmarshaled value overflows or underflows the specified size.
        /// </param>
        public override void ReadIntBigEndian(byte[] p, uint size)
        {
            // The result is written into p as a size-byte big-endian two's-complement value,
            // sign-extended or narrowed from the stored width.
            int subcode = this.impl_read_tag_check_type(
                                    impl.ETypePrefix.eTypePrefix_SignedInteger);

            // Value zero carries no payload and fills all size bytes; size 0 is accepted here.
            if (subcode == (int) impl.ESubcodeInteger.eSubcodeInteger_0)
            {
                for (uint i = 0; i < size; i++)
                {
                    p[i] = 0x00;
                }

                return;
            }

            if (subcode == (int) impl.ESubcodeInteger.eSubcodeInteger_pos1)
            {
                if (size == 0)
                {
                    throw new ReaderDataTypeMismatchException(string.Format(
                        "Number of bits required to represent marshaled signed number " +
                            "exceeds expected number of bits.  Expected={0}bits, Actual={1}bits",
                        0, 8));
                }

                // +1 sets only the last big-endian byte.
                p[size - 1] = 0x01;
                if (size > 1)
                {
                    for (uint i = 0; i < size - 1; i++)
                    {
                        p[i] = 0x00;
                    }
                }

                return;
            }

            if (subcode == (int) impl.ESubcodeInteger.eSubcodeInteger_neg1)
            {
                if (size == 0)
                {
                    throw new ReaderDataTypeMismatchException(string.Format(
                        "Number of bits required to represent marshaled signed number " +
                            "exceeds expected number of bits.  Expected={0}bits, Actual={1}bits",
                        0, 8));
                }

                // −1 in two's complement is all bytes 0xFF at every width.
                for (uint i = 0; i < size; i++)
                {
                    p[i] = 0xff;
                }

                return;
            }

            if (subcode < (int) impl.ESubcodeInteger.eSubcodeInteger_8bits ||
                subcode > (int) impl.ESubcodeInteger.eSubcodeInteger_512bits)
            {
                this.impl_throw_unexpected_tag();
            }

            // Stored width is 1, 2 or 4 bytes, e.g. subcode 8bits+2 gives 4 bytes.
            uint marshaledSize = (uint) (1 << ((byte)subcode - (int) impl.ESubcodeInteger.eSubcodeInteger_8bits));

            if (marshaledSize == size)
            {
                this.impl_read_checked(p, size);
                return;
            } 

            byte[] buffer = new byte[256];

            this.impl_read_checked(buffer, marshaledSize);
            // Arithmetic shift gives 0x00 for non-negative and 0xFF for negative values, the byte
            // used to fill the high end.
            byte signExtendBase = (byte) ((sbyte) buffer[0] >> 7);

            if (size > marshaledSize)
            {
                // Widening: the high bytes get the sign fill, e.g. stored 0xFE into 4 bytes gives
                // FF FF FF FE.
                for (uint i = 0; i < size - marshaledSize; ++i)
                {
                    p[i] = signExtendBase;
                }

                for (uint i = 0; i < marshaledSize; ++i)
                {
                    p[i + size - marshaledSize] = buffer[i];
                }
            }
            else
            {
                // We first identify the minimal number of bytes needed to store the
                // number, in case it does not exceed what we expected
                uint i = 0;
                // Leading bytes equal to the sign fill are counted, since they are redundant when
                // narrowing.
                for ( ; i < marshaledSize && buffer[i] == signExtendBase; ++i) ;
                // A sign byte is kept if the first significant byte's top bit differs from the
                // sign, e.g. 00 80 stays two bytes for +128.
                if (i == marshaledSize || ((buffer[i] ^ signExtendBase) & 0x80) != 0)
                {
                    // Make sure we include one sign byte in this case
                    --i;
                }

                // Narrowing is allowed only if the significant bytes fit; the low size bytes are
                // then copied.
                if (marshaledSize - i <= size)
                {
                    for (uint j = 0; j < size; ++j)
                    {
                        p[j] = buffer[marshaledSize - size + j];
                    }
                }
                else
                {
                    throw new ReaderDataTypeMismatchException(string.Format(
                        "Number of bits required to represent marshaled signed number " +
                            "exceeds expected number of bits.  Expected={0}bits, Actual={1}bits",
                        size * 8, (marshaledSize - i) * 8));
                }
            }
        }


        /// <summary>
        ///  Reads an unsigned number marshaled type from the reader input stream,
        ///  using the specified number of bytes.
        /// </summary>
        /// <param name="p">
        ///  The byte array where to store the big endian number with the exact
        ///  same data as read from the reader input stream.
        /// </param>
        /// <param name="size">
        ///  The size of the integer, in bytes.  An exception is thrown if the
        ///  unmarshaled value overflows or underflows the specified size.
        /// </param>
        public override void ReadUIntBigEndian(byte[] p, uint size)
        {
            int subcode = this.impl_read_tag_check_type(
                                    impl.ETypePrefix.eTypePrefix_UnsignedInteger);

            if (subcode == (int) impl.ESubcodeInteger.eSubcodeInteger_0)
            {
                // Value zero fills the output with zeros; size 0 is accepted.
                for (int i = 0; i < size; i++)
                {
                    p[i] = 0x00;
                }

                return;
            }

            if (subcode == (int) impl.ESubcodeInteger.eSubcodeInteger_pos1)
            {
                if (size == 0)
                {
                    throw new ReaderDataTypeMismatchException(string.Format(
                        "Number of bits required to represent marshaled signed number " +
                            "exceeds expected number of bits.  Expected={0}bits, Actual={1}bits",
                        0, 8));
                }

                p[size - 1] = 0x01;
                if (size > 1)
                {
                    for (uint i = 0; i < size - 1; i++)
                    {
                        p[i] = 0x00;
                    }
                }

                return;
            }

            if (subcode < (int) impl.ESubcodeInteger.eSubcodeInteger_8bits ||
                subcode > (int) impl.ESubcodeInteger.eSubcodeInteger_512bits)
            {
                this.impl_throw_unexpected_tag();
            }

            uint marshaledSize = (uint) (1 << ((byte) subcode - (int) impl.ESubcodeInteger.eSubcodeInteger_8bits));

            if (marshaledSize == size)
            {
                this.impl_read_checked(p, size);
                return;
            }

            byte[] buffer = new byte[256];

            this.impl_read_checked(buffer, marshaledSize);
            // Widening an unsigned value pads the high bytes with zeros.
            if (size > marshaledSize)
            {
                for (uint i = 0; i < size - marshaledSize; ++i)
                {
                    p[i] = 0x00;
                }

                for (uint i = 0; i < marshaledSize; ++i)
                {
                    p[i + size - marshaledSize] = buffer[i];
                }
            }
            else
            {
                // We first identify the minimal number of bytes needed to store the
                // number, in case it does not exceed what we expected
                uint i = 0;
                // Leading zero bytes are counted, always keeping at least the last byte, e.g. 00
                // 00 01 2C needs 2 bytes.
                for ( ; i < marshaledSize - 1 && buffer[i] == 0; ++i) ;

                // The value fits if its significant bytes fit; the lower size bytes are copied,
                // e.g. 00 00 01 2C into 2 bytes gives 01 2C.
                if (marshaledSize - i <= size)
                {
                    for (uint j = 0; j < size; ++j)
                    {
                        p[j] = buffer[marshaledSize - size + j];
                    }
                }
                else
                {
                    throw new ReaderDataTypeMismatchException(string.Format(
                        "Number of bits required to represent marshaled signed number " +
                            "exceeds expected number of bits.  Expected={0}bits, Actual={1}bits",
                        size * 8, (marshaledSize - i) * 8));
                }
            }
        }


        /// <summary>
        ///  Reads a double marshaled type from the reader input stream.
        /// </summary>
        /// <returns>
        ///  The double value corresponding to the marshaled representation.
        /// </returns>
        public override double ReadDouble()
        {
			int subcode = this.impl_read_tag_check_type(impl.ETypePrefix.eTypePrefix_IEEE754);

            double doubleValue = 0;
            byte[] bytes = new byte[8];
            byte[] doubleBytes = new byte[8];

			switch (subcode)
			{
				case (int) impl.ESubcodeIEEE754.eSubcodeIEEE754_pos1:
					doubleValue = 1;
					break;

				case (int) impl.ESubcodeIEEE754.eSubcodeIEEE754_neg1:
					doubleValue = -1;
					break;

				// Short forms hold the high-order bytes of a double; the rest stays zero, e.g. 2
				// bytes keep sign, exponent and 4 mantissa bits.
				case (int) impl.ESubcodeIEEE754.eSubcodeIEEE754_double_2:
					bytes = new byte[2];
					this.impl_read_checked(bytes, 2);
					Array.Copy(bytes, 0, doubleBytes, 0, 2);
                    // The byte order is swapped after the short bytes sit at the front, so they
                    // end up as the double's most significant bytes.
                    intrinsics.from_big_endian(doubleBytes);
					doubleValue = BitConverter.ToDouble(doubleBytes, 0);
					break;

				case (int) impl.ESubcodeIEEE754.eSubcodeIEEE754_double_3:
					bytes = new byte[3];
					this.impl_read_checked(bytes, 3);
					Array.Copy(bytes, 0, doubleBytes, 0, 3);
                    intrinsics.from_big_endian(doubleBytes);
					doubleValue = BitConverter.ToDouble(doubleBytes, 0);
					break;

				case (int) impl.ESubcodeIEEE754.eSubcodeIEEE754_double_4:
					bytes = new byte[4];
					this.impl_read_checked(bytes, 4);
					Array.Copy(bytes, 0, doubleBytes, 0, 4);
                    intrinsics.from_big_endian(doubleBytes);
					doubleValue = BitConverter.ToDouble(doubleBytes, 0);
					break;

				case (int) impl.ESubcodeIEEE754.eSubcodeIEEE754_double_8:
					bytes = new byte[8];
					this.impl_read_checked(bytes, 8);
                    intrinsics.from_big_endian(bytes);
					doubleValue = BitConverter.ToDouble(bytes, 0);
					break;

				case (int) impl.ESubcodeIEEE754.eSubcodeIEEE754_0:
					break;

				default:
					// Quadruple-precision subcodes are recognised but rejected as not
					// supported.
					if (subcode >= (int) impl.ESubcodeIEEE754.eSubcodeIEEE754_quadruple_3 &&
						subcode <= (int) impl.ESubcodeIEEE754.eSubcodeIEEE754_quadruple_16)
                    {
                        throw new NotSupportedException("Reading of quadruple IEEE-754 marshaled representation not yet supported");
                    }

					this.impl_throw_unexpected_tag();
					break;
			}

            return doubleValue;
        }


        /// <summary>
        ///  Reads a string marshaled type from the reader input stream.
        /// </summary>
        /// <returns>
        ///  The string value corresponding to the marshaled representation.
        /// </returns>
        public override string ReadString()
        {
            int subcode = this.impl_read_tag_check_type(impl.ETypePrefix.eTypePrefix_String);

            if (subcode == (int) impl.ESubcodeBinary.eSubcodeBinary_Empty)
            {
                return string.Empty;
            }

			// Lengths up to 255 (the 8-bit size form) fit in this 256-byte scratch buffer.
			byte[] strBuffer = new byte[256];

			if (subcode <= (int) impl.ESubcodeBinary.eSubcodeBinary_Size_7)
			{
				this.impl_read_checked(strBuffer, (uint) subcode);
				return System.Text.Encoding.UTF8.GetString(strBuffer, 0, subcode);
			}

			if (subcode == (int) impl.ESubcodeBinary.eSubcodeBinary_Size_8bits)
			{
				this.impl_read_checked(strBuffer, 1);
				uint byteCount = strBuffer[0];
				this.impl_read_checked(strBuffer, byteCount);
				return System.Text.Encoding.UTF8.GetString(strBuffer, 0, (int) byteCount);
			}

			// Longer and chunked strings go to the helper, which applies the size checks.
			return this.read_large_string_aux((impl.ESubcodeBinary)subcode);
        }


        /// <summary>
        ///  Reads an absolute time marshaled type from the reader input stream.
        /// </summary>
        /// <returns>
        ///  The absolute time value corresponding to the marshaled representation.
        /// </returns>
        public override DateTime ReadAbsoluteTime()
        {
			int subcode = this.impl_read_tag_check_type(impl.ETypePrefix.eTypePrefix_AbsoluteTime);

			DateTime timeValue;

			switch (subcode)
			{
				// Zero means the Unix epoch in UTC, not DateTime.MinValue.
				case (int) impl.ESubcodeTime.eSubcodeTime_Zero:
					// eSubcodeTime_Zero is defined to mean the UTC unix epoch time
                    timeValue = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
					break;

				case (int) impl.ESubcodeTime.eSubcodeTime_Infinite:
					// eSubcodeTime_Infinite is defined to mean forever, represent it as the
					// end of time as represented by the standard .NET classes.
					timeValue = DateTime.MaxValue;
					break;

				case (int) impl.ESubcodeTime.eSubcodeTime_32bits:
					{
						byte[] buffer = new byte[4];
						this.impl_read_checked(buffer, 4);
                        intrinsics.from_big_endian(buffer);
						int nsecs = BitConverter.ToInt32(buffer, 0);

						// eSubcodeTime_32bits holds the number of nanoseconds since
						// the unix epoch.
						timeValue = DateTime.FromFileTimeUtc(nsecs / 100 + impl.FILETIME_TO_EPOCH_OFFSET);
					}
					break;

				case (int) impl.ESubcodeTime.eSubcodeTime_64bits:
					{
						byte[] buffer = new byte[8];
						this.impl_read_checked(buffer, 8);
                        intrinsics.from_big_endian(buffer);
						long nsecs = BitConverter.ToInt64(buffer, 0);

						// eSubcodeTime_64bits holds the number of nanoseconds since
						// the unix epoch.
						timeValue = DateTime.FromFileTimeUtc(nsecs / 100 + impl.FILETIME_TO_EPOCH_OFFSET);
					}
					break;

				default:
					this.impl_throw_unexpected_tag();
					// Never reached; the throw above comes first, and the assignment only
					// satisfies definite assignment.
					timeValue = DateTime.Now;
					break;
			}

            return timeValue;
        }


        /// <summary>
        ///  Reads a relative time marshaled type from the reader input stream.
        /// </summary>
        /// <returns>
        ///  The relative time value corresponding to the marshaled representation.
        /// </returns>
        public override long ReadRelativeTimeNs()
        {
			int subcode = this.impl_read_tag_check_type(impl.ETypePrefix.eTypePrefix_RelativeTime);

			long rawNanoseconds;

			switch (subcode)
			{
				case (int) impl.ESubcodeTime.eSubcodeTime_Zero:
					rawNanoseconds = 0;
					break;

				case (int) impl.ESubcodeTime.eSubcodeTime_Infinite:
					// eSubcodeTime_Infinite is defined to mean forever, we use
                    // the maximum value for the nanosecond count.
					rawNanoseconds = Int64.MaxValue;
					break;

				case (int) impl.ESubcodeTime.eSubcodeTime_32bits:
					{
						byte[] buffer = new byte[4];
						this.impl_read_checked(buffer, 4);
                        intrinsics.from_big_endian(buffer);
						int nsecs = BitConverter.ToInt32(buffer, 0);

                		rawNanoseconds = nsecs;
					}
					break;

				case (int) impl.ESubcodeTime.eSubcodeTime_64bits:
					{
						byte[] buffer = new byte[8];
						this.impl_read_checked(buffer, 8);
                        intrinsics.from_big_endian(buffer);
						long nsecs = BitConverter.ToInt64(buffer, 0);

						rawNanoseconds = nsecs;
					}
					break;

				default:
					this.impl_throw_unexpected_tag();
					rawNanoseconds = 0;
					break;
			}

            return rawNanoseconds;
		}


        /// <summary>
        ///  Reads a UUID marshaled type from the reader input stream.
        /// </summary>
        /// <returns>
        ///  The UUID value corresponding to the marshaled representation.
        /// </returns>
        public override Guid ReadGuid()
        {
			int subcode = this.impl_read_tag_check_type(impl.ETypePrefix.eTypePrefix_Uuid);

            // The null UUID subcode carries no payload and reads as Guid.Empty.
            if (subcode == (int) impl.ESubcodeUuid.eSubcodeUuid_Null)
            {
                return Guid.Empty;
            }

			if (subcode != (int) impl.ESubcodeUuid.eSubcodeUuid_128bits)
			{
				this.impl_throw_unexpected_tag();
			}

            byte[] data = new byte[16];
            this.impl_read_checked(data, 16);

            // The 16 bytes are passed as they are to the Guid constructor, whose byte layout
            // treats the first three fields as little endian.
            return new Guid(data);
        }


        #endregion


        // Private members
        private const uint maxStringValueSize = 1048576;
        /// <summary>
        /// Limit of 1 MiB for strings and blobs read whole; larger ones must be streamed.
        /// </summary>
        private Stack<SequenceStackItem> m_sequencesStack;
        private byte[] m_pBuffer;
        private uint m_bufferCapacity;
        private uint m_bufferSize;
        private uint m_bufferPos;
        /// <summary>
        /// Total bytes taken from the input, used to find marker start and end positions; ulong so
        /// offsets past 4 GiB do not overflow.
        /// </summary>
        private ulong m_bytesRead;
        private Stack<MarkerStackItem> m_markerStack;
        private byte m_curTag;
		/// <summary>
		/// At most one handed-out stream is active; it is finalized before the next tag is read.
		/// </summary>
		private IStreamReaderImplBase m_pActiveBinaryStream;
    }
}

/*
 * Abstract base for an encoder that writes .NET values to a writable stream: derived classes
 * supply the primitive encodings and the base turns common types into calls on them. Integers
 * become big-endian byte arrays passed to WriteIntBigEndian or WriteUIntBigEndian with their
 * width, and TimeSpan becomes nanoseconds for WriteRelativeTimeNs. Collections are framed as
 * WriteSequenceStart, items with WriteSequenceSeparator between them, then WriteSequenceEnd. Each
 * item is written by a caller-supplied delegate or by the Write overload that GetWriteMethodFor
 * finds by reflection. The writer closes its base stream on Dispose and clears the field, after
 * which Flush does nothing.
 */
namespace PELMEDEX.Ion.Serialization
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Text;
  using System.Reflection;
  using System.Collections.Specialized;
  using Stream = System.IO.Stream;

  public abstract class Writer : IDisposable
  {
    /// <summary>
    /// Null or non-writable streams are rejected here; the stream is closed later by Dispose, so
    /// callers hand it over to the writer.
    /// </summary>
    public Writer(Stream output)
    {
      if (output == null)
      {
        throw new ArgumentNullException("output");
      }

      if (output.CanWrite == false)
      {
        throw new ArgumentException("output");
      }

      m_baseStream = output;
    }

    /// <summary>
    /// Lets callers write each sequence item themselves, which avoids the reflection lookup and
    /// covers item types with no Write overload.
    /// </summary>
    public delegate void SequenceItemSerializer<T>(Writer writer, T item);
    public interface ISerializable<CLASS_T>
    {
      void Write(Writer writer);
    }

    /// <summary>
    /// Has the instance write itself, then returns the same writer so calls can be chained.
    /// </summary>
    public static Writer Serialize<CLASS_T>(CLASS_T sourceInstance, Writer writer) where CLASS_T : ISerializable<CLASS_T>
    {
      sourceInstance.Write(writer);
      return writer;
    }

    /// <summary>
    /// Closes the stream once; a second call finds the field null and returns without doing
    /// anything.
    /// </summary>
    public virtual void Dispose()
    {
      if (null != m_baseStream)
      {
        m_baseStream.Close();
        m_baseStream = null;
      }
    }

    public virtual void Close()
    {
      Dispose();
    }

    public virtual void Flush()
    {
      if (null != m_baseStream)
      {
        m_baseStream.Flush();
      }
    }

    /// <summary>
    /// The byte width comes from the array length, so the bytes must already be in big-endian
    /// order.
    /// </summary>
    public virtual void WriteIntBigEndian(byte[] p)
    {
      WriteIntBigEndian(p, p.Length);
    }

    public virtual void WriteUIntBigEndian(byte[] p)
    {
      WriteUIntBigEndian(p, p.Length);
    }

    /// <summary>
    /// TimeSpan.MaxValue maps straight to Int64.MaxValue and is not scaled; other values go from
    /// 100 ns ticks to nanoseconds, so one second (10,000,000 ticks) becomes 1,000,000,000.
    /// </summary>
    public virtual void Write(TimeSpan value)
    {
      long t;
      if (value == TimeSpan.MaxValue)
      {
        t = Int64.MaxValue;
      }
      else
      {
        t = value.Ticks;

        // The bound is Int64.MaxValue / 100, the largest tick count that can be multiplied by 100
        // without overflowing; TimeSpan.MinValue falls below it and throws.
        if ((t > 92233720368547758L) || (t < -92233720368547758L))
        {
          throw new ArgumentOutOfRangeException("value");
        }

        t *= 100L;
      }

      WriteRelativeTimeNs(t);
    }

    /// <summary>
    /// Writes the key and then the value back to back, with no sequence framing and no separator
    /// between them. Each half uses the reflected Write overload for its declared type. An
    /// unsupported type throws NotSupportedException, and an exception raised inside Invoke arrives
    /// wrapped in TargetInvocationException.
    /// </summary>
    public virtual void Write<TKey, TValue>(KeyValuePair<TKey, TValue> value)
    {
      object[] parameters = new object[1];
      MethodInfo mi = this.GetWriteMethodFor<TKey>();
      parameters[0] = value.Key;
      mi.Invoke(this, parameters);

      mi = this.GetWriteMethodFor<TValue>();
      parameters[0] = value.Value;
      mi.Invoke(this, parameters);
    }

    public virtual void Write<T> (ICollection<T> container)
    {
      if (container == null)
      {
        throw new ArgumentNullException("container");
      }

      // Count is given as a hint so that compact encodings can emit the length up front. An empty
      // collection writes only the start and the end and skips the lookup, so an unsupported T
      // does not throw in that case.
      WriteSequenceStart(container.Count);
      if (container.Count > 0)
      {
        MethodInfo itemWriteMethodInfo = this.GetWriteMethodFor<T>();
        object[] param = new object[1];

        IEnumerator<T> enumerator = container.GetEnumerator();
        // The first item is written before the loop so that separators fall only between items;
        // three items give start, a, sep, b, sep, c, end.
        enumerator.MoveNext();

        param[0] = enumerator.Current;
        itemWriteMethodInfo.Invoke(this, param);

        while (enumerator.MoveNext())
        {
          WriteSequenceSeparator();
          param[0] = enumerator.Current;
          itemWriteMethodInfo.Invoke(this, param);
        }
      }
      WriteSequenceEnd();
    }

    public virtual void Write<T>(ICollection<T> container, SequenceItemSerializer<T> serializer)
    {
      if (container == null)
      {
        throw new ArgumentNullException("container");
      }

      if (serializer == null)
      {
        throw new ArgumentNullException("serializer");
      }

      // This is the same framing as the reflective overload, but each item goes to the supplied
      // delegate.
      WriteSequenceStart(container.Count);
      if (container.Count > 0)
      {
        IEnumerator<T> enumerator = container.GetEnumerator();
        enumerator.MoveNext();

        serializer(this, enumerator.Current);

        while (enumerator.MoveNext())
        {
          WriteSequenceSeparator();
          serializer(this, enumerator.Current);
        }
      }
      WriteSequenceEnd();
    }

    public virtual void Write<T>(IEnumerable<T> enumerable)
    {
      if (null==enumerable)
      {
        throw new ArgumentNullException("enumerable");
      }

      // No count is known up front, so the start is written without a hint; the sequence is
      // enumerated once and the enumerator is disposed.
      WriteSequenceStart();

      using (IEnumerator<T> enumerator = enumerable.GetEnumerator())
      {
        if (enumerator.MoveNext())
        {
          MethodInfo itemWriteMethodInfo = this.GetWriteMethodFor<T>();
          object[] param = new object[1];

          param[0] = enumerator.Current;
          itemWriteMethodInfo.Invoke(this, param);

          while (enumerator.MoveNext())
          {
            WriteSequenceSeparator();
            param[0] = enumerator.Current;
            itemWriteMethodInfo.Invoke(this, param);
          }
        }
      }

      WriteSequenceEnd();
    }
    public virtual void Write<T> (IEnumerable<T> enumerable, SequenceItemSerializer<T> serializer)
    {
      if (null==enumerable)
      {
        throw new ArgumentNullException("enumerable");
      }

      if (null==serializer)
      {
        throw new ArgumentNullException("serializer");
      }

      // Same walk as the overload above, with items written by the delegate instead of a reflected
      // Write.
      WriteSequenceStart();

      using (IEnumerator<T> enumerator = enumerable.GetEnumerator())
      {
        if (enumerator.MoveNext())
        {
          serializer(this, enumerator.Current);

          while (enumerator.MoveNext())
          {
            WriteSequenceSeparator();
            serializer(this, enumerator.Current);
          }
        }
      }

      WriteSequenceEnd();
    }

    public virtual void Write(StringDictionary dictionary)
    {
      if (dictionary == null)
      {
        throw new ArgumentNullException("dictionary");
      }

      // The hint is the number of entries, while each entry writes two strings, key then value,
      // with no separator between them; separators fall only between entries.
      WriteSequenceStart(dictionary.Count);
      if (dictionary.Count > 0)
      {
        bool bNotFirst = false;
        foreach (string key in dictionary.Keys)
        {
          if (bNotFirst)
          {
            WriteSequenceSeparator();
          }
          bNotFirst = true;

          Write(key);
          Write(dictionary[key]);
        }
      }
      WriteSequenceEnd();
    }

    public virtual void Write(byte value)
    {
      // A byte is sent as a one-byte unsigned integer.
      WriteUIntBigEndian(new byte[]{value}, 1);
    }

    public virtual void Write(byte[] buffer)
    {
      Write(buffer, 0, buffer.Length);
    }

    public virtual void Write(char[] chars)
    {
      Write(new string(chars));
    }

    public virtual void Write(float value)
    {
      // A float is widened to double, so it is encoded by the double overload.
      Write((double)value);
    }

    public virtual void Write(int value)
    {
      // BitConverter returns bytes in host order, and to_big_endian reverses them on little-endian
      // hosts, so 1 becomes 00 00 00 01.
      byte[] bits = BitConverter.GetBytes(value);
      intrinsics.to_big_endian(bits);
      WriteIntBigEndian(bits, 4);
    }

    public virtual void Write(long value)
    {
      byte[] bits = BitConverter.GetBytes(value);
      intrinsics.to_big_endian(bits);
      WriteIntBigEndian(bits, 8);
    }

    public virtual void Write(sbyte value)
    {
      // unchecked keeps the two's-complement bits, so -1 is written as the single byte 0xFF
      // through the signed path.
      WriteIntBigEndian(new byte[]{unchecked((byte)value)}, 1);
    }

    public virtual void Write(short value)
    {
      byte[] bits = BitConverter.GetBytes(value);
      intrinsics.to_big_endian(bits);
      WriteIntBigEndian(bits, 2);
    }

    public virtual void Write(uint value)
    {
      byte[] bits = BitConverter.GetBytes(value);
      intrinsics.to_big_endian(bits);
      WriteUIntBigEndian(bits, 4);
    }
    
    public virtual void Write(ulong value)
    {
      byte[] bits = BitConverter.GetBytes(value);
      intrinsics.to_big_endian(bits);
      WriteUIntBigEndian(bits, 8);
    }

    public virtual void Write(ushort value)
    {
      byte[] bits = BitConverter.GetBytes(value);
      intrinsics.to_big_endian(bits);
      WriteUIntBigEndian(bits, 2);
    }

    public virtual void Write(IWritable value)
    {
      // The object writes its own encoding into this writer.
      if (value == null)
        throw new ArgumentNullException("value");
      value.WriteInto(this);
    }

    public virtual Stream GetBinaryWriteStream()
    {
      // Uses a default internal buffer of 4096 bytes.
      return GetBinaryWriteStream(4096);
    }

    public virtual System.IO.TextWriter GetStringWriteStream()
    {
      return GetStringWriteStream(4096);
    }

    protected Stream BaseStream
    {
      get { return m_baseStream; }
    }

    /// <summary>
    /// Looks for a public Write overload on Writer that takes T; invoking it on this instance runs
    /// any derived override. If none is found and T has one generic argument X, it checks
    /// ICollection&lt;X&gt; and then IEnumerable&lt;X&gt; and binds the matching private helper
    /// closed over X. For example, List&lt;int&gt; resolves to WriteAuxICollection&lt;int&gt;, so
    /// nested collections become nested sequences. A type matching none of these throws
    /// NotSupportedException.
    /// </summary>
    private MethodInfo GetWriteMethodFor<T>()
    {
      System.Type itemType = typeof(T);
      System.Type writerType = typeof(Writer);
      
      MethodInfo itemWriteMethodInfo = writerType.GetMethod("Write", new Type[]{itemType});
      if (null==itemWriteMethodInfo)
      {
        if (itemType.IsGenericType)
        {
          System.Type[] genericArguments = itemType.GetGenericArguments();

          if (genericArguments.Length==1)
          {
            // Pairs of open interface type and helper name; ICollection comes first so collections
            // keep their count hint.
            System.Object[] candidateGenericTypes = new System.Object[]{typeof(ICollection<>), "WriteAuxICollection", typeof(IEnumerable<>), "WriteAuxIEnumerable"};
            for (int i=0; i<candidateGenericTypes.Length; i+=2)
            {
              System.Type candidateTest = ((System.Type)candidateGenericTypes[i]).MakeGenericType(new System.Type[]{genericArguments[0]});
              if (candidateTest.IsAssignableFrom(itemType))
              {
                itemWriteMethodInfo = typeof(Writer).GetMethod((System.String)candidateGenericTypes[i+1], (BindingFlags.NonPublic|BindingFlags.InvokeMethod|BindingFlags.Instance));
                if (null!=itemWriteMethodInfo)
                {
                  itemWriteMethodInfo = itemWriteMethodInfo.MakeGenericMethod(new System.Type[]{genericArguments[0]});
                }
                if (null!=itemWriteMethodInfo)
                {
                  break;
                }
              }
            }
          }
        }
      }
      if (null==itemWriteMethodInfo)
      {
        throw new NotSupportedException(String.Format("Not supported for type {0}", itemType.Name));
      }
      return itemWriteMethodInfo;
    }

    /// <summary>
    /// Set in the constructor and cleared by Dispose; a null value means the writer is closed.
    /// </summary>
    private Stream m_baseStream;

    /// <summary>
    /// Encoding primitives that each concrete format must supply; the overloads above all end in
    /// these.
    /// </summary>
    public abstract void WriteNull();
    public abstract void WriteIntBigEndian(byte[] p, int size);
    public abstract void WriteUIntBigEndian(byte[] p, int size);
    public abstract void Write(System.DateTime value);
    public abstract void WriteRelativeTimeNs(long value);
    public abstract void Write(System.Guid value);

    /// <summary>
    /// Writes the beginning of a sequence to the stream being written to. You should also call WriteSequenceEnd
    /// </summary>
    public abstract void WriteSequenceStart();
    /// <summary>
    /// Writes the beginning of a sequence to the stream being written to, with an optional hint of the number of items in the sequence (if it's known)
    /// </summary>
    /// <param name="countHint"> (optional) The number of items in the sequence, if it is known; this will be used by implementations that benefit from this information, such as compact encoding </param>
    public abstract void WriteSequenceStart(int countHint);
    /// <summary>
    /// Writes the separator between items in a sequence to the stream being written to
    /// </summary>
    public abstract void WriteSequenceSeparator();
    /// <summary>
    /// Writes the end of a sequence to the stream being written to
    /// </summary>
    public abstract void WriteSequenceEnd();
    /// <summary>
    /// Writes the beginning of a marker to the stream being written to. You must also call WriteMarkerEnd when you have finished your marker
    /// </summary>
    public abstract void WriteMarkerStart();
    /// <summary>
    /// Writes the end of a marker to the stream being written to
    /// </summary>
    public abstract void WriteMarkerEnd();
    public abstract void Write(bool value);
    public abstract void Write(double value);
    public abstract void Write(String value);
    public abstract void Write(byte[] buffer, int index, int count);
    public abstract void Write(Stream stream);
    public abstract Stream GetBinaryWriteStream(int internalBufferSize);
    public abstract System.IO.TextWriter GetStringWriteStream(int internalBufferSize);
    public abstract void Write(TextReader reader);

    /// <summary>
    /// Private bridges give reflection a generic method it can close over a runtime element type;
    /// each one forwards to the matching public sequence overload.
    /// </summary>
    private void WriteAuxICollection<T>(ICollection<T> value)
    {
      Write<T>(value);
    }

    private void WriteAuxIEnumerable<T>(IEnumerable<T> value)
    {
      Write<T>(value);
    }

    public interface IWritable
    {
      void WriteInto(Writer writer);
    }
  }
}

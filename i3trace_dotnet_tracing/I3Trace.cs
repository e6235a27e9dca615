/*
 * Wraps a native tracing library for .NET. Static methods forward trace statements, topic setup
 * and options to the interop layer, and after each native call any exception the native side left
 * pending is rethrown in managed code. The wrap_ entry points take a params list of values and
 * pass it through assemble_data, which packs the values as zero-separated UTF-8 text into one byte
 * array, picks out at most one CryptoContextPtr_t and moves long StringKey values into a
 * SingleWriteDataVect; the matching level method then receives the array, its length and those two
 * extras. Instances own a native object through a HandleRef that Dispose or the finalizer releases
 * once. Trace level constants and the single-write size limit are read from native code when the
 * type is first initialized.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Most members are static and need no instance; an instance exists only to hold and release one
/// native object.
/// </summary>
public class I3Trace : IDisposable {
  /// <summary>
  /// Native pointer of the owned object, paired with this wrapper so the GC keeps the wrapper alive
  /// during a P/Invoke call; it is set to IntPtr.Zero after disposal.
  /// </summary>
  private HandleRef swigCPtr;
  /// <summary>
  /// True when this wrapper must delete the native object; Dispose clears it before deleting so the
  /// delete runs at most once.
  /// </summary>
  protected bool swigCMemOwn;

  /// <summary>
  /// Shared encoder used for every value packed into the trace byte array, so all packed text is
  /// UTF-8.
  /// </summary>
  private static System.Text.UTF8Encoding m_utf8Encoding = new System.Text.UTF8Encoding();
  /// <summary>
  /// Reference sentinel meaning "no crypto context was passed"; assemble_data compares against it
  /// with ReferenceEquals, and it is also what reaches native code when the caller gave none.
  /// </summary>
  private static CryptoContextPtr_t m_nullCryptoContext = new CryptoContextPtr_t();
  /// <summary>
  /// Reference sentinel meaning "no single-write values"; assemble_data swaps in a fresh vector
  /// before its first push_back, so this shared instance is never added to.
  /// </summary>
  private static SingleWriteDataVect m_nullSingleWriteValues = new SingleWriteDataVect();

  /// <summary>
  /// Text packed or printed in place of a null value, both by assemble_data and by
  /// format_collection.
  /// </summary>
  internal const string NULL_STRING = "[null]";

  /// <summary>
  /// Separator used by format_collection when none is given or a null one is passed.
  /// </summary>
  private const string DEFAULT_SEPARATOR = "|";

  /// <summary>
  /// Makes room in byteArray for needed more bytes, then writes a zero byte at usedSize and
  /// advances it, so each appended value is separated from the previous one by a zero. When
  /// byteArray is null it only allocates exactly needed bytes and writes no zero, because nothing
  /// precedes the first value.
  /// </summary>
  private static void grow_array(ref byte[] byteArray, ref int usedSize, int needed)
  {
      // First value: the array is created at its exact size and usedSize stays 0 for the caller to
      // fill.
      if (byteArray == null)
      {
          byteArray = new byte[needed];
          return;
      }

      int currentSize = byteArray.Length;
      // The extra 1 accounts for the zero separator written below.
      if ((usedSize + needed + 1) > currentSize)
      {
          // Grows to at least double the current length to keep repeated appends cheap, or to the
          // exact need if that is larger. Example: length 2, usedSize 2, needed 6 gives Max(4, 9)
          // = 9.
          System.Array.Resize(ref byteArray, Math.Max(currentSize * 2, usedSize + needed + 1));
      }
      byteArray[usedSize++] = 0; // End with a null character in case strings need to be extracted by the observer.
  }

  /// <summary>
  /// Appends one raw byte, preceded by a zero separator unless it is the first value.
  /// </summary>
  private static void add_to_byte_array(ref byte[] byteArray, byte value, ref int usedSize)
  {
      // On a null array this allocates a one-byte array and leaves usedSize at 0, so the write
      // below lands at index 0.
      grow_array(ref byteArray, ref usedSize, 1);
      byteArray[usedSize++] = value;
  }

  /// <summary>
  /// Appends the UTF-8 bytes of value, preceded by a zero separator unless it is the first value.
  /// </summary>
  private static void add_to_byte_array(ref byte[] byteArray, string value, ref int usedSize)
  {
      // For the first value the whole array is the encoded string, so no separator and no spare
      // room.
      if (byteArray == null)
      {
          // Fast unoptimized approach
          byteArray = m_utf8Encoding.GetBytes(value);
          usedSize = byteArray.Length;
      }
      else
      {
          // Optimized sized-based approach

          grow_array(ref byteArray, ref usedSize, m_utf8Encoding.GetByteCount(value));

          // GetBytes returns the number of bytes written, which equals the GetByteCount result
          // used for growing. Example: after "ab" (usedSize 2, length 2), adding "[null]" resizes
          // to 9, writes 0 at index 2, then six bytes at 3..8, leaving usedSize 9.
          usedSize += m_utf8Encoding.GetBytes(value, 0, value.Length, byteArray, usedSize);
      }
  }

  /// <summary>
  /// Turns the trace arguments into the byte array handed to native code. Values are packed in
  /// order, separated by zero bytes: null becomes NULL_STRING, a CryptoContextPtr_t is left out of
  /// the bytes and returned through cryptoContext, a StringKey is either packed inline or replaced
  /// by a 255 marker byte with the key moved to singleWriteValues, and anything else is packed as
  /// its ToString text. dataVals must not be null, since foreach over a null array throws. Throws
  /// ArgumentException when more than one CryptoContextPtr_t is passed.
  /// </summary>
  private static byte[] assemble_data(object[] dataVals, out SingleWriteDataVect singleWriteValues, out CryptoContextPtr_t cryptoContext)
  {
      byte[] bytesData = null;
      int usedSize = 0;

      // Both outputs start as the shared sentinels, so callers always get non-null objects even
      // when no context or single-write value appears.
      cryptoContext = m_nullCryptoContext;
      singleWriteValues = m_nullSingleWriteValues;

      // Find the CryptoContextPtr_t object
      foreach (object dataVal in dataVals)
      {
          // This first pass must finish before any packing, because the inline-or-separate choice
          // for each StringKey depends on whether a context appears anywhere in the list,
          // including after the key.
          CryptoContextPtr_t ctx = dataVal as CryptoContextPtr_t;
          if (ctx != null)
          {
              // A second context would silently replace the first, so duplicates are rejected
              // instead.
              if (!ReferenceEquals(cryptoContext, m_nullCryptoContext))
              {
                  throw new System.ArgumentException("Only one CryptoContext instance may be passed to a trace statement.");
              }
              cryptoContext = ctx;
          }
      }

      // Second pass packs the values in their original order.
      foreach (object dataVal in dataVals)
      {
          // Nulls are packed as text so the value count in the byte stream still matches the
          // arguments.
          if (dataVal == null)
          {
              add_to_byte_array(ref bytesData, NULL_STRING, ref usedSize);
          }
          else
          {
              // A crypto context already captured in the first pass adds no bytes and no
              // separator.
              CryptoContextPtr_t ctx = dataVal as CryptoContextPtr_t;
              if (ctx == null)
              {
                  // StringKey values get special handling; other types fall through to ToString.
                  StringKey strKey = dataVal as StringKey;
                  if (strKey != null)
                  {
                      string value = strKey.ToString();
                      // A StringKey is packed inline when a crypto context was passed or the value
                      // is shorter than IMPL_REQ_SIZE_FOR_SINGLE_WRITE. Otherwise it goes to the
                      // separate list.
                      if (!ReferenceEquals(cryptoContext, m_nullCryptoContext) || (value.Length < IMPL_REQ_SIZE_FOR_SINGLE_WRITE))
                      {
                          // Example: with no context and a limit of, say, 64, a 10-character key
                          // is packed here as text.
                          add_to_byte_array(ref bytesData, value, ref usedSize);
                      }
                      else
                      {
                          // The 255 marker keeps the key's position in the byte stream while its
                          // content travels in singleWriteValues; markers and vector entries
                          // appear in the same order.
                          add_to_byte_array(ref bytesData, (byte)255, ref usedSize);
                          // Allocated lazily on the first long key so that the common case reuses
                          // the shared sentinel.
                          if (ReferenceEquals(singleWriteValues, m_nullSingleWriteValues))
                          {
                              singleWriteValues = new SingleWriteDataVect();
                          }
                          // Keys are pushed in argument order, matching the order of the 255
                          // markers.
                          singleWriteValues.push_back(strKey);
                      }
                  }
                  else
                  {
                      // Every remaining value, including numbers, is sent as its ToString text.
                      add_to_byte_array(ref bytesData, dataVal.ToString(), ref usedSize);
                  }
              }
          }
      }

      // An empty dataVals list, or one holding only a crypto context, never creates the array; an
      // empty array is returned so callers can still read data.Length.
      if (bytesData == null)
      {
          return new byte[0];
      }
      else if (usedSize != bytesData.Length)
      {
          // Trims the spare room left by doubling, so the array length equals the used byte count
          // that callers pass as dataLength.
          System.Array.Resize(ref bytesData, usedSize);
      }

      return bytesData;
  }

  /// <summary>
  /// Joins the items with DEFAULT_SEPARATOR; see the two-argument overload.
  /// </summary>
  public static String format_collection(System.Collections.IEnumerable items) {
      return format_collection(items, DEFAULT_SEPARATOR);
  }

  /// <summary>
  /// Joins the ToString text of each item with separator, writing NULL_STRING for null items and
  /// returning NULL_STRING for a null collection. Example: items {1, null, 3} with "|" give
  /// "1|[null]|3"; an empty collection gives an empty string.
  /// </summary>
  public static String format_collection(System.Collections.IEnumerable items, string separator) {
      if (items == null)
      {
          return NULL_STRING;
      }

      // Default separator, in event caller passed null
      separator = separator ?? DEFAULT_SEPARATOR;

      // Every item is followed by the separator, and the trailing one is removed afterwards.
      System.Text.StringBuilder collectionContents = new System.Text.StringBuilder();
      foreach (object o in items)
      {
          // Append(object) uses the item's ToString, so any type can be joined.
          collectionContents.Append(o ?? NULL_STRING);
          collectionContents.Append(separator);
      }
      // Guards the trim for an empty collection; if every item and the separator produced no text,
      // the length is also 0 and nothing is trimmed.
      if (collectionContents.Length > 0)
      {
          // Drops only the last separator. Example: "1|2|" becomes "1|2".
          collectionContents.Length -= separator.Length;
      }

      return collectionContents.ToString();
  }

  /// <summary>
  /// Each initialize_default_sinks overload runs Impl.init_module_registrations before the native
  /// sink setup, so that order holds whichever overload is used.
  /// </summary>
  public static void initialize_default_sinks() {
      Impl.init_module_registrations();

      i3trace_dotnet_tracing_interop.initialize_default_sinks();
  }

  /// <summary>
  /// Same as the parameterless overload, passing appName on to the native setup.
  /// </summary>
  public static void initialize_default_sinks(String appName) {
      Impl.init_module_registrations();

      i3trace_dotnet_tracing_interop.initialize_default_sinks(appName);
  }

  /// <summary>
  /// Same as the other overloads, also passing basePath on to the native setup.
  /// </summary>
  public static void initialize_default_sinks(String appName, String basePath) {
      Impl.init_module_registrations();

      i3trace_dotnet_tracing_interop.initialize_default_sinks(appName, basePath);
  }

  /// <summary>
  /// Returns the int that native code hands back for the topic; the level methods below take such
  /// an int as hdl.
  /// </summary>
  public static int initialize_topic(String topicName) {
      return i3trace_dotnet_tracing_interop.initialize_topic(topicName);
  }

  /// <summary>
  /// Same as the one-argument overload, passing a default trace level on to native code.
  /// </summary>
  public static int initialize_topic(String topicName, int defaultTraceLevel) {
      return i3trace_dotnet_tracing_interop.initialize_topic(topicName, defaultTraceLevel);
  }

  /// <summary>
  /// Forwards to the native layer with no managed-side state.
  /// </summary>
  public static void persist_topics() {
      i3trace_dotnet_tracing_interop.persist_topics();
  }

  /// <summary>
  /// Passes the option name and value through unchanged; any checking happens on the native side.
  /// </summary>
  public static void set_option(String optionName, String value) {
      i3trace_dotnet_tracing_interop.set_option(optionName, value);
  }

  /// <summary>
  /// Forwards the flag to the native layer.
  /// </summary>
  public static void persist_topics_on_shutdown(bool persistTopics) {
      i3trace_dotnet_tracing_interop.persist_topics_on_shutdown(persistTopics);
  }

  /// <summary>
  /// Wraps an existing native pointer; cMemoryOwn decides whether Dispose will delete it.
  /// </summary>
  internal I3Trace(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// Returns a zero HandleRef for a null wrapper so native calls receive a null pointer instead of
  /// throwing.
  /// </summary>
  internal static HandleRef getCPtr(I3Trace obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// The finalizer reuses Dispose, so an undisposed owning instance still releases its native
  /// object when collected.
  /// </summary>
  ~I3Trace() {
    Dispose();
  }

  /// <summary>
  /// Releases the native object at most once: the handle is zeroed afterwards, so later calls,
  /// including the one from the finalizer, do nothing.
  /// </summary>
  public virtual void Dispose() {
    // The lock keeps an explicit Dispose and other callers from deleting the same native object
    // twice.
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        // A wrapper that does not own the pointer only forgets it and leaves the native object
        // alone.
        if (swigCMemOwn) {
          // The flag is cleared before the delete call, so an exception from the delete cannot
          // lead to a second delete.
          swigCMemOwn = false;
          i3trace_dotnet_tracing_interopPINVOKE.delete_I3Trace(swigCPtr);
        }
        // Zeroing the handle makes the wrapper unusable and keeps getCPtr from returning a pointer
        // that may already be freed.
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      // Called on every path, so the finalizer never runs after an explicit Dispose.
      GC.SuppressFinalize(this);
    }
  }

  /// <summary>
  /// Each wrap_ method follows one pattern: pack dataVals with assemble_data, then call the
  /// matching level method with the array, its length, the single-write vector and the crypto
  /// context. An ArgumentException from assemble_data happens before anything reaches native code.
  /// </summary>
  internal static void wrap_always(int hdl, string functionName, string filename, int lineNum, string formatMsg, bool skipLevelCheck, params object[] dataVals) {
      CryptoContextPtr_t cryptoContext;
      SingleWriteDataVect singleValues;
      byte[] data = assemble_data(dataVals, out singleValues, out cryptoContext);
      always(hdl, functionName, filename, lineNum, formatMsg, data, data.Length, singleValues, cryptoContext, skipLevelCheck);
  }

  /// <summary>
  /// Critical-error variant of the pattern described on wrap_always.
  /// </summary>
  internal static void wrap_crit_error(int hdl, string functionName, string filename, int lineNum, string formatMsg, bool skipLevelCheck, params object[] dataVals) {
      CryptoContextPtr_t cryptoContext;
      SingleWriteDataVect singleValues;
      byte[] data = assemble_data(dataVals, out singleValues, out cryptoContext);
      crit_error(hdl, functionName, filename, lineNum, formatMsg, data, data.Length, singleValues, cryptoContext, skipLevelCheck);
  }

  /// <summary>
  /// Error variant of the wrap_always pattern.
  /// </summary>
  internal static void wrap_error(int hdl, string functionName, string filename, int lineNum, string formatMsg, bool skipLevelCheck, params object[] dataVals) {
      CryptoContextPtr_t cryptoContext;
      SingleWriteDataVect singleValues;
      byte[] data = assemble_data(dataVals, out singleValues, out cryptoContext);
      error(hdl, functionName, filename, lineNum, formatMsg, data, data.Length, singleValues, cryptoContext, skipLevelCheck);
  }

  /// <summary>
  /// Error variant that also passes an explicit traceLevel through to native code.
  /// </summary>
  internal static void wrap_error_at_level(int hdl, int traceLevel, string functionName, string filename, int lineNum, string formatMsg, bool skipLevelCheck, params object[] dataVals) {
      CryptoContextPtr_t cryptoContext;
      SingleWriteDataVect singleValues;
      byte[] data = assemble_data(dataVals, out singleValues, out cryptoContext);
      error_at_level(hdl, traceLevel, functionName, filename, lineNum, formatMsg, data, data.Length, singleValues, cryptoContext, skipLevelCheck);
  }

  /// <summary>
  /// Assert variant of the wrap_always pattern.
  /// </summary>
  internal static void wrap_assert(int hdl, string functionName, string filename, int lineNum, string formatMsg, bool skipLevelCheck, params object[] dataVals) {
      CryptoContextPtr_t cryptoContext;
      SingleWriteDataVect singleValues;
      byte[] data = assemble_data(dataVals, out singleValues, out cryptoContext);
      assert(hdl, functionName, filename, lineNum, formatMsg, data, data.Length, singleValues, cryptoContext, skipLevelCheck);
  }

  /// <summary>
  /// Assert variant that also passes an explicit traceLevel through.
  /// </summary>
  internal static void wrap_assert_at_level(int hdl, int traceLevel, string functionName, string filename, int lineNum, string formatMsg, bool skipLevelCheck, params object[] dataVals) {
      CryptoContextPtr_t cryptoContext;
      SingleWriteDataVect singleValues;
      byte[] data = assemble_data(dataVals, out singleValues, out cryptoContext);
      assert_at_level(hdl, traceLevel, functionName, filename, lineNum, formatMsg, data, data.Length, singleValues, cryptoContext, skipLevelCheck);
  }

  /// <summary>
  /// Warning variant of the wrap_always pattern.
  /// </summary>
  internal static void wrap_warning(int hdl, string functionName, string filename, int lineNum, string formatMsg, bool skipLevelCheck, params object[] dataVals) {
      CryptoContextPtr_t cryptoContext;
      SingleWriteDataVect singleValues;
      byte[] data = assemble_data(dataVals, out singleValues, out cryptoContext);
      warning(hdl, functionName, filename, lineNum, formatMsg, data, data.Length, singleValues, cryptoContext, skipLevelCheck);
  }

  /// <summary>
  /// Warning variant that also passes an explicit traceLevel through.
  /// </summary>
  internal static void wrap_warning_at_level(int hdl, int traceLevel, string functionName, string filename, int lineNum, string formatMsg, bool skipLevelCheck, params object[] dataVals) {
      CryptoContextPtr_t cryptoContext;
      SingleWriteDataVect singleValues;
      byte[] data = assemble_data(dataVals, out singleValues, out cryptoContext);
      warning_at_level(hdl, traceLevel, functionName, filename, lineNum, formatMsg, data, data.Length, singleValues, cryptoContext, skipLevelCheck);
  }

  /// <summary>
  /// Status variant of the wrap_always pattern.
  /// </summary>
  internal static void wrap_status(int hdl, string functionName, string filename, int lineNum, string formatMsg, bool skipLevelCheck, params object[] dataVals) {
      CryptoContextPtr_t cryptoContext;
      SingleWriteDataVect singleValues;
      byte[] data = assemble_data(dataVals, out singleValues, out cryptoContext);
      status(hdl, functionName, filename, lineNum, formatMsg, data, data.Length, singleValues, cryptoContext, skipLevelCheck);
  }

  /// <summary>
  /// Note variant of the wrap_always pattern.
  /// </summary>
  internal static void wrap_note(int hdl, string functionName, string filename, int lineNum, string formatMsg, bool skipLevelCheck, params object[] dataVals) {
      CryptoContextPtr_t cryptoContext;
      SingleWriteDataVect singleValues;
      byte[] data = assemble_data(dataVals, out singleValues, out cryptoContext);
      note(hdl, functionName, filename, lineNum, formatMsg, data, data.Length, singleValues, cryptoContext, skipLevelCheck);
  }

  /// <summary>
  /// Note variant that also passes an explicit traceLevel through.
  /// </summary>
  internal static void wrap_note_at_level(int hdl, int traceLevel, string functionName, string filename, int lineNum, string formatMsg, bool skipLevelCheck, params object[] dataVals) {
      CryptoContextPtr_t cryptoContext;
      SingleWriteDataVect singleValues;
      byte[] data = assemble_data(dataVals, out singleValues, out cryptoContext);
      note_at_level(hdl, traceLevel, functionName, filename, lineNum, formatMsg, data, data.Length, singleValues, cryptoContext, skipLevelCheck);
  }

  /// <summary>
  /// Verbose variant of the wrap_always pattern.
  /// </summary>
  internal static void wrap_verbose(int hdl, string functionName, string filename, int lineNum, string formatMsg, bool skipLevelCheck, params object[] dataVals) {
      CryptoContextPtr_t cryptoContext;
      SingleWriteDataVect singleValues;
      byte[] data = assemble_data(dataVals, out singleValues, out cryptoContext);
      verbose(hdl, functionName, filename, lineNum, formatMsg, data, data.Length, singleValues, cryptoContext, skipLevelCheck);
  }

  /// <summary>
  /// Scope entry variant; unlike the others it takes a traceLevel and has no skipLevelCheck flag to
  /// pass.
  /// </summary>
  internal static void wrap_enter_scope(int hdl, int traceLevel, string functionName, string filename, int lineNum, string formatMsg, params object[] dataVals) {
      CryptoContextPtr_t cryptoContext;
      SingleWriteDataVect singleValues;
      byte[] data = assemble_data(dataVals, out singleValues, out cryptoContext);
      enter_scope(hdl, traceLevel, functionName, filename, lineNum, formatMsg, data, data.Length, singleValues, cryptoContext);
  }

  /// <summary>
  /// Scope exit variant, with the same shape as wrap_enter_scope.
  /// </summary>
  internal static void wrap_exit_scope(int hdl, int traceLevel, string functionName, string filename, int lineNum, string formatMsg, params object[] dataVals) {
      CryptoContextPtr_t cryptoContext;
      SingleWriteDataVect singleValues;
      byte[] data = assemble_data(dataVals, out singleValues, out cryptoContext);
      exit_scope(hdl, traceLevel, functionName, filename, lineNum, formatMsg, data, data.Length, singleValues, cryptoContext);
  }

  /// <summary>
  /// Delegates to GlobalMinimumTraceLevel; no level is stored in this class.
  /// </summary>
  public static void set_global_minimum_trace_level(int traceLevel) {
      GlobalMinimumTraceLevel.set_minimum_level(traceLevel);
  }

  /// <summary>
  /// Reads the level back from GlobalMinimumTraceLevel.
  /// </summary>
  public static int get_global_minimum_trace_level() {
      return GlobalMinimumTraceLevel.get_minimum_level();
  }

  /// <summary>
  /// Asks native code whether hdl is traced at traceLevel; callers can check this before building
  /// the argument list.
  /// </summary>
  public static bool should_trace(int hdl, int traceLevel) {
    bool ret = i3trace_dotnet_tracing_interopPINVOKE.I3Trace_should_trace(hdl, traceLevel);
    // This check follows every native call in the class: an exception recorded during the native
    // call is rethrown here as a managed exception instead of being lost.
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  /// <summary>
  /// Each level method has two overloads that call separate native entry points, one with
  /// skipLevelCheck and one without; data and dataLength come from assemble_data, and both extras
  /// are turned into native pointers through their getCPtr methods.
  /// </summary>
  public static void always(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, SingleWriteDataVect singleValues, CryptoContextPtr_t cryptoContext, bool skipLevelCheck) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_always__SWIG_0(hdl, functionName, filename, lineNum, formatMsg, data, dataLength, SingleWriteDataVect.getCPtr(singleValues), CryptoContextPtr_t.getCPtr(cryptoContext), skipLevelCheck);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Overload without skipLevelCheck; how the native side treats its absence is decided there.
  /// </summary>
  public static void always(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, SingleWriteDataVect singleValues, CryptoContextPtr_t cryptoContext) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_always__SWIG_1(hdl, functionName, filename, lineNum, formatMsg, data, dataLength, SingleWriteDataVect.getCPtr(singleValues), CryptoContextPtr_t.getCPtr(cryptoContext));
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Critical-error call with the level-check flag; same shape as always.
  /// </summary>
  public static void crit_error(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, SingleWriteDataVect singleValues, CryptoContextPtr_t cryptoContext, bool skipLevelCheck) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_crit_error__SWIG_0(hdl, functionName, filename, lineNum, formatMsg, data, dataLength, SingleWriteDataVect.getCPtr(singleValues), CryptoContextPtr_t.getCPtr(cryptoContext), skipLevelCheck);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Critical-error call without the flag.
  /// </summary>
  public static void crit_error(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, SingleWriteDataVect singleValues, CryptoContextPtr_t cryptoContext) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_crit_error__SWIG_1(hdl, functionName, filename, lineNum, formatMsg, data, dataLength, SingleWriteDataVect.getCPtr(singleValues), CryptoContextPtr_t.getCPtr(cryptoContext));
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Error call with the level-check flag.
  /// </summary>
  public static void error(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, SingleWriteDataVect singleValues, CryptoContextPtr_t cryptoContext, bool skipLevelCheck) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_error__SWIG_0(hdl, functionName, filename, lineNum, formatMsg, data, dataLength, SingleWriteDataVect.getCPtr(singleValues), CryptoContextPtr_t.getCPtr(cryptoContext), skipLevelCheck);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Error call without the flag.
  /// </summary>
  public static void error(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, SingleWriteDataVect singleValues, CryptoContextPtr_t cryptoContext) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_error__SWIG_1(hdl, functionName, filename, lineNum, formatMsg, data, dataLength, SingleWriteDataVect.getCPtr(singleValues), CryptoContextPtr_t.getCPtr(cryptoContext));
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Error call at an explicit traceLevel, with the flag.
  /// </summary>
  public static void error_at_level(int hdl, int traceLevel, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, SingleWriteDataVect singleValues, CryptoContextPtr_t cryptoContext, bool skipLevelCheck) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_error_at_level__SWIG_0(hdl, traceLevel, functionName, filename, lineNum, formatMsg, data, dataLength, SingleWriteDataVect.getCPtr(singleValues), CryptoContextPtr_t.getCPtr(cryptoContext), skipLevelCheck);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Error call at an explicit traceLevel, without the flag.
  /// </summary>
  public static void error_at_level(int hdl, int traceLevel, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, SingleWriteDataVect singleValues, CryptoContextPtr_t cryptoContext) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_error_at_level__SWIG_1(hdl, traceLevel, functionName, filename, lineNum, formatMsg, data, dataLength, SingleWriteDataVect.getCPtr(singleValues), CryptoContextPtr_t.getCPtr(cryptoContext));
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Assert call with the level-check flag.
  /// </summary>
  public static void assert(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, SingleWriteDataVect singleValues, CryptoContextPtr_t cryptoContext, bool skipLevelCheck) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_assert__SWIG_0(hdl, functionName, filename, lineNum, formatMsg, data, dataLength, SingleWriteDataVect.getCPtr(singleValues), CryptoContextPtr_t.getCPtr(cryptoContext), skipLevelCheck);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Assert call without the flag.
  /// </summary>
  public static void assert(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, SingleWriteDataVect singleValues, CryptoContextPtr_t cryptoContext) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_assert__SWIG_1(hdl, functionName, filename, lineNum, formatMsg, data, dataLength, SingleWriteDataVect.getCPtr(singleValues), CryptoContextPtr_t.getCPtr(cryptoContext));
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Assert call at an explicit traceLevel, with the flag.
  /// </summary>
  public static void assert_at_level(int hdl, int traceLevel, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, SingleWriteDataVect singleValues, CryptoContextPtr_t cryptoContext, bool skipLevelCheck) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_assert_at_level__SWIG_0(hdl, traceLevel, functionName, filename, lineNum, formatMsg, data, dataLength, SingleWriteDataVect.getCPtr(singleValues), CryptoContextPtr_t.getCPtr(cryptoContext), skipLevelCheck);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Assert call at an explicit traceLevel, without the flag.
  /// </summary>
  public static void assert_at_level(int hdl, int traceLevel, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, SingleWriteDataVect singleValues, CryptoContextPtr_t cryptoContext) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_assert_at_level__SWIG_1(hdl, traceLevel, functionName, filename, lineNum, formatMsg, data, dataLength, SingleWriteDataVect.getCPtr(singleValues), CryptoContextPtr_t.getCPtr(cryptoContext));
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Warning call with the level-check flag.
  /// </summary>
  public static void warning(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, SingleWriteDataVect singleValues, CryptoContextPtr_t cryptoContext, bool skipLevelCheck) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_warning__SWIG_0(hdl, functionName, filename, lineNum, formatMsg, data, dataLength, SingleWriteDataVect.getCPtr(singleValues), CryptoContextPtr_t.getCPtr(cryptoContext), skipLevelCheck);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Warning call without the flag.
  /// </summary>
  public static void warning(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, SingleWriteDataVect singleValues, CryptoContextPtr_t cryptoContext) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_warning__SWIG_1(hdl, functionName, filename, lineNum, formatMsg, data, dataLength, SingleWriteDataVect.getCPtr(singleValues), CryptoContextPtr_t.getCPtr(cryptoContext));
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Warning call at an explicit traceLevel, with the flag.
  /// </summary>
  public static void warning_at_level(int hdl, int traceLevel, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, SingleWriteDataVect singleValues, CryptoContextPtr_t cryptoContext, bool skipLevelCheck) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_warning_at_level__SWIG_0(hdl, traceLevel, functionName, filename, lineNum, formatMsg, data, dataLength, SingleWriteDataVect.getCPtr(singleValues), CryptoContextPtr_t.getCPtr(cryptoContext), skipLevelCheck);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Warning call at an explicit traceLevel, without the flag.
  /// </summary>
  public static void warning_at_level(int hdl, int traceLevel, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, SingleWriteDataVect singleValues, CryptoContextPtr_t cryptoContext) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_warning_at_level__SWIG_1(hdl, traceLevel, functionName, filename, lineNum, formatMsg, data, dataLength, SingleWriteDataVect.getCPtr(singleValues), CryptoContextPtr_t.getCPtr(cryptoContext));
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Status call with the level-check flag.
  /// </summary>
  public static void status(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, SingleWriteDataVect singleValues, CryptoContextPtr_t cryptoContext, bool skipLevelCheck) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_status__SWIG_0(hdl, functionName, filename, lineNum, formatMsg, data, dataLength, SingleWriteDataVect.getCPtr(singleValues), CryptoContextPtr_t.getCPtr(cryptoContext), skipLevelCheck);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Status call without the flag.
  /// </summary>
  public static void status(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, SingleWriteDataVect singleValues, CryptoContextPtr_t cryptoContext) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_status__SWIG_1(hdl, functionName, filename, lineNum, formatMsg, data, dataLength, SingleWriteDataVect.getCPtr(singleValues), CryptoContextPtr_t.getCPtr(cryptoContext));
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Note call with the level-check flag.
  /// </summary>
  public static void note(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, SingleWriteDataVect singleValues, CryptoContextPtr_t cryptoContext, bool skipLevelCheck) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_note__SWIG_0(hdl, functionName, filename, lineNum, formatMsg, data, dataLength, SingleWriteDataVect.getCPtr(singleValues), CryptoContextPtr_t.getCPtr(cryptoContext), skipLevelCheck);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Note call without the flag.
  /// </summary>
  public static void note(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, SingleWriteDataVect singleValues, CryptoContextPtr_t cryptoContext) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_note__SWIG_1(hdl, functionName, filename, lineNum, formatMsg, data, dataLength, SingleWriteDataVect.getCPtr(singleValues), CryptoContextPtr_t.getCPtr(cryptoContext));
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Note call at an explicit traceLevel, with the flag.
  /// </summary>
  public static void note_at_level(int hdl, int traceLevel, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, SingleWriteDataVect singleValues, CryptoContextPtr_t cryptoContext, bool skipLevelCheck) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_note_at_level__SWIG_0(hdl, traceLevel, functionName, filename, lineNum, formatMsg, data, dataLength, SingleWriteDataVect.getCPtr(singleValues), CryptoContextPtr_t.getCPtr(cryptoContext), skipLevelCheck);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Note call at an explicit traceLevel, without the flag.
  /// </summary>
  public static void note_at_level(int hdl, int traceLevel, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, SingleWriteDataVect singleValues, CryptoContextPtr_t cryptoContext) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_note_at_level__SWIG_1(hdl, traceLevel, functionName, filename, lineNum, formatMsg, data, dataLength, SingleWriteDataVect.getCPtr(singleValues), CryptoContextPtr_t.getCPtr(cryptoContext));
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Verbose call with the level-check flag.
  /// </summary>
  public static void verbose(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, SingleWriteDataVect singleValues, CryptoContextPtr_t cryptoContext, bool skipLevelCheck) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_verbose__SWIG_0(hdl, functionName, filename, lineNum, formatMsg, data, dataLength, SingleWriteDataVect.getCPtr(singleValues), CryptoContextPtr_t.getCPtr(cryptoContext), skipLevelCheck);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Verbose call without the flag.
  /// </summary>
  public static void verbose(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, SingleWriteDataVect singleValues, CryptoContextPtr_t cryptoContext) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_verbose__SWIG_1(hdl, functionName, filename, lineNum, formatMsg, data, dataLength, SingleWriteDataVect.getCPtr(singleValues), CryptoContextPtr_t.getCPtr(cryptoContext));
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// The single native entry for scope entry; no flag variant exists.
  /// </summary>
  public static void enter_scope(int hdl, int traceLevel, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, SingleWriteDataVect singleValues, CryptoContextPtr_t cryptoContext) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_enter_scope(hdl, traceLevel, functionName, filename, lineNum, formatMsg, data, dataLength, SingleWriteDataVect.getCPtr(singleValues), CryptoContextPtr_t.getCPtr(cryptoContext));
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// The single native entry for scope exit, matching enter_scope.
  /// </summary>
  public static void exit_scope(int hdl, int traceLevel, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, SingleWriteDataVect singleValues, CryptoContextPtr_t cryptoContext) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_exit_scope(hdl, traceLevel, functionName, filename, lineNum, formatMsg, data, dataLength, SingleWriteDataVect.getCPtr(singleValues), CryptoContextPtr_t.getCPtr(cryptoContext));
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Passes a name and value pair straight to native code.
  /// </summary>
  public static void header_entry(string name, string value) {
    i3trace_dotnet_tracing_interopPINVOKE.I3Trace_header_entry(name, value);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Returns a new CryptoContextPtr_t that owns its native pointer. Passing it among a wrap_ call's
  /// values makes assemble_data forward it and pack every StringKey inline.
  /// </summary>
  public static CryptoContextPtr_t obfuscated() {
    CryptoContextPtr_t cPtr = new CryptoContextPtr_t(i3trace_dotnet_tracing_interopPINVOKE.I3Trace_obfuscated(), true);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    return cPtr;
  }

  /// <summary>
  /// Returns a new ContextAttributeTracer that owns the native object created for name, so
  /// disposing it frees that object.
  /// </summary>
  public static ContextAttributeTracer thread_name_create(string name) {
    ContextAttributeTracer cPtr = new ContextAttributeTracer(i3trace_dotnet_tracing_interopPINVOKE.I3Trace_thread_name_create(name), true);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    return cPtr;
  }

  /// <summary>
  /// These levels are read once from native code during type initialization, so they always match
  /// the native library loaded at that time.
  /// </summary>
  public static readonly int TraceLevel_Default = i3trace_dotnet_tracing_interopPINVOKE.I3Trace_TraceLevel_Default_get();
  public static readonly int TraceLevel_DefaultForDebug = i3trace_dotnet_tracing_interopPINVOKE.I3Trace_TraceLevel_DefaultForDebug_get();
  public static readonly int TraceLevel_DefaultForRelease = i3trace_dotnet_tracing_interopPINVOKE.I3Trace_TraceLevel_DefaultForRelease_get();
  public static readonly int TraceLevel_NoTracing = i3trace_dotnet_tracing_interopPINVOKE.I3Trace_TraceLevel_NoTracing_get();
  public static readonly int TraceLevel_MinLevel = i3trace_dotnet_tracing_interopPINVOKE.I3Trace_TraceLevel_MinLevel_get();
  public static readonly int TraceLevel_CritError = i3trace_dotnet_tracing_interopPINVOKE.I3Trace_TraceLevel_CritError_get();
  public static readonly int TraceLevel_Error = i3trace_dotnet_tracing_interopPINVOKE.I3Trace_TraceLevel_Error_get();
  public static readonly int TraceLevel_Warning = i3trace_dotnet_tracing_interopPINVOKE.I3Trace_TraceLevel_Warning_get();
  public static readonly int TraceLevel_Status = i3trace_dotnet_tracing_interopPINVOKE.I3Trace_TraceLevel_Status_get();
  public static readonly int TraceLevel_Note = i3trace_dotnet_tracing_interopPINVOKE.I3Trace_TraceLevel_Note_get();
  public static readonly int TraceLevel_VerboseNote = i3trace_dotnet_tracing_interopPINVOKE.I3Trace_TraceLevel_VerboseNote_get();
  public static readonly int TraceLevel_All = i3trace_dotnet_tracing_interopPINVOKE.I3Trace_TraceLevel_All_get();
  /// <summary>
  /// Length threshold used by assemble_data: without a crypto context, StringKey values at least
  /// this long go into the single-write vector instead of the byte array.
  /// </summary>
  public static readonly int IMPL_REQ_SIZE_FOR_SINGLE_WRITE = i3trace_dotnet_tracing_interopPINVOKE.I3Trace_IMPL_REQ_SIZE_FOR_SINGLE_WRITE_get();

  /// <summary>
  /// Creates a native object and takes ownership of it, so Dispose or the finalizer will delete it.
  /// </summary>
  public I3Trace() : this(i3trace_dotnet_tracing_interopPINVOKE.new_I3Trace(), true) {
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

}

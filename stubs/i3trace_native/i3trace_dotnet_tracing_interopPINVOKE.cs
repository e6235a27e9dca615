// Stand-in for the native i3trace library and its SWIG glue (outside code, absent here). It is
// compiled into i3trace_dotnet_tracing, where the wrappers call it as the glue class of their own
// assembly. It does the tracing plainly, in managed code: levels on the 0..100 scale where lower
// numbers are more severe, topics with their own level, default sinks (one log file per application
// and day under a base path), header entries, topic levels persisted to a file, log retention,
// context attributes, crypto key ids and error info lists. Native objects are GCHandles of managed
// ones; a call on a released (zero) handle leaves a pending exception, as the native side would.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

internal class i3trace_dotnet_tracing_interopPINVOKE {
  internal class SWIGPendingException {
    [ThreadStatic]
    private static Exception pendingException;

    public static bool Pending { get { return pendingException != null; } }

    /// <summary>
    /// A second Set overwrites an exception not yet retrieved; SWIG's generated class throws an
    /// ApplicationException instead.
    /// </summary>
    public static void Set(Exception e) { pendingException = e; }

    public static Exception Retrieve() {
      Exception e = pendingException;
      pendingException = null;
      return e;
    }
  }

  // Level constants, most severe first.
  const int NoTracing = 0, MinLevel = 1, CritError = 1, Error = 10, Warning = 20, Status = 40, Note = 60, VerboseNote = 80, All = 100;
  const string TopicsFileName = "topics.ini";

  class Topic { public string Name; public int Level; }
  class CryptoContext { public bool Obfuscated; }
  class ErrorRecord { public string message = ""; public string location = ""; public int nativeCode; }
  class AttributeDefinition { public string Name; public string Format; }
  class AttributeValue { public string Name; public string Text; }

  static readonly object s_lock = new object();
  static readonly List<Topic> s_topics = new List<Topic>();
  static readonly List<KeyValuePair<string, string>> s_headers = new List<KeyValuePair<string, string>>();
  static readonly Dictionary<string, string> s_options = new Dictionary<string, string>();
  static string s_appName, s_basePath, s_subsystemName = "";
  static bool s_persistOnShutdown;
  [ThreadStatic]
  static List<AttributeValue> t_attributes;

  static IntPtr Make(object o) { return GCHandle.ToIntPtr(GCHandle.Alloc(o)); }

  static T Target<T>(HandleRef h) where T : class {
    if (h.Handle == IntPtr.Zero) {
      SWIGPendingException.Set(new NullReferenceException("null native object"));
      return null;
    }
    return (T)GCHandle.FromIntPtr(h.Handle).Target;
  }

  static void Free(HandleRef h) { if (h.Handle != IntPtr.Zero) GCHandle.FromIntPtr(h.Handle).Free(); }

  // Sinks and topics

  public static void initialize_default_sinks__SWIG_0(string appName) { initialize_default_sinks__SWIG_2(appName, Path.Combine(Path.GetTempPath(), "i3trace")); }
  public static void initialize_default_sinks__SWIG_1() { initialize_default_sinks__SWIG_0(Process.GetCurrentProcess().ProcessName); }
  public static void initialize_default_sinks__SWIG_2(string appName, string basePath) {
    lock (s_lock) {
      s_appName = appName;
      s_basePath = basePath;
      Directory.CreateDirectory(get_trace_path_for_today());
      foreach (KeyValuePair<string, string> header in s_headers) WriteLine("# " + header.Key + ": " + header.Value);
      string topicsFile = Path.Combine(basePath, TopicsFileName);
      if (File.Exists(topicsFile)) {
        foreach (string line in File.ReadAllLines(topicsFile)) {
          string[] parts = line.Split('=');
          int level;
          if (parts.Length == 2 && int.TryParse(parts[1], out level)) FindOrAddTopic(parts[0], level).Level = level;
        }
      }
    }
  }

  public static string get_trace_path() { return s_basePath ?? ""; }
  public static string get_trace_path_for_today() { return s_basePath == null ? "" : Path.Combine(s_basePath, DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); }
  public static string get_current_sink_filename() { return s_basePath == null ? "" : Path.Combine(get_trace_path_for_today(), s_appName + ".log"); }

  static Topic FindOrAddTopic(string name, int level) {
    Topic topic = s_topics.FirstOrDefault(t => t.Name == name);
    if (topic == null) {
      topic = new Topic { Name = name, Level = level };
      s_topics.Add(topic);
    }
    return topic;
  }

  public static int initialize_topic__SWIG_0(string topicName) { return initialize_topic__SWIG_1(topicName, I3Trace_TraceLevel_Default_get()); }
  public static int initialize_topic__SWIG_1(string topicName, int defaultTraceLevel) {
    lock (s_lock) return s_topics.IndexOf(FindOrAddTopic(topicName, defaultTraceLevel));
  }

  public static bool I3Trace_should_trace(int hdl, int traceLevel) {
    lock (s_lock) return hdl >= 0 && hdl < s_topics.Count && traceLevel <= s_topics[hdl].Level;
  }

  public static void persist_topics() {
    lock (s_lock) {
      if (s_basePath == null) return;
      File.WriteAllLines(Path.Combine(s_basePath, TopicsFileName), s_topics.Select(t => t.Name + "=" + t.Level).ToArray());
    }
  }

  public static void persist_topics_on_shutdown(bool persistTopics) {
    lock (s_lock) {
      if (persistTopics && !s_persistOnShutdown) AppDomain.CurrentDomain.ProcessExit += delegate { if (s_persistOnShutdown) persist_topics(); };
      s_persistOnShutdown = persistTopics;
    }
  }

  public static string get_subsystem_name() { return s_subsystemName; }
  public static void set_subsystem_name(string subsystemName) { s_subsystemName = subsystemName ?? ""; }
  public static void set_option(string optionName, string value) { lock (s_lock) s_options[optionName] = value; }

  public static ushort get_log_retention_days() {
    string value;
    ushort days;
    lock (s_lock) return s_options.TryGetValue("log_retention_days", out value) && ushort.TryParse(value, out days) ? days : (ushort)7;
  }

  // Removes the day folders under the trace path that are older than the retention; each failure
  // becomes one entry of the returned list.
  public static IntPtr cleanup_log_dirs() {
    var errors = new List<List<ErrorRecord>>();
    if (s_basePath != null && Directory.Exists(s_basePath)) {
      DateTime oldestKept = DateTime.Today.AddDays(-get_log_retention_days());
      foreach (string dir in Directory.GetDirectories(s_basePath)) {
        DateTime day;
        if (!DateTime.TryParseExact(Path.GetFileName(dir), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day) || day >= oldestKept) continue;
        try {
          Directory.Delete(dir, true);
        } catch (Exception e) {
          errors.Add(new List<ErrorRecord> { new ErrorRecord { message = e.Message, location = dir, nativeCode = e.HResult } });
        }
      }
    }
    return Make(errors);
  }

  public static void I3Trace_header_entry(string name, string value) {
    lock (s_lock) {
      s_headers.Add(new KeyValuePair<string, string>(name, value));
      if (s_basePath != null) WriteLine("# " + name + ": " + value);
    }
  }

  public static string I3BUILD_THIS_FILE_ID_get() { return "i3trace_dotnet_tracing_interop (managed stand-in)"; }

  // Levels
  public static int I3Trace_TraceLevel_NoTracing_get() { return NoTracing; }
  public static int I3Trace_TraceLevel_MinLevel_get() { return MinLevel; }
  public static int I3Trace_TraceLevel_CritError_get() { return CritError; }
  public static int I3Trace_TraceLevel_Error_get() { return Error; }
  public static int I3Trace_TraceLevel_Warning_get() { return Warning; }
  public static int I3Trace_TraceLevel_Status_get() { return Status; }
  public static int I3Trace_TraceLevel_Note_get() { return Note; }
  public static int I3Trace_TraceLevel_VerboseNote_get() { return VerboseNote; }
  public static int I3Trace_TraceLevel_All_get() { return All; }
  public static int I3Trace_TraceLevel_DefaultForDebug_get() { return Note; }
  public static int I3Trace_TraceLevel_DefaultForRelease_get() { return Status; }
  public static int I3Trace_TraceLevel_Default_get() { return Status; }
  public static int I3Trace_IMPL_REQ_SIZE_FOR_SINGLE_WRITE_get() { return 1024; }

  // Trace statements

  static void WriteLine(string line) {
    if (s_basePath == null) return;
    string file = get_current_sink_filename();
    Directory.CreateDirectory(Path.GetDirectoryName(file));
    File.AppendAllText(file, line + Environment.NewLine);
  }

  // The values arrive as assemble_data packs them: their texts separated by 0 bytes, a lone 255
  // standing for the next value of the single-write list.
  static string[] Values(byte[] data, int dataLength, HandleRef singleValues) {
    if (dataLength == 0) return new string[0];
    List<string> single = singleValues.Handle == IntPtr.Zero ? null : Target<List<string>>(singleValues);
    int nextSingle = 0;
    return Encoding.UTF8.GetString(data, 0, dataLength).Split('\0')
      .Select(v => v == "\uFFFD" && single != null && nextSingle < single.Count ? single[nextSingle++] : v).ToArray();
  }

  static void Trace(string kind, int hdl, int traceLevel, bool checkLevel, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext) {
    lock (s_lock) {
      if (checkLevel && !I3Trace_should_trace(hdl, traceLevel)) return;
      object[] values = Values(data, dataLength, singleValues);
      CryptoContext crypto = cryptoContext.Handle == IntPtr.Zero ? null : Target<CryptoContext>(cryptoContext);
      if (crypto != null && crypto.Obfuscated) values = values.Select(v => (object)"****").ToArray();
      string message;
      try {
        message = string.Format(CultureInfo.InvariantCulture, formatMsg ?? "", values);
      } catch (FormatException) {
        message = formatMsg + " " + string.Join(" ", values);
      }
      string topic = hdl >= 0 && hdl < s_topics.Count ? s_topics[hdl].Name : "?";
      string attributes = t_attributes == null || t_attributes.Count == 0 ? "" : " {" + string.Join(" ", t_attributes.Select(a => a.Name + "=" + a.Text)) + "}";
      WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3} {4} {5}:{6} {7}{8}",
        DateTime.Now, traceLevel, kind, topic, functionName, filename, lineNum, message, attributes));
    }
  }

  public static void I3Trace_always__SWIG_0(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext, bool skipLevelCheck) { Trace("always", hdl, MinLevel, false, functionName, filename, lineNum, formatMsg, data, dataLength, singleValues, cryptoContext); }
  public static void I3Trace_always__SWIG_1(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext) { Trace("always", hdl, MinLevel, false, functionName, filename, lineNum, formatMsg, data, dataLength, singleValues, cryptoContext); }
  public static void I3Trace_crit_error__SWIG_0(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext, bool skipLevelCheck) { Trace("crit_error", hdl, CritError, !skipLevelCheck, functionName, filename, lineNum, formatMsg, data, dataLength, singleValues, cryptoContext); }
  public static void I3Trace_crit_error__SWIG_1(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext) { Trace("crit_error", hdl, CritError, true, functionName, filename, lineNum, formatMsg, data, dataLength, singleValues, cryptoContext); }
  public static void I3Trace_error__SWIG_0(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext, bool skipLevelCheck) { Trace("error", hdl, Error, !skipLevelCheck, functionName, filename, lineNum, formatMsg, data, dataLength, singleValues, cryptoContext); }
  public static void I3Trace_error__SWIG_1(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext) { Trace("error", hdl, Error, true, functionName, filename, lineNum, formatMsg, data, dataLength, singleValues, cryptoContext); }
  public static void I3Trace_assert__SWIG_0(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext, bool skipLevelCheck) { Trace("assert", hdl, Error, !skipLevelCheck, functionName, filename, lineNum, formatMsg, data, dataLength, singleValues, cryptoContext); }
  public static void I3Trace_assert__SWIG_1(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext) { Trace("assert", hdl, Error, true, functionName, filename, lineNum, formatMsg, data, dataLength, singleValues, cryptoContext); }
  public static void I3Trace_warning__SWIG_0(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext, bool skipLevelCheck) { Trace("warning", hdl, Warning, !skipLevelCheck, functionName, filename, lineNum, formatMsg, data, dataLength, singleValues, cryptoContext); }
  public static void I3Trace_warning__SWIG_1(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext) { Trace("warning", hdl, Warning, true, functionName, filename, lineNum, formatMsg, data, dataLength, singleValues, cryptoContext); }
  public static void I3Trace_status__SWIG_0(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext, bool skipLevelCheck) { Trace("status", hdl, Status, !skipLevelCheck, functionName, filename, lineNum, formatMsg, data, dataLength, singleValues, cryptoContext); }
  public static void I3Trace_status__SWIG_1(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext) { Trace("status", hdl, Status, true, functionName, filename, lineNum, formatMsg, data, dataLength, singleValues, cryptoContext); }
  public static void I3Trace_note__SWIG_0(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext, bool skipLevelCheck) { Trace("note", hdl, Note, !skipLevelCheck, functionName, filename, lineNum, formatMsg, data, dataLength, singleValues, cryptoContext); }
  public static void I3Trace_note__SWIG_1(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext) { Trace("note", hdl, Note, true, functionName, filename, lineNum, formatMsg, data, dataLength, singleValues, cryptoContext); }
  public static void I3Trace_verbose__SWIG_0(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext, bool skipLevelCheck) { Trace("verbose", hdl, VerboseNote, !skipLevelCheck, functionName, filename, lineNum, formatMsg, data, dataLength, singleValues, cryptoContext); }
  public static void I3Trace_verbose__SWIG_1(int hdl, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext) { Trace("verbose", hdl, VerboseNote, true, functionName, filename, lineNum, formatMsg, data, dataLength, singleValues, cryptoContext); }
  public static void I3Trace_error_at_level__SWIG_0(int hdl, int traceLevel, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext, bool skipLevelCheck) { Trace("error", hdl, traceLevel, !skipLevelCheck, functionName, filename, lineNum, formatMsg, data, dataLength, singleValues, cryptoContext); }
  public static void I3Trace_error_at_level__SWIG_1(int hdl, int traceLevel, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext) { Trace("error", hdl, traceLevel, true, functionName, filename, lineNum, formatMsg, data, dataLength, singleValues, cryptoContext); }
  public static void I3Trace_assert_at_level__SWIG_0(int hdl, int traceLevel, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext, bool skipLevelCheck) { Trace("assert", hdl, traceLevel, !skipLevelCheck, functionName, filename, lineNum, formatMsg, data, dataLength, singleValues, cryptoContext); }
  public static void I3Trace_assert_at_level__SWIG_1(int hdl, int traceLevel, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext) { Trace("assert", hdl, traceLevel, true, functionName, filename, lineNum, formatMsg, data, dataLength, singleValues, cryptoContext); }
  public static void I3Trace_warning_at_level__SWIG_0(int hdl, int traceLevel, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext, bool skipLevelCheck) { Trace("warning", hdl, traceLevel, !skipLevelCheck, functionName, filename, lineNum, formatMsg, data, dataLength, singleValues, cryptoContext); }
  public static void I3Trace_warning_at_level__SWIG_1(int hdl, int traceLevel, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext) { Trace("warning", hdl, traceLevel, true, functionName, filename, lineNum, formatMsg, data, dataLength, singleValues, cryptoContext); }
  public static void I3Trace_note_at_level__SWIG_0(int hdl, int traceLevel, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext, bool skipLevelCheck) { Trace("note", hdl, traceLevel, !skipLevelCheck, functionName, filename, lineNum, formatMsg, data, dataLength, singleValues, cryptoContext); }
  public static void I3Trace_note_at_level__SWIG_1(int hdl, int traceLevel, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext) { Trace("note", hdl, traceLevel, true, functionName, filename, lineNum, formatMsg, data, dataLength, singleValues, cryptoContext); }
  public static void I3Trace_enter_scope(int hdl, int traceLevel, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext) { Trace("enter", hdl, traceLevel, true, functionName, filename, lineNum, formatMsg, data, dataLength, singleValues, cryptoContext); }
  public static void I3Trace_exit_scope(int hdl, int traceLevel, string functionName, string filename, int lineNum, string formatMsg, byte[] data, int dataLength, HandleRef singleValues, HandleRef cryptoContext) { Trace("exit", hdl, traceLevel, true, functionName, filename, lineNum, formatMsg, data, dataLength, singleValues, cryptoContext); }

  // Crypto contexts and key ids
  public static IntPtr new_CryptoContextPtr_t() { return Make(new CryptoContext()); }
  public static void delete_CryptoContextPtr_t(HandleRef h) { Free(h); }
  public static IntPtr I3Trace_obfuscated() { return Make(new CryptoContext { Obfuscated = true }); }
  public static IntPtr new_CryptoKeyId(string category, string instance) { return Make(new[] { category, instance }); }
  public static void delete_CryptoKeyId(HandleRef h) { Free(h); }
  public static string CryptoKeyId_category(HandleRef h) { return Target<string[]>(h)?[0]; }
  public static string CryptoKeyId_instance(HandleRef h) { return Target<string[]>(h)?[1]; }

  // String keys and the single-write list
  public static IntPtr new_StringKey(string value) { return Make(value ?? ""); }
  public static void delete_StringKey(HandleRef h) { Free(h); }
  public static string StringKey_str(HandleRef h) { return Target<string>(h); }
  public static IntPtr new_SingleWriteDataVect() { return Make(new List<string>()); }
  public static void delete_SingleWriteDataVect(HandleRef h) { Free(h); }
  public static void SingleWriteDataVect_push_back(HandleRef h, HandleRef stringKey) { Target<List<string>>(h)?.Add(Target<string>(stringKey)); }

  // Error info
  public static IntPtr new_ErrorInfo() { return Make(new ErrorRecord()); }
  public static void delete_ErrorInfo(HandleRef h) { Free(h); }
  public static string ErrorInfo_message_get(HandleRef h) { return Target<ErrorRecord>(h)?.message; }
  public static void ErrorInfo_message_set(HandleRef h, string value) { ErrorRecord e = Target<ErrorRecord>(h); if (e != null) e.message = value; }
  public static string ErrorInfo_location_get(HandleRef h) { return Target<ErrorRecord>(h)?.location; }
  public static void ErrorInfo_location_set(HandleRef h, string value) { ErrorRecord e = Target<ErrorRecord>(h); if (e != null) e.location = value; }
  public static int ErrorInfo_nativeCode_get(HandleRef h) { ErrorRecord e = Target<ErrorRecord>(h); return e == null ? 0 : e.nativeCode; }
  public static void ErrorInfo_nativeCode_set(HandleRef h, int value) { ErrorRecord e = Target<ErrorRecord>(h); if (e != null) e.nativeCode = value; }
  public static IntPtr new_NestedErrorInfo() { return Make(new List<ErrorRecord>()); }
  public static void delete_NestedErrorInfo(HandleRef h) { Free(h); }
  public static uint NestedErrorInfo_size(HandleRef h) { return (uint)(Target<List<ErrorRecord>>(h)?.Count ?? 0); }
  public static IntPtr NestedErrorInfo_get_at(HandleRef h, uint index) { return At(Target<List<ErrorRecord>>(h), index); }
  public static IntPtr new_NestedErrorInfoList() { return Make(new List<List<ErrorRecord>>()); }
  public static void delete_NestedErrorInfoList(HandleRef h) { Free(h); }
  public static uint NestedErrorInfoList_size(HandleRef h) { return (uint)(Target<List<List<ErrorRecord>>>(h)?.Count ?? 0); }
  public static IntPtr NestedErrorInfoList_get_at(HandleRef h, uint index) { return At(Target<List<List<ErrorRecord>>>(h), index); }

  // Each get_at hands out a handle of its own, which its owning wrapper frees.
  static IntPtr At<T>(List<T> list, uint index) {
    if (list == null) return IntPtr.Zero;
    if (index >= list.Count) {
      SWIGPendingException.Set(new ArgumentOutOfRangeException("index"));
      return IntPtr.Zero;
    }
    return Make(list[(int)index]);
  }

  // Context attributes: a created value is part of this thread's context, and so of each line it
  // traces, until it is released.
  static IntPtr NewAttribute(string name, string displayFormat) { return Make(new AttributeDefinition { Name = name, Format = displayFormat }); }

  static IntPtr CreateAttribute(HandleRef definition, object value) {
    AttributeDefinition d = Target<AttributeDefinition>(definition);
    return d == null ? IntPtr.Zero : CreateAttribute(d.Name, d.Format, value);
  }

  static IntPtr CreateAttribute(string name, string displayFormat, object value) {
    string text;
    try {
      text = string.IsNullOrEmpty(displayFormat) ? Convert.ToString(value, CultureInfo.InvariantCulture) : string.Format(CultureInfo.InvariantCulture, displayFormat, value);
    } catch (FormatException) {
      text = Convert.ToString(value, CultureInfo.InvariantCulture);
    }
    var attribute = new AttributeValue { Name = name, Text = text };
    (t_attributes ?? (t_attributes = new List<AttributeValue>())).Add(attribute);
    return Make(attribute);
  }

  public static void ContextAttributeTracer_release(HandleRef h) {
    AttributeValue attribute = Target<AttributeValue>(h);
    if (attribute != null && t_attributes != null) t_attributes.Remove(attribute);
  }
  public static void delete_ContextAttributeTracer(HandleRef h) { Free(h); }
  public static IntPtr I3Trace_thread_name_create(string name) { return CreateAttribute("thread", null, name); }

  public static IntPtr new_ContextAttribute_Int32(string name, string description, string displayFormat) { return NewAttribute(name, displayFormat); }
  public static IntPtr new_ContextAttribute_Int64(string name, string description, string displayFormat) { return NewAttribute(name, displayFormat); }
  public static IntPtr new_ContextAttribute_UInt32(string name, string description, string displayFormat) { return NewAttribute(name, displayFormat); }
  public static IntPtr new_ContextAttribute_UInt64(string name, string description, string displayFormat) { return NewAttribute(name, displayFormat); }
  public static IntPtr new_ContextAttribute_Pointer(string name, string description, string displayFormat) { return NewAttribute(name, displayFormat); }
  public static IntPtr new_ContextAttribute_String(string name, string description, string displayFormat) { return NewAttribute(name, displayFormat); }
  public static IntPtr new_ContextAttribute_Uuid(string name, string description, string displayFormat) { return NewAttribute(name, displayFormat); }
  public static void delete_ContextAttribute_Int32(HandleRef h) { Free(h); }
  public static void delete_ContextAttribute_Int64(HandleRef h) { Free(h); }
  public static void delete_ContextAttribute_UInt32(HandleRef h) { Free(h); }
  public static void delete_ContextAttribute_UInt64(HandleRef h) { Free(h); }
  public static void delete_ContextAttribute_Pointer(HandleRef h) { Free(h); }
  public static void delete_ContextAttribute_String(HandleRef h) { Free(h); }
  public static void delete_ContextAttribute_Uuid(HandleRef h) { Free(h); }
  public static IntPtr ContextAttribute_Int32_create(HandleRef h, int value) { return CreateAttribute(h, value); }
  public static IntPtr ContextAttribute_Int64_create(HandleRef h, long value) { return CreateAttribute(h, value); }
  public static IntPtr ContextAttribute_UInt32_create(HandleRef h, uint value) { return CreateAttribute(h, value); }
  public static IntPtr ContextAttribute_UInt64_create(HandleRef h, ulong value) { return CreateAttribute(h, value); }
  public static IntPtr ContextAttribute_Pointer_create(HandleRef h, ulong value) { return CreateAttribute(h, "0x" + value.ToString("x", CultureInfo.InvariantCulture)); }
  public static IntPtr ContextAttribute_String_create__SWIG_0(HandleRef h, string value) { return CreateAttribute(h, value); }
  public static IntPtr ContextAttribute_String_create__SWIG_2(HandleRef h, HandleRef stringKey) { return CreateAttribute(h, Target<string>(stringKey)); }
  public static IntPtr ContextAttribute_Uuid_create(HandleRef h, byte[] value) { return CreateAttribute(h, new Guid(value)); }

  public static IntPtr new_I3Trace() { return Make(new object()); }
  public static void delete_I3Trace(HandleRef h) { Free(h); }
}

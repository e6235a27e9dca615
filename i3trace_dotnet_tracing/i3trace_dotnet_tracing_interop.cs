/// <summary>
/// Exposes the native tracing setup and query functions as static C# methods, each forwarding its
/// arguments to one native entry point. After every call except the one behind
/// I3BUILD_THIS_FILE_ID, the wrapper checks the pending-exception flag and rethrows, so native
/// errors reach callers as managed exceptions rather than bad return values. Overloads with the
/// same name go to separate native entry points told apart by their numeric suffix. The only method
/// returning an object, cleanup_log_dirs, hands back a list the caller owns.
/// </summary>
public class i3trace_dotnet_tracing_interop {
  public static int initialize_topic(string topicName) {
    // The pending check must come after the native call and before returning, or an error recorded
    // by the call would be dropped and the result returned as if valid.
    int ret = i3trace_dotnet_tracing_interopPINVOKE.initialize_topic__SWIG_0(topicName);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  /// <summary>
  /// Same as the single-argument form but goes to a separate entry point that also takes a default
  /// trace level.
  /// </summary>
  public static int initialize_topic(string topicName, int defaultTraceLevel) {
    int ret = i3trace_dotnet_tracing_interopPINVOKE.initialize_topic__SWIG_1(topicName, defaultTraceLevel);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  /// <summary>
  /// The three initialize_default_sinks overloads (name only, no arguments, name plus base path)
  /// each map to their own native function instead of filling in defaults here.
  /// </summary>
  public static void initialize_default_sinks(string appName) {
    i3trace_dotnet_tracing_interopPINVOKE.initialize_default_sinks__SWIG_0(appName);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  public static void initialize_default_sinks() {
    i3trace_dotnet_tracing_interopPINVOKE.initialize_default_sinks__SWIG_1();
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  public static void initialize_default_sinks(string appName, string basePath) {
    i3trace_dotnet_tracing_interopPINVOKE.initialize_default_sinks__SWIG_2(appName, basePath);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  public static string get_subsystem_name() {
    string ret = i3trace_dotnet_tracing_interopPINVOKE.get_subsystem_name();
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public static void set_subsystem_name(string subsystemName) {
    i3trace_dotnet_tracing_interopPINVOKE.set_subsystem_name(subsystemName);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  public static string get_trace_path() {
    string ret = i3trace_dotnet_tracing_interopPINVOKE.get_trace_path();
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public static string get_trace_path_for_today() {
    string ret = i3trace_dotnet_tracing_interopPINVOKE.get_trace_path_for_today();
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public static void persist_topics() {
    i3trace_dotnet_tracing_interopPINVOKE.persist_topics();
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  public static string get_current_sink_filename() {
    string ret = i3trace_dotnet_tracing_interopPINVOKE.get_current_sink_filename();
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  /// <summary>
  /// Both strings pass to native code as given, without checks on this side.
  /// </summary>
  public static void set_option(string optionName, string value) {
    i3trace_dotnet_tracing_interopPINVOKE.set_option(optionName, value);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  public static void persist_topics_on_shutdown(bool persistTopics) {
    i3trace_dotnet_tracing_interopPINVOKE.persist_topics_on_shutdown(persistTopics);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  public static NestedErrorInfoList cleanup_log_dirs() {
    // Passing true makes the returned list own the native memory, so the caller should dispose it;
    // if a pending exception is thrown, the list is never returned.
    NestedErrorInfoList ret = new NestedErrorInfoList(i3trace_dotnet_tracing_interopPINVOKE.cleanup_log_dirs(), true);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  /// <summary>
  /// The result is a ushort, so it lies in 0 to 65535.
  /// </summary>
  public static ushort get_log_retention_days() {
    ushort ret = i3trace_dotnet_tracing_interopPINVOKE.get_log_retention_days();
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  /// <summary>
  /// Read once from native code when the class is initialized; unlike the methods above, no
  /// pending-exception check follows this call.
  /// </summary>
  public readonly static string I3BUILD_THIS_FILE_ID = i3trace_dotnet_tracing_interopPINVOKE.I3BUILD_THIS_FILE_ID_get();
}

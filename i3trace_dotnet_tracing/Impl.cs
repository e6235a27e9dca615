internal sealed class Impl
{
 [System.Runtime.InteropServices.DllImport(I3Core.Constants.I3CORE_LIB_NAME, EntryPoint = "i3core_managed_init")]
 internal static extern void i3core_managed_init();
 [System.Runtime.InteropServices.DllImport(I3Core.Constants.I3CORE_LIB_NAME, EntryPoint = "i3core_managed_fini")]
 internal static extern void i3core_managed_fini();

 private static bool _Initialized = false;

 private static readonly object _SyncRoot = new object();

 internal static void init_module_registrations() {

  if (_Initialized) {
   return;
  }

  // The lock is held until the native init and the assembly registrations are done, and the flag
  // is set only then, so a concurrent caller waits for them. A failed init is never retried,
  // because the flag is set all the same.
  System.Threading.Monitor.Enter(_SyncRoot);
  try {
   // In case of race condition between checking bool flag and initializing
   if (_Initialized) {
    return;
   }
   try {
    i3core_managed_init();

    // Subscribing before the enumeration below means assemblies loaded in between are still
    // handled, though some may be processed twice.
    System.AppDomain.CurrentDomain.AssemblyLoad +=
     delegate(object s, System.AssemblyLoadEventArgs o) {
      InitAssembly(o.LoadedAssembly);
     };

    // Both DomainUnload and ProcessExit can fire, so the native fini may be called more than once.
    System.AppDomain.CurrentDomain.DomainUnload +=
     delegate(object s, System.EventArgs o) {
      PerformI3CoreCleanup();
     };
    System.AppDomain.CurrentDomain.ProcessExit +=
     delegate(object s, System.EventArgs o) {
      PerformI3CoreCleanup();
     };

    System.Reflection.Assembly[] assemblies;
    assemblies = System.AppDomain.CurrentDomain.GetAssemblies();
    for (int assemblyIdx = 0; (assemblyIdx != assemblies.Length); assemblyIdx = (assemblyIdx + 1)) {
     System.Reflection.Assembly assembly = assemblies[assemblyIdx];

     InitAssembly(assembly);
    }
   }
   catch (System.Exception) {
   }
   _Initialized = true;
  }
  finally { System.Threading.Monitor.Exit(_SyncRoot); }

 }
 private static void PerformI3CoreCleanup() {

  i3core_managed_fini();

 }
 private static void InitAssembly(System.Reflection.Assembly assembly) {

  // Passing true instantiates the assembly's custom attributes, including inherited ones, which
  // runs their constructors. That side effect is the only purpose of this call; the returned array
  // is discarded.
  assembly.GetCustomAttributes(true);

 }
 internal const string NON_STATIC_FORMAT_ASSERT = "All trace format messages must be static"
+ " literal strings.  See https://"
+ "docs.example/display/ION"
+ "/using+I3Trace";
 internal static string GetExceptionMessage(System.Exception exception) {

  System.Text.StringBuilder sb = new System.Text.StringBuilder();
  AppendExceptionDescription(sb, exception, "Top Exception");
  System.Exception innerException = exception.InnerException;
  // At most three inner exceptions are described, labelled "Inner Exception 1" to "Inner Exception
  // 3".
  for (int innerIdx = 1; innerIdx < 4 && innerException != null; innerException = innerException.InnerException, innerIdx++) {
   AppendExceptionDescription(sb, innerException, "Inner Exception " + innerIdx.ToString());
  }
  // Skips two frames, this method and its immediate caller, and captures file and line info where
  // symbols allow.
  System.Diagnostics.StackTrace trace = new System.Diagnostics.StackTrace(2, true);
  sb.AppendFormat("{0}{0}StackTrace:{1}", System.Environment.NewLine, StackTraceToString(trace, 0, trace.FrameCount - 1));
  return sb.ToString();

 }
 internal static void AppendExceptionDescription(System.Text.StringBuilder p_sb, System.Exception exception, string exceptionID) {

  p_sb.AppendFormat("{3}{4}{3}Type={0}{3}Source={1}{3}Message={2}{3}", exception.GetType().ToString(), exception.Source, exception.Message, System.Environment.NewLine, exceptionID);
  if (exception.StackTrace != null && exception.StackTrace.Length > 0) {
   p_sb.AppendFormat("StackTrace:{0}{1}{0}", System.Environment.NewLine, exception.StackTrace);
  }

 }
 internal static string StackTraceToString(System.Diagnostics.StackTrace p_Trace, int p_StartFrameIdx, int p_EndFrameIdx) {

  System.Text.StringBuilder sb = new System.Text.StringBuilder(512);
  // The end index is inclusive.
  for (int frameIdx = p_StartFrameIdx; (frameIdx <= p_EndFrameIdx); frameIdx = (frameIdx + 1)) {
   System.Diagnostics.StackFrame frame = p_Trace.GetFrame(frameIdx);
   System.Reflection.MethodBase frameMethodInfo = frame.GetMethod();
   sb.Append("\r\n    at ");
   sb.Append(frameMethodInfo.ReflectedType == null ? string.Empty : frameMethodInfo.ReflectedType.Name);
   sb.Append(".");
   sb.Append(frameMethodInfo.Name == null ? string.Empty : frameMethodInfo.Name);
   sb.Append("(");
   System.Reflection.ParameterInfo[] parameterInfo = frameMethodInfo.GetParameters();
   for (int parameterIdx = 0; (parameterIdx < parameterInfo.Length); parameterIdx = (parameterIdx + 1)) {
    System.Reflection.ParameterInfo parameter = parameterInfo[parameterIdx];

    if ((parameterIdx > 0)) {
     sb.Append(", ");
    }
    sb.Append(parameter.ParameterType.Name);
    sb.Append(" ");
    sb.Append(parameter.Name);
   }
   sb.Append(")  ");
   sb.Append(frame.GetFileName());
   int lineNumber = frame.GetFileLineNumber();
   // GetFileLineNumber returns 0 when no line info is available, so nothing is appended in that
   // case.
   if ((lineNumber > 0)) {
    sb.Append("(");
    sb.Append(lineNumber.ToString());
    sb.Append(")");
   }
  }

  sb.Append("\r\n");
  return sb.ToString();

 }
 internal static string GetTraceFunctionNameFromStackFrame(System.Diagnostics.StackFrame stackLocation) {
  if (stackLocation == null) {
   return null;
  }
  System.Reflection.MethodBase methodInfo = stackLocation.GetMethod();
  if (methodInfo == null) {
   return null;
  }

  System.Type classType = methodInfo.DeclaringType;
  string methodName = methodInfo.Name;
  string className = classType == null ? null : classType.Name;

  bool isAnonymousClass = classType == null ? false : classType.Name[0] == '<';

  // An empty method name would throw here.
  bool isAnonymousFunc = methodName[0] == '<';
  if (isAnonymousFunc) {
   // For example, "<Main>b__0" becomes "Main".
   int endOfFunctionNameIdx = methodName.IndexOf('>', 1);
   if (endOfFunctionNameIdx != -1) {
    // remove something like <AnonymousfunctionName>4(int32 id) the 4
    // since that will cause significant id churn since it is a static object
    methodName = methodName.Substring(1, endOfFunctionNameIdx - 1);
   }
  }

  // Append the enclosing class so we know uniquely where the trace comes from
  // This is helpful for asynchronous methods which are often compiled into
  // a nested class typically beginning with a "<", whose name does not align
  // well with the actual function name.
  if (isAnonymousClass && methodInfo.DeclaringType.DeclaringType != null) {
   className = methodInfo.DeclaringType.DeclaringType.Name;
  }
  // The class name is null only when the method has no declaring type, so the bare method name is
  // returned.
  return className == null ? methodName : className + "." + methodName;
 }
 public Impl() {}
}

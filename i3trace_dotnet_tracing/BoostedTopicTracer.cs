/*
 * Sends trace messages for one topic after shifting each message's level by a subclass-supplied
 * boost and clamping it. Every public method follows the same sequence: read the topic handle,
 * compute the boosted level, and stop early unless the global minimum or the topic's own setting
 * accepts that level. Only then does it gather the caller's frame, function name, file and line,
 * and pass them to the I3Trace writer that matches the kind of message. Each method comes in two
 * forms: one captures the caller's frame itself, and the other takes a frame the caller supplies.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

/// <summary>
/// Subclasses decide the boost through get_boost_level, and get_handle from TopicTracer identifies
/// the topic for every check and write. No state is stored here, so each call recomputes the boost
/// and handle from scratch.
/// </summary>
public abstract class BoostedTopicTracer : TopicTracer {

  /// <summary>
  /// This amount is subtracted from every requested level before filtering and writing. A positive
  /// value lowers the numeric level and a negative one raises it. It is read again on each call, so
  /// a change takes effect on the next message.
  /// </summary>
  public abstract int get_boost_level();

  /// <summary>
  /// Subtracts the boost and then clamps the result to an upper bound of 100. For example, level 50
  /// with boost 10 gives 40, and level 95 with boost -20 gives 115, which clamps to 100.
  /// </summary>
  private int get_boosted_level(int level) {
    int boosted_level = level - get_boost_level();
    // Only values below -1 are replaced, and they become 0 rather than -1. A result of exactly -1
    // is returned unchanged, so the output range is -1 through 100.
    if (boosted_level < -1) {
      boosted_level = 0;
    } else if (boosted_level > 100) {
      boosted_level = 100;
    }

    return boosted_level;
  }

  /// <summary>
  /// Without inlining, this method keeps its own stack frame, so skipping one frame below lands on
  /// the code that called it. The same holds for every self-capturing overload.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void always(string format, params object[] data) {
    int topic_handle = this.get_handle();
    // The minimum level constant is still shifted by the boost, so an always message can still be
    // clamped or filtered out like any other.
    int boosted_level = this.get_boosted_level(I3Trace.TraceLevel_MinLevel);

    // The message is dropped only when both checks reject it. Because of the short-circuit, the
    // per-topic check runs only when the global minimum rejects the level.
    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    // The frame is built only after filtering, so rejected messages never pay for stack
    // inspection. Skip count 1 names the caller, and true asks for file and line information.
    StackFrame callStack = new StackFrame(1, true);

    // always goes through the note writer. The null guards cannot trigger in this overload,
    // because the frame was just constructed. compiledIn is passed as true by every method here.
    I3Trace.wrap_note_at_level(topic_handle,
        boosted_level,
        Impl.GetTraceFunctionNameFromStackFrame(callStack),
        (callStack == null) ? String.Empty : callStack.GetFileName(),
        (callStack == null) ? 0 : callStack.GetFileLineNumber(),
        format, true /*compiledIn*/, data);
  }

  /// <summary>
  /// The frame is taken as given, so no inlining attribute is needed. A caller can pass a frame
  /// from deeper in its own stack to attribute the message elsewhere.
  /// </summary>
  public void always(StackFrame callStack, string format, params object[] data) {
    int topic_handle = this.get_handle();
    int boosted_level = this.get_boosted_level(I3Trace.TraceLevel_MinLevel);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    // A null frame is accepted here: the file becomes an empty string and the line becomes 0,
    // while the function-name lookup still receives the null.
    I3Trace.wrap_note_at_level(topic_handle,
      boosted_level,
      Impl.GetTraceFunctionNameFromStackFrame(callStack),
      (callStack == null) ? String.Empty : callStack.GetFileName(),
      (callStack == null) ? 0 : callStack.GetFileLineNumber(),
      format, true /*compiledIn*/, data);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void crit_error(string format, params object[] data) {
    int topic_handle = this.get_handle();
    // crit_error starts from the critical error level and is written through the error writer, the
    // same path error and error_at_level use.
    int boosted_level = this.get_boosted_level(I3Trace.TraceLevel_CritError);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    // Captured after the filter, for the same reason as in the other self-capturing overloads.
    StackFrame callStack = new StackFrame(1, true);

    I3Trace.wrap_error_at_level(topic_handle,
        boosted_level,
        Impl.GetTraceFunctionNameFromStackFrame(callStack),
        (callStack == null) ? String.Empty : callStack.GetFileName(),
        (callStack == null) ? 0 : callStack.GetFileLineNumber(),
        format, true /*compiledIn*/, data);
  }

  /// <summary>
  /// This is the same as the self-capturing crit_error, except that the supplied frame, possibly
  /// null, determines the reported function, file and line.
  /// </summary>
  public void crit_error(StackFrame callStack, string format, params object[] data) {
    int topic_handle = this.get_handle();
    int boosted_level = this.get_boosted_level(I3Trace.TraceLevel_CritError);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    I3Trace.wrap_error_at_level(topic_handle,
      boosted_level,
      Impl.GetTraceFunctionNameFromStackFrame(callStack),
      (callStack == null) ? String.Empty : callStack.GetFileName(),
      (callStack == null) ? 0 : callStack.GetFileLineNumber(),
      format, true /*compiledIn*/, data);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void error(string format, params object[] data) {
    int topic_handle = this.get_handle();
    // The fixed error level is boosted and clamped before filtering, so a large positive boost can
    // move an error to a level the topic does not trace.
    int boosted_level = this.get_boosted_level(I3Trace.TraceLevel_Error);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    StackFrame callStack = new StackFrame(1, true);

    I3Trace.wrap_error_at_level(topic_handle,
        boosted_level,
        Impl.GetTraceFunctionNameFromStackFrame(callStack),
        (callStack == null) ? String.Empty : callStack.GetFileName(),
        (callStack == null) ? 0 : callStack.GetFileLineNumber(),
        format, true /*compiledIn*/, data);
  }

  /// <summary>
  /// This is the supplied-frame form of error; the level and writer are identical to the
  /// self-capturing form.
  /// </summary>
  public void error(StackFrame callStack, string format, params object[] data) {
    int topic_handle = this.get_handle();
    int boosted_level = this.get_boosted_level(I3Trace.TraceLevel_Error);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    I3Trace.wrap_error_at_level(topic_handle,
      boosted_level,
      Impl.GetTraceFunctionNameFromStackFrame(callStack),
      (callStack == null) ? String.Empty : callStack.GetFileName(),
      (callStack == null) ? 0 : callStack.GetFileLineNumber(),
      format, true /*compiledIn*/, data);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void error_at_level(int traceLevel, string format, params object[] data) {
    int topic_handle = this.get_handle();
    // The caller's own level passes through the same boost and clamp. For example, traceLevel 500
    // with boost 0 is written at 100, and traceLevel -5 with boost 0 is written at 0.
    int boosted_level = this.get_boosted_level(traceLevel);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    StackFrame callStack = new StackFrame(1, true);

    I3Trace.wrap_error_at_level(topic_handle,
        boosted_level,
        Impl.GetTraceFunctionNameFromStackFrame(callStack),
        (callStack == null) ? String.Empty : callStack.GetFileName(),
        (callStack == null) ? 0 : callStack.GetFileLineNumber(),
        format, true /*compiledIn*/, data);
  }

  /// <summary>
  /// The frame comes first and the level second, so the argument order differs from the
  /// self-capturing overload.
  /// </summary>
  public void error_at_level(StackFrame callStack, int traceLevel, string format, params object[] data) {
    int topic_handle = this.get_handle();
    int boosted_level = this.get_boosted_level(traceLevel);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    I3Trace.wrap_error_at_level(topic_handle,
      boosted_level,
      Impl.GetTraceFunctionNameFromStackFrame(callStack),
      (callStack == null) ? String.Empty : callStack.GetFileName(),
      (callStack == null) ? 0 : callStack.GetFileLineNumber(),
      format, true /*compiledIn*/, data);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void assert(string format, params object[] data) {
    int topic_handle = this.get_handle();
    // assert uses the error level but the assert writer, so the writer, not the level,
    // distinguishes an assertion from an error.
    int boosted_level = this.get_boosted_level(I3Trace.TraceLevel_Error);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    StackFrame callStack = new StackFrame(1, true);

    I3Trace.wrap_assert_at_level(topic_handle,
        boosted_level,
        Impl.GetTraceFunctionNameFromStackFrame(callStack),
        (callStack == null) ? String.Empty : callStack.GetFileName(),
        (callStack == null) ? 0 : callStack.GetFileLineNumber(),
        format, true /*compiledIn*/, data);
  }

  /// <summary>
  /// This is the supplied-frame form of assert, with the same level and writer.
  /// </summary>
  public void assert(StackFrame callStack, string format, params object[] data) {
    int topic_handle = this.get_handle();
    int boosted_level = this.get_boosted_level(I3Trace.TraceLevel_Error);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    I3Trace.wrap_assert_at_level(topic_handle,
      boosted_level,
      Impl.GetTraceFunctionNameFromStackFrame(callStack),
      (callStack == null) ? String.Empty : callStack.GetFileName(),
      (callStack == null) ? 0 : callStack.GetFileLineNumber(),
      format, true /*compiledIn*/, data);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void assert_at_level(int traceLevel, string format, params object[] data) {
    int topic_handle = this.get_handle();
    // The caller's level is boosted and clamped exactly as in error_at_level; only the writer
    // differs.
    int boosted_level = this.get_boosted_level(traceLevel);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    StackFrame callStack = new StackFrame(1, true);

    I3Trace.wrap_assert_at_level(topic_handle,
        boosted_level,
        Impl.GetTraceFunctionNameFromStackFrame(callStack),
        (callStack == null) ? String.Empty : callStack.GetFileName(),
        (callStack == null) ? 0 : callStack.GetFileLineNumber(),
        format, true /*compiledIn*/, data);
  }

  /// <summary>
  /// This is the supplied-frame form of assert_at_level, with the frame first and the level second.
  /// </summary>
  public void assert_at_level(StackFrame callStack, int traceLevel, string format, params object[] data) {
    int topic_handle = this.get_handle();
    int boosted_level = this.get_boosted_level(traceLevel);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    I3Trace.wrap_assert_at_level(topic_handle,
      boosted_level,
      Impl.GetTraceFunctionNameFromStackFrame(callStack),
      (callStack == null) ? String.Empty : callStack.GetFileName(),
      (callStack == null) ? 0 : callStack.GetFileLineNumber(),
      format, true /*compiledIn*/, data);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void warning(string format, params object[] data) {
    int topic_handle = this.get_handle();
    // warning starts from the warning level and uses the warning writer, which only the warning
    // methods call.
    int boosted_level = this.get_boosted_level(I3Trace.TraceLevel_Warning);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    StackFrame callStack = new StackFrame(1, true);

    I3Trace.wrap_warning_at_level(topic_handle,
        boosted_level,
        Impl.GetTraceFunctionNameFromStackFrame(callStack),
        (callStack == null) ? String.Empty : callStack.GetFileName(),
        (callStack == null) ? 0 : callStack.GetFileLineNumber(),
        format, true /*compiledIn*/, data);
  }

  public void warning(StackFrame callStack, string format, params object[] data) {
    int topic_handle = this.get_handle();
    int boosted_level = this.get_boosted_level(I3Trace.TraceLevel_Warning);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    I3Trace.wrap_warning_at_level(topic_handle,
      boosted_level,
      Impl.GetTraceFunctionNameFromStackFrame(callStack),
      (callStack == null) ? String.Empty : callStack.GetFileName(),
      (callStack == null) ? 0 : callStack.GetFileLineNumber(),
      format, true /*compiledIn*/, data);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void warning_at_level(int traceLevel, string format, params object[] data) {
    int topic_handle = this.get_handle();
    // The caller-chosen level is boosted and clamped, then written through the warning writer
    // regardless of its value.
    int boosted_level = this.get_boosted_level(traceLevel);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    StackFrame callStack = new StackFrame(1, true);

    I3Trace.wrap_warning_at_level(topic_handle,
        boosted_level,
        Impl.GetTraceFunctionNameFromStackFrame(callStack),
        (callStack == null) ? String.Empty : callStack.GetFileName(),
        (callStack == null) ? 0 : callStack.GetFileLineNumber(),
        format, true /*compiledIn*/, data);
  }

  /// <summary>
  /// This is the supplied-frame form of warning_at_level, with the frame first and the level
  /// second.
  /// </summary>
  public void warning_at_level(StackFrame callStack, int traceLevel, string format, params object[] data) {
    int topic_handle = this.get_handle();
    int boosted_level = this.get_boosted_level(traceLevel);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    I3Trace.wrap_warning_at_level(topic_handle,
      boosted_level,
      Impl.GetTraceFunctionNameFromStackFrame(callStack),
      (callStack == null) ? String.Empty : callStack.GetFileName(),
      (callStack == null) ? 0 : callStack.GetFileLineNumber(),
      format, true /*compiledIn*/, data);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void status(string format, params object[] data) {
    int topic_handle = this.get_handle();
    // status is written through the note writer, just as always, note and verbose are. Only the
    // starting level sets these four apart.
    int boosted_level = this.get_boosted_level(I3Trace.TraceLevel_Status);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    StackFrame callStack = new StackFrame(1, true);

    I3Trace.wrap_note_at_level(topic_handle,
        boosted_level,
        Impl.GetTraceFunctionNameFromStackFrame(callStack),
        (callStack == null) ? String.Empty : callStack.GetFileName(),
        (callStack == null) ? 0 : callStack.GetFileLineNumber(),
        format, true /*compiledIn*/, data);
  }

  /// <summary>
  /// This is the supplied-frame form of status, with the same level and writer.
  /// </summary>
  public void status(StackFrame callStack, string format, params object[] data) {
    int topic_handle = this.get_handle();
    int boosted_level = this.get_boosted_level(I3Trace.TraceLevel_Status);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    I3Trace.wrap_note_at_level(topic_handle,
      boosted_level,
      Impl.GetTraceFunctionNameFromStackFrame(callStack),
      (callStack == null) ? String.Empty : callStack.GetFileName(),
      (callStack == null) ? 0 : callStack.GetFileLineNumber(),
      format, true /*compiledIn*/, data);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void note(string format, params object[] data) {
    int topic_handle = this.get_handle();
    // note starts from the note level before the boost is applied.
    int boosted_level = this.get_boosted_level(I3Trace.TraceLevel_Note);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    StackFrame callStack = new StackFrame(1, true);

    I3Trace.wrap_note_at_level(topic_handle,
        boosted_level,
        Impl.GetTraceFunctionNameFromStackFrame(callStack),
        (callStack == null) ? String.Empty : callStack.GetFileName(),
        (callStack == null) ? 0 : callStack.GetFileLineNumber(),
        format, true /*compiledIn*/, data);
  }

  /// <summary>
  /// This is the supplied-frame form of note.
  /// </summary>
  public void note(StackFrame callStack, string format, params object[] data) {
    int topic_handle = this.get_handle();
    int boosted_level = this.get_boosted_level(I3Trace.TraceLevel_Note);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    I3Trace.wrap_note_at_level(topic_handle,
      boosted_level,
      Impl.GetTraceFunctionNameFromStackFrame(callStack),
      (callStack == null) ? String.Empty : callStack.GetFileName(),
      (callStack == null) ? 0 : callStack.GetFileLineNumber(),
      format, true /*compiledIn*/, data);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void note_at_level(int traceLevel, string format, params object[] data) {
    int topic_handle = this.get_handle();
    // Any level can be given here; the note writer is used even when the boosted level equals an
    // error or warning level.
    int boosted_level = this.get_boosted_level(traceLevel);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    StackFrame callStack = new StackFrame(1, true);

    I3Trace.wrap_note_at_level(topic_handle,
        boosted_level,
        Impl.GetTraceFunctionNameFromStackFrame(callStack),
        (callStack == null) ? String.Empty : callStack.GetFileName(),
        (callStack == null) ? 0 : callStack.GetFileLineNumber(),
        format, true /*compiledIn*/, data);
  }

  /// <summary>
  /// This is the supplied-frame form of note_at_level, with the frame first and the level second.
  /// </summary>
  public void note_at_level(StackFrame callStack, int traceLevel, string format, params object[] data) {
    int topic_handle = this.get_handle();
    int boosted_level = this.get_boosted_level(traceLevel);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    I3Trace.wrap_note_at_level(topic_handle,
      boosted_level,
      Impl.GetTraceFunctionNameFromStackFrame(callStack),
      (callStack == null) ? String.Empty : callStack.GetFileName(),
      (callStack == null) ? 0 : callStack.GetFileLineNumber(),
      format, true /*compiledIn*/, data);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void verbose(string format, params object[] data) {
    int topic_handle = this.get_handle();
    // verbose starts from the verbose-note level and is otherwise identical to note.
    int boosted_level = this.get_boosted_level(I3Trace.TraceLevel_VerboseNote);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    StackFrame callStack = new StackFrame(1, true);

    I3Trace.wrap_note_at_level(topic_handle,
        boosted_level,
        Impl.GetTraceFunctionNameFromStackFrame(callStack),
        (callStack == null) ? String.Empty : callStack.GetFileName(),
        (callStack == null) ? 0 : callStack.GetFileLineNumber(),
        format, true /*compiledIn*/, data);
  }

  /// <summary>
  /// This is the supplied-frame form of verbose.
  /// </summary>
  public void verbose(StackFrame callStack, string format, params object[] data) {
    int topic_handle = this.get_handle();
    int boosted_level = this.get_boosted_level(I3Trace.TraceLevel_VerboseNote);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    I3Trace.wrap_note_at_level(topic_handle,
      boosted_level,
      Impl.GetTraceFunctionNameFromStackFrame(callStack),
      (callStack == null) ? String.Empty : callStack.GetFileName(),
      (callStack == null) ? 0 : callStack.GetFileLineNumber(),
      format, true /*compiledIn*/, data);
  }

  /// <summary>
  /// Records an exception at the error level through the error writer, with no caller-supplied
  /// text.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void exception(Exception exception) {
    int topic_handle = this.get_handle();
    // Filtering uses the boosted error level, so a filtered-out exception never has its message
    // extracted.
    int boosted_level = this.get_boosted_level(I3Trace.TraceLevel_Error);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    // The extracted message becomes the only data element, and the fixed format below refers to
    // it.
    object[] exception_object = new object[]{
      Impl.GetExceptionMessage(exception) };

    // The frame is captured after the message is built, so it still refers to the caller of this
    // method.
    StackFrame callStack = new StackFrame(1, true);

    // The format only refers to the message, the single argument, so the writer receives the
    // message text as data rather than as a format string.
    I3Trace.wrap_error_at_level(topic_handle,
        boosted_level,
        Impl.GetTraceFunctionNameFromStackFrame(callStack),
        (callStack == null) ? String.Empty : callStack.GetFileName(),
        (callStack == null) ? 0 : callStack.GetFileLineNumber(),
        "{0}", true /*compiledIn*/, exception_object);
  }

  /// <summary>
  /// This is the supplied-frame form of exception; the message is wrapped the same way and
  /// formatted with the same fixed format.
  /// </summary>
  public void exception(StackFrame callStack, Exception exception) {
    int topic_handle = this.get_handle();
    int boosted_level = this.get_boosted_level(I3Trace.TraceLevel_Error);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    // The message is built only after the filter has accepted the level.
    object[] exception_object = new object[]{
      Impl.GetExceptionMessage(exception) };

    I3Trace.wrap_error_at_level(topic_handle,
      boosted_level,
      Impl.GetTraceFunctionNameFromStackFrame(callStack),
      (callStack == null) ? String.Empty : callStack.GetFileName(),
      (callStack == null) ? 0 : callStack.GetFileLineNumber(),
      "{0}", true /*compiledIn*/, exception_object);
  }

  /// <summary>
  /// The caller's format and data are kept, and the exception message is appended as one extra
  /// trailing argument.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void exception(Exception exception, string format, params object[] data) {
    int topic_handle = this.get_handle();
    // As with the other exception forms, the level is the boosted error level.
    int boosted_level = this.get_boosted_level(I3Trace.TraceLevel_Error);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    // expand the existing array by one element at the end
    // and place the exception message there.
    
    Array.Resize<object>(ref data, (data == null ? 0 : data.Length) + 1);
    
    // Array.Resize allocates a new array, so an array the caller passed explicitly is left
    // unchanged. A null data array is treated as empty.
    data[data.Length - 1] = Impl.GetExceptionMessage(exception);

    // The frame is captured after the data array is rebuilt; only the frame's content matters, not
    // when it was taken.
    StackFrame callStack = new StackFrame(1, true);

    I3Trace.wrap_error_at_level(topic_handle,
        boosted_level,
        Impl.GetTraceFunctionNameFromStackFrame(callStack),
        (callStack == null) ? String.Empty : callStack.GetFileName(),
        (callStack == null) ? 0 : callStack.GetFileLineNumber(),
        format, true /*compiledIn*/, data);
  }

  /// <summary>
  /// This is the supplied-frame form of the format-taking exception method; the message is appended
  /// the same way.
  /// </summary>
  public void exception(StackFrame callStack, Exception exception, string format, params object[] data) {
    int topic_handle = this.get_handle();
    int boosted_level = this.get_boosted_level(I3Trace.TraceLevel_Error);

    if (!GlobalMinimumTraceLevel.should_trace(boosted_level) &&
        !I3Trace.should_trace(topic_handle, boosted_level))
      return;

    // expand the existing array by one element at the end
    // and place the exception message there.

    Array.Resize<object>(ref data, (data == null ? 0 : data.Length) + 1);
    
    // Because the message sits at the last index, the format must refer to it by the original
    // argument count. For example, data of two items is resized to three, the message lands at
    // index 2, and the format uses {2} for it.
    data[data.Length - 1] = Impl.GetExceptionMessage(exception);

    // The enlarged array is passed to the error writer; the caller's original array is not
    // modified.
    I3Trace.wrap_error_at_level(topic_handle,
      boosted_level,
      Impl.GetTraceFunctionNameFromStackFrame(callStack),
      (callStack == null) ? String.Empty : callStack.GetFileName(),
      (callStack == null) ? 0 : callStack.GetFileLineNumber(),
      format, true /*compiledIn*/, data);
  }
}

using System;
using System.Runtime.CompilerServices;

/// <summary>
/// Process-wide floor that turns tracing on for every topic, in addition to each topic's own level.
/// </summary>
internal class GlobalMinimumTraceLevel
{
	private static Int32 s_minimumTraceLevel = 0;

	public static void set_minimum_level(Int32 traceLevel)
	{
		// Clamps to 0..100, so -5 becomes 0 and 250 becomes 100.
		traceLevel = Math.Min(Math.Max(traceLevel, 0), 100);

		s_minimumTraceLevel = traceLevel;
	}

	public static Int32 get_minimum_level()
	{
		return s_minimumTraceLevel;
	}

	internal static Boolean should_trace(Int32 traceLevel)
	{
		// Lower numbers are more severe: with the minimum set to 50, any message whose level is 50
		// or less is traced.
		return traceLevel <= s_minimumTraceLevel;
	}
}

/// <summary>
/// Base for per-topic tracers. A message is emitted when either the global minimum or the topic's
/// own level allows it.
/// </summary>
public abstract class TopicTracer
{
	/// <summary>
	/// returns static reference to process unique handle to topic tracer for this class
	/// </summary>
	public abstract Int32 get_handle();

	/// <summary>
	/// test whether the specified trace level is enabled for this topic
	/// </summary>
	public Boolean should_trace(Int32 traceLevel)
	{
		// The global check comes first and is pure managed code, so the interop call to I3Trace is
		// skipped whenever the global level already allows the message.
		return GlobalMinimumTraceLevel.should_trace(traceLevel) || I3Trace.should_trace(get_handle(), traceLevel);
	}

	/// <summary>
	/// always trace regardless of trace level.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void always(String format, params Object[] data)
	{
		// Frame 1 is the caller of this method. NoInlining keeps this method as a real frame, so
		// the index does not skip past the caller. The file name and line are available only when
		// debug symbols are present.
		System.Diagnostics.StackFrame callStack = new System.Diagnostics.StackFrame(1, true);
		// always() skips the level check entirely, so it writes even when both the global and
		// topic levels are 0.
		I3Trace.wrap_always(this.get_handle(), Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), format, true, data);
	}

	/// <summary>
	/// always trace regardless of trace level.
	/// </summary>
	public void always(System.Diagnostics.StackFrame callStack, String format, params Object[] data)
	{
		I3Trace.wrap_always(this.get_handle(), Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), format, true, data);
	}

	/// <summary>
	/// indicate a critical error
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void crit_error(String format, params Object[] data)
	{
		// The handle is read once and reused for both the level test and the write.
		Int32 traceHandle = this.get_handle();
		if (GlobalMinimumTraceLevel.should_trace(I3Trace.TraceLevel_CritError) || I3Trace.should_trace(traceHandle, I3Trace.TraceLevel_CritError))
		{
			// The stack frame is built only after the level test passes, because capturing a frame
			// with file info costs more than the check.
			System.Diagnostics.StackFrame callStack = new System.Diagnostics.StackFrame(1, true);
			I3Trace.wrap_crit_error(traceHandle, Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), format, true, data);
		}
	}

	/// <summary>
	/// indicate a critical error
	/// </summary>
	public void crit_error(System.Diagnostics.StackFrame callStack, String format, params Object[] data)
	{
		// Overloads that take a StackFrame let a wrapper pass its own caller's frame. A null frame
		// gives an empty file name and line 0.
		Int32 traceHandle = this.get_handle();
		if (GlobalMinimumTraceLevel.should_trace(I3Trace.TraceLevel_CritError) || I3Trace.should_trace(traceHandle, I3Trace.TraceLevel_CritError))
		{
			I3Trace.wrap_crit_error(traceHandle, Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), format, true, data);
		}
	}

	/// <summary>
	/// indicate an error
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void error(String format, params Object[] data)
	{
		Int32 traceHandle = this.get_handle();
		if (GlobalMinimumTraceLevel.should_trace(I3Trace.TraceLevel_Error) || I3Trace.should_trace(traceHandle, I3Trace.TraceLevel_Error))
		{
			System.Diagnostics.StackFrame callStack = new System.Diagnostics.StackFrame(1, true);
			I3Trace.wrap_error(traceHandle, Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), format, true, data);
		}
	}

	/// <summary>
	/// indicate an error
	/// </summary>
	public void error(System.Diagnostics.StackFrame callStack, String format, params Object[] data)
	{
		Int32 traceHandle = this.get_handle();
		if (GlobalMinimumTraceLevel.should_trace(I3Trace.TraceLevel_Error) || I3Trace.should_trace(traceHandle, I3Trace.TraceLevel_Error))
		{
			I3Trace.wrap_error(traceHandle, Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), format, true, data);
		}
	}

	/// <summary>
	/// indicate an error trace at the specified trace level
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void error_at_level(Int32 traceLevel, String format, params Object[] data)
	{
		Int32 traceHandle = this.get_handle();
		if (GlobalMinimumTraceLevel.should_trace(traceLevel) || I3Trace.should_trace(traceHandle, traceLevel))
		{
			System.Diagnostics.StackFrame callStack = new System.Diagnostics.StackFrame(1, true);
			I3Trace.wrap_error_at_level(traceHandle, traceLevel, Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), format, true, data);
		}
	}

	/// <summary>
	/// indicate an error trace at the specified trace level
	/// </summary>
	public void error_at_level(System.Diagnostics.StackFrame callStack, Int32 traceLevel, String format, params Object[] data)
	{
		Int32 traceHandle = this.get_handle();
		if (GlobalMinimumTraceLevel.should_trace(traceLevel) || I3Trace.should_trace(traceHandle, traceLevel))
		{
			I3Trace.wrap_error_at_level(traceHandle, traceLevel, Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), format, true, data);
		}
	}

	/// <summary>
	/// indicate a assert trace
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void assert(String format, params Object[] data)
	{
		Int32 traceHandle = this.get_handle();
		// Asserts are filtered at the Error level. No separate assert level is used here.
		if (GlobalMinimumTraceLevel.should_trace(I3Trace.TraceLevel_Error) || I3Trace.should_trace(traceHandle, I3Trace.TraceLevel_Error))
		{
			System.Diagnostics.StackFrame callStack = new System.Diagnostics.StackFrame(1, true);
			I3Trace.wrap_assert(traceHandle, Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), format, true, data);
		}
	}

	/// <summary>
	/// indicate a assert trace
	/// </summary>
	public void assert(System.Diagnostics.StackFrame callStack, String format, params Object[] data)
	{
		Int32 traceHandle = this.get_handle();
		if (GlobalMinimumTraceLevel.should_trace(I3Trace.TraceLevel_Error) || I3Trace.should_trace(traceHandle, I3Trace.TraceLevel_Error))
		{
			I3Trace.wrap_assert(traceHandle, Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), format, true, data);
		}
	}

	/// <summary>
	/// indicate an assert trace at the specified trace level
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void assert_at_level(Int32 traceLevel, String format, params Object[] data)
	{
		Int32 traceHandle = this.get_handle();
		if (GlobalMinimumTraceLevel.should_trace(traceLevel) || I3Trace.should_trace(traceHandle, traceLevel))
		{
			System.Diagnostics.StackFrame callStack = new System.Diagnostics.StackFrame(1, true);
			I3Trace.wrap_assert_at_level(traceHandle, traceLevel, Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), format, true, data);
		}
	}

	/// <summary>
	/// indicate an assert trace at the specified trace level
	/// </summary>
	public void assert_at_level(System.Diagnostics.StackFrame callStack, Int32 traceLevel, String format, params Object[] data)
	{
		Int32 traceHandle = this.get_handle();
		if (GlobalMinimumTraceLevel.should_trace(traceLevel) || I3Trace.should_trace(traceHandle, traceLevel))
		{
			I3Trace.wrap_assert_at_level(traceHandle, traceLevel, Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), format, true, data);
		}
	}

	/// <summary>
	/// indicate a warning
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void warning(String format, params Object[] data)
	{
		Int32 traceHandle = this.get_handle();
		if (GlobalMinimumTraceLevel.should_trace(I3Trace.TraceLevel_Warning) || I3Trace.should_trace(traceHandle, I3Trace.TraceLevel_Warning))
		{
			System.Diagnostics.StackFrame callStack = new System.Diagnostics.StackFrame(1, true);
			I3Trace.wrap_warning(traceHandle, Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), format, true, data);
		}
	}

	/// <summary>
	/// indicate a warning
	/// </summary>
	public void warning(System.Diagnostics.StackFrame callStack, String format, params Object[] data)
	{
		Int32 traceHandle = this.get_handle();
		if (GlobalMinimumTraceLevel.should_trace(I3Trace.TraceLevel_Warning) || I3Trace.should_trace(traceHandle, I3Trace.TraceLevel_Warning))
		{
			I3Trace.wrap_warning(traceHandle, Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), format, true, data);
		}
	}

	/// <summary>
	/// indicate a warning trace at the specified trace level
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void warning_at_level(Int32 traceLevel, String format, params Object[] data)
	{
		Int32 traceHandle = this.get_handle();
		if (GlobalMinimumTraceLevel.should_trace(traceLevel) || I3Trace.should_trace(traceHandle, traceLevel))
		{
			System.Diagnostics.StackFrame callStack = new System.Diagnostics.StackFrame(1, true);
			I3Trace.wrap_warning_at_level(traceHandle, traceLevel, Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), format, true, data);
		}
	}

	/// <summary>
	/// indicate a warning trace at the specified trace level
	/// </summary>
	public void warning_at_level(System.Diagnostics.StackFrame callStack, Int32 traceLevel, String format, params Object[] data)
	{
		Int32 traceHandle = this.get_handle();
		if (GlobalMinimumTraceLevel.should_trace(traceLevel) || I3Trace.should_trace(traceHandle, traceLevel))
		{
			I3Trace.wrap_warning_at_level(traceHandle, traceLevel, Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), format, true, data);
		}
	}

	/// <summary>
	/// print trace messages about program status
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void status(String format, params Object[] data)
	{
		Int32 traceHandle = this.get_handle();
		if (GlobalMinimumTraceLevel.should_trace(I3Trace.TraceLevel_Status) || I3Trace.should_trace(traceHandle, I3Trace.TraceLevel_Status))
		{
			System.Diagnostics.StackFrame callStack = new System.Diagnostics.StackFrame(1, true);
			I3Trace.wrap_status(traceHandle, Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), format, true, data);
		}
	}

	/// <summary>
	/// print trace messages about program status
	/// </summary>
	public void status(System.Diagnostics.StackFrame callStack, String format, params Object[] data)
	{
		Int32 traceHandle = this.get_handle();
		if (GlobalMinimumTraceLevel.should_trace(I3Trace.TraceLevel_Status) || I3Trace.should_trace(traceHandle, I3Trace.TraceLevel_Status))
		{
			I3Trace.wrap_status(traceHandle, Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), format, true, data);
		}
	}

	/// <summary>
	/// indicate a general purpose trace message
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void note(String format, params Object[] data)
	{
		Int32 traceHandle = this.get_handle();
		if (GlobalMinimumTraceLevel.should_trace(I3Trace.TraceLevel_Note) || I3Trace.should_trace(traceHandle, I3Trace.TraceLevel_Note))
		{
			System.Diagnostics.StackFrame callStack = new System.Diagnostics.StackFrame(1, true);
			I3Trace.wrap_note(traceHandle, Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), format, true, data);
		}
	}

	/// <summary>
	/// indicate a general purpose trace message
	/// </summary>
	public void note(System.Diagnostics.StackFrame callStack, String format, params Object[] data)
	{
		Int32 traceHandle = this.get_handle();
		if (GlobalMinimumTraceLevel.should_trace(I3Trace.TraceLevel_Note) || I3Trace.should_trace(traceHandle, I3Trace.TraceLevel_Note))
		{
			I3Trace.wrap_note(traceHandle, Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), format, true, data);
		}
	}

	/// <summary>
	/// indicate a trace note at the specified trace level
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void note_at_level(Int32 traceLevel, String format, params Object[] data)
	{
		Int32 traceHandle = this.get_handle();
		if (GlobalMinimumTraceLevel.should_trace(traceLevel) || I3Trace.should_trace(traceHandle, traceLevel))
		{
			System.Diagnostics.StackFrame callStack = new System.Diagnostics.StackFrame(1, true);
			I3Trace.wrap_note_at_level(traceHandle, traceLevel, Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), format, true, data);
		}
	}

	/// <summary>
	/// indicate a trace note at the specified trace level
	/// </summary>
	public void note_at_level(System.Diagnostics.StackFrame callStack, Int32 traceLevel, String format, params Object[] data)
	{
		Int32 traceHandle = this.get_handle();
		if (GlobalMinimumTraceLevel.should_trace(traceLevel) || I3Trace.should_trace(traceHandle, traceLevel))
		{
			I3Trace.wrap_note_at_level(traceHandle, traceLevel, Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), format, true, data);
		}
	}

	/// <summary>
	/// indicat a "verbose" equivalent to a "note" trace message
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void verbose(String format, params Object[] data)
	{
		Int32 traceHandle = this.get_handle();
		if (GlobalMinimumTraceLevel.should_trace(I3Trace.TraceLevel_VerboseNote) || I3Trace.should_trace(traceHandle, I3Trace.TraceLevel_VerboseNote))
		{
			System.Diagnostics.StackFrame callStack = new System.Diagnostics.StackFrame(1, true);
			I3Trace.wrap_verbose(traceHandle, Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), format, true, data);
		}
	}

	/// <summary>
	/// indicat a "verbose" equivalent to a "note" trace message
	/// </summary>
	public void verbose(System.Diagnostics.StackFrame callStack, String format, params Object[] data)
	{
		Int32 traceHandle = this.get_handle();
		if (GlobalMinimumTraceLevel.should_trace(I3Trace.TraceLevel_VerboseNote) || I3Trace.should_trace(traceHandle, I3Trace.TraceLevel_VerboseNote))
		{
			I3Trace.wrap_verbose(traceHandle, Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), format, true, data);
		}
	}

	/// <summary>
	/// NoInlining is applied here although this method captures no frame itself.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public static String GetExceptionMessage(Exception ex)
	{
		return Impl.GetExceptionMessage(ex);
	}

	/// <summary>
	/// Trace an Exception
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void exception(Exception exception)
	{
		// An exception is reported at the Error level with a format that only refers to the
		// message text, which travels in the data array.
		Int32 traceHandle = this.get_handle();
		if (GlobalMinimumTraceLevel.should_trace(I3Trace.TraceLevel_Error) || I3Trace.should_trace(traceHandle, I3Trace.TraceLevel_Error))
		{
			// The message is computed only inside the level check, so building it costs nothing
			// when tracing is off.
			Object[] data = new Object[] { Impl.GetExceptionMessage(exception) };

			System.Diagnostics.StackFrame callStack = new System.Diagnostics.StackFrame(1, true);
			I3Trace.wrap_error(traceHandle, Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), "{0}", true, data);
		}
	}

	/// <summary>
	/// Trace an Exception
	/// </summary>
	public void exception(System.Diagnostics.StackFrame callStack, Exception exception)
	{
		Int32 traceHandle = this.get_handle();
		if (GlobalMinimumTraceLevel.should_trace(I3Trace.TraceLevel_Error) || I3Trace.should_trace(traceHandle, I3Trace.TraceLevel_Error))
		{
			Object[] data = new Object[] { Impl.GetExceptionMessage(exception) };

			I3Trace.wrap_error(traceHandle, Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), "{0}", true, data);
		}
	}

	/// <summary>
	/// Trace an Exception
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void exception(Exception exception, String format, params Object[] data)
	{
		Int32 traceHandle = this.get_handle();
		if (GlobalMinimumTraceLevel.should_trace(I3Trace.TraceLevel_Error) || I3Trace.should_trace(traceHandle, I3Trace.TraceLevel_Error))
		{
			// Array.Resize makes a new array, so the caller's params array is left unchanged. The
			// exception message becomes the last argument: with two arguments passed, it lands at
			// index 2, so the format can reference it as {2}. A null data array is treated as
			// empty, and the message then lands at index 0.
			Array.Resize<Object>(ref data, (data == null ? 0 : data.Length) + 1);
			data[data.Length - 1] = Impl.GetExceptionMessage(exception);

			System.Diagnostics.StackFrame callStack = new System.Diagnostics.StackFrame(1, true);
			I3Trace.wrap_error(traceHandle, Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), format, true, data);
		}
	}

	/// <summary>
	/// Trace an Exception
	/// </summary>
	public void exception(System.Diagnostics.StackFrame callStack, Exception exception, String format, params Object[] data)
	{
		Int32 traceHandle = this.get_handle();
		if (GlobalMinimumTraceLevel.should_trace(I3Trace.TraceLevel_Error) || I3Trace.should_trace(traceHandle, I3Trace.TraceLevel_Error))
		{
			Array.Resize<Object>(ref data, (data == null ? 0 : data.Length) + 1);
			data[data.Length -1] = Impl.GetExceptionMessage(exception);

			I3Trace.wrap_error(traceHandle, Impl.GetTraceFunctionNameFromStackFrame(callStack), callStack == null ? String.Empty : callStack.GetFileName(), callStack == null ? 0 : callStack.GetFileLineNumber(), format, true, data);
		}
	}

	/// <summary>
	/// Use the return value from this method to declare a tracer var that automatically records the scope's
	/// enter/exit and elapsed time.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public ScopeTrace scope()
	{
		// The level check is not done here. The ScopeTrace itself records entry, and exit and
		// elapsed time at the end of the scope.
		return new ScopeTrace(this.get_handle());
	}

	/// <summary>
	/// Use the return value from this method to declare a tracer var that automatically records the scope's
	/// enter/exit and elapsed time.
	/// </summary>
	public ScopeTrace scope(System.Diagnostics.StackFrame callStack)
	{
		// The callStack overloads forward the given frame instead of letting ScopeTrace find the
		// caller on its own.
		return new ScopeTrace(this.get_handle(), callStack);
	}

	/// <summary>
	/// Use the return value from this method to declare a tracer var that automatically records the scope's
	/// enter/exit and elapsed time.  You can provide a format string that will be used at enter and exit of
	/// scope for more information about what the scope is doing.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public ScopeTrace scope(String format, params Object[] data)
	{
		// The format and data are passed on unchanged and are used at both entry and exit of the
		// scope.
		return new ScopeTrace(this.get_handle(), format, data);
	}

	/// <summary>
	/// Use the return value from this method to declare a tracer var that automatically records the scope's
	/// enter/exit and elapsed time.  You can provide a format string that will be used at enter and exit of
	/// scope for more information about what the scope is doing.
	/// </summary>
	public ScopeTrace scope(System.Diagnostics.StackFrame callStack, String format, params Object[] data)
	{
		return new ScopeTrace(this.get_handle(), callStack, format, data);
	}

	/// <summary>
	/// Use the return value from this method to declare a tracer var that automatically records the scope's
	/// enter/exit and elapsed time.  You can provide a format string that will be used at enter and exit of
	/// scope for more information about what the scope is doing.
	/// This method allows the caller to pick a trace level for the scope based on level constants in I3Trace.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public ScopeTrace scope(Int32 traceLevel, String format, params Object[] data)
	{
		// traceLevel selects how the scope is filtered, using the level constants in I3Trace.
		return new ScopeTrace(this.get_handle(), traceLevel, format, data);
	}

	/// <summary>
	/// Use the return value from this method to declare a tracer var that automatically records the scope's
	/// enter/exit and elapsed time.  You can provide a format string that will be used at enter and exit of
	/// scope for more information about what the scope is doing.
	/// This method allows the caller to pick a trace level for the scope based on level constants in I3Trace.
	/// </summary>
	public ScopeTrace scope(System.Diagnostics.StackFrame callStack, Int32 traceLevel, String format, params Object[] data)
	{
		return new ScopeTrace(this.get_handle(), callStack, traceLevel, format, data);
	}
}

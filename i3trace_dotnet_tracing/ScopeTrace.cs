using System;
using System.Diagnostics;

/// <summary>
/// What TopicTracer.scope(...) returns: traces the entry of a scope when made and its exit, with
/// the elapsed time, when disposed, both at the scope's level (Note unless one is given). The level
/// is tested once, when the scope is entered.
/// </summary>
public sealed class ScopeTrace : IDisposable
{
	private readonly Int32 m_handle;
	private readonly Int32 m_traceLevel;
	private readonly String m_functionName;
	private readonly String m_fileName;
	private readonly Int32 m_lineNumber;
	private readonly String m_format;
	private readonly Object[] m_data;
	private readonly Stopwatch m_elapsed;

	// Frame 2 is the caller of TopicTracer.scope: frame 0 is this constructor, frame 1 scope().
	public ScopeTrace(Int32 handle) : this(handle, new StackFrame(2, true), I3Trace.TraceLevel_Note, String.Empty) { }

	public ScopeTrace(Int32 handle, StackFrame callStack) : this(handle, callStack, I3Trace.TraceLevel_Note, String.Empty) { }

	public ScopeTrace(Int32 handle, String format, params Object[] data) : this(handle, new StackFrame(2, true), I3Trace.TraceLevel_Note, format, data) { }

	public ScopeTrace(Int32 handle, StackFrame callStack, String format, params Object[] data) : this(handle, callStack, I3Trace.TraceLevel_Note, format, data) { }

	public ScopeTrace(Int32 handle, Int32 traceLevel, String format, params Object[] data) : this(handle, new StackFrame(2, true), traceLevel, format, data) { }

	public ScopeTrace(Int32 handle, StackFrame callStack, Int32 traceLevel, String format, params Object[] data)
	{
		if (!GlobalMinimumTraceLevel.should_trace(traceLevel) && !I3Trace.should_trace(handle, traceLevel))
		{
			return;
		}
		m_handle = handle;
		m_traceLevel = traceLevel;
		m_functionName = Impl.GetTraceFunctionNameFromStackFrame(callStack);
		m_fileName = callStack == null ? String.Empty : callStack.GetFileName();
		m_lineNumber = callStack == null ? 0 : callStack.GetFileLineNumber();
		m_format = format ?? String.Empty;
		m_data = data ?? new Object[0];
		I3Trace.wrap_enter_scope(m_handle, m_traceLevel, m_functionName, m_fileName, m_lineNumber, m_format, m_data);
		m_elapsed = Stopwatch.StartNew();
	}

	public void Dispose()
	{
		if (m_elapsed == null || !m_elapsed.IsRunning)
		{
			return;
		}
		m_elapsed.Stop();
		// The elapsed time is one more value after the scope's own, referred to by its index.
		Object[] data = new Object[m_data.Length + 1];
		m_data.CopyTo(data, 0);
		data[m_data.Length] = m_elapsed.Elapsed.TotalMilliseconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
		I3Trace.wrap_exit_scope(m_handle, m_traceLevel, m_functionName, m_fileName, m_lineNumber, m_format + " elapsed={" + m_data.Length + "}ms", data);
	}
}

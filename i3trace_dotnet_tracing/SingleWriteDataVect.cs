/*
 * Wraps a native vector object behind a HandleRef and an ownership flag set at construction. The
 * public path is: construct, which allocates a native vector the wrapper owns; call push_back with
 * StringKey items; then Dispose. Each native call is followed by a check of the pending-exception
 * flag, so a native error surfaces as a managed exception.
 */
using System;
using System.Runtime.InteropServices;

public class SingleWriteDataVect : IDisposable {
	private HandleRef swigCPtr;
	protected bool swigCMemOwn;

	internal SingleWriteDataVect(IntPtr cPtr, bool cMemoryOwn) {
		swigCMemOwn = cMemoryOwn;
		swigCPtr = new HandleRef(this, cPtr);
	}

	internal static HandleRef getCPtr(SingleWriteDataVect obj) {
		return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
	}

	~SingleWriteDataVect() {
		Dispose();
	}

	/// <summary>
	/// Frees the native vector only when this wrapper owns it, then zeroes the handle so a second
	/// Dispose or the finalizer does nothing.
	/// </summary>
	public virtual void Dispose() {
		lock(this) {
			if (swigCPtr.Handle != IntPtr.Zero) {
				if (swigCMemOwn) {
					swigCMemOwn = false;
					i3trace_dotnet_tracing_interopPINVOKE.delete_SingleWriteDataVect(swigCPtr);
				}
				swigCPtr = new HandleRef(null, IntPtr.Zero);
			}
			GC.SuppressFinalize(this);
		}
	}

  /// <summary>
  /// A null stringKey is passed as a zero pointer.
  /// </summary>
  internal void push_back(StringKey stringKey) {
    i3trace_dotnet_tracing_interopPINVOKE.SingleWriteDataVect_push_back(swigCPtr, StringKey.getCPtr(stringKey));
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  internal SingleWriteDataVect() : this(i3trace_dotnet_tracing_interopPINVOKE.new_SingleWriteDataVect(), true) {
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

}

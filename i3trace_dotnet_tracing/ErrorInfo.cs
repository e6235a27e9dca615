/*
 * Wraps a native error record with a message, an integer code and a location. The public
 * constructor allocates and owns the native record. Every property get or set is a separate native
 * call followed by a pending-exception check. get_at on the nested error types also produces
 * owning instances of this wrapper, and Dispose deletes the native record once.
 */
using System;
using System.Runtime.InteropServices;

public class ErrorInfo : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal ErrorInfo(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ErrorInfo obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ErrorInfo() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          i3trace_dotnet_tracing_interopPINVOKE.delete_ErrorInfo(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  /// <summary>
  /// Nothing is cached on the managed side, so every read goes back to the native field.
  /// </summary>
  public string message {
    set {
      i3trace_dotnet_tracing_interopPINVOKE.ErrorInfo_message_set(swigCPtr, value);
      if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    } 
    get {
      string ret = i3trace_dotnet_tracing_interopPINVOKE.ErrorInfo_message_get(swigCPtr);
      if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
      return ret;
    } 
  }

  /// <summary>
  /// Reads and writes the native record's integer code field directly through paired native calls.
  /// </summary>
  public int nativeCode {
    set {
      i3trace_dotnet_tracing_interopPINVOKE.ErrorInfo_nativeCode_set(swigCPtr, value);
      if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    } 
    get {
      int ret = i3trace_dotnet_tracing_interopPINVOKE.ErrorInfo_nativeCode_get(swigCPtr);
      if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
      return ret;
    } 
  }

  /// <summary>
  /// Follows the same pattern as message: a string field on the native record, with a pending
  /// native exception checked on each access.
  /// </summary>
  public string location {
    set {
      i3trace_dotnet_tracing_interopPINVOKE.ErrorInfo_location_set(swigCPtr, value);
      if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    } 
    get {
      string ret = i3trace_dotnet_tracing_interopPINVOKE.ErrorInfo_location_get(swigCPtr);
      if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
      return ret;
    } 
  }

  /// <summary>
  /// Allocates a new native error record owned by this wrapper.
  /// </summary>
  public ErrorInfo() : this(i3trace_dotnet_tracing_interopPINVOKE.new_ErrorInfo(), true) {
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

}

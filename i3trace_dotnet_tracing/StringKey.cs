using System;
using System.Runtime.InteropServices;

/// <summary>
/// Wraps a native string key. Trace calls take its text; long keys travel in the single-write list.
/// </summary>
public class StringKey : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  /// <summary>
  /// When cMemoryOwn is true, this wrapper deletes the native object on Dispose or finalization.
  /// </summary>
  internal StringKey(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(StringKey obj) {
    // A null key passes a zero pointer to native code.
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~StringKey() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          // Ownership is cleared before the delete and the handle zeroed after it, so a repeated
          // Dispose or the finalizer never deletes twice.
          swigCMemOwn = false;
          i3trace_dotnet_tracing_interopPINVOKE.delete_StringKey(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public StringKey(string value) : this(i3trace_dotnet_tracing_interopPINVOKE.new_StringKey(value), true) {
    // A native failure during construction is rethrown here as a managed exception.
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  public override string ToString() {
    string ret = i3trace_dotnet_tracing_interopPINVOKE.StringKey_str(swigCPtr);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }
}

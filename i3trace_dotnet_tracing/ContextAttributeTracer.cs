// File adds the release method to the SWIG generated ContextAttributeTracer
// to override the release method and determine how the native platform should tear
// down the ContextAttribute.

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Handle to one native attribute value. release() and Dispose() are separate calls: release()
/// invokes the native release, while Dispose() deletes the native object only if this wrapper owns
/// it.
/// </summary>
public class ContextAttributeTracer : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal ContextAttributeTracer(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ContextAttributeTracer obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ContextAttributeTracer() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          i3trace_dotnet_tracing_interopPINVOKE.delete_ContextAttributeTracer(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  /// <summary>
  /// After Dispose the handle is zero, so release() then passes a null pointer to native code.
  /// </summary>
  public void release() {
    i3trace_dotnet_tracing_interopPINVOKE.ContextAttributeTracer_release(swigCPtr);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

}

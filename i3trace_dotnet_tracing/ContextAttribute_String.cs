/*
 * Wraps a native string context attribute, and its public constructor creates and owns that native
 * object. The create overloads each return an owning ContextAttributeTracer and accept plain text,
 * a StringKey, or any object that is first turned into text. Native failures are rethrown after
 * every call, and Dispose deletes the native object once.
 */
using System;
using System.Runtime.InteropServices;

public class ContextAttribute_String : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  /// <summary>
  /// Forwards to create(string) after conversion: null becomes the literal "[null]" and anything
  /// else becomes its ToString result. For example, create(42) boxes the int and sends "42".
  /// </summary>
  public ContextAttributeTracer create(object value) {
    if (value == null) {
      return create("[null]");
    }
    return create(value.ToString());
  }
  internal ContextAttribute_String(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ContextAttribute_String obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ContextAttribute_String() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          i3trace_dotnet_tracing_interopPINVOKE.delete_ContextAttribute_String(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public ContextAttribute_String(string name, string description, string displayFormat) : this(i3trace_dotnet_tracing_interopPINVOKE.new_ContextAttribute_String(name, description, displayFormat), true) {
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  public ContextAttributeTracer create(string value) {
    ContextAttributeTracer ret = new ContextAttributeTracer(i3trace_dotnet_tracing_interopPINVOKE.ContextAttribute_String_create__SWIG_0(swigCPtr, value), true);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  /// <summary>
  /// Passes the key wrapper's native pointer instead of its text, which selects a separate native
  /// overload.
  /// </summary>
  public ContextAttributeTracer create(StringKey value) {
    ContextAttributeTracer ret = new ContextAttributeTracer(i3trace_dotnet_tracing_interopPINVOKE.ContextAttribute_String_create__SWIG_2(swigCPtr, StringKey.getCPtr(value)), true);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

}

/*
 * Holds the native library file name as an internal constant.
 */
namespace I3Core {

class Constants {
    internal const string I3CORE_LIB_NAME = "i3core-w32r-20-2.dll";
}

}

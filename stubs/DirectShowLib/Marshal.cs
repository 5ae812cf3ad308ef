// Stand-in for DirectShow on Linux: the stand-in's COM objects are plain managed objects, and
// Mono's Marshal.ReleaseComObject throws for those ("Value must be a Com object"), which would
// break MediaCore's teardown (MediaWriter.Dispose, GetFileProperties, the GSSF sample callback).
// This class, visible only to MediaCore (InternalsVisibleTo) and in its namespace, takes
// precedence there over System.Runtime.InteropServices.Marshal: it forwards every member MediaCore
// uses and makes ReleaseComObject a no-op for a stand-in object.
using System;
using System.Runtime.CompilerServices;
using Interop = System.Runtime.InteropServices;

[assembly: InternalsVisibleTo("MediaCore")]

namespace MediaCore
{
    internal static class Marshal
    {
        public static int ReleaseComObject(object o)
        {
            return o != null && !Interop.Marshal.IsComObject(o) ? 0 : Interop.Marshal.ReleaseComObject(o);
        }

        public static void Copy(IntPtr source, byte[] destination, int startIndex, int length) { Interop.Marshal.Copy(source, destination, startIndex, length); }
        public static void Copy(byte[] source, int startIndex, IntPtr destination, int length) { Interop.Marshal.Copy(source, startIndex, destination, length); }
        public static IntPtr AllocHGlobal(int cb) { return Interop.Marshal.AllocHGlobal(cb); }
        public static void FreeHGlobal(IntPtr hglobal) { Interop.Marshal.FreeHGlobal(hglobal); }
        public static IntPtr AllocCoTaskMem(int cb) { return Interop.Marshal.AllocCoTaskMem(cb); }
        public static void FreeCoTaskMem(IntPtr ptr) { Interop.Marshal.FreeCoTaskMem(ptr); }
        public static int SizeOf(Type t) { return Interop.Marshal.SizeOf(t); }
        public static object PtrToStructure(IntPtr ptr, Type structureType) { return Interop.Marshal.PtrToStructure(ptr, structureType); }
        public static void PtrToStructure(IntPtr ptr, object structure) { Interop.Marshal.PtrToStructure(ptr, structure); }
        public static void StructureToPtr(object structure, IntPtr ptr, bool fDeleteOld) { Interop.Marshal.StructureToPtr(structure, ptr, fDeleteOld); }
        public static void ThrowExceptionForHR(int errorCode) { Interop.Marshal.ThrowExceptionForHR(errorCode); }
        public static IntPtr GetComInterfaceForObject(object o, Type T) { return Interop.Marshal.GetComInterfaceForObject(o, T); }
    }
}

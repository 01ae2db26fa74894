/*
 * Helpers for passing managed data to COM: a service lookup extension, plus routines that copy
 * arrays, strings and VARIANTs into CoTaskMem blocks and release VARIANT blocks.
 */
using System;
using System.Runtime.InteropServices;
using TorteBex.Library;

namespace Dormevan.Opc {
  [ToLibrary("В TorteBex.Library")]
  public static class ServiceProviderHlp {
    /// <summary>
    /// Asks obj for T when obj implements IServiceProvider; otherwise returns obj cast to T, or
    /// null when obj is not a T.
    /// </summary>
    public static T GetService<T>(this object obj) where T : class {
      IServiceProvider serviceProvider = obj as IServiceProvider;
      if (serviceProvider != null)
        return (T)serviceProvider.GetService(typeof(T));
      return obj as T;
    }
  }

  public static partial class MarshalHlp {
    /// <summary>
    /// Byte size of one VARIANT slot; element i lives at offset i * 16.
    /// </summary>
    private const int SizeOfVariant = 16;

    [DllImport("oleaut32.dll")]
    private static extern int VariantClear(IntPtr ptr);

    public static IntPtr MarshalArray(int[] items) {
      var ptr = Marshal.AllocCoTaskMem(items.Length *4);
      Marshal.Copy(items, 0, ptr, items.Length);
      return ptr;
    }

    public static IntPtr MarshalArray(short[] items) {
      var ptr = Marshal.AllocCoTaskMem(items.Length *2);
      Marshal.Copy(items, 0, ptr, items.Length);
      return ptr;
    }

    public static IntPtr MarshalArray(long[] items) {
      var ptr = Marshal.AllocCoTaskMem(items.Length *8);
      Marshal.Copy(items, 0, ptr, items.Length);
      return ptr;
    }

    /// <summary>
    /// Writes each object as a VARIANT into its own 16-byte slot: three items take 48 bytes, and
    /// the third starts at offset 32.
    /// </summary>
    public static IntPtr MarshalVariants(object[] items) {
      var ptr = Marshal.AllocCoTaskMem(items.Length *SizeOfVariant);
      for (int i = 0; i < items.Length; i++)
        Marshal.GetNativeVariantForObject(items[i], new IntPtr(ptr.ToInt64() + i*SizeOfVariant));
      return ptr;
    }
    /// <summary>
    /// Each string is copied to its own CoTaskMem block; the returned block holds only the pointers
    /// to those blocks.
    /// </summary>
    public static IntPtr MarshalStrings(string[] items) {
      var ptr = Marshal.AllocCoTaskMem(items.Length * Marshal.SizeOf(typeof(IntPtr)));
      var intPtrs = new IntPtr[items.Length];
      for (int i = 0; i < items.Length; i++)
        intPtrs[i] = Marshal.StringToCoTaskMemUni(items[i]);
      Marshal.Copy(intPtrs, 0, ptr, items.Length);
      return ptr;
    }

    public static IntPtr MarshalArray(DateTime[] items) {
      // Times become UTC FILETIME values (100-ns ticks since 1601) and are passed as a block of
      // 8-byte longs.
      return MarshalArray(Array.ConvertAll(items, (DateTime time) => time.ToFileTimeUtc()));
    }
    /// <summary>
    /// Clears count VARIANTs so their contents are released, then frees the block through
    /// FreeCoTaskMem; a zero pointer is ignored.
    /// </summary>
    public static void FreeVariants(ref IntPtr ptr, int count) {
      if (ptr == IntPtr.Zero) return;
      for (int i = 0; i < count; i++)
        VariantClear(new IntPtr(ptr.ToInt64() + i*SizeOfVariant));
      FreeCoTaskMem(ref ptr);
    }

    public static float ReadSingle(IntPtr ptr) {
      float[] arr = new float[1];
      Marshal.Copy(ptr, arr, 0, 1);
      return arr[0];
    }
  }
}

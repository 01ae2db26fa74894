using System;
using System.Runtime.InteropServices;

namespace Dormevan.Opc {
  public static partial class MarshalHlp {
    /// <summary>
    /// Освобождает блок CoTaskMem и обнуляет указатель; нулевой указатель пропускается.
    /// </summary>
    public static void FreeCoTaskMem(ref IntPtr ptr) {
      if (ptr == IntPtr.Zero) return;
      Marshal.FreeCoTaskMem(ptr);
      // Zeroing the pointer turns a second call on the same variable into a no-op instead of a
      // second free.
      ptr = IntPtr.Zero;
    }
  }
}

/*
 * Converts between WebP byte arrays and GDI+ bitmaps by calling native libwebp functions, picking
 * the x64 or x86 binding at each call from Environment.Is64BitProcess. Decoding reads the image
 * size first, then decodes directly into the locked pixels of a new 32bpp ARGB bitmap. Encoding
 * locks the bitmap's pixels, copies the native result into a managed array and releases it with
 * the library's own free function.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace ManualMosaicRetake {
public sealed class WebP : IDisposable {
  private const string DllX86 = "libwebp_x86.dll";
  private const string DllX64 = "libwebp_x64.dll";

  /// <summary>
  /// Each native function is declared once per library under the same entry point, since a process
  /// can only load the DLL that matches its bitness.
  /// </summary>
  [DllImport(DllX64, CallingConvention = CallingConvention.Cdecl, EntryPoint = "WebPGetInfo")]
  private static extern int WebPGetInfo64(IntPtr data, UIntPtr dataSize, out int width, out int height);

  [DllImport(DllX64, CallingConvention = CallingConvention.Cdecl, EntryPoint = "WebPDecodeBGRAInto")]
  private static extern IntPtr WebPDecodeBGRAInto64(IntPtr data, UIntPtr dataSize, IntPtr outputBuffer, UIntPtr outputBufferSize, int outputStride);

  [DllImport(DllX64, CallingConvention = CallingConvention.Cdecl, EntryPoint = "WebPEncodeBGRA")]
  private static extern UIntPtr WebPEncodeBGRA64(IntPtr bgra, int width, int height, int stride, float qualityFactor, out IntPtr output);

  [DllImport(DllX64, CallingConvention = CallingConvention.Cdecl, EntryPoint = "WebPFree")]
  private static extern void WebPFree64(IntPtr pointer);

  [DllImport(DllX86, CallingConvention = CallingConvention.Cdecl, EntryPoint = "WebPGetInfo")]
  private static extern int WebPGetInfo32(IntPtr data, UIntPtr dataSize, out int width, out int height);

  [DllImport(DllX86, CallingConvention = CallingConvention.Cdecl, EntryPoint = "WebPDecodeBGRAInto")]
  private static extern IntPtr WebPDecodeBGRAInto32(IntPtr data, UIntPtr dataSize, IntPtr outputBuffer, UIntPtr outputBufferSize, int outputStride);

  [DllImport(DllX86, CallingConvention = CallingConvention.Cdecl, EntryPoint = "WebPEncodeBGRA")]
  private static extern UIntPtr WebPEncodeBGRA32(IntPtr bgra, int width, int height, int stride, float qualityFactor, out IntPtr output);

  [DllImport(DllX86, CallingConvention = CallingConvention.Cdecl, EntryPoint = "WebPFree")]
  private static extern void WebPFree32(IntPtr pointer);

  public Bitmap Decode(byte[] rawWebP) {
    Bitmap bmp = null;
    BitmapData data = null;
    // Pinning keeps the array at a fixed address while native code reads it; the finally block
    // releases the pin on success and failure alike.
    GCHandle pin = GCHandle.Alloc(rawWebP, GCHandleType.Pinned);

    try {
      int w, h;

      if (Environment.Is64BitProcess)
        WebPGetInfo64(pin.AddrOfPinnedObject(), (UIntPtr)rawWebP.Length, out w, out h);
      else
        WebPGetInfo32(pin.AddrOfPinnedObject(), (UIntPtr)rawWebP.Length, out w, out h);

      // Format32bppArgb is stored in memory as B, G, R, A bytes, which is the order
      // WebPDecodeBGRAInto writes.
      bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
      data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
      // The buffer size covers every row at the bitmap's stride, e.g. width 100 gives stride 400,
      // so height 50 yields 20000 bytes.
      int size = data.Stride * h;
      IntPtr result;

      if (Environment.Is64BitProcess)
        result = WebPDecodeBGRAInto64(pin.AddrOfPinnedObject(), (UIntPtr)rawWebP.Length, data.Scan0, (UIntPtr)size, data.Stride);
      else
        result = WebPDecodeBGRAInto32(pin.AddrOfPinnedObject(), (UIntPtr)rawWebP.Length, data.Scan0, (UIntPtr)size, data.Stride);

      // The decoder returns the output pointer on success and null on failure.
      if (result == IntPtr.Zero)
        throw new Exception("WebP decode failed.");

      bmp.UnlockBits(data);
      // Clearing data tells the catch block the bits are already unlocked.
      data = null;
      return bmp;

    } catch {
      // A partly built bitmap is unlocked and disposed before rethrowing, so callers never receive
      // it.
      if (data != null) bmp?.UnlockBits(data);
      bmp?.Dispose();
      throw;
    } finally {
      pin.Free();
    }
  }

  public byte[] EncodeLossy(Bitmap bmp, int quality = 80) {
    BitmapData data = null;

    try {
      // Requesting Format32bppArgb makes GDI+ hand over BGRA bytes whatever the bitmap's own pixel
      // format.
      data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
      IntPtr output = IntPtr.Zero;
      UIntPtr size;

      if (Environment.Is64BitProcess)
        size = WebPEncodeBGRA64(data.Scan0, bmp.Width, bmp.Height, data.Stride, quality, out output);
      else
        size = WebPEncodeBGRA32(data.Scan0, bmp.Width, bmp.Height, data.Stride, quality, out output);

      if (size == UIntPtr.Zero || output == IntPtr.Zero)
        throw new Exception("WebP encode failed.");

      // The bytes must be copied out before WebPFree releases the native buffer.
      byte[] result = new byte[(int)(uint)size];
      Marshal.Copy(output, result, 0, (int)(uint)size);

      if (Environment.Is64BitProcess)
        WebPFree64(output);
      else
        WebPFree32(output);

      return result;
    } finally {
      // Unlocking runs whether encoding succeeded or threw; data stays null if LockBits itself
      // failed.
      if (data != null)
        bmp.UnlockBits(data);
    }
  }

  public void Save(Bitmap bmp, string path, int quality = 80) {
    File.WriteAllBytes(path, EncodeLossy(bmp, quality));
  }

  public void Dispose() { }
}
}

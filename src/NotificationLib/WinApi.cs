/*
 * Helpers for handing strings and buffers to native code and for calling two Win32 functions.
 * StrCopy encodes a string with the system default code page into a zero-terminated byte array.
 * MemCopy then copies those bytes into a block from AllocHGlobal, which the caller must release
 * with Marshal.FreeHGlobal. Every wrapper catches exceptions and returns a neutral value (a zero
 * pointer, null, false or -1) instead of throwing.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;


namespace NotificationLib
{
public static class WinApi
{
	public static byte[] Malloc(int buflen)
	{
		// Returns buflen+1 zero bytes; for example, Malloc(3) gives four zero bytes.
		return System.Text.Encoding.ASCII.GetBytes(new string('\0', buflen+1));
	}

	public static IntPtr MemCopy(string str)
	{
		try {
			if (str == null) {
				// A zero pointer stands for both null input and failure.
				return new IntPtr();
			}
			var strCopy = StrCopy(str);
			return MemCopy(strCopy);
		}
		catch {
			return new IntPtr();
		}
	}

	public static IntPtr MemCopy(byte[] buffer)
	{
		try {
			int len = buffer.Length;
			// The block is exactly buffer.Length bytes long, which includes the terminator when
			// the bytes come from StrCopy.
			IntPtr ptr = Marshal.AllocHGlobal(len);
			Marshal.Copy(buffer, 0, ptr, len);
			return ptr;
		}
		catch {
			return new IntPtr();
		}
	}

	public static byte[] MemRead(IntPtr ptr, int length)
	{
		try {
			byte[] buffer = new byte[length];
			for (int i = 0; i < length; i++) {
				buffer[i] = Marshal.ReadByte(ptr, i);
			}
			return buffer;
		}
		catch {
			return null;
		}
	}

	public static byte[] StrCopy(string str)
	{
		try {
			// On .NET Framework, Encoding.Default is the system ANSI code page, so characters it
			// cannot represent are replaced.
			return StrCpy(str, Encoding.Default);
		}
		catch {
			return null;
		}
	}

	public static byte[] StrCpy(string str, Encoding encoding)
	{
		try {
			if (str == null) {
				return null;
			}
			byte[] strBytes = encoding.GetBytes(str);
			int strByteCount = strBytes.Length;
			// The encoded bytes are copied into a buffer one byte longer, and that last byte is
			// set to zero; for example, "ab" yields three bytes, the last one zero.
			byte[] bytePtr = Malloc(strByteCount + 1);
			int j = 0;
			for (int i = 0; i < strByteCount; i++) {
				bytePtr[j] = strBytes[i];
				++j;
			}
			bytePtr[j] = 0; // terminating NULL
			return bytePtr;
		}
		catch {
			return null;
		}
	}

	public static bool PostMessage(IntPtr hWnd, int msg, int wParam, int lParam)
	{
		try {
			// PostMessage queues the message and returns without waiting for the window to handle
			// it.
			return User32Dll.PostMessage(hWnd, msg, wParam, lParam);
		}
		catch {
			return false;
		}
	}

	public static int WaitForSingleObject(IntPtr hWnd, int dwMilliseconds)
	{
		try {
			return Kernel32Dll.WaitForSingleObject(hWnd, dwMilliseconds);
		}
		catch {
			// -1 as an int has the same bit pattern as the native WAIT_FAILED result, so an
			// exception looks like a failed wait.
			return -1;
		}
	}

	private static class User32Dll
	{
		[DllImport("user32.dll")]
		public static extern bool PostMessage(IntPtr hWnd, int msg, int wParam, int lParam);
	}

	private static class Kernel32Dll
	{
		[DllImport("kernel32.dll")]
		public static extern int WaitForSingleObject(IntPtr hWnd, int dwMilliseconds);
	}

}

}

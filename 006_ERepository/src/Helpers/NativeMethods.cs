/*
 * Declares the Win32 shell and GDI interop for getting an item's image and file information, and
 * for releasing the bitmap and icon handles these return. The interface and
 * IID_IShellItemImageFactory carry the same GUID, and SHCreateItemFromParsingName hands that
 * interface back directly through its out parameter.
 */
using System;
using System.Runtime.InteropServices;

namespace ERepository.Helpers
{
	/// <summary>
	/// Win32 shell and GDI declarations used by GraphicHelper (Windows only).
	/// </summary>
	internal static class NativeMethods
	{
		[ComImport]
		[Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		internal interface IShellItemImageFactory
		{
			/// <summary>
			/// Returns a GDI bitmap handle that the caller owns and must release with DeleteObject.
			/// </summary>
			IntPtr GetImage([In, MarshalAs(UnmanagedType.Struct)] SIZE size, [In] SIIGBF flags);
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct SIZE
		{
			public int cx;
			public int cy;
		}

		[Flags]
		internal enum SIIGBF
		{
			/// <summary>
			/// RESIZETOFIT is zero, so it is the behaviour when no other flag is set.
			/// </summary>
			RESIZETOFIT = 0x00,
			BIGGERSIZEOK = 0x01,
			MEMORYONLY = 0x02,
			ICONONLY = 0x04,
			THUMBNAILONLY = 0x08,
			INCACHEONLY = 0x10,
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		internal struct SHFILEINFO
		{
			public IntPtr hIcon;
			public int iIcon;
			public uint dwAttributes;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string szDisplayName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
			public string szTypeName;
		}

		/// <summary>
		/// Passed by ref to SHCreateItemFromParsingName, so it cannot be readonly.
		/// </summary>
		internal static Guid IID_IShellItemImageFactory = new Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b");

		/// <summary>
		/// PreserveSig keeps the HRESULT as the int result instead of turning it into an exception,
		/// so callers check it themselves.
		/// </summary>
		[DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
		internal static extern int SHCreateItemFromParsingName([MarshalAs(UnmanagedType.LPWStr)] string pszPath, IntPtr pbc, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory ppv);

		[DllImport("gdi32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool DeleteObject(IntPtr hObject);

		/// <summary>
		/// An hIcon returned in SHFILEINFO is owned by the caller and released with DestroyIcon.
		/// </summary>
		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		internal static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

		[DllImport("user32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool DestroyIcon(IntPtr hIcon);
	}
}

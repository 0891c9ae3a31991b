/*
 * Produces thumbnail images in two ways: as PNG bytes showing a file extension's shell image, and
 * as framed bitmaps scaled from a given image. For an extension, it first asks the Windows shell
 * for an image of an empty temporary file with that extension. If that throws, it falls back to
 * the extension's SHGetFileInfo icon, and the result is encoded as PNG. For an existing image, it
 * scales the image into a bordered canvas, or draws a red-crossed error tile when the image is
 * null. Two static locks serialize the native shell calls across threads.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace ERepository.Helpers
{
	static class GraphicHelper
	{
		private const int  SmallIconSize           = 16;
		/// <summary>
		/// Win32 SHGetFileInfo flag and file-attribute values, combined in GetIconForExtension.
		/// </summary>
		private const uint SHGFI_ICON              = 0x100;
		private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
		private const uint SHGFI_LARGEICON         = 0x0;
		private const uint SHGFI_SMALLICON         = 0x1;
		private const uint FILE_ATTRIBUTE_NORMAL   = 0x80;

		private static object _lock_IShellItemImageFactory = new object(); // serializes use of the <IShellItemImageFactory> object across threads.
		private static object _lock_SHGetFileInfo          = new object(); // no threading problem observed but added protection for safety.

		#region --- GetThumbnailForFile -----------------------------------------------------------
		/// <summary>
		/// Returns null when neither the shell nor the icon fallback yields an image. The thumbnail
		/// records the image's actual size, which can differ from requestedSize because the icon
		/// path does not resize. A null extension becomes empty and leading dots are stripped, so
		/// ".pdf" and "pdf" give the same result.
		/// </summary>
		internal static FileThumbnail GetThumbnailForExtension(string extension, int requestedSize)
		{
			if ( requestedSize <= 0 ) throw new ArgumentOutOfRangeException("requestedSize", requestedSize, "requestedSize must be > 0");
			if ( extension == null )
				extension = string.Empty;
			else
				extension = extension.TrimStart('.');
			byte[] thumbBytes = null;
			Size thumbSize = Size.Empty;
			// The image is disposed here once its size and PNG bytes have been taken.
			using ( var img = GetImageForExtension(extension, requestedSize) ) 
			{
				if ( img != null )
				{
					thumbSize = img.Size;
					thumbBytes = GetThumbnailBytes(img, ThumbnailFormat.PNG);
				}
			}
			FileThumbnail thmb = null;
			if ( thumbBytes != null )
				thmb = new FileThumbnail(thumbSize.Width, thumbSize.Height, ThumbnailFormat.PNG, 0, thumbBytes);
			return thmb;
		}

		/// <summary>
		/// Exceptions from the shell path are only traced, so any shell or COM failure turns into
		/// the icon fallback instead of reaching the caller.
		/// </summary>
		private static Image GetImageForExtension(string extension, int requestedSize)
		{
			Image img = null;
			try
			{
				img = GetImageForExtensionFromShell(extension, requestedSize);
			}
			catch ( Exception exc )
			{
				System.Diagnostics.Trace.WriteLine( exc.ToString() );
			}
			if ( img == null )
				img = GetImageForExtensionFromDefaultIcon( extension, requestedSize );
			return img;
		}

		#region --- GetImageForExtensionFromShell -------------------------------------------------
		/// <summary>
		/// The shell needs a real path to create an item, so an empty file with the extension is
		/// created, turned into an IShellItemImageFactory, asked for a size by size bitmap, and
		/// then removed. The HBITMAP, the COM object and the temp file are each released in finally
		/// blocks, so a failure at any step does not leak them while the exception still
		/// propagates.
		/// </summary>
		private static Bitmap GetImageForExtensionFromShell(string extension, int size)
		{
			Bitmap image;
			NativeMethods.IShellItemImageFactory factory = null;
			string tempFile = null;
			try
			{
				tempFile = CreateEmptyTempFile(extension);
				int hr = NativeMethods.SHCreateItemFromParsingName(tempFile, IntPtr.Zero, ref NativeMethods.IID_IShellItemImageFactory, out factory);
				// A failing HRESULT becomes an exception, which GetImageForExtension catches.
				if ( hr != 0 ) throw Marshal.GetExceptionForHR(hr);
				IntPtr hImg = IntPtr.Zero;
				try
				{
					lock (_lock_IShellItemImageFactory) 
					{
						// BIGGERSIZEOK lets the shell return a larger image than asked for;
						// GetBitmapFromHBitmap scales it back to size by size.
						hImg = factory.GetImage( new NativeMethods.SIZE{cx = size, cy = size}, NativeMethods.SIIGBF.BIGGERSIZEOK );
					}
					// The managed copy must be made here, before the finally block deletes the
					// HBITMAP.
					image = GetBitmapFromHBitmap(hImg, size, size);
				}
				finally
				{
					if ( hImg != IntPtr.Zero )
						NativeMethods.DeleteObject(hImg);
				}
			}
			finally
			{
				if ( factory != null ) Marshal.FinalReleaseComObject(factory);
				if ( ! string.IsNullOrWhiteSpace(tempFile) ) File.Delete(tempFile);
			}
			return image;
		}

		private static string CreateEmptyTempFile( string extension )
		{
			// Example: a random name "k3j2h1a0.qwe" becomes "k3j2h1a0qwe.pdf" for extension "pdf",
			// so the requested extension is the only one the shell sees.
			string tempFile = Path.GetRandomFileName().Replace(".", string.Empty) + "." + extension;
			// Files go in a fixed subfolder of the temp path, created if absent.
			string tempPath = Path.Combine( Path.GetTempPath(), "A58D62E0-D461-45BA-84A8-73B144F607FD" );
			Directory.CreateDirectory(tempPath);
			tempFile = Path.Combine(tempPath, tempFile);
			// Create and immediately close, so the file exists but is not held open while the
			// shell reads it.
			using ( File.Create(tempFile) ){}
			return tempFile;
		}

		/// <summary>
		/// Returns a new width by height bitmap; the bitmap built from the handle is disposed here,
		/// while the handle itself stays with the caller.
		/// </summary>
		private static Bitmap GetBitmapFromHBitmap(IntPtr hBitmap, int width, int height)
		{
			Bitmap image;
			using ( Bitmap bmp = Image.FromHbitmap(hBitmap) )
			{
				if ( bmp.PixelFormat == PixelFormat.Format32bppRgb )
				{   // you'd think this would work, GDI!!
					Rectangle rc = new Rectangle(0,0, bmp.Width, bmp.Height);
					BitmapData bmpData = null;
					try
					{   // but does not preserve Alpha...so we need to fix it
						// A 32bpp RGB bitmap made from a handle ignores its alpha bytes, so the
						// locked pixels are rewrapped below as 32bpp ARGB with the same stride to
						// read that alpha back.
						bmpData = bmp.LockBits(rc, ImageLockMode.ReadOnly, bmp.PixelFormat);
						using ( Bitmap bmp1 = new Bitmap(bmpData.Width, bmpData.Height, bmpData.Stride, PixelFormat.Format32bppArgb, bmpData.Scan0) )
						{
							// Copying and resizing must happen here, before UnlockBits, because
							// bmp1 only points into the locked memory of bmp.
							image = new Bitmap(bmp1, width, height);
						}
					}
					finally
					{
						if ( bmpData != null )
							bmp.UnlockBits(bmpData);
					}
				}
				else
				{	// just resize the shell's image
					image = new Bitmap(bmp, width, height);
				}
			}
			return image;
		}
		#endregion

		#region --- GetImageForExtensionFromDefaultIcon -------------------------------------------
		private static Bitmap GetImageForExtensionFromDefaultIcon(string extension, int requestedSize)
		{
			Bitmap image = null;
			// Sizes above 16 pick the large shell icon, otherwise the small one; the bitmap keeps
			// the icon's own size.
			using ( Icon icon = GetIconForExtension( extension, requestedSize > SmallIconSize ) )
			{
				if ( icon != null )
				{
					image = icon.ToBitmap();
				}
			}
			return image;
		}

		private static Icon GetIconForExtension(string extension, bool large)
		{
			if ( extension == null )
				extension = string.Empty;
			else
				extension = extension.TrimStart('.');
			uint flags = SHGFI_ICON | SHGFI_USEFILEATTRIBUTES;
			// SHGFI_LARGEICON is zero, so the large case adds no bit and relies on the small-icon
			// bit being absent.
			if ( large )
				flags |= SHGFI_LARGEICON;
			else
				flags |= SHGFI_SMALLICON;
			Icon res = null;
			NativeMethods.SHFILEINFO si = new NativeMethods.SHFILEINFO();
			try
			{
				IntPtr hSucceeded = IntPtr.Zero;
				lock (_lock_SHGetFileInfo)
				{
					// With SHGFI_USEFILEATTRIBUTES the name "foo." plus the extension need not
					// exist; only its extension and the normal-file attribute select the icon.
					hSucceeded = NativeMethods.SHGetFileInfo( "foo." + extension, FILE_ATTRIBUTE_NORMAL, ref si, (uint)Marshal.SizeOf(si), flags);
				}
				if ( hSucceeded != IntPtr.Zero ) 
				{   // clone the icon so that we can destoy it
					// The clone owns its own copy, so the shell's handle can be destroyed in
					// finally while the returned icon stays valid.
					using ( Icon fileIcon = Icon.FromHandle( si.hIcon ) )
					{
						res = (Icon)fileIcon.Clone();
					}
				}
			}
			finally
			{
				NativeMethods.DestroyIcon(si.hIcon);
			}
			return res;
		}
		#endregion

		/// <summary>
		/// Encodes the image as JPEG or PNG bytes; a null image gives null and any other format
		/// value throws.
		/// </summary>
		private static byte[] GetThumbnailBytes(Image image, ThumbnailFormat format)
		{
			if ( image == null ) return null;
			byte[] thumbBytes;
			switch (format)
			{
				case ThumbnailFormat.JPEG:
					using ( var memstrm = new MemoryStream() )
					{
						image.Save(memstrm, ImageFormat.Jpeg);
						thumbBytes = memstrm.ToArray();
					}
					break;
				case ThumbnailFormat.PNG:
					using ( var memstrm = new MemoryStream() )
					{
						image.Save(memstrm, ImageFormat.Png);
						thumbBytes = memstrm.ToArray();
					}
					break;
				default:
					throw new ArgumentException(string.Format("Unknown thumbnail image format '{0}'.", format));
			}
			return thumbBytes;
		}
		#endregion

		/// <summary>
		/// Fits img into the thumbnail inside a border, keeping its aspect ratio and never
		/// enlarging it past its own size. Example: a 100x100 thumbnail with border 2 and a 200x100
		/// image starts at 96x96, the ratio test picks height 96*100/200 = 48, and centering places
		/// the 96x48 picture at (2, 26).
		/// </summary>
		internal static Bitmap GetThumbnailFromImage(System.Drawing.Image img, Size thumbnailSize, Color backColor, int borderWidth, Color borderColor)
		{
			if ( img == null )
				return GetErrorThumbnail(thumbnailSize, backColor, borderWidth, borderColor);

			Rectangle rcImgCtrl = new Rectangle(0,0, thumbnailSize.Width, thumbnailSize.Height);
			Rectangle rcBorder  = new Rectangle(borderWidth, borderWidth,
				Math.Min(rcImgCtrl.Width - 2*borderWidth, img.Width),
				Math.Min(rcImgCtrl.Height - 2*borderWidth, img.Height));
			if ( rcBorder.Width * img.Height > rcBorder.Height * img.Width )
				rcBorder.Width = (rcBorder.Height * img.Width) / img.Height;
			else
				rcBorder.Height = (rcBorder.Width * img.Height) / img.Width;
			rcBorder = CenterRectangleWithinContainer(rcBorder, rcImgCtrl);

			Bitmap canvas = new Bitmap(rcImgCtrl.Width, rcImgCtrl.Height);
			using ( Graphics g = Graphics.FromImage(canvas) )
			{
				// A non-positive size, as when the border leaves no room, skips the picture and
				// leaves only border and background.
				if ( rcBorder.Width > 0 && rcBorder.Height > 0 )
				{
					g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
					g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;

					using ( var attrib = new ImageAttributes() )
					{
						// The three points are the upper-left, upper-right and lower-left corners
						// of the destination, onto which DrawImage maps the source rectangle.
						Point[] destPts =
						{
							rcBorder.Location,
							new Point(rcBorder.Right, rcBorder.Top),
							new Point(rcBorder.Left, rcBorder.Bottom)
						};
						// Mirrored wrapping lets bilinear filtering at the edges sample the
						// image's own pixels instead of blending in empty ones.
						attrib.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
						g.DrawImage(img, destPts, new Rectangle(0, 0, img.Width, img.Height), GraphicsUnit.Pixel, attrib);
					}
					// Each drawn region is removed from the clip, so the final Clear paints the
					// background only into the gap between picture and border.
					g.ExcludeClip(rcBorder);
				}
				DrawBorder(g, rcImgCtrl, borderWidth, borderColor);
				g.Clear(backColor);
			}
			return canvas;
		}

		/// <summary>
		/// Each edge is filled and then excluded from the clip; the four rectangles form a
		/// pinwheel, so each corner is covered by exactly one edge. Example: rc 100x100 with
		/// borderWidth 2 gives top (0,0,98,2), left (0,2,2,98), bottom (2,98,98,2) and right
		/// (98,0,2,98).
		/// </summary>
		private static void DrawBorder(Graphics g, Rectangle rc, int borderWidth, Color borderColor)
		{
			using ( SolidBrush br = new SolidBrush(borderColor) )
			{
				Rectangle rcEdge = new Rectangle(rc.Left, rc.Top, rc.Width-borderWidth, borderWidth); //top
				g.FillRectangle( br, rcEdge );
				g.ExcludeClip( rcEdge );
				rcEdge = new Rectangle(rc.Left, rc.Top+borderWidth, borderWidth, rc.Height - borderWidth); // left
				g.FillRectangle( br, rcEdge );
				g.ExcludeClip( rcEdge );
				rcEdge = new Rectangle(rc.Left+borderWidth, rc.Bottom-borderWidth, rc.Width-borderWidth, borderWidth); // bottom
				g.FillRectangle( br, rcEdge );
				g.ExcludeClip( rcEdge );
				rcEdge = new Rectangle(rc.Right-borderWidth, rc.Top, borderWidth, rc.Height-borderWidth); // right
				g.FillRectangle( br, rcEdge );
				g.ExcludeClip( rcEdge );
			}
		}
		
		/// <summary>
		/// Draws the outer border, a 2-pixel red frame just inside it, then the background. Both
		/// frames stay excluded from the clip, so the red diagonal cross shows only in the
		/// interior.
		/// </summary>
		private static Bitmap GetErrorThumbnail(Size thumbnailSize, Color backColor, int borderWidth, Color borderColor)
		{
			Rectangle rcImg  = new Rectangle(0,0, thumbnailSize.Width, thumbnailSize.Height);
			Bitmap    canvas = new Bitmap(rcImg.Width, rcImg.Height);
			using ( Graphics g = Graphics.FromImage(canvas) )
			{
				DrawBorder( g, rcImg, borderWidth, borderColor );
				Rectangle rcRedBorder = rcImg;
				rcRedBorder.Inflate(-borderWidth, -borderWidth);
				DrawBorder( g, rcRedBorder, 2, Color.Red );
				g.Clear( backColor ); 
				using ( Pen pen = new Pen(Color.Red, 2) )
				{
					g.DrawLine( pen, rcImg.Left, rcImg.Top, rcImg.Right, rcImg.Bottom );
					g.DrawLine( pen, rcImg.Left, rcImg.Bottom-1, rcImg.Right, rcImg.Top-1 );
				}
			}
			return canvas;
		}

		/// <summary>
		/// Integer division puts an odd leftover pixel on the right or bottom; for example, width
		/// 96 in a 101-wide container gives X = 2.
		/// </summary>
		private static Rectangle CenterRectangleWithinContainer(Rectangle rcToCenter, Rectangle rcContainer)
		{
			rcToCenter.X = rcContainer.X + (rcContainer.Width - rcToCenter.Width) / 2;
			rcToCenter.Y = rcContainer.Y + (rcContainer.Height - rcToCenter.Height) / 2;
			return rcToCenter;
		}
	}
}

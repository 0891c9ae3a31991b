/*
 * Validation, conversion and file-system helpers for the repository persistence layer. The Check*
 * methods validate repository names, file names, relative paths and extensions, throwing
 * ArgumentException or ArgumentNullException on the first rule a value breaks. ToQueryString and
 * ParseQueryString turn a NameValueCollection into an escaped query string and back. Other helpers
 * set a protected directory ACL, format bytes as hex, read an installed product's location through
 * Windows Installer, and create scaled JPEG or PNG thumbnails. SortList orders items by
 * FileMetadata properties found through reflection.
 */
namespace ERepositoryServer.Persistence {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;
    using System.Xml.Serialization;
    using System.IO;
    using System.Threading;
    using System.ServiceModel;
    using System.Collections.Specialized;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Text;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using System.Drawing;
    using System.ComponentModel;
    using System.Drawing.Imaging;
    using System.Reflection;

    public static class Helpers {
        /// <summary>
        /// Win32 result codes that MsiGetProductInfo returns and ResolveValvivexServerRootDir
        /// checks.
        /// </summary>
        private const int ERROR_SUCCESS = 0;
        private const int ERROR_MORE_DATA = 234;
        private const int ERROR_UNKNOWN_PRODUCT = 1605;

        /// <summary>
        /// P/Invoke to Windows Installer. The buffer size is passed by reference, so on
        /// ERROR_MORE_DATA it comes back holding the needed length.
        /// </summary>
        [DllImport("msi", EntryPoint = "MsiGetProductInfo")]
        private static extern int MsiGetProductInfo(string szProduct, string szProperty, StringBuilder lpValueBuf, ref int pcchValueBuf);

        /// <summary>
        /// A null or whitespace-only name gives ArgumentNullException; every other failure gives
        /// ArgumentException.
        /// </summary>
        public static void CheckRepositoryName(string value, string argName) {
            Debug.Assert(argName != null);
            if(string.IsNullOrWhiteSpace(value)) {
                throw new ArgumentNullException(argName, "Repository name is empty.");
            }
            // Trim only shortens the string if there is leading or trailing whitespace, so a
            // longer original means padding, as in " repo".
            if(value.Length > value.Trim().Length) {
                throw new ArgumentException(string.Format("Repository name '{0}' starts or ends with a white space.", value), argName);
            }
            if(value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) {
                throw new ArgumentException(string.Format("Repository name '{0}' contains an invalid character.", value), argName);
            }
            // Rejects '.' and '%' anywhere, so "Repo.1" fails even though it is a valid file name.
            if(value.IndexOfAny(new char[] { '.', '%' }) >= 0) {
                throw new ArgumentException(string.Format("Repository name '{0}' contains an invalid character.", value), argName);
            }
        }

        /// <summary>
        /// Checks the identifier itself, then its repository name, then that FileID is not blank.
        /// </summary>
        public static void CheckFileIdentifier(FileIdentifier file, string argName) {
            Debug.Assert(argName != null);
            if(file == null) {
                throw new ArgumentNullException(argName);
            }
            // Adds the member name to argName so the exception points at the nested value, such as
            // "file.Repository".
            CheckRepositoryName(file.Repository, argName + ".Repository");
            if(string.IsNullOrWhiteSpace(file.FileID)) {
                throw new ArgumentNullException(argName + ".FileID");
            }
        }

        /// <summary>
        /// Inner dots are allowed ("a.b.txt"); only leading or trailing dots and any '%' are
        /// rejected beyond the usual file-name characters.
        /// </summary>
        public static void CheckFileName(string value, string argName) {
            Debug.Assert(argName != null);
            if(string.IsNullOrWhiteSpace(value)) {
                throw new ArgumentException("File name is empty.", argName);
            }
            if(value.Length > value.Trim().Length) {
                throw new ArgumentException(string.Format("File name '{0}' starts or ends with a white space.", value), argName);
            }
            if(value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) {
                throw new ArgumentException(string.Format("File name '{0}' contains an invalid character for file name.", value), argName);
            }
            if(value.StartsWith(".") || value.EndsWith(".")) {
                throw new ArgumentException(string.Format("File name '{0}' starts or ends with a dot, which is not allowed.", value), argName);
            }
            if(value.Contains("%")) {
                throw new ArgumentException(string.Format("File name '{0}' contains '%', which is not allowed.", value), argName);
            }
        }

        /// <summary>
        /// Separators are not in GetInvalidPathChars, so nested paths like "a\b" pass.
        /// </summary>
        public static void CheckDirRelativePath(string value, string argName) {
            Debug.Assert(argName != null);
            if(string.IsNullOrWhiteSpace(value)) {
                throw new ArgumentException("Directory is empty.", argName);
            }
            if(value.Length > value.Trim().Length) {
                throw new ArgumentException(string.Format("Directory '{0}' starts or ends with a white space.", value), argName);
            }
            // Rejects drive-rooted and separator-rooted paths such as "C:\x" or "\x", so the value
            // can only be combined under a base directory.
            if(Path.IsPathRooted(value)) {
                throw new ArgumentException(string.Format("Directory '{0}' is rooted.", value), argName);
            }
            if(value.IndexOfAny(Path.GetInvalidPathChars()) >= 0) {
                throw new ArgumentException(string.Format("Directory '{0}' contains an invalid character for paths.", value), argName);
            }
            // Any "..", including inside a segment like "a..b", is rejected. This also rules out
            // parent-directory segments.
            if(value.Contains("..")) {
                throw new ArgumentException(string.Format("Directory '{0}' contains two dots, which is not allowed.", value), argName);
            }
            if(value.Contains("%")) {
                throw new ArgumentException(string.Format("Directory '{0}' contains '%', which is not allowed.", value), argName);
            }
        }

        /// <summary>
        /// Applies the directory-path rules to the whole value, then the file-name rules to its
        /// last segment.
        /// </summary>
        public static void CheckFileRelativePath(string value, string argName) {
            Debug.Assert(argName != null);
            if(string.IsNullOrWhiteSpace(value)) {
                throw new ArgumentException("File path is empty.", argName);
            }
            if(value.Length > value.Trim().Length) {
                throw new ArgumentException(string.Format("File path '{0}' starts or ends with a white space.", value), argName);
            }
            if(Path.IsPathRooted(value)) {
                throw new ArgumentException(string.Format("File path '{0}' is rooted.", value), argName);
            }
            if(value.IndexOfAny(Path.GetInvalidPathChars()) >= 0) {
                throw new ArgumentException(string.Format("File path '{0}' contains an invalid character for paths.", value), argName);
            }
            if(value.Contains("..")) {
                throw new ArgumentException(string.Format("File path '{0}' contains two dots, which is not allowed.", value), argName);
            }
            if(value.Contains("%")) {
                throw new ArgumentException(string.Format("File path '{0}' contains '%', which is not allowed.", value), argName);
            }
            // A value ending in a separator, such as "dir\", has an empty file-name part and is
            // rejected here.
            var fileName = Path.GetFileName(value);
            if(string.IsNullOrEmpty(fileName)) {
                throw new ArgumentException(string.Format("File path '{0}' does not contain valid file name part.", value), argName);
            }
            if(fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) {
                throw new ArgumentException(string.Format("File name part of file path '{0}' contains an invalid character for file name.", value), argName);
            }
            // Leading and trailing dots are checked only on the file-name part. Directory segments
            // in the path are not checked for them.
            if(fileName.StartsWith(".") || fileName.EndsWith(".")) {
                throw new ArgumentException(string.Format("File name part of file path '{0}' starts or ends with a dot, which is not allowed.", value), argName);
            }
        }

        /// <summary>
        /// The extension must be given without its dot, for example "jpg" and not ".jpg".
        /// </summary>
        public static void CheckFileExtension(string value, string argName) {
            Debug.Assert(argName != null);
            if(string.IsNullOrWhiteSpace(value)) {
                throw new ArgumentException("File extension is empty.", argName);
            }
            if(value.Length > value.Trim().Length) {
                throw new ArgumentException(string.Format("File extension '{0}' starts or ends with a white space.", value), argName);
            }
            if(value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) {
                throw new ArgumentException(
                    string.Format("File extension '{0}' contains an invalid character for file name. Argument value is '{1}'.", argName, value), argName);
            }
            if(value.Contains(".")) {
                throw new ArgumentException(string.Format("File extension '{0}' contains a dot, which is not allowed. Argument value is '{1}'.", argName, value), argName);
            }
            if(value.Contains("%")) {
                throw new ArgumentException(string.Format("File extension '{0}' contains '%', which is not allowed. Argument value is '{1}'.", argName, value), argName);
            }
        }

        /// <summary>
        /// Extension method that joins escaped key=value pairs with '&amp;'. For example, a key "a"
        /// with value "x y" gives "a=x%20y".
        /// </summary>
        public static string ToQueryString(this NameValueCollection nvc) {
            if(nvc == null) {
                throw new NullReferenceException();
            }
            // For a key holding several values, the NameValueCollection indexer returns them
            // comma-joined as one value.
            return string.Join("&", Array.ConvertAll(nvc.AllKeys,
                                                     K => Uri.EscapeDataString(K) + "=" + Uri.EscapeDataString(nvc[K])));
        }

        /// <summary>
        /// Reverse of ToQueryString. Keys and values are unescaped only after splitting, so an
        /// escaped '=' or '&amp;' (%3D, %26) inside a value is preserved.
        /// </summary>
        public static NameValueCollection ParseQueryString(string queryString) {
            if(queryString == null) {
                throw new ArgumentNullException("queryString");
            }
            // An empty string splits into one empty part, which the check below rejects.
            string[] parts = queryString.Split('&');
            var result = new NameValueCollection(parts.Length);
            foreach(string S in parts) {
                string[] PP = S.Split('=');
                // Each part needs exactly one '=' with a non-blank key and value. "a=b=c" and "a="
                // both throw, so a collection with an empty value does not round-trip.
                if(PP.Length != 2 || string.IsNullOrWhiteSpace(PP[0]) || string.IsNullOrWhiteSpace(PP[1])) {
                    throw new ArgumentException("Invalid format of query string,", "queryString");
                }
                result.Add(Uri.UnescapeDataString(PP[0]), Uri.UnescapeDataString(PP[1]));
            }
            return result;
        }

        /// <summary>
        /// Creates the directory if needed and replaces its ACL with full-control rules for the
        /// selected built-in accounts only.
        /// </summary>
        public static void SetDirectorySecurity(string dirPath, bool admins, bool system, bool locService, bool netService) {
            if(string.IsNullOrWhiteSpace(dirPath)) {
                throw new ArgumentNullException("dirPath");
            }
            // CreateDirectory returns the existing directory if it is already there.
            var newDir = Directory.CreateDirectory(dirPath);
            var dirSecurity = new DirectorySecurity();
            // Blocks inheritance from the parent and drops inherited rules. With every flag false,
            // the directory ends up with no allow rules at all.
            dirSecurity.SetAccessRuleProtection(true, false);
            if(admins) {
                // Object and container inherit flags make each rule apply to files and
                // subdirectories created later inside the directory.
                FileSystemAccessRule fullControl = new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow
                    );
                dirSecurity.AddAccessRule(fullControl);
            }
            if(system) {
                FileSystemAccessRule fullControl = new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow
                    );
                dirSecurity.AddAccessRule(fullControl);
            }
            if(locService) {
                FileSystemAccessRule fullControl = new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow
                    );
                dirSecurity.AddAccessRule(fullControl);
            }
            if(netService) {
                FileSystemAccessRule fullControl = new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow
                    );
                dirSecurity.AddAccessRule(fullControl);
            }

            // Writes the assembled ACL to the directory in one call, replacing its existing access
            // rules.
            newDir.SetAccessControl(dirSecurity);
        }

        /// <summary>
        /// Uppercase hex, two characters per byte. For example, {0x0A, 0xFF} gives "0AFF".
        /// </summary>
        public static string ToHexString(byte[] data) {
            if(data == null) {
                throw new ArgumentNullException("data");
            }
            // The checked multiplication throws OverflowException instead of passing a negative
            // capacity for very large arrays.
            var result = new StringBuilder(checked(data.Length * 2));
            for(int I = 0; I < data.Length; I++) {
                result.AppendFormat("{0:X2}", data[I]);
            }
            return result.ToString();
        }

        /// <summary>
        /// Returns the InstallLocation property for the fixed product code. It returns null when
        /// that product is not installed and throws for any other installer error.
        /// </summary>
        public static string ResolveValvivexServerRootDir() {
            // Starts with 260 characters and grows only if the first call reports ERROR_MORE_DATA.
            var buffer = new StringBuilder(260);
            int bufSize = buffer.Capacity;
            const string PRODUCT_CODE_CGMSERVER = "{8FE2C676-72E8-4024-9066-710FE32112E8}";
            int result = MsiGetProductInfo(PRODUCT_CODE_CGMSERVER, "InstallLocation", buffer, ref bufSize);
            if(result == ERROR_MORE_DATA) {
                // On ERROR_MORE_DATA, bufSize holds the needed length without the terminating
                // null, so it is incremented before resizing and retrying.
                buffer.Capacity = ++bufSize;
                result = MsiGetProductInfo(PRODUCT_CODE_CGMSERVER, "InstallLocation", buffer, ref bufSize);
            }
            if(result != ERROR_SUCCESS) {
                Trace.WriteLine(string.Format("MsiGetProductInfo for CGMSERVER returned '{0}'.", result));
                // An unknown product is the one failure reported as null. The caller must handle a
                // missing installation.
                if(result == ERROR_UNKNOWN_PRODUCT) {
                    return null;
                }
                throw Marshal.GetExceptionForHR(GetHRForWin32Error(result));
            }
            return buffer.ToString();
        }

        /// <summary>
        /// Converts a Win32 error code to an HRESULT so Marshal.GetExceptionForHR can map it to an
        /// exception.
        /// </summary>
        private static int GetHRForWin32Error(int num) {
            // A value with the high bit already set is treated as an HRESULT and returned
            // unchanged.
            if((num & 0x80000000) == 0x80000000) {
                return num;
            }
            // Keeps the low 16 bits and ORs in 0x80070000, the failure bit plus the Win32
            // facility. For example, error 5 becomes 0x80070005.
            return ((num & 65535) | -2147024896);
        }

        /// <summary>Is the specified extension supported by the thumbnail creation algorithm?</summary>
        /// <param name="extension">Original file extension.</param>
        public static bool SupportsThumbnails(string extension) {
            return GetThumbnailCurrentAlgorithmVersion(extension) > 0;
        }

        /// <summary>Gets the version of the current thumnail creation algorithm for the specified extension.</summary>
        /// <param name="extension">Original file extension.</param>
        /// <returns>Version of the thumbnail creation algorithm for given extension. 0 means not supported.</returns>
        public static int GetThumbnailCurrentAlgorithmVersion(string extension) {
            // Trims whitespace and any leading dots, so " .jpg" and "jpg" are treated alike. A
            // null or empty result means not supported.
            if(extension == null || (extension = extension.Trim().TrimStart('.')) == string.Empty) {
                return 0;
            }
            // Compares in uppercase so extensions match regardless of case. Every listed format is
            // at version 1; anything else returns 0.
            extension = extension.ToUpperInvariant();
            switch(extension) {
                case "JPG":
                case "JPEG":
                    return 1;
                case "PNG":
                    return 1;
                case "BMP":
                    return 1;
                case "GIF":
                    return 1;
                case "TIF":
                case "TIFF":
                    return 1;
                default:
                    return 0;
            }
        }

        /// <summary>Create a thumbnail of the specified size from the file content.</summary>
        /// <param name="aisType">AIS file type of the original file's contents.</param>
        /// <param name="content">Stream with content of the original file. Stream will not be disposed.</param>
        /// <param name="extension">Original file extension.</param>
        /// <param name="requiredSize">Size of the long side of thumbnail image in pixels.</param>
        /// <returns>Created thumbnail or null, if creation is not supported.</returns>
        public static FileThumbnail CreateThumbnail(string aisType, Stream content, string extension, int requiredSize) {
            if(string.IsNullOrWhiteSpace(aisType)) {
                throw new ArgumentNullException("aisType");
            }
            if(content == null) {
                throw new ArgumentNullException("content");
            }
            if(requiredSize <= 0) {
                throw new ArgumentOutOfRangeException("requiredSize", requiredSize, "requiredSize must be > 0");
            }
            // The output format depends on aisType, not on the extension. Only JPEG and PNG are
            // accepted below; any other format throws.
            ThumbnailFormat thumbFormat = ServerContext.GetThumbnailFormat(aisType);
            byte[] thumbData = null;
            int thumbWidth, thumbHeight;
            // The caller's stream is read here but not disposed. The image and scaled bitmap are
            // disposed before returning, so only the encoded bytes remain.
            using(Image img = Image.FromStream(content)) {
                using(Bitmap thumb = GetThumbnailFromImage(img, requiredSize)) {
                    thumbWidth = thumb.Width;
                    thumbHeight = thumb.Height;

                    using(var thumbStream = new MemoryStream()) {
                        switch(thumbFormat) {
                            case ThumbnailFormat.JPEG:
                                thumb.Save(thumbStream, ImageFormat.Jpeg);
                                break;
                            case ThumbnailFormat.PNG:
                                thumb.Save(thumbStream, ImageFormat.Png);
                                break;
                            default:
                                throw new InvalidOperationException(string.Format("Invalid thumbnail format '{0}'.", thumbFormat));
                        }
                        thumbData = thumbStream.ToArray();
                    }
                }
            }
            if(thumbData != null) {
                // The version comes from the extension and is 0 for unlisted extensions, even
                // though the image was still decoded and scaled above.
                return new FileThumbnail(thumbWidth, thumbHeight, thumbFormat, GetThumbnailCurrentAlgorithmVersion(extension), thumbData);
            } else {
                return null;
            }
        }

        /// <summary>
        /// Scales the longer side down to thumbnailSize and keeps the aspect ratio. Images already
        /// within the size are copied at their own dimensions.
        /// </summary>
        private static Bitmap GetThumbnailFromImage(Image img, int thumbnailSize) {
            if(img == null) {
                return null;
            }
            // A square image takes the height branch, which gives the same result as the width
            // branch.
            if(img.Width > img.Height) {
                if(img.Width > thumbnailSize) {
                    // For example, 1600x1200 at size 200 gives a factor of 0.125, so the height is
                    // 1200 * 0.125 + 0.5 = 150.5, truncated to 150.
                    float coef = ((float)thumbnailSize) / ((float)img.Width);
                    // Adding 0.5 before truncating rounds to the nearest pixel. Math.Max keeps
                    // very thin images at least 1 pixel: 10000x10 at size 100 would otherwise
                    // round to 0.
                    int newHeight = Math.Max(1, checked((int)((coef * img.Height) + 0.5f)));
                    return new Bitmap(img, thumbnailSize, newHeight);
                } else {
                    return new Bitmap(img);
                }
            } else {
                if(img.Height > thumbnailSize) {
                    float coef = ((float)thumbnailSize) / ((float)img.Height);
                    int newWidth = Math.Max(1, checked((int)((coef * img.Width) + 0.5f)));
                    return new Bitmap(img, newWidth, thumbnailSize);
                } else {
                    return new Bitmap(img);
                }
            }
        }

        /// <summary>
        /// Sorts the list in place by the descriptors in order, using each later descriptor only to
        /// break ties. Property names are looked up on FileMetadata, whatever T is.
        /// </summary>
        internal static void SortList<T>(List<T> list, SortDescriptor[] order) {
            if(list == null) {
                throw new ArgumentNullException("list");
            }
            if(order == null) {
                throw new ArgumentNullException("order");
            }
            // Properties are resolved once before sorting, so an unknown name throws before the
            // list is touched.
            var properties = new PropertyInfo[order.Length];
            for(int I = 0; I < properties.Length; ++I) {
                PropertyInfo info = typeof(FileMetadata).GetProperty(order[I].PropertyName);
                if(info == null) {
                    throw new ArgumentException(string.Format("Unknown property '{0}' used in sort descriptor.", order[I].PropertyName), "order");
                }
                properties[I] = info;
            }
            // List.Sort is not stable, so items equal on every descriptor may change their
            // relative order.
            list.Sort((x, y) => {
                for(int I = 0; I < properties.Length; ++I) {
                    PropertyInfo pI = properties[I];
                    int res = Compare(pI.GetValue(x, null), pI.GetValue(y, null), order[I].Direction);
                    if(res != 0) {
                        return res;
                    }
                }
                return 0;
            });
        }

        /// <summary>
        /// In ascending order, null and DBNull come before every other value and are equal to each
        /// other. Descending order negates the result, so they move to the end.
        /// </summary>
        private static int Compare(object a, object b, ListSortDirection direction) {
            int result;
            if(a == null || a is DBNull) {
                result = (b == null || b is DBNull) ? 0 : -1;
            } else if(b == null || b is DBNull) {
                result = 1;
            } else {
                var aa = a as IComparable;
                if(aa != null) {
                    result = aa.CompareTo(b);
                } else {
                    // Values that are not IComparable are compared by their ToString text.
                    result = a.ToString().CompareTo(b.ToString());
                }
            }
            // Descending order negates the ascending result. For example, 1 and 2 compare as -1
            // ascending and 1 descending.
            return direction == ListSortDirection.Descending ? 0 - result : result;
        }

    }
}

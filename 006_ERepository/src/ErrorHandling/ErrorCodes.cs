/*
 * Lists the error codes exposed to COM clients, each with a Description attribute. Success is
 * zero, the single unknown failure is negative, and specific failures run from 2 to 9.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Threading;

namespace ERepository.ErrorHandling
{
    /// <summary>
    /// The fixed Guid and ComVisible give COM callers a stable identity for this enum, so changing
    /// the Guid breaks clients registered against it.
    /// </summary>
    [Description("Zoznam známych chybových kódov")]
    [ComVisible(true)]
    [Guid("C365C013-A77B-4B9D-B11B-50A23BCBA39A")]
    public enum ErrorCodes
    {
        /// <summary>
        /// The only negative code, kept apart from the positive range of specific failures.
        /// </summary>
        [Description("Neznáma kritická chyba.")]
        UnknownError = -1,

        /// <summary>
        /// Zero means success, so a caller can test a returned code against zero.
        /// </summary>
        [Description("Operace byla dokončena úspěšně.")]
        S_OK = 0,

        [Description("Reserved.")]
        S_FALSE = 1,

        [Description("The system cannot find the file specified.")]
        FileNotFound = 2,

        [Description("Metadata of the file were not found in the database.")]
        MetadataNotFound = 3,

        [Description("Cannot create a file when that file already exists.")]
        FileAlreadyExists = 4,

        [Description("Access is denied.")]
        AccessDenied = 5,

        [Description("Authentication failed.")]
        AuthenticationFailed = 6,

        [Description("Timeout expired.")]
        Timeout = 7,

        [Description("Communication error occurred.")]
        CommunicationError = 8,

        [Description("Operation was cancelled by user.")]
        OperationCancelledByUser = 9
    }
}

using System;
using System.Runtime.Serialization;
using ERepositoryServer.Properties;
using VALVIVEX.Tools.Exceptions;

namespace ERepositoryServer.Authentication
{
    /// <summary>
    /// Represents a security error while calling the eRepository WebService.
    /// There are more security checks in the WebService not only authentication.
    /// </summary>
    [Serializable]
    public class UserSecurityException : UserException
    {
        #region Ctors

        /// <summary>
        /// Initializes a new instance of the UserSecurityException class.
        /// </summary>
        /// <param name="message"></param>
        public UserSecurityException()
            : base(Resources.ACCESS_DENIED)
        {
            // Every message-based constructor sets the same HResult so that all access-denied
            // failures share one code. The deserialization constructor leaves the value to the
            // base class.
            this.HResult = unchecked((int)0x80070005);
        }

        /// <summary>
        /// Initializes a new instance of the UserSecurityException class.
        /// </summary>
        /// <param name="message"></param>
        public UserSecurityException(string message)
            : base(message)
        {
            this.HResult = unchecked((int)0x80070005);
        }

        /// <summary>
        /// Initializes a new instance of the UserSecurityException class.
        /// </summary>
        /// <param name="message">Error message</param>
        /// <param name="helpParam">Additional parameters for message formating.</param>
        public UserSecurityException(string message, string helpParam)
            : base(message, helpParam)
        {
            this.HResult = unchecked((int)0x80070005);
        }

        /// <summary>
        /// Initializes a new instance of the UserSecurityException class.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="helpParam"></param>
        public UserSecurityException(SecurityTarget target)
            : base(UserSecurityException.GetMessage(target))
        {
            this.HResult = unchecked((int)0x80070005);
        }

        /// <summary>
        /// Deserializes a new instance of the UserSecurityException class from the given serialization information.
        /// </summary>
        /// <param name="info">Serialization information</param>
        /// <param name="context">Streaming context</param>
        protected UserSecurityException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion

        /// <summary>
        /// Builds the base access-denied text, then a blank line, then a target-specific line. A
        /// value outside the enum gets only the base text.
        /// </summary>
        private static string GetMessage(SecurityTarget target)
        {
            string message = Resources.ACCESS_DENIED;
            // These cases must follow the SecurityTarget members. A member without a case still
            // produces a message, but without the specific reason.
            switch (target)
            {
                case SecurityTarget.AddFile:
                    message += "\r\n\r\n" + Resources.NO_PERM_ADD_FILE;
                    break;
                case SecurityTarget.ReadFile:
                    message += "\r\n\r\n" + Resources.NO_PERM_READ_FILE;
                    break;
                case SecurityTarget.WriteFile:
                    message += "\r\n\r\n" + Resources.NO_PERM_WRITE_FILE;
                    break;
                case SecurityTarget.DeleteFile:
                    message += "\r\n\r\n" + Resources.NO_PERM_DELETE_FILE;
                    break;
                case SecurityTarget.ReadFileMetadata:
                    message += "\r\n\r\n" + Resources.NO_PERM_READ_FILE_METADATA;
                    break;
                case SecurityTarget.WriteFileMetadata:
                    message += "\r\n\r\n" + Resources.NO_PERM_WRITE_FILE_METADATA;
                    break;
                case SecurityTarget.RestoreFile:
                    message += "\r\n\r\n" + Resources.NO_PERM_RESTORE_FILE;
                    break;
                case SecurityTarget.ReadLog:
                    message += "\r\n\r\n" + Resources.NO_PERM_READ_LOG;
                    break;
                default:
                    break;
            }

            return message;
        }
    }
}

/*
 * Carries an ErrorCodes value next to the user-facing message from UserException. The code is
 * written and read as an int under the key nameof(ErrorCode), so it survives serialization.
 */
using System;
using System.Runtime.Serialization;
using VALVIVEX.Tools.Exceptions;

namespace ERepository.ErrorHandling
{
    /// <summary>
    /// An expected error whose message is meant for the user, with the COM error code that
    /// GetLastErrorCode reports for it.
    /// </summary>
    [Serializable]
    public class UserERepositoryException : UserException
    {
        public UserERepositoryException(ErrorCodes errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public UserERepositoryException(ErrorCodes errorCode, string message, Exception innerException)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        protected UserERepositoryException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Reads the key that GetObjectData writes; the two must keep the same name and int
            // form, or deserialization fails.
            ErrorCode = (ErrorCodes)info.GetInt32(nameof(ErrorCode));
        }

        public ErrorCodes ErrorCode { get; private set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(ErrorCode), (int)ErrorCode);
        }
    }
}

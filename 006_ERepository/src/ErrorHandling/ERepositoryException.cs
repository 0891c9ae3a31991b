using System;
using System.Runtime.Serialization;

namespace ERepository.ErrorHandling
{
    /// <summary>
    /// An unexpected error of the module (e.g. a failed communication with the server), with the
    /// COM error code that GetLastErrorCode reports for it.
    /// </summary>
    [Serializable]
    public class ERepositoryException : Exception
    {
        public ERepositoryException(ErrorCodes errorCode, string message, Exception innerException)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        protected ERepositoryException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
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

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using VALVIVEX.Tools.Exceptions;

namespace ERepository.Exceptions
{
    /// <summary>
    /// Several user errors reported together (e.g. the files a restore could not bring back). It
    /// is itself a user error, so it is shown as a whole; its message lists the single messages.
    /// </summary>
    [Serializable]
    public class UserAggregateException : UserException
    {
        public UserAggregateException(string message, IEnumerable<UserException> innerExceptions)
            : this(message, (innerExceptions ?? throw new ArgumentNullException(nameof(innerExceptions))).ToList())
        {
        }

        private UserAggregateException(string message, List<UserException> innerExceptions)
            : base(JoinMessages(message, innerExceptions))
        {
            InnerExceptions = innerExceptions.AsReadOnly();
        }

        protected UserAggregateException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            InnerExceptions = new ReadOnlyCollection<UserException>((UserException[])info.GetValue(nameof(InnerExceptions), typeof(UserException[])));
        }

        public ReadOnlyCollection<UserException> InnerExceptions { get; private set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(InnerExceptions), InnerExceptions.ToArray(), typeof(UserException[]));
        }

        private static string JoinMessages(string message, List<UserException> innerExceptions)
        {
            return string.Join(Environment.NewLine, new[] { message }.Concat(innerExceptions.Select(e => e.Message)));
        }
    }
}

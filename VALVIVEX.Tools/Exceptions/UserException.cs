using System;
using System.Runtime.Serialization;

namespace VALVIVEX.Tools.Exceptions
{
	/// <summary>
	/// An error whose message is meant for the end user, with an optional help keyword.
	/// </summary>
	[Serializable]
	public class UserException : Exception
	{
		public UserException(string message)
			: base(message)
		{
		}

		public UserException(string message, string helpParam)
			: base(message)
		{
			HelpParam = helpParam;
		}

		public UserException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		protected UserException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			HelpParam = info.GetString(nameof(HelpParam));
		}

		/// <summary>
		/// Help keyword shown with the message (help index entry).
		/// </summary>
		public string HelpParam { get; private set; }

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue(nameof(HelpParam), HelpParam);
		}
	}
}

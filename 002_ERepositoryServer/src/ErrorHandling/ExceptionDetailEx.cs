/*
 * Turns an exception and its whole InnerException chain into a tree of plain strings that can
 * travel as a fault. The constructor captures one level per instance. ToString renders the tree as
 * a single text after a localized header.
 */
namespace ERepositoryServer.ErrorHandling
{
	using System;
	using System.Globalization;
	using System.Runtime.Serialization;
	using System.Text;
	using ERepositoryServer.Properties;

	/// <summary>
	/// Fault detail built from an exception (the shape of WCF's ExceptionDetail).
	/// </summary>
	[DataContract(Name = "ExceptionDetailEx", Namespace = Config.NAMESPACE)]
	public class ExceptionDetailEx
	{
		/// <summary>
		/// Recurses once per inner exception, so a chain A→B→C yields three nested instances. Type
		/// holds the full type name from GetType().ToString(), for example System.IO.IOException.
		/// </summary>
		public ExceptionDetailEx(Exception exception)
		{
			if (exception == null)
			{
				throw new ArgumentNullException("exception");
			}

			HelpLink = exception.HelpLink;
			Message = exception.Message;
			StackTrace = exception.StackTrace;
			Type = exception.GetType().ToString();
			if (exception.InnerException != null)
			{
				InnerException = new ExceptionDetailEx(exception.InnerException);
			}
		}

		[DataMember]
		public string HelpLink { get; private set; }

		[DataMember]
		public ExceptionDetailEx InnerException { get; private set; }

		[DataMember]
		public string Message { get; private set; }

		[DataMember]
		public string StackTrace { get; private set; }

		[DataMember]
		public string Type { get; private set; }

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "{0}\n{1}", Resources.SFxExceptionDetailFormat, ToStringHelper(false));
		}

		/// <summary>
		/// For outer A wrapping B the text is "A: a ----&gt; B: b", a newline, B's stack, the
		/// end-of-inner marker, then A's stack, so inner stack traces come first.
		/// </summary>
		private string ToStringHelper(bool isInner)
		{
			var sb = new StringBuilder();
			sb.AppendFormat(CultureInfo.InvariantCulture, "{0}: {1}", Type, Message);
			if (InnerException != null)
			{
				sb.AppendFormat(CultureInfo.InvariantCulture, " ----> {0}", InnerException.ToStringHelper(true));
			}
			else
			{
				sb.Append("\n");
			}
			sb.Append(StackTrace);
			if (isInner)
			{
				sb.AppendFormat(CultureInfo.InvariantCulture, "\n   {0}\n", Resources.SFxExceptionDetailEndOfInner);
			}
			return sb.ToString();
		}
	}
}

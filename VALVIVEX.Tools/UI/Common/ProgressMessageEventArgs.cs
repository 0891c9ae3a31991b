using System;

namespace VALVIVEX.Tools.UI.Common
{
	/// <summary>
	/// One progress report: a message, a percentage (0..100), or both. When ProgressAvailable is
	/// false the work has no measurable progress at the moment and ProgressPercent means nothing.
	/// </summary>
	public class ProgressMessageEventArgs : EventArgs
	{
		/// <summary>
		/// A message with no measurable progress.
		/// </summary>
		public ProgressMessageEventArgs(string message)
			: this(message, false)
		{
		}

		/// <summary>
		/// A percentage with no new message.
		/// </summary>
		public ProgressMessageEventArgs(int progressPercent)
			: this(null, progressPercent)
		{
		}

		/// <summary>
		/// A message together with a percentage.
		/// </summary>
		public ProgressMessageEventArgs(string message, int progressPercent)
		{
			Message = message;
			ProgressPercent = progressPercent;
			ProgressAvailable = true;
		}

		public ProgressMessageEventArgs(string message, bool progressAvailable)
		{
			Message = message;
			ProgressAvailable = progressAvailable;
		}

		public string Message { get; private set; }

		public bool ProgressAvailable { get; private set; }

		public int ProgressPercent { get; private set; }
	}
}

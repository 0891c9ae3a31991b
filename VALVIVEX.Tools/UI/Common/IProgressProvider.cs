namespace VALVIVEX.Tools.UI.Common
{
	/// <summary>
	/// An object that reports the progress of its long-running work.
	/// </summary>
	public interface IProgressProvider
	{
		event ProgressMessageEventHandler ProgressMessage;
	}

	public delegate void ProgressMessageEventHandler(object sender, ProgressMessageEventArgs e);
}

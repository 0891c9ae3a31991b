// Stand-ins for Windows Installer's custom action types (Microsoft.Deployment.WindowsInstaller):
// the attribute marking an entry point, its result, and the message kinds and answers. The values
// are the installer's own.
namespace Microsoft.Deployment.WindowsInstaller
{
	/// <summary>
	/// Marks a public static method taking a Session as a custom action; its name is the entry point.
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Method)]
	public sealed class CustomActionAttribute : System.Attribute
	{
	}

	public enum ActionResult
	{
		Success = 0,
		Failure = 1603,
	}

	public enum InstallMessage
	{
		Error = 0x01000000,
	}

	public enum MessageResult
	{
		None = 0,
	}
}

using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VALVIVEX.Tools
{
	/// <summary>
	/// Deals with an unexpected (non-user) exception, e.g. shows an error report to the user.
	/// Implementations need a public parameterless constructor: settings store only the type name.
	/// </summary>
	[ComVisible(true)]
	[Guid("3E9A1C57-8B2D-4F60-A1C4-6D2E9B7F0A25")]
	public interface ICriticalExceptionResolver
	{
		void Resolve(IWin32Window owner, Exception ex, StackTrace stackTrace);
	}
}

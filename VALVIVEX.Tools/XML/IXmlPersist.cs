using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace VALVIVEX.Tools.XML
{
	/// <summary>
	/// Saves an object to XML and fills it back from XML (returned to COM clients).
	/// </summary>
	[ComVisible(true)]
	[Guid("5B0D3C6E-2F4A-4E8B-9C1D-7A6E2B4F8D13")]
	public interface IXmlPersist
	{
		string ToXml();

		void FromXml(string xml);

		void SaveToStream(Stream stream, Encoding encoding);

		void LoadFromStream(Stream stream, Encoding encoding);
	}
}

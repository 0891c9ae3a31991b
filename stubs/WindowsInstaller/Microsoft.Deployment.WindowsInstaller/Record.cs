// Stand-in for Windows Installer's Record (Microsoft.Deployment.WindowsInstaller): the fields of
// a message sent with Session.Message.
namespace Microsoft.Deployment.WindowsInstaller
{
	/// <summary>
	/// Fields 1..fieldCount plus field 0, the format template.
	/// </summary>
	public sealed class Record
	{
		private readonly object[] fields;

		public Record(int fieldCount)
		{
			fields = new object[fieldCount + 1];
		}

		public object this[int field]
		{
			get { return fields[field]; }
			set { fields[field] = value; }
		}

		internal string GetString(int field)
		{
			return field < fields.Length && fields[field] != null ? fields[field].ToString() : "";
		}
	}
}

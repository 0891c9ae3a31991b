namespace ERepositoryServer
{
	/// <summary>
	/// Wire settings shared by the service contracts and the data contracts.
	/// </summary>
	internal static class Config
	{
		internal const string NAMESPACE = ERepositoryWebService.NAMESPACE;
	}
}

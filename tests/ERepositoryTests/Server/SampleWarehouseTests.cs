using Xunit;

namespace ERepositoryTests.Server
{
	public class SampleWarehouseTests
	{
		[Fact]
		public void Placeholder()
		{
			Assert.NotNull(ERepositoryServer.Config.NAMESPACE);
		}
	}
}

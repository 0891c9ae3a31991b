// Stand-in for the maker's cgmserverlib server configuration: which PostgreSQL of this machine the server
// manager and the persistors use, and where the subscriptions are kept. Read from appSettings:
//   ValvivexServerManager.PostgresHost (127.0.0.1), ValvivexServerManager.PostgresPort (54329),
//   ValvivexServerManager.PostgresAdmin (postgres), ValvivexServerManager.PostgresAdminPassword (none),
//   ValvivexServerManager.SubscriptionsFile (<local application data>/valvivex/subscriptions.xml).
using System;
using System.Configuration;
using System.IO;

namespace cgmserverlib
{
  public class ValvivexServerConfig : valvivex.lib.IValvivexServerConfig2
  {
    private const string PREFIX = "ValvivexServerManager.";

    private static string Setting(string name, string defaultValue)
    {
      string value = ConfigurationManager.AppSettings[PREFIX + name];
      return string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim();
    }

    public string ResolvePostgressPort() => Setting("PostgresPort", "54329");

    public string PostgresHost => Setting("PostgresHost", "127.0.0.1");

    public string PostgresAdmin => Setting("PostgresAdmin", "postgres");

    public string PostgresAdminPassword => Setting("PostgresAdminPassword", null);

    public string SubscriptionsFile => Setting("SubscriptionsFile",
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "valvivex", "subscriptions.xml"));

    /// <summary>Connection string of the admin login to the given database.</summary>
    public string AdminConnectionString(string database)
    {
      var b = new Npgsql.NpgsqlConnectionStringBuilder
      {
        Host = this.PostgresHost,
        Port = int.Parse(this.ResolvePostgressPort()),
        Username = this.PostgresAdmin,
        Database = database,
        Pooling = false,
      };
      if (this.PostgresAdminPassword != null)
      {
        b.Password = this.PostgresAdminPassword;
      }
      return b.ConnectionString;
    }
  }
}

// Stand-in for the maker's server manager client (valvivex.servermanager): registers AIS tenants on this machine,
// creates each tenant's database ais<dbid:N> on the local PostgreSQL and initialises its modules from the
// module's schema file (<module>.schema.sql beside the calling assemblies).
using System;
using System.IO;
using System.Linq;
using System.Xml;

using Npgsql;

namespace valvivex.servermanager
{
  /// <summary>The subscriptions file: &lt;subscriptions&gt;&lt;aisDb&gt;&lt;aisType/&gt;&lt;aisUrl/&gt;&lt;dbid/&gt;&lt;schemas&gt;&lt;schema name version/&gt;...</summary>
  internal static class Subscriptions
  {
    internal static readonly object Lock = new object();

    internal static XmlDocument Load(string file)
    {
      var doc = new XmlDocument();
      lock (Lock)
      {
        if (File.Exists(file))
        {
          doc.Load(file);
        }
        else
        {
          doc.AppendChild(doc.CreateElement("subscriptions"));
        }
      }
      return doc;
    }

    internal static void Save(XmlDocument doc, string file)
    {
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
      doc.Save(file);
    }
  }

  public class ValvivexServerClient
  {
    private readonly cgmserverlib.ValvivexServerConfig _config = new cgmserverlib.ValvivexServerConfig();

    private static XmlElement Find(XmlDocument doc, Func<XmlElement, bool> match)
    {
      return doc.SelectNodes("/subscriptions/aisDb").Cast<XmlElement>().FirstOrDefault(match);
    }

    private static bool Same(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static XmlElement ByUrl(XmlDocument doc, string aisType, string aisUrl) =>
      Find(doc, e => Same(e["aisType"]?.InnerText, aisType) && Same(e["aisUrl"]?.InnerText, aisUrl));

    /// <summary>Looks up a subscribed AIS; false when this machine has none for the type and URL.</summary>
    public bool AisGetInfoByUrl(out XmlElement doc, out string valvivexServerPath, out string dbName, out Guid dbid, string aisType, string aisUrl)
    {
      doc = ByUrl(Subscriptions.Load(_config.SubscriptionsFile), aisType, aisUrl);
      valvivexServerPath = Path.GetDirectoryName(Path.GetFullPath(_config.SubscriptionsFile));
      dbid = doc == null ? Guid.Empty : Guid.Parse(doc["dbid"].InnerText);
      dbName = doc == null ? null : "ais" + dbid.ToString("N");
      return doc != null;
    }

    /// <summary>Subscribes an AIS: a new dbid, its database created on the local PostgreSQL, the record kept.</summary>
    public void AisSubscribe(out XmlElement doc, string aisType, string aisUrl, string description)
    {
      lock (Subscriptions.Lock)
      {
        var file = Subscriptions.Load(_config.SubscriptionsFile);
        doc = ByUrl(file, aisType, aisUrl);
        if (doc != null)
        {
          return;
        }
        Guid dbid = Guid.NewGuid();
        EnsureDatabase(dbid);

        doc = file.CreateElement("aisDb");
        foreach (var (name, value) in new[] { ("aisType", aisType), ("aisUrl", aisUrl), ("dbid", dbid.ToString()), ("description", description ?? string.Empty) })
        {
          doc.AppendChild(file.CreateElement(name)).InnerText = value;
        }
        doc.AppendChild(file.CreateElement("schemas"));
        file.DocumentElement.AppendChild(doc);
        Subscriptions.Save(file, _config.SubscriptionsFile);
      }
    }

    /// <summary>Initialises a module in the AIS database: runs the module's schema file unless the database holds its schema.</summary>
    public XmlElement AisInitModule(Guid dbid, string module, int version)
    {
      lock (Subscriptions.Lock)
      {
        var file = Subscriptions.Load(_config.SubscriptionsFile);
        var doc = Find(file, e => Guid.Parse(e["dbid"].InnerText) == dbid)
          ?? throw new InvalidOperationException($"The database {dbid} is not subscribed on this machine.");

        string dbName = EnsureDatabase(dbid);
        using (var cn = new NpgsqlConnection(_config.AdminConnectionString(dbName)))
        {
          cn.Open();
          using (var t = cn.BeginTransaction())
          {
            bool exists;
            using (var cmd = new NpgsqlCommand("SELECT COUNT(*) FROM pg_namespace WHERE nspname=@module", cn, t))
            {
              cmd.Parameters.AddWithValue("@module", module);
              exists = (long)cmd.ExecuteScalar() > 0;
            }
            if (!exists)
            {
              using (var cmd = new NpgsqlCommand(File.ReadAllText(SchemaFile(module)), cn, t))
              {
                cmd.ExecuteNonQuery();
              }
            }
            t.Commit();
          }
        }

        var schema = doc["schemas"].ChildNodes.Cast<XmlElement>().FirstOrDefault(e => e.GetAttribute("name") == module)
          ?? (XmlElement)doc["schemas"].AppendChild(file.CreateElement("schema"));
        schema.SetAttribute("name", module);
        schema.SetAttribute("version", version.ToString());
        Subscriptions.Save(file, _config.SubscriptionsFile);
        return doc;
      }
    }

    private static string SchemaFile(string module)
    {
      string name = module + ".schema.sql";
      foreach (var dir in new[] { AppDomain.CurrentDomain.BaseDirectory, Path.GetDirectoryName(typeof(ValvivexServerClient).Assembly.Location) })
      {
        if (File.Exists(Path.Combine(dir, name)))
        {
          return Path.Combine(dir, name);
        }
      }
      throw new FileNotFoundException($"The schema file of the module '{module}' was not found.", name);
    }

    /// <summary>Creates the database ais&lt;dbid:N&gt; unless it exists.</summary>
    private string EnsureDatabase(Guid dbid)
    {
      string dbName = "ais" + dbid.ToString("N");
      using (var cn = new NpgsqlConnection(_config.AdminConnectionString("postgres")))
      {
        cn.Open();
        using (var cmd = new NpgsqlCommand("SELECT COUNT(*) FROM pg_database WHERE datname=@name", cn))
        {
          cmd.Parameters.AddWithValue("@name", dbName);
          if ((long)cmd.ExecuteScalar() > 0)
          {
            return dbName;
          }
        }
        using (var cmd = new NpgsqlCommand($"CREATE DATABASE \"{dbName}\"", cn))
        {
          cmd.ExecuteNonQuery();
        }
      }
      return dbName;
    }
  }
}

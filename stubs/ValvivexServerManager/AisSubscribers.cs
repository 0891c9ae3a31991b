// Stand-in for the maker's valvivex.servercore subscriber list: reads the AIS subscriptions this machine keeps
// (the file written by valvivex.servermanager.ValvivexServerClient).
using System;
using System.Collections.Generic;
using System.Xml;

namespace valvivex.servercore
{
  /// <summary>One subscribed AIS and its database.</summary>
  public class DatabaseAisInfo
  {
    internal DatabaseAisInfo(XmlElement aisDb)
    {
      var doc = new XmlDocument();
      doc.AppendChild(doc.ImportNode(aisDb, true));
      this.Doc = doc;
    }

    /// <summary>The subscription record, a document with the root element aisDb.</summary>
    public XmlNode Doc { get; private set; }

    /// <summary>The record's application part (the modules initialised in the database, /aisDb/schemas/schema).</summary>
    public XmlNode ApplicationInfo => ((XmlDocument)this.Doc).DocumentElement;

    public string AisType => this.Doc.SelectSingleNode("aisDb/aisType")?.InnerText;

    /// <summary>The AIS URL; throws UriFormatException when the subscribed text is not an absolute URI.</summary>
    public Uri AisUrl => new Uri(this.Doc.SelectSingleNode("aisDb/aisUrl")?.InnerText ?? string.Empty);

    public Guid Dbid => Guid.Parse(this.Doc.SelectSingleNode("aisDb/dbid").InnerText);

    public string DbName => "ais" + this.Dbid.ToString("N");
  }

  public static class AisSubscribers
  {
    public static IEnumerable<DatabaseAisInfo> GetAisList(valvivex.lib.IValvivexServerConfig2 config)
    {
      var list = new List<DatabaseAisInfo>();
      foreach (XmlElement aisDb in valvivex.servermanager.Subscriptions.Load(config.SubscriptionsFile).SelectNodes("/subscriptions/aisDb"))
      {
        list.Add(new DatabaseAisInfo(aisDb));
      }
      return list;
    }
  }
}

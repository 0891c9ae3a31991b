// Stand-in for the maker's valvivex.lib (service container and server configuration interface):
// only the members the persistors call.
using System;

namespace valvivex.lib
{
  /// <summary>The server manager configuration: where the subscriptions of this machine are kept.</summary>
  public interface IValvivexServerConfig2
  {
    string SubscriptionsFile { get; }
  }

  public class ValvivexContainer
  {
    public T Resolve<T>()
    {
      if (typeof(T) == typeof(IValvivexServerConfig2))
      {
        return (T)(object)new cgmserverlib.ValvivexServerConfig();
      }
      throw new InvalidOperationException($"No registration for {typeof(T).FullName}.");
    }
  }
}

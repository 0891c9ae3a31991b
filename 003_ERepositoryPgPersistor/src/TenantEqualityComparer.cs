using System;
using System.Collections.Generic;

namespace ERepositoryPgPersistor
{
  /// <summary>
  /// Compares tenants by AIS type and AIS URL, ignoring case; the key of the per-tenant connection cache.
  /// </summary>
  internal class TenantEqualityComparer : IEqualityComparer<ERepositoryServer.Tenant>
  {
    public bool Equals(ERepositoryServer.Tenant x, ERepositoryServer.Tenant y)
    {
      if (ReferenceEquals(x, y))
      {
        return true;
      }
      if (x == null || y == null)
      {
        return false;
      }
      return StringComparer.OrdinalIgnoreCase.Equals(x.AisType, y.AisType) && StringComparer.OrdinalIgnoreCase.Equals(x.AisUrl, y.AisUrl);
    }

    public int GetHashCode(ERepositoryServer.Tenant obj)
    {
      return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.AisType) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(obj.AisUrl);
    }
  }
}

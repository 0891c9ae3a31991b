/*
 * Holds an AIS type and URL pair, both required to be non-blank and read-only after construction,
 * plus a settable Tag where callers can attach any object.
 */
using System;
using System.Diagnostics;

namespace ERepositoryServer
{
    [DebuggerDisplay("AisType={AisType}; AisUrl={AisUrl}")]
    public class Tenant
    {
        public Tenant(string aisType, string aisUrl)
        {
            if (string.IsNullOrWhiteSpace(aisType))
                throw new ArgumentNullException("aisType");

            if (string.IsNullOrWhiteSpace(aisUrl))
                throw new ArgumentNullException("aisUrl");

            this.AisType = aisType;
            this.AisUrl = aisUrl;
        }
        public string AisType { get; private set; }
        public string AisUrl { get; private set; }
        public object Tag { get; set; }
    }
}

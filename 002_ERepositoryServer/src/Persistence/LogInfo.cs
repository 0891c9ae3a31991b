/*
 * Identifies the client machine and authenticated user behind an operation. The parameterless
 * constructor leaves both null; the other constructor requires both to be non-blank. The setters
 * are private, so the values cannot change after construction.
 */
namespace ERepositoryServer.Persistence {
    using System;
    using System.Web;
    using System.Xml.Serialization;
    using System.ServiceModel;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;

    [DebuggerDisplay("Machine={ClientMachineName}; User={AuthUserName}")]
    public class LogInfo {
        public LogInfo() {
        }

        public LogInfo(string clientMachineName, string authUserName) {
            // A blank or whitespace-only name also throws ArgumentNullException, not only null.
            if(string.IsNullOrWhiteSpace(clientMachineName)) {
                throw new ArgumentNullException("clientMachineName");
            }
            if(string.IsNullOrWhiteSpace(authUserName)) {
                throw new ArgumentNullException("authUserName");
            }
            ClientMachineName = clientMachineName;
            AuthUserName = authUserName;
        }

        public string ClientMachineName {
            get;
            private set;
        }

        public string AuthUserName {
            get;
            private set;
        }

    }
}

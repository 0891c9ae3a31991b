/*
 * Mutable record of one logged operation. It holds when it happened, the client machine and user,
 * the operation type, the repository, file, patient and visit identifiers, and free-text
 * Parameters and Tag. Nothing is validated here, so any property may be null.
 */
namespace ERepositoryServer.Persistence {
    using System;
    using System.Web;
    using System.Xml.Serialization;
    using System.ServiceModel;
    using System.Diagnostics.CodeAnalysis;

    public class LogRecord {
        public DateTime Time {
            get;
            set;
        }

        public string ClientMachineName {
            get;
            set;
        }

        public string AuthUserName {
            get;
            set;
        }

        public OperationType Operation {
            get;
            set;
        }

        public string Repository {
            get;
            set;
        }

        public string FileID {
            get;
            set;
        }

        public string PatientID {
            get;
            set;
        }

        public string VisitID {
            get;
            set;
        }

        public string Parameters {
            get;
            set;
        }

        public string Tag {
            get;
            set;
        }
    }
}

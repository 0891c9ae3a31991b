/*
 * Holds criteria for looking up log entries, with the same fields as LogRecord except that
 * Parameters and Tag are absent and the single Time is replaced by a nullable TimeFrom and TimeTo
 * range. The internal constructor copies a LogFilterDto field by field. Only Operations is
 * converted: each element is cast to OperationType, and a null array is left null.
 */
namespace ERepositoryServer.Persistence {
    using System;
    using System.Web;
    using System.Xml.Serialization;
    using System.ServiceModel;
    using System.Diagnostics.CodeAnalysis;


    public class LogFilter {
        public LogFilter() {
        }

        internal LogFilter(LogFilterDto filter) {
            TimeFrom = filter.TimeFrom;
            TimeTo = filter.TimeTo;
            ClientMachineName = filter.ClientMachineName;
            AuthUserName = filter.AuthUserName;
            if(filter.Operations != null) {
                // The cast converts each element without checking that it matches a defined
                // OperationType member.
                Operations = Array.ConvertAll(filter.Operations, OP => (OperationType)OP);
            }
            Repository = filter.Repository;
            FileID = filter.FileID;
            PatientID = filter.PatientID;
            VisitID = filter.VisitID;
        }

        public DateTime? TimeFrom {
            get;
            set;
        }

        public DateTime? TimeTo {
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

        public OperationType[] Operations {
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

    }
}

/*
 * Reply to a failure report, carrying a message, the feedbackId and the logSize, read under the
 * given DataMember key names.
 */
using System.Runtime.Serialization;

namespace Alvotra.FirmwareManager.Core.Reporting
{
    [DataContract]
    public class ReportFailureResponse
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "feedbackId")]
        public string FeedbackId { get; set; }

        [DataMember(Name = "logSize")]
        public long LogSize { get; set; }

    }
}

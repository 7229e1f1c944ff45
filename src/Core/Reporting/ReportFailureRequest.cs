/*
 * Data contract for a failure report. The DataMember names fix the serialized keys, so renaming a
 * property leaves the wire format unchanged, but changing a Name changes it.
 */
using System.Runtime.Serialization;

namespace Alvotra.FirmwareManager.Core.Reporting
{
    [DataContract]
    public class ReportFailureRequest
    {
        [DataMember(Name = "isFailure")]
        public bool IsFailure { get; set; }

        [DataMember(Name = "product")]
        public string Product { get; set; }

        [DataMember(Name = "email")]
        public string Email { get; set; }

        [DataMember(Name = "fullName")]
        public string FullName { get; set; }

        [DataMember(Name = "note")]
        public string Note { get; set; }

        [DataMember(Name = "logRaw")]
        public byte[] LogRaw { get; set; }

    }
}

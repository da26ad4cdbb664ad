using System.Linq;
using System.Runtime.Serialization;

namespace DotNetAgent.BasicTypes
{
    /// <summary>
    /// Method return value from service call,
    /// Note: SuccessCode and ErrorCode defined in ServiceErrorCodes
    /// </summary>
    [DataContract]
    public class ServiceResult : IServiceResult
    {
        /// <summary>
        /// Describes the the service call result
        /// </summary>
        [DataMember]
        public string ResultData { get; set; }

        /// <summary>
        /// Serialized as a data member, so renaming it changes the contract seen by service
        /// callers.
        /// </summary>
        [DataMember]
        public string InstanceId { get; set; }
    }
}

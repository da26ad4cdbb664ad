using HealthMonitor.Constants;
using HealthMonitor.Interfaces;
using HealthMonitor.TestAttributes;
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace HealthMonitor.TestOutputModel
{

    #region Ping test output

    /// <summary>
    /// A test output to encapsulate ping test related 
    /// outputs.
    /// </summary>
    [Type(TestCaseConstants.PING)]
    public class PingTestOutput : BaseTestCaseOutput<bool>
    {
        /// <summary>
        /// Parametrized constructor.
        /// </summary>
        /// <param name="result">The result of the test.</param>
        /// <param name="exception">The error, if any.</param>
        /// <param name="data">The ping reply.</param>
        public PingTestOutput(bool result, 
            IException exception = null,
            object data= null) : base(result, exception, data)
        {
            // Any data that is not a PingReply, including null, is treated as no reply.
            this.Initialize(data as PingReply);
        }

        /// <summary>
        /// Parametrized constructor.
        /// </summary>
        /// <param name="name">The name of the output.</param>
        /// <param name="result">The result of the test.</param>
        /// <param name="exception">The error, if any.</param>
        /// <param name="data">The ping reply.</param>
        public PingTestOutput(string name, 
            bool result, 
            IException exception = null,
            object data= null) 
            : base(name, result, exception, data)
        {
            this.Initialize(data as PingReply);
        }
        
        /// <summary>
        /// The address that was pinged.
        /// </summary>
        public string Address { get; private set; }

        /// <summary>
        /// The number of hops remaining in the ping reply.
        /// </summary>
        public int TTL { get; private set; }
        
        /// <summary>
        /// Pings the round trip time taken.
        /// </summary>
        public long RoundTripTime { get; private set; }

        #region Private methods

        /// <summary>
        /// Initializes the output from the ping reply.
        /// </summary>
        /// 
        /// <param name="data">The ping reply.</param>
        private void Initialize(PingReply data)
        {
            if (data != null)
            {
                // Only a successful reply fills Address, TTL and RoundTripTime. A timeout or other
                // status leaves them at null and 0, and Status keeps what the base set.
                if (data.Status == IPStatus.Success)
                {
                    this.Address = data.Address.ToString();
                    this.TTL = data.Options.Ttl;
                    this.RoundTripTime = data.RoundtripTime;
                }
            }
            else
            {
                // With no reply, Status is cleared after the base constructor ran, whatever result
                // was passed. XmlParser then writes Status="NA" and counts the output as not run.
                this.Status = null;
            }
        }
        #endregion
    }

    #endregion
}

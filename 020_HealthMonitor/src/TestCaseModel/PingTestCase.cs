/*
 * Runs an ICMP ping to input.Host and wraps the outcome in a PingTestOutput. Run takes the
 * PingTestBehaviour set on the case, or builds a fallback one, maps its Fragment, TTL and TimeOut
 * onto the ping options and the Send call, and passes only when the reply status is Success. The
 * reply itself is kept as the result even when it fails. Any exception becomes an ExceptionModel
 * with a failed status.
 */
using System;
using System.Net.NetworkInformation;
using HealthMonitor.TestAttributes;
using HealthMonitor.TestBehaviourModel;
using HealthMonitor.TestInputModel;
using HealthMonitor.TestOutputModel;

namespace HealthMonitor.TestCaseModel
{
    [Type("Ping")]
    public class PingTestCase : BaseTestCase<PingTestInput, PingTestOutput>
    {
        public PingTestCase(string name = null) : base(name) { }

        public override PingTestOutput Run(PingTestInput input)
        {
            bool status = false;
            Exceptions.ExceptionModel ex = null;
            object result = null;

            try
            {
                PingTestBehaviour behaviour = GetTestBehaviour<PingTestBehaviour>();
                if (behaviour == null)
                {
                    // With no behaviour set, a named fallback is used so the ping can still run.
                    behaviour = new PingTestBehaviour("defaultPing",
                                                      120,
                                                      128,
                                                      false);
                }

                Ping pingSender = new Ping ();
                PingOptions options = new PingOptions ();

                // DontFragment is the inverse of the behaviour's Fragment flag.
                options.DontFragment = !behaviour.Fragment;
                options.Ttl = behaviour.TTL;

                PingReply reply = pingSender.Send (input.Host, behaviour.TimeOut, input.Data, options);

                status = reply.Status == IPStatus.Success;
                result = reply;
            }
            catch (Exception e)
            {
                ex = new Exceptions.ExceptionModel (e);
                status = false;
            }

            return new PingTestOutput(status, ex, result);
        }

    }
}

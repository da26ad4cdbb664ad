/*
 * Ping input registered as "Ping" that holds a host (default "localhost") and the payload as ASCII
 * bytes.
 */
using System;
using System.Text;

using HealthMonitor.Interfaces;
using HealthMonitor.TestAttributes;

namespace HealthMonitor.TestInputModel
{
    [Type("Ping")]
    public class PingTestInput : ITestCaseInput
    {
        public string Name { get; set; }

        public PingTestInput(string name, string host = "localhost", string data = null)
        {
            Name = name;
            Host = host;
            // Only null falls back to the filler text. An empty string gives an empty payload, and
            // non-ASCII characters become '?'.
            Data = Encoding.ASCII.GetBytes(data ?? "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa");
        }

        public string Host { get; private set; }
        public byte[] Data { get; private set; }
    }
}

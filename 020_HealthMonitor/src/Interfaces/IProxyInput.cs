/*
 * Named input for a proxy test: host, port, credentials and a test URI; unlike the other inputs,
 * every property is settable.
 */
namespace HealthMonitor.Interfaces {
    public interface IProxyInput : ITestCaseInput,
                                   INamedModel {
        string ProxyHost { get; set; }
        int Port { get; set; }
        string UserName { get; set; }
        string Password { get; set; }
        string TestUri { get; set; }
    }
}

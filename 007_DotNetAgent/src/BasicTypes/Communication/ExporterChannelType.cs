/*
 * Transport kinds for exporter links; Tcp is zero and so is the default.
 */
namespace DotNetAgent.BasicTypes.Communication
{
    public enum ExporterChannelType
    {
        Tcp = 0,

        NamedPipe = 1,

        Grpc = 2
    }
}

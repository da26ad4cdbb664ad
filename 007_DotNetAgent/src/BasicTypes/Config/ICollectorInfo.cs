/*
 * Full collector connection description. It combines server endpoint and proxy settings from
 * IApmConfig, the three key forms from IEvsavoConfig, and exporter host, ports, pipe names and
 * channel type. It extends ICloneable, so a separate copy can be taken.
 */
namespace DotNetAgent.BasicTypes.Config
{
    using DotNetAgent.BasicTypes.Communication;
    using System;

    public interface ICollectorInfo : IApmConfig, IEvsavoConfig, ICloneable
    {
        bool IsHTTPS { get; }

        string Protocol { get; }

        string ObfuscatedLicenseKey { get; }

        string ExporterHost { get; }

        int ExporterStatusPort { get; }

        int ExporterDataPort { get; }

        int ExporterFilePort { get; }

        string ExporterStatusPipeName { get; }

        string ExporterDataPipeName { get; }

        ExporterChannelType ExporterChannelType { get; }
    }
}

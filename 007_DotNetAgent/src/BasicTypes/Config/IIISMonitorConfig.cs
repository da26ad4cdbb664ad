/*
 * IIS monitor settings: an int tracking interval plus two string-keyed maps with object values,
 * one custom and one general.
 */
namespace DotNetAgent.BasicTypes.Config
{
    using System.Collections.Generic;

    public interface IIISMonitorConfig : IConfig
    {

        int TrackingInterval { get; }

        Dictionary<string, object> CustomConfigMap { get; }

        Dictionary<string, object> ConfigurationMap { get; }
    }
}

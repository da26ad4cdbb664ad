/*
 * Collects application parameters by type and key into a map of IAppParamData and exposes the
 * config manager. TrackAppParameter and Clear take no arguments.
 */
namespace DotNetAgent.BasicTypes
{
    using DotNetAgent.BasicTypes.Config;
    using DotNetAgent.BasicTypes.Trackers;
    using System.Collections.Generic;

    public interface IApplicationDataManager
    {
        IDictionary<string, IAppParamData> AppParams { get; }

        IConfigurationManager ConfigManager { get; }

        void AddAppParam(string paramType, string key, object value);

        void TrackAppParameter();

        void Clear();
    }
}

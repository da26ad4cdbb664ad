namespace DotNetAgent.BasicTypes.Communication
{
    /// <summary>
    /// Values are explicit; DOTNET and the Azure type start at 80, separate from the first three.
    /// </summary>
    public enum ApplicationType
    {
        DOTNET_SERVICE = 0,

        DOTNET_DESKTOP = 1,

        DOTNET_CORE = 2,

        DOTNET = 80,

        DOTNET_AZURE_APP_SERVICE = 81,

        // The helper service's update requests to the exporter (application.type "DOTNET_CONFIG").
        DOTNET_CONFIG = 82
    }
}

namespace DotNetAgent.BasicTypes.Communication
{
    using DotNetAgent.BasicTypes.Config;
    using System;
    using System.Collections;

    /// <summary>
    /// Turns server replies into response codes and configuration tables. ConnectionResponse and
    /// SendResponse take an untyped reply and return an IResponseCode, and GetResponseCode builds
    /// one from a ResponseCodeType. The two Update methods take a string reply and return a
    /// Hashtable, and subscribers hear of config changes and updates through the three events.
    /// </summary>
    public interface IResponseManager
    {
        event EventHandler<ConfigUpdateEventArgs> ConfigUpdated;

        event EventHandler<UpdateEventArgs> UpdateAvailable;

        event EventHandler<UpdateEventArgs> UpdateCancelled;

        IResponseCode ConnectionResponse(object responseObj);

        IResponseCode SendResponse(object responseObj);

        IResponseCode GetResponseCode(ResponseCodeType resType);

        Hashtable UpdateConfiguration(string response);

        Hashtable UpdateTransactionSpecificConfiguration(string response);
    }
}

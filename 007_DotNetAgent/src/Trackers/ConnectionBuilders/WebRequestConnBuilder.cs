using WelreRel.DotNetAgent.Logging;
using System;
using DotNetAgent.BasicTypes.Trackers.Components;

namespace DotNetAgent.Trackers.ConnectionBuilders
{
    /// <summary>
    /// Builds connection details for WebRequest calls. The address is the signature's this object
    /// when it is a Uri (GetResponse), else its first argument, a Uri or a URL string
    /// (WebRequest.Create). It is read once, at construction.
    /// </summary>
    public class WebRequestConnBuilder : ConnectionInfoBuilder, IHttpConnectionInfoBuilder
    {
        private readonly Uri uri;

        public WebRequestConnBuilder(BasicTypes.IJointPointSignature signature)
            : base(signature)
        {
            IsExternal = true;
            uri = ExtractUri();
        }

        public override void BuildServer()
        {
            try
            {
                // A relative or missing address keeps the "UnknownHost" and port 80 defaults.
                if (uri != null && uri.IsAbsoluteUri)
                    SetConnectionInfo(uri.Host, uri.Port);
                else
                    SetConnectionInfo("UnknownHost", 80);           // No I18N
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at BuildServer in WebRequestConnBuilder : {0}", e.Message);
            }
        }

        public override void BuildUri()
        {
            SetExternalUrl(uri);
        }

        private Uri ExtractUri()
        {
            try
            {
                object target = Signature.ThisObject;
                if (target == null && Signature.MethodArgs != null && Signature.MethodArgs.Count > 0 && Signature.MethodArgs[0].IsAlive)
                    target = Signature.MethodArgs[0].Target;

                Uri address = target as Uri;
                if (address == null && target is string)
                    Uri.TryCreate((string)target, UriKind.RelativeOrAbsolute, out address);
                return address;
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex : {0}", e.ToString());
            }
            return null;
        }
    }
}

/*
 * Extends a tracker with an HTTP request, a response typed only as Object, request creation and
 * status-code setting.
 */
using System;

using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Http;

namespace DotNetAgent.BasicTypes.Trackers.http
{
    public interface IHttpTracker: ITracker
    {
        IHttpRequest HttpRequest { get;}

        Object HttpResponse { get;}

        void CreateHttpRequest();

        void SetResponseStatus(int statusCode);
    }
}

using System;

namespace DotNetAgent.BasicTypes.Util
{
    /// <summary>
    ///	ITimer - Interface Timer Class
    /// </summary>
    public interface ITimer : IDisposable
    {
        //Stops the Timer
        void Stop();

	    //Duration of Timer
        TimeSpan Duration { get;}

        //Timer is in running state or not
        Boolean IsRunning { get; }
    }
}

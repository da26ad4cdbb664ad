/*
 * Describes statistics kept for one keyed parameter: minimum, maximum, count, total and a string
 * type, with values added one double at a time.
 */
using System.Collections;

namespace DotNetAgent.BasicTypes.Trackers
{
    public interface IAppParamData
    {
        string Key{ get;}
        
        double MinValue{ get;}
        
        double MaxValue{ get;}
        
        long Count{ get;}
        
        double TotalValue{ get;}
        
        /// <summary>
        /// ArrayList is non-generic, so readers must cast each stored element.
        /// </summary>
        ArrayList ListValues{ get;}
        
        string ParamType {get;}
        
        void AddValue(double value);
    }
}

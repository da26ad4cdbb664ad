/*
 * Gathers the numeric samples for one keyed parameter. Each AddValue raises Count and TotalValue
 * and appends the value to a list. MinValue and MaxValue are tracked only when ParamType is "avg".
 */
using DotNetAgent.Util;
using System;
using System.Collections;
using System.Linq;

namespace DotNetAgent.Trackers.Data
{
    public class AppParamData : BasicTypes.Trackers.IAppParamData
    {
        public double MinValue { get; private set; }
        public double MaxValue { get; private set; }
        public long Count { get; private set; }
        public double TotalValue { get; private set; }
        public string Key { get; private set; }
        public string ParamType { get; private set; }

        /// <summary>
        /// Holds every added value as a boxed double, in call order, and ListValues returns this
        /// same instance.
        /// </summary>
        private ArrayList listValues = new ArrayList();
        public ArrayList ListValues
        {
            get
            {
                return listValues;
            }

        }

        public AppParamData(string paramType, string key)
        {
            this.Key = key;
            this.MinValue = this.MaxValue = this.TotalValue = 0;
            this.Count = 0;
            this.ParamType = paramType;
        }

        public void AddValue(double value)
        {
            // For any other type, MinValue and MaxValue stay 0. For example, with "avg", adding 5
            // and then 3 gives min 3, max 5, total 8 and count 2.
            if(this.ParamType == "avg")
            {
                // When Count is 0, the first value seeds both bounds, so the initial 0 never
                // counts as a sample.
                MinValue = (Count > 0 ? Math.Min(this.MinValue, value) : value);
                MaxValue = (Count > 0 ? Math.Max(this.MaxValue, value) : value);
            }
                        
            this.Count += 1;
            this.TotalValue += value;
            listValues.Add(value);
        }
    }
}

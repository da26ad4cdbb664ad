/*
 * Accumulates call counts for a tracked unit of work: a total, an SQL count, and per-name counts
 * of external components together with their running sum. AddCountInfo folds in the counts from
 * another instance, merging the per-name map by adding values key by key.
 */
using System;
using System.Collections.Generic;

using DotNetAgent.BasicTypes.Trackers;

using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Trackers
{
    public class ComponentCountInfo : IComponentCountInfo
    {
        public long TotalCount { get; private set; }
        public long SqlCount { get; private set; }
        public void IncrementTotalCount()
        {
            TotalCount++;
        }
        public void IncrementSqlCount()
        {
            SqlCount++;
        }
        public void AddCountInfo(IComponentCountInfo componentCountInfo)
        {
            // A null source is ignored; otherwise each counter is added to, not replaced.
            if (componentCountInfo == null) return;
            TotalCount += componentCountInfo.TotalCount;
            SqlCount += componentCountInfo.SqlCount;
            ExternalComponentCount += componentCountInfo.ExternalComponentCount;
            foreach (String compName in componentCountInfo.ExternalCompCountMap.Keys)
            {
                // Unknown names are seeded with zero before adding, so {redis:2} merged with
                // {redis:3, http:1} gives {redis:5, http:1}.
                if (!externalCompCountMap.Keys.Contains(compName))
                    externalCompCountMap.Add(compName, 0);
                externalCompCountMap[compName] += componentCountInfo.ExternalCompCountMap[compName];
            }
        }
		private IDictionary<string, int> externalCompCountMap = new Dictionary<string, int>();
		public IDictionary<string, int> ExternalCompCountMap
		{
			get { return externalCompCountMap; }
		}
		public long ExternalComponentCount { get; private set; }
        public void RecordExternalComponent(String componentName)
        {
            // The first time a name is seen, its entry is created at zero so the increment gives
            // one.
            if (!externalCompCountMap.Keys.Contains(componentName))
                externalCompCountMap.Add(componentName, 0);
            externalCompCountMap[componentName]++;
            ExternalComponentCount++;
        }
    }
}

/*
 * Holds a component name and whether the component is external. The private constructor means
 * instances come only from CreateComponentInfo, and neither value can be changed from outside
 * afterwards.
 */
using DotNetAgent.BasicTypes.Trackers;

namespace DotNetAgent.Trackers
{
    public class ComponentInfo : IComponentInfo
    {
        private ComponentInfo(string componentName, bool isExternal)
        {
            IsExternal = isExternal;
            ComponentName = componentName;
        }

        public static ComponentInfo CreateComponentInfo(string componentName, bool isExternal)
        {
            ComponentInfo compInfo = null;

            compInfo = new ComponentInfo(componentName, isExternal);
            return compInfo;
        }

        public string ComponentName { get; private set; }
        public bool IsExternal { get; private set; }
    }
}

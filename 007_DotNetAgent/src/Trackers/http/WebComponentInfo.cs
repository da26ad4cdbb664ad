/*
 * Wraps a component name that is set once in the private constructor. Objects can only be built
 * through the public static factory, which swaps a null or empty name for "OTHERS".
 */
namespace DotNetAgent.Trackers.http
{
    using DotNetAgent.BasicTypes.Trackers.http;
    public class WebComponentInfo : IWebComponentInfo
    {
        /// <summary>
        /// Component name for the component identified.
        /// </summary>
        public string ComponentName { get; private set; }

        private WebComponentInfo(string componentName)
        {
            this.ComponentName = componentName;
        }

        public static WebComponentInfo CreateComponentInfo(string componentName)
        {
            return CreateComponent(componentName);
        }

        private static WebComponentInfo CreateComponent(string componentName)
        {
            WebComponentInfo componentInfo = null;

            // For example, CreateComponentInfo(null) and CreateComponentInfo("") both give
            // ComponentName "OTHERS", while any other text is kept as passed.
            if (string.IsNullOrEmpty(componentName))
            {
                componentName = "OTHERS";
            }

            componentInfo = new WebComponentInfo(componentName);

            return componentInfo;
        }
    }
}

using System;

namespace DotNetAgent.Config
{
    /// <summary>
    /// Interface for application name resolution strategies.
    /// </summary>
    public interface IApplicationNameStrategy
    {
        /// <summary>
        /// Determines if this strategy can resolve an application name from the given context.
        /// </summary>
        /// <param name="context">The application context</param>
        /// <returns>True if this strategy can handle the context</returns>
        bool CanResolve(ApplicationContext context);

        /// <summary>
        /// Resolves the application name and determines its source.
        /// </summary>
        /// <param name="context">The application context</param>
        /// <returns>The resolved application identity</returns>
        ApplicationIdentity Resolve(ApplicationContext context);

        /// <summary>
        /// Gets the priority of this strategy.
        /// </summary>
        int Priority { get; }
    }
}

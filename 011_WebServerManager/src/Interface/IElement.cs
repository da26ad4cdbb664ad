using WebServerManager.Enumerations;

namespace WebServerManager.Interface
{
    /// <summary>
    /// pair of Key and Value
    /// </summary>
    interface IElement : IChange
    {
        /// <summary>
        /// Empty when the element has no key attribute.
        /// </summary>
        string Key { get; }

        object Value { get; }

        string Section { get; }

        void Clear();
    }
}

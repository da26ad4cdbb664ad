/*
 * Contract for one stored value of type T: read, replace or clear.
 */
namespace DotNetAgent.BasicTypes.Util.ThreadLocal
{
    public interface ILocalStorage<T>
    {
        T GetData();
        void SetData(T value);
        void Clear();
    }
}

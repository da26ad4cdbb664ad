/*
 * Input that pairs a name with a path; both stay writable after construction.
 */
using HealthMonitor.Interfaces;

namespace HealthMonitor.TestInputModel
{
    public class BaseAccessInput : IAccessInput
    {
        public BaseAccessInput(string name, string path)
        {
            Name = name;
            Path = path;
        }

        public string Path
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }
    }
}

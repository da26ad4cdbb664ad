/*
 * Keeps one shared instance per view-model type in a static list. GetInstance returns the entry
 * whose exact runtime type is T, or creates one with new T() and stores it. Exceptions are
 * swallowed and default(T) is returned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DotNetAgent.HealthMonitor.ViewModel
{
    public class ViewModelLocator
    {
        static List<INotifyPropertyChanged> viewModels = new List<INotifyPropertyChanged>();

        public static T GetInstance<T>() where T: INotifyPropertyChanged, new()
        {
            try
            {
                if (viewModels.Exists(p => p != null && p.GetType() == typeof(T)))
                    return (T)viewModels.Find(p => p != null && p.GetType() == typeof(T));
                T o = new T();
                viewModels.Add(o);
                return o;
            }
            catch (Exception)
            { }
            return default(T);
        }
    }
}

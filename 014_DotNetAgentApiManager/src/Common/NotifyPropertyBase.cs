/*
 * Base class that raises PropertyChanged for a named property so WPF bindings refresh. The handler
 * is copied to a local first, so an unsubscribe between the null check and the call cannot leave
 * it null.
 */
using System.ComponentModel;

namespace DotNetAgent.Api.Manager.Common
{
    public class NotifyPropertyBase : INotifyPropertyChanged

    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

/*
 * Picks a WPF DataTemplate for a notification view model by its NotifyType: Weaver maps to the
 * weaverTemplate resource and Message to messageTemplate. FindResource searches from the container
 * upward and throws if the key is missing.
 */
namespace DotNetAgent.Api.Manager.Util
{
    #region imports

    using DotNetAgent.Api.Manager.Enums;
    using DotNetAgent.Api.Manager.ViewModels;
    using System.Windows;
    using System.Windows.Controls;

    #endregion

    public class NotifyDataTemplateSelector : DataTemplateSelector
    {
        #region public methods

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var element = container as FrameworkElement;
            if (element != null && item != null && item is NotifyViewModel)
            {
                var type = (item as NotifyViewModel).NotifyType;
                switch (type)
                {
                    case NotifyType.Weaver:
                        return element.FindResource("weaverTemplate") as DataTemplate;

                    case NotifyType.Message:
                        return element.FindResource("messageTemplate") as DataTemplate;
                }
            }
            // Null is returned for containers that are not FrameworkElements, for items that are
            // not NotifyViewModel, and for any other NotifyType.
            return null;
        }

        #endregion
    }
}

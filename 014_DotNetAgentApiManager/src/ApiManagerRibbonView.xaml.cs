/*
 * Keeps the notification list and the recycle hint in step with the controller: each OnNotify
 * becomes a view model inserted at the top of lbNotify, and OnRecycleAppPoolToggled shows or hides
 * recycleNote.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using DotNetAgent.Api.Manager.ApiEventArgs;
using DotNetAgent.Api.Manager.Commands;
using DotNetAgent.Api.Manager.Controller;
using DotNetAgent.Api.Manager.Enums;
using DotNetAgent.Api.Manager.ViewModels;

namespace DotNetAgent.Api.Manager
{
    /// <summary>
    /// The main window: ribbon, assembly tree, selection, saved methods and the notifications the
    /// controller sends, newest first.
    /// </summary>
    public partial class ApiManagerRibbonView : Window
    {
        private readonly ObservableCollection<NotifyViewModel> notifications = new ObservableCollection<NotifyViewModel>();

        public ApiManagerRibbonView()
        {
            InitializeComponent();
            lbNotify.ItemsSource = notifications;
            ApiController.Instance.OnNotify += Notify;
            ApiController.Instance.OnRecycleAppPoolToggled += RecycleAppPoolToggled;
        }

        private void Notify(object sender, ApiNotifyEventArgs e)
        {
            // Goes through the Dispatcher so a notification raised off the UI thread still changes
            // the bound collection on it; Weaver notifications get a WeaverViewModel with the
            // output as text, all others a MessageViewModel with their log level.
            Dispatcher.BeginInvoke(new Action(() => notifications.Insert(0, e.NotifyType == NotifyType.Weaver
                ? (NotifyViewModel)new WeaverViewModel((string)FindResource("WeaverDone"), new WeaverCommand(), e.Message)
                : new MessageViewModel(e.Message, e.LogType))));
        }

        private void RecycleAppPoolToggled(object sender, ToggleEventArgs e)
        {
            // Collapsed rather than Hidden, so the hint takes no layout space while it is off.
            recycleNote.Visibility = e.IsVisible ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}

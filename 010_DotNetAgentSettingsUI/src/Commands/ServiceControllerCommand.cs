/*
 * Drives a named Windows service toward a target status, which is passed as the command parameter.
 * CanExecute returns true only when the service's current status differs from that target. Execute
 * pauses, continues, starts or stops the service to match, then waits up to one minute for the
 * target status. Each call opens and disposes its own ServiceController. Bound controls refresh
 * only when RaiseCanExecuteChanged is called.
 */
using System;
using System.ServiceProcess;
using System.Windows.Input;

namespace DotNetAgent.SettingsUI.Commands
{
    public class ServiceControllerCommand : ICommand
    {
        private string serviceName;
        public ServiceControllerCommand(string serviceName)
        {
            this.serviceName = serviceName;
        }

        public bool CanExecute(object parameter)
        {
            try
            {
                if (parameter == null) return false;

                // The parameter must be a boxed ServiceControllerStatus; any other type throws,
                // and the catch turns that into false.
                ServiceControllerStatus status = (ServiceControllerStatus)parameter;
                using (ServiceController controller = new ServiceController(serviceName))
                {
                    return controller.Status != status;
                }
            }
            catch (Exception)
            {
                // This also covers an unknown service name, since reading Status then throws.
                return false;
            }
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            try
            {
                if (parameter == null) return;
                ServiceControllerStatus status = (ServiceControllerStatus)parameter;
                using (ServiceController controller = new ServiceController(serviceName))
                {
                    if (controller.Status != status)
                    {
                        // A pending state and its final state map to the same action, so
                        // StartPending and Running both start the service.
                        switch (status)
                        {
                            case ServiceControllerStatus.PausePending:
                            case ServiceControllerStatus.Paused:
                                if (!controller.CanPauseAndContinue) return;
                                controller.Pause();
                                break;
                            case ServiceControllerStatus.StartPending:
                            case ServiceControllerStatus.Running:
                            case ServiceControllerStatus.ContinuePending:
                                // A paused service has to be resumed with Continue, because Start
                                // applies to a stopped service.
                                if (controller.Status == ServiceControllerStatus.Paused) controller.Continue();
                                else controller.Start();
                                break;
                            case ServiceControllerStatus.StopPending:
                            case ServiceControllerStatus.Stopped:
                            // Any status not listed above falls back to stopping the service.
                            default:
                                controller.Stop();
                                break;
                        }
                        // This blocks the calling thread for up to one minute; a timeout throws
                        // and is silently swallowed below.
                        controller.WaitForStatus(status, new TimeSpan(0, 1, 0));
                    }
                }
            }
            catch (Exception)
            {
                // ignore
            }
        }

        public void RaiseCanExecuteChanged()
        {
            if (CanExecuteChanged != null)
                CanExecuteChanged(this, new EventArgs());
        }
    }
}

/*
 * Reads and changes the state of Windows services through ServiceController; each call opens and
 * disposes its own controller.
 */
using System;
using System.ServiceProcess;

namespace Melvitia.Setup.Common
{
    /// <summary>
    /// Apart from NotInstalled, the member names match the ServiceControllerStatus names, because
    /// GetServiceState converts by name.
    /// </summary>
    public enum ServiceStateEnum
    {
        NotInstalled,
        Stopped,
        StartPending,
        StopPending,
        Running,
        ContinuePending,
        PausePending,
        Paused
    }

    public enum ServiceControlEnum
    {
        Start,
        Stop
    }

    public static class ServiceHelper
    {
        private static readonly TimeSpan TIMEOUT = TimeSpan.FromMinutes(2);

        public static ServiceStateEnum GetServiceState(string serviceName)
        {
            using (ServiceController sc = new ServiceController(serviceName))
            {
                try
                {
                    // Status throws InvalidOperationException when no service of that name exists,
                    // and that case is reported as NotInstalled.
                    return (ServiceStateEnum)Enum.Parse(typeof(ServiceStateEnum), sc.Status.ToString());
                }
                catch (InvalidOperationException)
                {
                    return ServiceStateEnum.NotInstalled;
                }
            }
        }

        /// <summary>
        /// Starts or stops the service and waits for it; does nothing when it is already in that state.
        /// </summary>
        public static void StartStopService(string serviceName, string friendlyName, ServiceControlEnum control)
        {
            ServiceControllerStatus wanted = control == ServiceControlEnum.Start ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            try
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    // Only an exact match of the target state skips the call; a pending state
                    // still goes on to Start or Stop.
                    if (sc.Status == wanted)
                    {
                        return;
                    }
                    if (control == ServiceControlEnum.Start)
                    {
                        sc.Start();
                    }
                    else
                    {
                        sc.Stop();
                    }
                    // Waits up to two minutes; a timeout throws and is wrapped like any other
                    // failure.
                    sc.WaitForStatus(wanted, TIMEOUT);
                }
            }
            catch (Exception ex)
            {
                // The message uses the enum name, for example "Stop service 'Database' failed:
                // ...", and keeps the original exception as the inner one.
                throw new Exception(string.Format("{0} service '{1}' failed: {2}", control, friendlyName, ex.Message), ex);
            }
        }
    }
}

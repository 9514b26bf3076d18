// Stand-in for System.ServiceProcess.ServiceController: Mono's throws NotImplementedException, so this plain one
// controls the SharePoint timer service of the stand-in farm's servers (their state comes from the farm description).
// A machine or service that the farm does not know throws InvalidOperationException, as the real class does.
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending,
        StopPending,
        Running,
        ContinuePending,
        PausePending,
        Paused
    }

    public class ServiceController : IDisposable
    {
        private readonly string mName;
        private readonly string mMachineName;

        public ServiceController(string name, string machineName) { mName = name; mMachineName = machineName; }

        // Holds no handle: the state is the stand-in farm's.
        public void Dispose() { }

        /// <summary>
        /// Read afresh on every call in this stub, unlike .NET's ServiceController, which keeps the
        /// status it last read until Refresh is called.
        /// </summary>
        public ServiceControllerStatus Status { get { return Instance().mStatus; } }

        public void Stop()
        {
            var instance = Instance();
            if (instance.mStatus == ServiceControllerStatus.Stopped)
                throw new InvalidOperationException("Cannot stop " + mName + " service on computer '" + mMachineName + "'. The service has not been started.");
            instance.mStatus = ServiceControllerStatus.Stopped;
        }

        public void Start()
        {
            var instance = Instance();
            if (instance.mDisabled)
                throw new InvalidOperationException("Cannot start service " + mName + " on computer '" + mMachineName + "'. The service cannot be started because it is disabled.");
            if (instance.mStatus == ServiceControllerStatus.Running)
                throw new InvalidOperationException("Cannot start service " + mName + " on computer '" + mMachineName + "'. An instance of the service is already running.");
            instance.mStatus = ServiceControllerStatus.Running;
        }

        // The stand-in's services change state at once: the status is reached or never will be.
        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            if (Status != desiredStatus)
                throw new InvalidOperationException("The " + mName + " service on computer '" + mMachineName + "' did not reach the status " + desiredStatus + ".");
        }

        private SPTimerServiceInstance Instance()
        {
            var farm = SPFarm.Local;
            var instance = farm == null || farm.TimerService.Name != mName ? null
                : farm.TimerService.Instances.FirstOrDefault(it => string.Equals(it.Server.Name, mMachineName, StringComparison.OrdinalIgnoreCase));
            if (instance == null) throw new InvalidOperationException("Cannot open " + mName + " service on computer '" + mMachineName + "'.");
            return instance;
        }
    }
}

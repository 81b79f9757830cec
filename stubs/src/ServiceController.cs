// Stand-in for the Windows service manager's System.ServiceProcess.ServiceController, which throws
// under Mono: the members the installer calls, read from the service database key that
// ServiceManager writes. No service or driver runs on this host, so an installed one is Stopped.
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        private const string ServicesKeyPath = @"SYSTEM\CurrentControlSet\Services";
        private readonly string mServiceName;

        public ServiceController(string serviceName)
        {
            mServiceName = serviceName;
        }

        public string ServiceName
        {
            get { return mServiceName; }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKeyPath + @"\" + mServiceName))
                {
                    if (key == null)
                    {
                        throw new InvalidOperationException("Service " + mServiceName + " was not found on computer '.'.");
                    }
                }
                return ServiceControllerStatus.Stopped;
            }
        }

        /// <summary>
        /// The kernel and file system drivers (Type 1 or 2) in the service database.
        /// </summary>
        public static ServiceController[] GetDevices()
        {
            List<ServiceController> devices = new List<ServiceController>();
            using (RegistryKey services = Registry.LocalMachine.CreateSubKey(ServicesKeyPath))
            {
                foreach (string name in services.GetSubKeyNames())
                {
                    using (RegistryKey key = services.OpenSubKey(name))
                    {
                        int type = Convert.ToInt32(key.GetValue("Type", 0));
                        if (type == 1 || type == 2)
                        {
                            devices.Add(new ServiceController(name));
                        }
                    }
                }
            }
            return devices.ToArray();
        }

        public void Stop()
        {
            if (Status == ServiceControllerStatus.Stopped)
            {
                throw new InvalidOperationException("Cannot stop " + mServiceName + " service on computer '.'.");
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Nothing to release: this stand-in holds no service manager handle.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

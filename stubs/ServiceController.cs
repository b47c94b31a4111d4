// Stand-in for the Windows service control manager (System.ServiceProcess.ServiceController),
// which Mono does not implement. It holds only what CatBraronexElevatedRegUtil calls. As on
// Windows, a service's program is the ImagePath value under
// HKLM\SYSTEM\CurrentControlSet\Services\<service name>; here it runs under Mono's mono-service,
// whose lock file, named after the service, holds the service's pid while it runs.
// Compiled on non-Windows only.
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController : System.ComponentModel.Component
    {
        private const int SIGTERM = 15;

        private readonly string d_name;

        public ServiceController(string name)
        {
            d_name = name;
        }

        // mono-service's script splits its arguments on spaces, so the lock file's name has none.
        private string LockFile
        {
            get { return Path.Combine(Path.GetTempPath(), d_name.Replace(' ', '_') + ".lock"); }
        }

        public ServiceControllerStatus Status
        {
            get { return File.Exists(LockFile) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; }
        }

        public void Start()
        {
            string imagePath = (string)Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\" + d_name, "ImagePath", null);
            if (imagePath == null)
            {
                throw new InvalidOperationException("Cannot start service " + d_name + ": it is not installed.");
            }
            ProcessStartInfo info = new ProcessStartInfo("mono-service", "-l:" + LockFile + " \"" + imagePath + "\"");
            info.UseShellExecute = false;
            Process.Start(info).WaitForExit();
        }

        public void Stop()
        {
            kill(int.Parse(File.ReadAllText(LockFile).Trim()), SIGTERM);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now > end)
                {
                    throw new TimeoutException("Service " + d_name + " did not reach " + desiredStatus + ".");
                }
                Thread.Sleep(100);
            }
        }

        [DllImport("libc")]
        private static extern int kill(int pid, int signal);
    }
}

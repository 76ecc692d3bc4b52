// Stand-in for WiX DTF's Session: Windows Installer, which the real one calls into, is not on this machine.
using System.IO;

namespace Microsoft.Deployment.WindowsInstaller
{
    public class Session
    {
        private readonly TextWriter log;

        public Session(string customActionData, TextWriter log)
        {
            CustomActionData = new CustomActionData(customActionData);
            this.log = log;
        }

        public CustomActionData CustomActionData { get; }

        public void Log(string msg)
        {
            log.WriteLine(msg);
        }
    }
}

// Stand-in for WiX DTF's ActionResult: the result a custom action hands back to Windows Installer.
namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        Failure
    }
}

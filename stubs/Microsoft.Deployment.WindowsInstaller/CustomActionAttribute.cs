// Stand-in for WiX DTF's CustomActionAttribute: marks a method that Windows Installer may call by its entry name.
using System;

namespace Microsoft.Deployment.WindowsInstaller
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }
}

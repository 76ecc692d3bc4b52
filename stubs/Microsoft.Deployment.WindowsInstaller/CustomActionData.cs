// Stand-in for WiX DTF's CustomActionData: the text that a property set for a deferred custom action.
namespace Microsoft.Deployment.WindowsInstaller
{
    public class CustomActionData
    {
        private readonly string data;

        public CustomActionData(string data)
        {
            this.data = data;
        }

        public override string ToString()
        {
            return data;
        }
    }
}

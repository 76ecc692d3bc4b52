// Stand-in for Windows Installer's part in running a custom action: loads the assembly, calls the
// [CustomAction] method named by the entry with a Session that holds the CustomActionData.
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Linq;
using System.Reflection;

namespace CustomActionHost
{
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("Usage: CustomActionHost <assembly.dll> <EntryName> \"<CustomActionData>\"");
                return 1;
            }

            MethodInfo entry = Assembly.LoadFrom(args[0]).GetTypes()
                .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(method => method.Name == args[1] && method.IsDefined(typeof(CustomActionAttribute), false));
            if (entry == null)
            {
                Console.WriteLine($"No [CustomAction] method {args[1]} in {args[0]}");
                return 1;
            }

            ActionResult result;
            try
            {
                result = (ActionResult)entry.Invoke(null, new object[] { new Session(args[2], Console.Out) });
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine(ex.InnerException);
                result = ActionResult.Failure;
            }

            Console.WriteLine(result);
            // Any result other than Success exits with 1 here, whereas DTF reports Failure to
            // Windows Installer as 1603 (ERROR_INSTALL_FAILURE).
            return result == ActionResult.Success ? 0 : 1;
        }
    }
}

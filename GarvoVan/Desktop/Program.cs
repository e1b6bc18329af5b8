using System.Runtime.Versioning;
using System.Windows.Forms;
using GarvoVan.Desktop.Runtime;

namespace GarvoVan.Desktop;
[SupportedOSPlatform("windows")]
internal static class Program
{
    /// <summary>
    /// A handled command returns its exit code, a failed one 1 with its message on stderr. Otherwise
    /// one instance runs the main window; a second launch asks it to show itself and exits.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        try{if(DesktopCommands.Run(args) is int code)return code;}
        catch(Exception exception){Console.Error.WriteLine(exception.Message);return 1;}
        using var instance=new Mutex(true,DesktopEnvironment.MutexName,out bool first);
        if(!first){DesktopActivationWindow.RequestShow();return 0;}
        ApplicationConfiguration.Initialize();
        Application.Run(new MainWindow());
        return 0;
    }
}

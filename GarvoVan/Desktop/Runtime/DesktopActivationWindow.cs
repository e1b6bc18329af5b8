/*
 * Lets a second launch bring the running instance forward. The running process owns a hidden
 * message-only window with a fixed caption. RequestShow, called in another process, finds that
 * window by its caption and posts it a private message, and WndProc turns the message into a
 * ShowCurrentWindow call on the thread that created the window.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace GarvoVan.Desktop.Runtime;
[SupportedOSPlatform("windows")]
public sealed class DesktopActivationWindow:NativeWindow,IDisposable
{
    private const string Endpoint="GarvoVan.Native.ShowMainWindow",SetupMutex="Local\\GarvoVan.Native.Setup";
    private const int ShowRequest=0x8001;
    private static readonly IntPtr MessageOnlyParent=new(-3);
    public Action? ShowCurrentWindow{get;set;}
    public DesktopActivationWindow()=>CreateHandle(new(){Caption=Endpoint,Parent=MessageOnlyParent});
    public static bool RequestShow()
    {
        var target=FindEndpoint();
        if(target==0 && !SetupRunning())
            for(int attempt=0;attempt<80 && target==0;attempt++,target=FindEndpoint())Thread.Sleep(50);
        if(target==0 || GetWindowThreadProcessId(target,out uint processId)==0)return false;
        // Lets the target process take the foreground when it handles the message; the result of
        // this call is ignored.
        AllowSetForegroundWindow(processId);
        return PostMessageW(target,ShowRequest,0,0);
    }

    private static IntPtr FindEndpoint()=>FindWindowExW(MessageOnlyParent,0,null,Endpoint);
    private static bool SetupRunning()
    {
        if(!Mutex.TryOpenExisting(SetupMutex,out var setup))return false;
        setup.Dispose();return true;
    }
    protected override void WndProc(ref Message message)
    {
        if(message.Msg==ShowRequest){ShowCurrentWindow?.Invoke();return;}
        base.WndProc(ref message);
    }
    public void Dispose()=>DestroyHandle();
    [DllImport("user32.dll",EntryPoint="FindWindowExW",CharSet=CharSet.Unicode,ExactSpelling=true)]
    private static extern IntPtr FindWindowExW(IntPtr parent,IntPtr after,string? className,string title);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window,out uint processId);
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(uint processId);
    [DllImport("user32.dll",ExactSpelling=true)] private static extern bool PostMessageW(IntPtr window,uint message,IntPtr wParam,IntPtr lParam);
}

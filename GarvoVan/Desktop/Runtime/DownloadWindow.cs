using System.Runtime.Versioning;
using System.Windows.Forms;

namespace GarvoVan.Desktop.Runtime;
/// <summary>
/// Progress window of --download-model-progress: runs the install once shown and closes when it
/// ends. Cancel, or closing the window, cancels the install and closes once it has stopped.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class DownloadWindow:Form
{
    private readonly CancellationTokenSource cancellation=new();
    private bool running;
    /// <summary>0 once the model is installed, 1 after a failure or cancel.</summary>
    public int ExitCode{get;private set;}=1;
    public DownloadWindow(string name,ModelDownloadText text)
    {
        Text=string.Format(text.Installing,name);
        FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=MinimizeBox=false;StartPosition=FormStartPosition.CenterScreen;
        ClientSize=new(420,110);Padding=new(12);
        var status=new Label{Dock=DockStyle.Top,Height=30};
        var progress=new ProgressBar{Dock=DockStyle.Top,Height=22,Style=ProgressBarStyle.Marquee};
        var cancel=new Button{Text=text.Cancel,Dock=DockStyle.Bottom,Height=28};
        cancel.Click+=(_,_)=>Close();
        Controls.AddRange([cancel,progress,status]);
        // Runs on the UI thread, so the install's reports arrive here and set the controls directly.
        Shown+=async(_,_)=>
        {
            running=true;
            try
            {
                await Downloads.Install(name,text,(line,percent)=>
                {
                    status.Text=line;
                    progress.Style=percent is null?ProgressBarStyle.Marquee:ProgressBarStyle.Continuous;
                    if(percent is int value)progress.Value=Math.Clamp(value,0,100);
                },cancellation.Token);
                ExitCode=0;
            }
            // After a cancel, whatever the stopped install threw is expected and not shown.
            catch(Exception exception){if(!cancellation.IsCancellationRequested)MessageBox.Show(this,exception.Message,Text,MessageBoxButtons.OK,MessageBoxIcon.Error);}
            running=false;Close();
        };
        FormClosing+=(_,e)=>{if(running){cancellation.Cancel();e.Cancel=true;}};
    }
    protected override void Dispose(bool disposing)
    {
        if(disposing)cancellation.Dispose();
        base.Dispose(disposing);
    }
}

using System.Diagnostics;
using System.Runtime.Versioning;
using System.Windows.Forms;
using GarvoVan.Desktop.Runtime;

namespace GarvoVan.Desktop;
/// <summary>
/// Runs the local runtime while open and shows its state; offers the API page, the documents folder
/// and model pack import.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class MainWindow:Form
{
    private readonly LocalRuntime runtime=new();
    private readonly DesktopActivationWindow activation=new();
    private readonly Label state=new(){AutoSize=true,MaximumSize=new(460,0)},folder=new(){AutoSize=true,MaximumSize=new(460,0)};
    private readonly Button page;
    private bool stopped;
    public MainWindow()
    {
        Text="GarvoVan";AutoSize=true;AutoSizeMode=AutoSizeMode.GrowAndShrink;Padding=new(12);StartPosition=FormStartPosition.CenterScreen;
        // A second launch lands here, on this window's thread.
        activation.ShowCurrentWindow=()=>{Show();if(WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Normal;Activate();};
        page=Command("Открыть страницу API",(_,_)=>Process.Start(new ProcessStartInfo(DesktopEnvironment.Chat+"/swagger"){UseShellExecute=true})?.Dispose());
        var layout=new FlowLayoutPanel{FlowDirection=FlowDirection.TopDown,AutoSize=true,Dock=DockStyle.Fill};
        layout.Controls.AddRange([state,page,folder,Command("Выбрать папку документов…",ChooseFolder),Command("Импортировать пакет модели…",ImportModel)]);
        Controls.Add(layout);
        ShowFolder();
        Shown+=async(_,_)=>await Start();
    }
    private static Button Command(string caption,EventHandler click)
    {
        var button=new Button{Text=caption,AutoSize=true};button.Click+=click;return button;
    }
    private async Task Start()
    {
        state.Text="Запуск…";page.Enabled=false;
        string status;
        try{await runtime.StartAsync();status="Работает: "+DesktopEnvironment.Chat;}
        catch(Exception exception){status="Не удалось запустить: "+exception.Message;}
        // A close during the start disposes the runtime and may dispose the window before this point.
        if(IsDisposed)return;
        state.Text=status;page.Enabled=runtime.IsRunning;
    }
    private void ShowFolder()
    {
        try{folder.Text="Папка документов: "+runtime.DocumentFolder;}
        catch(Exception exception){folder.Text=exception.Message;}
    }
    /// <summary>A start that failed, e.g. on an unreadable folder setting, is tried again with the new folder.</summary>
    private async void ChooseFolder(object? sender,EventArgs e)
    {
        using var dialog=new FolderBrowserDialog{Description="Папка документов",UseDescriptionForTitle=true};
        if(dialog.ShowDialog(this)!=DialogResult.OK)return;
        try{runtime.SelectDocuments(dialog.SelectedPath);}
        catch(Exception exception){MessageBox.Show(this,exception.Message,Text,MessageBoxButtons.OK,MessageBoxIcon.Error);return;}
        ShowFolder();
        if(!runtime.IsRunning)await Start();
    }
    private async void ImportModel(object? sender,EventArgs e)
    {
        using var dialog=new OpenFileDialog{Title="Пакет модели",Filter="Пакет модели (*.zip)|*.zip"};
        if(dialog.ShowDialog(this)!=DialogResult.OK)return;
        string message;
        try{await runtime.ImportModelAsync(dialog.FileName);message="Модель импортирована.";}
        catch(Exception exception){message=exception.Message;}
        // A close during the import stops the runtime; the window is gone by then.
        if(!stopped)MessageBox.Show(this,message,Text);
    }
    /// <summary>
    /// The first close hides the window and disposes the runtime and the activation window, then
    /// closes for good.
    /// </summary>
    protected override async void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        if(stopped || e.Cancel)return;
        e.Cancel=true;stopped=true;activation.ShowCurrentWindow=null;Hide();
        await runtime.DisposeAsync();activation.Dispose();
        Close();
    }
}

/*
 * Starts and stops the local back end: an Ollama server child process first, then the in-process
 * web API pointed at it. One semaphore serialises start, model import and disposal, and a lifetime
 * token that disposal cancels aborts any of them still waiting for it. A start that fails at any
 * step tears down whatever was already launched before rethrowing, so a later start begins from
 * nothing.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using GarvoVan.Windows;
using GarvoVan.Infrastructure.Documents;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32.SafeHandles;

namespace GarvoVan.Desktop.Runtime;
public sealed class LocalRuntime:IAsyncDisposable
{
    private readonly DocumentFolderSettings documentSettings=new(DesktopEnvironment.Data);
    private WebApplication? api;
    private Process? ollama;
    private SafeFileHandle? job;
    private bool disposed;
    private readonly SemaphoreSlim lifecycle=new(1,1);
    private readonly CancellationTokenSource lifetime=new();
    public bool IsRunning{get;private set;}
    public string DocumentFolder=>documentSettings.Load();
    public async Task StartAsync(CancellationToken cancellationToken=default)
    {
        // Starting aborts if either the caller cancels or the runtime is disposed.
        using var cancellation=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,lifetime.Token);
        await lifecycle.WaitAsync(cancellation.Token);
        try
        {
        try
        {
            ObjectDisposedException.ThrowIf(disposed,this);
            if(IsRunning)return;
            // Both ports are probed before anything is launched, so a taken port fails fast with
            // IOException.
            RequireFreePort(5174);RequireFreePort(12435);
            string tools=Path.Combine(AppContext.BaseDirectory,"tools");
            var info=new ProcessStartInfo(Path.Combine(tools,"ollama","ollama.exe"),"serve"){UseShellExecute=false,CreateNoWindow=true};
            info.Environment["OLLAMA_HOST"]=DesktopEnvironment.Ollama;
            info.Environment["OLLAMA_MODELS"]=DesktopEnvironment.Models;info.Environment["OLLAMA_NO_CLOUD"]="1";
            // This is set on this process, not on the start info. That info's environment was
            // already copied from this process when it was first read above, so Ollama does not
            // get this value.
            Environment.SetEnvironmentVariable("TESSDATA_PREFIX",Path.Combine(tools,"tesseract","tessdata"));
            ollama=Process.Start(info)??throw new IOException("Не удалось запустить Ollama.");
            job=ProcessJob.Own(ollama);
            using var client=new HttpClient(new HttpClientHandler{UseProxy=false}){Timeout=TimeSpan.FromSeconds(2)};
            // Readiness gets 45 s in all, on top of caller and disposal cancellation.
            using var ready=CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);ready.CancelAfter(TimeSpan.FromSeconds(45));
            for(;;)
            {
                if(ollama.HasExited)throw new IOException("Ollama завершила работу при запуске.");
                try{using var response=await client.GetAsync(DesktopEnvironment.Ollama+"/api/tags",ready.Token);response.EnsureSuccessStatusCode();break;}
                catch(HttpRequestException){await Task.Delay(250,ready.Token);}
                catch(OperationCanceledException) when(!ready.IsCancellationRequested){}
            }
            api=BuildApi(tools);await api.StartAsync(cancellation.Token);IsRunning=true;
        }
        catch
        {
            await StopCore();
            throw;
        }
        }
        finally{lifecycle.Release();}
    }
    public string SelectDocuments(string folder)
    {
        ObjectDisposedException.ThrowIf(disposed,this);
        // Runs without the semaphore. The returned value is whatever Save yields, and that same
        // value is pushed to the library when the API is up.
        var selected=documentSettings.Save(folder);api?.Services.GetRequiredService<DocumentLibrary>().Select(selected);return selected;
    }
    public async Task ImportModelAsync(string archive)
    {
        await lifecycle.WaitAsync(lifetime.Token);
        try{ObjectDisposedException.ThrowIf(disposed,this);await Task.Run(()=>ModelPack.Import(archive,DesktopEnvironment.Models));}
        finally{lifecycle.Release();}
    }
    public async ValueTask DisposeAsync()
    {
        // Cancelling before waiting makes queued starts or imports give up instead of delaying
        // disposal; repeat calls return once disposed is set.
        lifetime.Cancel();
        await lifecycle.WaitAsync();
        try{if(disposed)return;disposed=true;await StopCore();}
        finally{lifecycle.Release();}
    }
    private async Task StopCore()
    {
        IsRunning=false;
        // The nested finally stops Ollama even when stopping or disposing the API throws.
        try{if(api is {} server)
        {
            api=null;
            using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try{await server.StopAsync(timeout.Token);}catch(OperationCanceledException){}finally{await server.DisposeAsync();}
        }}
        finally{
        job?.Dispose();job=null;
        if(ollama is {} process)
        {
            ollama=null;
            try
            {
                if(!process.HasExited)
                {
                    // Kills the whole process tree; the exception is ignored only if the process
                    // exited in between.
                    try{process.Kill(true);}catch(InvalidOperationException) when(process.HasExited){}
                    await process.WaitForExitAsync();
                }
            }
            finally{process.Dispose();}
        }}
    }
    /// <summary>
    /// InstalledModels is passed as a delegate, so the model list is read when the API calls it,
    /// not here.
    /// </summary>
    private WebApplication BuildApi(string tools)=>GarvoVan.Api.Program.Build(new()
    {
        ContentRootPath=AppContext.BaseDirectory,ApplicationName=typeof(GarvoVan.Api.Program).Assembly.GetName().Name,EnvironmentName=Environments.Production
    },new Dictionary<string,string?>
    {
        ["urls"]=DesktopEnvironment.Chat,["AllowedHosts"]="127.0.0.1;localhost",["Server:Enabled"]="false",["Documents:Path"]=DocumentFolder,
        ["Documents:Ocr:PdfToPpmPath"]=Path.Combine(tools,"poppler","Library","bin","pdftoppm.exe"),
        ["Documents:Ocr:TesseractPath"]=Path.Combine(tools,"tesseract","tesseract.exe"),
        ["ChatStorage:DatabasePath"]=Path.Combine(DesktopEnvironment.Data,"data","chats.db"),
        ["OllamaLocalAPI:BaseAPI"]=DesktopEnvironment.Ollama
    },DesktopEnvironment.InstalledModels,null);
    private static void RequireFreePort(int port)
    {
        using var listener=new TcpListener(IPAddress.Loopback,port);
        try{listener.Start();}catch(SocketException)
        {
            throw new IOException($"Порт {port} занят. Закройте другой экземпляр приложения или остановите прежнюю поставку.");
        }
    }
}

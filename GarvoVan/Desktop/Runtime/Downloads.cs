using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows.Forms;
using GarvoVan.Domain.LLMChat.Ollama;

namespace GarvoVan.Desktop.Runtime;
/// <summary>
/// Installer step that puts a chat model and the semantic search model in place through a local
/// runtime of its own.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class Downloads
{
    /// <summary>Returns 0 once the model is installed, 1 on failure or cancel.</summary>
    internal static int Run(string name,bool showProgress)
    {
        var text=ModelDownloadText.ForInstaller();
        if(showProgress)
        {
            ApplicationConfiguration.Initialize();
            using var window=new DownloadWindow(name,text);
            Application.Run(window);
            return window.ExitCode;
        }
        // Progress lines repeat while the megabyte count stays the same, so only changes are written.
        string? last=null;
        try{Install(name,text,(line,_)=>{if(line!=last)Console.WriteLine(last=line);},CancellationToken.None).GetAwaiter().GetResult();return 0;}
        catch(Exception exception){Console.Error.WriteLine(exception.Message);return 1;}
    }
    /// <summary>
    /// Shared by both modes. Reports each step with a percentage where Ollama gives one, and throws
    /// on failure. An already installed model returns at once, without starting anything.
    /// </summary>
    internal static async Task Install(string name,ModelDownloadText text,Action<string,int?> report,CancellationToken cancellation)
    {
        report(text.Checking,null);
        if(DesktopEnvironment.InstalledModels().Any(model=>model.GetApiName()==name))return;
        await using var runtime=new LocalRuntime();
        await runtime.StartAsync(cancellation);
        // No time-out: a large model takes as long as the connection needs; cancel ends it.
        using var client=new HttpClient(new HttpClientHandler{UseProxy=false}){Timeout=Timeout.InfiniteTimeSpan};
        using(var request=new HttpRequestMessage(HttpMethod.Post,DesktopEnvironment.Ollama+"/api/pull"){Content=JsonContent.Create(new{model=name})})
        using(var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellation))
        using(var reader=new StreamReader(await response.Content.ReadAsStreamAsync(cancellation)))
        {
            // Ollama streams one JSON status per line and ends with "success"; an error comes as
            // {"error":...}, with any status code.
            for(string? line;;)
            {
                if((line=await reader.ReadLineAsync(cancellation)) is null)throw new IOException("Ollama прервала загрузку модели.");
                if(line.Length==0)continue;
                using var status=JsonDocument.Parse(line);var root=status.RootElement;
                if(root.TryGetProperty("error",out var error))throw new IOException(error.GetString());
                var step=root.GetProperty("status").GetString();
                if(step=="success")break;
                if(root.TryGetProperty("total",out var total) && total.GetInt64()>0)
                {
                    long done=root.TryGetProperty("completed",out var completed)?completed.GetInt64():0;
                    report(text.FormatBytes(done,total.GetInt64()),(int)(done*100/total.GetInt64()));
                }
                else report(step?.StartsWith("verifying")==true?text.VerifyHash:text.Preparing,null);
            }
        }
        report(text.SearchProgress,null);
        using(var response=await client.PostAsync(DesktopEnvironment.Chat+"/api/documents/semantic-model",null,cancellation))response.EnsureSuccessStatusCode();
    }
}

using System.Net.Http;
using System.Net.Sockets;
using GarvoVan.Windows;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using GarvoVan.Domain.LLMChat.Ollama;
using GarvoVan.Infrastructure.Documents;

namespace GarvoVan.Desktop.Runtime;
public static class DesktopEnvironment
{
    /// <summary>
    /// These ports must stay in step with the ports LocalRuntime checks before it starts.
    /// </summary>
    public const string Chat="http://127.0.0.1:5174";
    public const string Ollama="http://127.0.0.1:12435";
    public const string MutexName=@"Local\GarvoVan.Native.Windows";
    /// <summary>
    /// GARVOVAN_DATA_DIR overrides the default. The path is resolved once, at type initialisation.
    /// </summary>
    public static readonly string Data=Path.GetFullPath(Environment.GetEnvironmentVariable("GARVOVAN_DATA_DIR")??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GarvoVan"));
    public static string Models =>Path.Combine(Data,"models");
    /// <summary>
    /// A model counts as installed when its manifest file exists. A name without a tag uses
    /// "latest", so "x:7b" maps to library/x/7b and "x" maps to library/x/latest.
    /// </summary>
    public static OllamaModelType[] InstalledModels()=>Enum.GetValues<OllamaModelType>().Where(type=>
    {var name=type.GetApiName().Split(':');return File.Exists(Path.Combine(Models,"manifests","registry.ollama.ai","library",name[0],name.Length==2?name[1]:"latest"));}).ToArray();
}

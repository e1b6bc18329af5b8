/*
 * Activates a server licence by posting a key and a hashed host identifier to the service named in
 * an embedded profile. The returned receipt is checked against that host hash, the profile's
 * public key and a fixed release date before it is stored under the data folder. Run parses the
 * command line and turns failures into exit codes. RequireValid later re-reads the stored receipt
 * and throws unless it still passes the same check. Both paths use Device and ReadProfile, so a
 * receipt is judged against the same host hash that was sent.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarvoVan.Api.Server
{
internal sealed class ServerLicense
{
 /// <summary>
 /// Unix milliseconds of the release date, passed to IsValidServer on both activation and startup
 /// so both apply one date.
 /// </summary>
 static readonly long ReleaseDate=new DateTimeOffset(2026,12,1,0,0,0,TimeSpan.Zero).ToUnixTimeMilliseconds();
 readonly string receiptPath;
 public ServerLicense(string dataPath)=>receiptPath=Path.Combine(dataPath,"server-activation.json");
 static GarvoVan.Licensing.ClientProfile ReadProfile(){using var s=typeof(ServerLicense).Assembly.GetManifestResourceStream("GarvoVan.Server.Activation.json")??throw new InvalidDataException("Отсутствует встроенный профиль активации GarvoVan Server.");return JsonSerializer.Deserialize<GarvoVan.Licensing.ClientProfile>(s)??throw new InvalidDataException("Некорректный профиль активации.");}
 /// <summary>
 /// Reads the Windows MachineGuid or the Linux /etc/machine-id and requires a non-empty GUID. It
 /// returns the uppercase hex SHA-256 of a versioned prefix plus that GUID in N format, so the raw
 /// identifier is never sent.
 /// </summary>
 static string Device(){var raw=OperatingSystem.IsWindows()?Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography","MachineGuid",null) as string:File.ReadAllText("/etc/machine-id").Trim();if(!Guid.TryParse(raw,out var id)||id==Guid.Empty)throw new InvalidDataException("Не найден идентификатор хоста. Проверьте подключение /etc/machine-id.");return Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes("GarvoVan/server-machine/v1/"+id.ToString("N"))));}
 /// <summary>
 /// Runs license activate KEY: 0 once the receipt is stored, 1 with the refusal on standard error,
 /// 2 on unknown usage.
 /// </summary>
 internal static async Task<int> Run(string[] args,string? dataPath)
 {
  // Settings such as --Server:DataPath=... are filtered out first, so they may appear anywhere;
  // what remains must be exactly license, activate and one key.
  if(args.Where(a=>!ServerUserCommands.IsSetting(a)).ToArray() is not ["license","activate",var key]){Console.Error.WriteLine("Использование: license activate КЛЮЧ [--Server:DataPath=ПАПКА]");return 2;}
  dataPath=ServerUserCommands.DataPath(args,dataPath);
  // An unreachable service or a timeout gives the unavailable message instead of a stack trace.
  try{await new ServerLicense(dataPath).Activate(key,dataPath);}
  catch(Exception e)when(e is HttpRequestException or TaskCanceledException){Console.Error.WriteLine("Сервис активации недоступен. Проверьте подключение и повторите.");return 1;}
  catch(Exception e)when(e is InvalidOperationException or InvalidDataException){Console.Error.WriteLine(e.Message);return 1;}
  Console.WriteLine("Серверный ключ активирован.");return 0;
 }
 internal void RequireValid()
 {
  // A missing file, malformed JSON or a receipt failing validation all fall through to the
  // exception below.
  if(File.Exists(receiptPath))try{var r=JsonSerializer.Deserialize<GarvoVan.Licensing.Receipt>(File.ReadAllText(receiptPath));if(r?.IsValidServer(Device(),ReadProfile().PublicKey,ReleaseDate)==true)return;}catch(JsonException){}
  throw new InvalidOperationException("Требуется активация серверного ключа для этой версии. Выполните команду license activate из инструкции поставки.");
 }
 async Task Activate(string key,string directory)
 {
  string device=Device();var profile=ReadProfile();
  // Redirects are refused, and hitting the 25-second timeout raises TaskCanceledException, which
  // Run reports as the unavailable message.
  using var client=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(25)};
  using var reply=await client.PostAsJsonAsync(profile.ActivationUri(),new GarvoVan.Licensing.ActivationRequest(key,device,2,"server"));
  if(!reply.IsSuccessStatusCode)throw new InvalidOperationException(reply.StatusCode switch{System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.NotFound=>"Серверный ключ не найден или не подходит для этой редакции.",System.Net.HttpStatusCode.Conflict=>"Перенос ключа пока недоступен. Обратитесь в поддержку.",System.Net.HttpStatusCode.TooManyRequests=>"Слишком много попыток. Повторите позже.",_=>"Сервис активации недоступен. Проверьте подключение и повторите."});
  // The receipt is verified before anything is written, so a rejected reply leaves any earlier
  // receipt untouched.
  var receipt=await reply.Content.ReadFromJsonAsync<GarvoVan.Licensing.Receipt>();if(receipt?.IsValidServer(device,profile.PublicKey,ReleaseDate)!=true)throw new InvalidDataException("Подтверждение активации не подходит для этого сервера или даты выпуска.");
  Directory.CreateDirectory(directory);var temp=receiptPath+"."+Guid.NewGuid().ToString("N")+".tmp";
  // Writing to a uniquely named temp file and then moving it replaces the receipt in one step. The
  // finally removes the temp file if the move did not happen.
  try{await File.WriteAllTextAsync(temp,JsonSerializer.Serialize(receipt));File.Move(temp,receiptPath,true);}finally{File.Delete(temp);}
 }
}
}

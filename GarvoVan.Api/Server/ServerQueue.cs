/*
 * Holds the server queue limits, taken either from a JSON file or from the Server:Queue
 * configuration section with defaults. Loading is rejected unless every limit is in range. The
 * JSON form requires all five fields and refuses unknown ones, and Save writes the same shape back
 * through a temp file. ServerQueueStatus pairs these settings with active and waiting counts.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;

namespace GarvoVan.Api.Server
{
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ServerQueueSettings([property:JsonRequired]int MaxParallel,[property:JsonRequired]int MaxWaiting,[property:JsonRequired]int MaxPerUser,[property:JsonRequired]int MaxWaitSeconds,[property:JsonRequired]int MaxRunSeconds)
{
 /// <summary>
 /// MaxWaiting alone may be zero; every other limit must be at least 1.
 /// </summary>
 internal bool Valid=>MaxParallel is >=1 and <=64&&MaxWaiting is >=0 and <=1024&&MaxPerUser is >=1 and <=1024&&MaxWaitSeconds is >=1 and <=1800&&MaxRunSeconds is >=1 and <=7200;
 internal static ServerQueueSettings Load(string path,IConfiguration configuration)
 {
  var section=configuration.GetSection("Server:Queue");
  // An existing file replaces configuration entirely; otherwise the defaults are 1 parallel, 16
  // waiting, 3 per user, 180 s wait and 900 s run.
  var settings=File.Exists(path)?JsonSerializer.Deserialize<ServerQueueSettings>(File.ReadAllText(path),JsonSerializerOptions.Web):new ServerQueueSettings(section.GetValue("MaxParallel",1),section.GetValue("MaxWaiting",16),section.GetValue("MaxPerUser",3),section.GetValue("MaxWaitSeconds",180),section.GetValue("MaxRunSeconds",900));
  // A file containing JSON null deserializes to null and is rejected here too.
  if(settings?.Valid!=true)throw new InvalidDataException("Invalid server queue settings. Check queue-settings.json and the Server:Queue configuration.");
  return settings;
 }
 internal void Save(string path)
 {
  var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
  try{File.WriteAllText(temp,JsonSerializer.Serialize(this,JsonSerializerOptions.Web));File.Move(temp,path,true);}finally{File.Delete(temp);}
 }
}
internal sealed record ServerQueueStatus(ServerQueueSettings Settings,long Active,long Waiting);
}

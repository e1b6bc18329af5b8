/*
 * Produces a device identifier as the SHA-256 hex of a labelled ID. It uses the firmware UUID when
 * the firmware table yields a usable one, otherwise the registry MachineGuid, and otherwise throws
 * an exception.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace GarvoVan.Windows.Activation;

internal static class DeviceIdentity
{
    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint id, byte[]? buffer, uint length);

    internal static string Current()
    {
        uint size=GetSystemFirmwareTable(0x52534D42,0,null,0);
        // The first call only reports the size; a size of zero or over 16 MiB skips to the
        // registry.
        if(size>0 && size<=0x1000000)
        {
            byte[] table=new byte[(int)size];
            if(GetSystemFirmwareTable(0x52534D42,0,table,size)==size && ReadUuid(table) is { } uuid)return Hash("smbios",uuid);
        }
        using var key=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        if(Guid.TryParse(key?.GetValue("MachineGuid") as string,out var guid) && guid!=Guid.Empty)return Hash("windows",guid.ToString("N"));
        throw new InvalidOperationException("Не удалось прочитать идентификатор компьютера. Проверьте доступ к сведениям Windows.");
    }

    /// <summary>
    /// The kind label keeps the same text from hashing alike whether it came from firmware or the
    /// registry.
    /// </summary>
    private static string Hash(string kind,string id)=>Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes("GarvoVan/device/v1/"+kind+"/"+id)));
    private static string? ReadUuid(byte[] table)
    {
        for(int offset=8;offset+4<=table.Length;offset+=2)
        {
            int length=table[offset+1];
            // Stops at type 127, a length under 4, or a structure that overruns the buffer.
            if(length<4 || offset+length>table.Length || table[offset]==127)break;
            if(table[offset]==1 && length>=24 && table.AsSpan(offset+8,16) is {Length:16} raw && raw.ContainsAnyExcept((byte)0) && raw.ContainsAnyExcept((byte)0xFF))return Convert.ToHexString(raw);
            offset+=length;
            while(offset+1<table.Length && (table[offset]!=0 || table[offset+1]!=0))offset++;
        }
        return null;
    }
}

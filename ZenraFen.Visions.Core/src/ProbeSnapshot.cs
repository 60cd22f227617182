/*
 * Finds the newest valid status snapshot that the game wrote to its log during the current
 * session. ReadLog scans the last 64 KiB for marker lines and hands the JSON after each marker to
 * Parse. It keeps the last accepted snapshot whose Time is at or after the session start. Parse
 * returns null instead of throwing for malformed or out-of-range data.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace ZenraFen;

public sealed record ProbeSnapshot(int Schema,int Sequence,long Time,string Engine,string Instance,string World,int LocalPlayers,ProbePlayer[] Players,string Error)
{
    static readonly JsonSerializerOptions Options=new(){PropertyNameCaseInsensitive=true};
    public static ProbeSnapshot? Parse(string json)
    {
        if(json.Length>8192) return null;
        try{var s=JsonSerializer.Deserialize<ProbeSnapshot>(json,Options);
            // Indices must be distinct and, with the range check below, exactly 0 through
            // LocalPlayers − 1; for example, two players need indices 0 and 1.
            if(s is null||s.Schema!=1||s.Sequence<1||s.LocalPlayers<0||s.LocalPlayers>4||s.Players is null||s.Players.Any(p=>p is null)||s.Players.Length!=s.LocalPlayers||s.Players.Select(p=>p.Index).Distinct().Count()!=s.LocalPlayers)return null;
            if(new[]{s.Engine,s.Instance,s.World,s.Error}.Any(v=>v is null||v.Length>512||v.Any(char.IsControl)))return null;
            if(s.Players.Any(p=>p.Index<0||p.Index>=s.LocalPlayers||new[]{p.Player,p.Controller,p.Pawn,p.Camera}.Any(v=>v is null||v.Length>512||v.Any(char.IsControl))))return null;
            return s;}
        catch(JsonException){return null;}
    }
    public static ProbeSnapshot? ReadLog(string path,DateTime sessionStartUtc)
    {
        if(!File.Exists(path)||File.GetLastWriteTimeUtc(path)<sessionStartUtc) return null;
        // Shared read, write and delete access lets the game keep writing or replacing the log
        // while it is read.
        using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);
        long length=stream.Length; long start=Math.Max(0,length-64*1024); stream.Seek(start,SeekOrigin.Begin); var bytes=new byte[(int)(length-start)]; int read=0;
        // Read can return fewer bytes than requested, so it loops until the buffer is full or the
        // stream ends.
        while(read<bytes.Length){int n=stream.Read(bytes,read,bytes.Length-read); if(n==0)break;read+=n;}
        var text=Encoding.UTF8.GetString(bytes,0,read); ProbeSnapshot? latest=null;
        foreach(var line in text.Split('\n')){int i=line.IndexOf("[VisionsProbe] SNAPSHOT ",StringComparison.Ordinal); if(i<0)continue;
            var snapshot=Parse(line[(i+"[VisionsProbe] SNAPSHOT ".Length)..].Trim()); if(snapshot!=null && snapshot.Time>=new DateTimeOffset(sessionStartUtc).ToUnixTimeSeconds()) latest=snapshot;}
        return latest;
    }
}

/*
 * Holds the co-op settings as string key/value pairs seeded from Defaults, checks them against
 * ranges, allow-lists and schema rules, and reads and writes them as key=value text. Parse and
 * Serialize both call Validate, so an invalid profile is never returned from a file or written to
 * one. Load turns unreadable files into defaults plus a warning, while Save writes through a
 * temporary file before replacing the target. RegistryClock converts the system FILETIME into Unix
 * seconds.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenraFen;

public sealed partial class Profile
{
    public const string Version = "0.1.0-alpha.178";
    /// <summary>
    /// Defines the complete key set: Validate rejects any profile whose keys differ from these, and
    /// Serialize writes keys in this dictionary's enumeration order.
    /// </summary>
    public static readonly Dictionary<string,string> Defaults = new()
    {
        ["schema"] = "1",
        ["camera.mode"] = "shared",
        ["tether.warning"] = "1000",
        ["tether.limit"] = "1400",
        ["tether.slow_zone"] = "200",
        ["controller.slot"] = "0",
        ["tether.mode"] = "catch_up",
        ["catchup.delay_ms"] = "500", ["catchup.cooldown_ms"] = "3000",
        ["keyboard.W"] = "W", ["keyboard.S"] = "S", ["keyboard.A"] = "A", ["keyboard.D"] = "D", ["keyboard.Jump"] = "SpaceBar",
        ["keyboard.Attack"] = "LeftMouseButton", ["keyboard.Strong"] = "RightMouseButton", ["keyboard.StrongAlt"] = "L", ["keyboard.Previous"] = "Z", ["keyboard.Next"] = "X",
        ["keyboard.Items"] = "R", ["keyboard.Abilities"] = "F",
        ["controller.Join"] = "Gamepad_Special_Right", ["session.Leave"] = "F8",
        ["recovery.enabled"] = "0"
    };
    public static readonly string[] KeyboardKeys = Enumerable.Range('A',26).Select(c=>((char)c).ToString())
        .Concat(Enumerable.Range(0,10).Select(n=>n.ToString())).Concat(new[]{"SpaceBar","LeftMouseButton","RightMouseButton","MiddleMouseButton","Tab","Enter","LeftShift","RightShift","LeftControl","RightControl","Up","Down","Left","Right","BackSpace"}).ToArray();
    public static readonly string[] PadKeys = new[]{"Gamepad_Special_Right","Gamepad_Special_Left","Gamepad_FaceButton_Bottom","Gamepad_FaceButton_Right","Gamepad_FaceButton_Left","Gamepad_FaceButton_Top","Gamepad_LeftShoulder","Gamepad_RightShoulder","Gamepad_LeftThumbstick","Gamepad_RightThumbstick","Gamepad_DPad_Up","Gamepad_DPad_Down","Gamepad_DPad_Left","Gamepad_DPad_Right"};
    /// <summary>
    /// Each new Profile starts as a copy of Defaults and so holds every key; the indexer's setter
    /// can add other keys, which Validate then reports as unknown.
    /// </summary>
    public Dictionary<string,string> Values { get; private set; } = new(Defaults);
    public string this[string key] { get=>Values[key]; set=>Values[key]=value; }
    /// <summary>
    /// Parses with the invariant culture and throws on non-numeric text; Validate only calls it
    /// after its format checks have passed.
    /// </summary>
    public int Number(string key)=>int.Parse(this[key],CultureInfo.InvariantCulture);

    /// <summary>
    /// Validates in three stages, returning early after each of the first two: key set, then
    /// formats and allow-lists, then numeric ranges and cross-key rules. An empty list means valid.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        var errors=new List<string>();
        foreach(var k in Defaults.Keys) if(!Values.ContainsKey(k)) errors.Add("Missing setting: "+k);
        foreach(var k in Values.Keys) if(!Defaults.ContainsKey(k)) errors.Add("Unknown setting: "+k);
        // Stopping here keeps the indexer lookups below from throwing KeyNotFoundException on a
        // missing key.
        if(errors.Count>0) return errors;
        if(this["schema"]!="1") errors.Add("This profile needs a newer configurator (schema must be 1).");
        if(this["camera.mode"]!="shared") errors.Add("This profile schema supports shared camera only. Apply supported distances from Camera.");
        if(this["tether.mode"] is not ("catch_up" or "limit" or "free")) errors.Add("Choose catch-up, distance limit or free movement.");
        if(!int.TryParse(this["catchup.delay_ms"], out int delay) || delay is < 400 or > 2000 || !int.TryParse(this["catchup.cooldown_ms"], out int cooldown) || cooldown is < 2000 or > 10000) errors.Add("Catch-up pause must be 400–2000 ms; cooldown 2000–10000 ms.");
        foreach(var key in Values.Keys.Where(k=>k.StartsWith("keyboard."))) if(!Array.Exists(KeyboardKeys,x=>x==this[key])) errors.Add(key+": unsupported keyboard/mouse key.");
        if(!Array.Exists(PadKeys,x=>x==this["controller.Join"])) errors.Add("Unsupported controller join button.");
        if(this["controller.Join"] != "Gamepad_Special_Right") errors.Add("The controller join binding accepts Start on an applied native device route.");
        if(this["session.Leave"] != "F8") errors.Add("The saved leave plan currently accepts F8. This probe has no co-op session to leave.");
        if(this["recovery.enabled"] is not ("0" or "1")) errors.Add("Automatic input recovery must be off or on.");
        // NumberStyles.None rejects signs, spaces and separators, so "-5" fails here even though
        // int.Parse would accept it.
        foreach(var key in new[]{"controller.slot","tether.warning","tether.limit","tether.slow_zone"}) if(!int.TryParse(this[key],NumberStyles.None,CultureInfo.InvariantCulture,out _)) errors.Add(key+": enter a whole number.");
        if(errors.Count>0) return errors;
        if(Number("controller.slot") != 0) errors.Add("This saved profile plan currently accepts XInput slot 0. A Visions gameplay route is not implemented yet.");
        int warning=Number("tether.warning"), limit=Number("tether.limit"), slow=Number("tether.slow_zone");
        // With the defaults, warning 1000 and limit 1400 leave 400 for braking, so slow_zone 200
        // passes while 450 would fail.
        if(warning<400 || limit>2400 || warning>=limit || slow<50 || slow>limit-warning) errors.Add("Distance: warning ≥400, limit ≤2400, warning < limit; braking range 50 through (limit − warning).");
        // Groups keyboard bindings by assigned key and reports each key used more than once; [9..]
        // drops the 9-character "keyboard." prefix, so keyboard.Jump is listed as Jump.
        foreach(var duplicate in Values.Where(v=>v.Key.StartsWith("keyboard.")).GroupBy(v=>v.Value).Where(g=>g.Count()>1)) errors.Add(duplicate.Key+" is assigned to several gameplay actions: "+string.Join(", ",duplicate.Select(g=>g.Key[9..]))+".");
        string[] menuKeys=["R","F","Z","X"];
        // R, F, Z and X are the fixed defaults of Items, Abilities, Previous and Next, so the
        // eight remappable actions may not take them.
        foreach(var reserved in Values.Where(v=>new[]{"keyboard.W","keyboard.S","keyboard.A","keyboard.D","keyboard.Jump","keyboard.Attack","keyboard.Strong","keyboard.StrongAlt"}.Contains(v.Key))) if(menuKeys.Contains(reserved.Value)) errors.Add(reserved.Value+" is reserved by this plan's menu actions; choose another key.");
        foreach(var fixedAction in new[]{"Previous","Next","Items","Abilities"}) if(this["keyboard."+fixedAction]!=Defaults["keyboard."+fixedAction]) errors.Add(fixedAction+" is fixed in this profile schema. The probe does not apply gameplay bindings.");
        return errors;
    }

    public string Serialize()
    {
        // Validating first means an invalid profile throws here and never reaches a file; each
        // Defaults key is written once as key=value after one comment line.
        var errors=Validate(); if(errors.Count>0) throw new InvalidDataException(string.Join("\n",errors));
        return "# Mana Local Co-op profile. Restart the game after saving.\n" + string.Join("\n", Defaults.Keys.Select(k=>k+"="+this[k])) + "\n";
    }

    public static Profile Parse(string text)
    {
        // Rejects text above 16 KiB of UTF-8 before any parsing; lines are split on '\n' and
        // trimmed, which also removes the '\r' of CRLF files.
        if(Encoding.UTF8.GetByteCount(text)>16*1024) throw new InvalidDataException("Profile is too large.");
        var profile=new Profile(); var seen=new HashSet<string>();
        foreach(var raw in text.Split('\n')){ var line=raw.Trim(); if(line.Length==0||line.StartsWith('#')) continue;
            // A line must match key=value with no spaces or signs, name a Defaults key and appear
            // only once; keys left out keep their defaults from the new Profile.
            var match=SettingLine().Match(line); if(!match.Success||!Defaults.ContainsKey(match.Groups[1].Value)||!seen.Add(match.Groups[1].Value)) throw new InvalidDataException("Malformed, unknown or duplicate profile setting."); profile[match.Groups[1].Value]=match.Groups[2].Value; }
        // Only schema is required explicitly, so a file without it is refused rather than silently
        // filled with defaults.
        if(!seen.Contains("schema")) throw new InvalidDataException("Profile schema missing. Legacy built-in defaults use Reset, not an unversioned import.");
        var errors=profile.Validate(); if(errors.Count>0) throw new InvalidDataException(string.Join("\n",errors));
        return profile;
    }
    [GeneratedRegex("^([a-zA-Z._]+)=([a-zA-Z0-9_]+)$")] private static partial Regex SettingLine();
    public static (Profile Profile,string? Warning) Load(string path)
    {
        if(!File.Exists(path)) return(new Profile(),null);
        // Only I/O, access and validation failures fall back to defaults with a warning; the file
        // is left unchanged, and other exceptions propagate.
        try { return(Parse(File.ReadAllText(path)),null); } catch(Exception ex) when(ex is IOException or InvalidDataException or UnauthorizedAccessException) { return(new Profile(),"Profile could not be loaded. Safe defaults shown; the damaged file was preserved. "+ex.Message); }
    }
    public void Save(string path)
    {
        // Serialize runs before any file is touched, so a validation failure throws without
        // creating the directory or temporary file.
        var data=Serialize(); Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        // The randomly named temporary file sits beside the target, and CreateNew refuses an
        // existing one. Bytes are written without a BOM and flushed to disk before File.Move
        // replaces the target, so a failure before the move leaves the previous profile intact.
        // The finally block removes the temporary file whenever the move did not happen.
        try { using(var f=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){var b=new UTF8Encoding(false).GetBytes(data); f.Write(b); f.Flush(true);} File.Move(temporary,path,true); }
        finally { if(File.Exists(temporary)) File.Delete(temporary); }
    }
}

public static class RegistryClock
{
    public const string Contract = "windows-filetime-ms-v1";
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern void GetSystemTimeAsFileTime(out long fileTime);
    /// <summary>
    /// FILETIME counts 100 ns ticks since 1601; subtracting the 1601–1970 offset and dividing by
    /// 10000 gives whole Unix milliseconds, then seconds. For example, 15,000,000 ticks past the
    /// offset become 1500 ms, then 1.5 s.
    /// </summary>
    public static double UtcSeconds() { GetSystemTimeAsFileTime(out long value); return((value-116444736000000000L)/10000L)/1000.0; }
}

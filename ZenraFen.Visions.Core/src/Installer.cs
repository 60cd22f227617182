/*
 * Manages a mod's files inside a game folder using a fixed allow-list and SHA-256 hashes recorded
 * in a JSON manifest kept beside the game executable. Install checks the game executable, the
 * payload, the current manifest, the companion binding and any files already present. It then
 * backs up what it will replace, copies each file with the hash-verified Transfer, writes the
 * manifest last, and undoes copied files on any failure. SetEnabled rewrites only the mod list and
 * its recorded hash. Uninstall checks every owned file and the shared binding before deleting
 * anything, then prunes folders it left empty.
 */
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace ZenraFen;

public sealed class Installer
{
    /// <summary>
    /// The allow-lists grow cumulatively, each adding entries to the one before, so Allowed holds
    /// every path any list holds. Their sizes (7, 8, 9, 11, 12, 13, 15, 16, 18, 19, 20, 21, 22, 23,
    /// 24, 25) are all distinct, which lets CheckList pick the list for an older manifest from its
    /// entry count alone.
    /// </summary>
    public static readonly string[] LegacyAllowed = ["dwmapi.dll", "UE4SS.dll", "UE4SS-LICENSE.txt", "UE4SS-settings.ini", "Mods/mods.txt", "Mods/VisionsProbe/Scripts/main.lua", "Mods/VisionsProbe/Scripts/Probe.lua"];
    public static readonly string[] PreviousAllowed = [.. LegacyAllowed, "UE4SS_Signatures/GUObjectArray.lua"];
    public static readonly string[] BoundedAllowed = [.. PreviousAllowed, "Mods/VisionsProbe/Scripts/BoundedMetadata.lua"];
    public static readonly string[] NativeAllowed = [.. BoundedAllowed, "Mods/VisionsProbe/Scripts/NativeLocalPlayer.lua", "Mods/VisionsProbe/Scripts/ReversibleSession.lua"];
    public static readonly string[] MovementAllowed = [.. NativeAllowed, "Mods/VisionsProbe/Scripts/MovementSnapshot.lua"];
    public static readonly string[] SelectionAllowed = [.. MovementAllowed, "Mods/VisionsProbe/Scripts/SelectionGuard.lua"];
    public static readonly string[] CameraAllowed = [.. SelectionAllowed, "Mods/VisionsProbe/Scripts/SharedCameraMath.lua", "Mods/VisionsProbe/Scripts/SharedCamera.lua"];
    public static readonly string[] ObserverAllowed = [.. CameraAllowed, "Mods/VisionsProbe/Scripts/MovementObserver.lua"];
    public static readonly string[] PadObserverAllowed = [.. ObserverAllowed, "Mods/VisionsProbe/Scripts/PadJoin.lua", "Mods/VisionsProbe/VisionsPadState.dll"];
    public static readonly string[] JoinAllowed = [.. PadObserverAllowed, "Mods/VisionsProbe/Scripts/PadJoinMappings.lua"];
    public static readonly string[] HudAllowed = [.. JoinAllowed, "Mods/VisionsProbe/Scripts/RoleHud.lua"];
    public static readonly string[] ReviewedActionsAllowed = [.. HudAllowed, "Mods/VisionsProbe/Scripts/ActionBundleLoader.lua"];
    public static readonly string[] ActionsAllowed = [.. ReviewedActionsAllowed, "Mods/VisionsProbe/Scripts/CoopActions.lua"];
    public static readonly string[] LayoutAllowed = [.. ActionsAllowed, "VTableLayout.ini"];
    public static readonly string[] BoxCameraAllowed = [.. LayoutAllowed, "Mods/VisionsProbe/Scripts/CameraBoxFit.lua"];
    public static readonly string[] Allowed = [.. BoxCameraAllowed, "Mods/VisionsProbe/Scripts/GameplayHealth.lua"];
    /// <summary>
    /// ReadInstalled, Install, SetEnabled and Uninstall all read or replace the manifest under this
    /// name directly in root.
    /// </summary>
    public const string ManifestName = "zenrafen-visions-install.json";
    /// <summary>
    /// Stored as uppercase hex, the same form Hash returns, so Install compares the two with plain
    /// string inequality.
    /// </summary>
    public const string TestedExeHash = "A6F1875E23D7FF60566C8F174288C93405DEC2356D973ED26D633C8EA8CCF718";
    /// <summary>
    /// Hashes the file's full content and returns 64 uppercase hex characters.
    /// </summary>
    public static string Hash(string path){ using var s=File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(s)); }
    public static bool Running()
    {
        // Each process found is disposed in the finally block, even when Any stops early at the
        // first live one.
        Process[] processes=Process.GetProcessesByName("VisionsofMana-Win64-Shipping");
        try{ return processes.Any(ProcessLiveness.IsAlive); }
        finally{ foreach(Process p in processes) p.Dispose(); }
    }
    /// <summary>
    /// True means the Mods folder holds something besides the expected skeleton: any entry other
    /// than a VisionsProbe folder, a VisionsProbe child other than Scripts, a non-empty Scripts, or
    /// a link at any of these levels. Exactly Mods/VisionsProbe/Scripts with nothing inside counts
    /// as clear, while adding Scripts/x.lua makes the result true.
    /// </summary>
    public static bool HasExistingMods(string root)
    {
        string mods=Path.Combine(root,"Mods"); if(!Directory.Exists(mods)) return false;
        if(new DirectoryInfo(mods).Attributes.HasFlag(FileAttributes.ReparsePoint)) return true;
        foreach(string entry in Directory.EnumerateFileSystemEntries(mods))
        {
            if(Path.GetFileName(entry)!="VisionsProbe"||!Directory.Exists(entry)||new DirectoryInfo(entry).Attributes.HasFlag(FileAttributes.ReparsePoint)) return true;
            foreach(string child in Directory.EnumerateFileSystemEntries(entry)) if(Path.GetFileName(child)!="Scripts"||!Directory.Exists(child)||new DirectoryInfo(child).Attributes.HasFlag(FileAttributes.ReparsePoint)||Directory.EnumerateFileSystemEntries(child).Any()) return true;
        }
        return false;
    }
    /// <summary>
    /// Reports whether the signatures folder holds an entry it does not own: a subfolder, a link,
    /// or a file whose full path is not one of the owned signature paths resolved through SafePath.
    /// With owned null, any entry at all counts as foreign.
    /// </summary>
    public static bool HasForeignSignatures(string root, IEnumerable<PayloadFile>? owned=null)
    {
        string dir=Path.Combine(root,"UE4SS_Signatures"); if(!Directory.Exists(dir))return false;
        if(new DirectoryInfo(dir).Attributes.HasFlag(FileAttributes.ReparsePoint))return true;
        // Full paths are compared ignoring case, matching the OrdinalIgnoreCase prefix check in
        // SafePath.
        var allowed=(owned??[]).Where(f=>f.Path.StartsWith("UE4SS_Signatures/",StringComparison.Ordinal)).Select(f=>SafePath(root,f.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Directory.EnumerateFileSystemEntries(dir).Any(p=>!File.Exists(p)||!allowed.Contains(p)||new FileInfo(p).Attributes.HasFlag(FileAttributes.ReparsePoint));
    }
    /// <summary>
    /// Accepts either the folder holding the shipping executable or the folder two levels above its
    /// Binaries/Win64. Root is tried first, and the first candidate that contains the executable is
    /// returned as a full path.
    /// </summary>
    public static string BinaryDirectory(string root)
    {
        foreach(string candidate in new[]{root,Path.Combine(root,"VisionsofMana","Binaries","Win64")})
            if(File.Exists(Path.Combine(candidate,"VisionsofMana-Win64-Shipping.exe"))) return Path.GetFullPath(candidate);
        throw new InvalidDataException("Select the VisionsofMana installation folder, or its Binaries/Win64 folder.");
    }
    /// <summary>
    /// Only allow-listed relative paths are resolved. The result must normalise inside root, and
    /// neither the file, any existing parent, nor root itself may be a link. Adding a trailing
    /// separator to rootFull stops a root of C:\Game from accepting C:\Game2\x.
    /// </summary>
    public static string SafePath(string root,string relative)
    {
        if(!Allowed.Contains(relative))throw new InvalidDataException("Unexpected install path: "+relative);
        string rootFull=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        string path=Path.GetFullPath(Path.Combine(root,relative));
        if(!path.StartsWith(rootFull,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Path outside installation.");
        // Walks upward from the file, taking Directory on the first step and Parent after that.
        // The bound rootFull.Length-1 is root without its separator, so root is checked too. With
        // root C:\G, rootFull is C:\G\ (length 5), and the walk stops at C:\ (length 3).
        for(FileSystemInfo? info=new FileInfo(path);info!=null&&info.FullName.Length>=rootFull.Length-1;info=(info as FileInfo)?.Directory??((DirectoryInfo)info).Parent)
            if(info.Exists&&info.Attributes.HasFlag(FileAttributes.ReparsePoint))throw new IOException("Linked files/directories are not supported for installation.");
        return path;
    }
    /// <summary>
    /// Returns null when no manifest exists. Otherwise the manifest must be a plain file of at most
    /// 32 KiB, with a version of 1 to 80 characters, a state of enabled or disabled, and a file
    /// list matching one of the allow-lists.
    /// </summary>
    public static Installation? ReadInstalled(string root)
    {
        string path=Path.Combine(root,ManifestName);if(!File.Exists(path))return null;
        var info=new FileInfo(path);if(info.Length>32*1024||info.Attributes.HasFlag(FileAttributes.ReparsePoint))throw new InvalidDataException("Installation manifest needs manual review.");
        Installation installed=JsonSerializer.Deserialize<Installation>(File.ReadAllText(path))??throw new InvalidDataException("Invalid installation manifest.");
        if(string.IsNullOrWhiteSpace(installed.Version)||installed.Version.Length>80||installed.State is not("enabled"or"disabled"))throw new InvalidDataException("Invalid installation manifest header.");
        CheckList(root,installed.Files,true);return installed;
    }
    /// <summary>
    /// True only when an enabled manifest names the same version and the same path-to-hash set as
    /// the packaged payload.json. Because CheckList rules out duplicates, equal counts plus every
    /// installed path being found with an equal hash (ignoring case) means the two sets match
    /// exactly.
    /// </summary>
    public static bool MatchesPackagedPayload(string root,string payloadRoot)
    {
        var installed=ReadInstalled(root);
        if(installed is null||installed.State!="enabled")return false;
        var info=new FileInfo(Path.Combine(payloadRoot,"payload.json"));
        if(info.Length>32*1024||info.Attributes.HasFlag(FileAttributes.ReparsePoint))throw new InvalidDataException("Payload manifest needs review.");
        Payload packaged=JsonSerializer.Deserialize<Payload>(File.ReadAllText(info.FullName))??throw new InvalidDataException("Payload manifest missing.");
        // Without previous, the package must list exactly the Allowed paths.
        CheckList(payloadRoot,packaged.Files);
        if(installed.Version!=packaged.Version||installed.Files.Length!=packaged.Files.Length)return false;
        var expected=packaged.Files.ToDictionary(file=>file.Path,file=>file.Sha256,StringComparer.Ordinal);
        return installed.Files.All(file=>expected.TryGetValue(file.Path,out string? hash)&&string.Equals(file.Sha256,hash,StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Rejects a list with null entries or fields, duplicate paths, or a path set differing from
    /// the chosen allow-list. It also rejects any path SafePath refuses under root and any hash
    /// that is not exactly 64 hex digits.
    /// </summary>
    static void CheckList(string root,PayloadFile[]? files,bool previous=false){
        // With previous set, the entry count selects the allow-list. A 16-entry manifest is held
        // to ObserverAllowed, while 25 entries or any unmatched count fall through to Allowed.
        // Without previous, Allowed is always used.
        string[] allowed=files?.Length==LegacyAllowed.Length&&previous?LegacyAllowed:files?.Length==PreviousAllowed.Length&&previous?PreviousAllowed:files?.Length==BoundedAllowed.Length&&previous?BoundedAllowed:files?.Length==NativeAllowed.Length&&previous?NativeAllowed:files?.Length==MovementAllowed.Length&&previous?MovementAllowed:files?.Length==SelectionAllowed.Length&&previous?SelectionAllowed:files?.Length==CameraAllowed.Length&&previous?CameraAllowed:files?.Length==ObserverAllowed.Length&&previous?ObserverAllowed:files?.Length==PadObserverAllowed.Length&&previous?PadObserverAllowed:files?.Length==JoinAllowed.Length&&previous?JoinAllowed:files?.Length==HudAllowed.Length&&previous?HudAllowed:files?.Length==ReviewedActionsAllowed.Length&&previous?ReviewedActionsAllowed:files?.Length==ActionsAllowed.Length&&previous?ActionsAllowed:files?.Length==LayoutAllowed.Length&&previous?LayoutAllowed:files?.Length==BoxCameraAllowed.Length&&previous?BoxCameraAllowed:Allowed;
        // The length test catches repeats the set test misses: 26 entries with one path repeated
        // form a set equal to Allowed, so only the count of 26 versus 25 rejects them.
        if(files is null||files.Any(x=>x is null||x.Path is null||x.Sha256 is null)||files.Length!=allowed.Length||!files.Select(x=>x.Path).ToHashSet().SetEquals(allowed))
            throw new InvalidDataException("Incomplete or duplicate install manifest.");
        foreach(PayloadFile f in files){SafePath(root,f.Path);if(!Regex.IsMatch(f.Sha256,"^[A-Fa-f0-9]{64}$"))throw new InvalidDataException("Invalid file hash.");}}
    /// <summary>
    /// Install, SetEnabled and Uninstall call this before touching any file.
    /// </summary>
    static void Stopped(){ if(Running())throw new IOException("Close VisionsofMana before changing its installation or profile."); }
    /// <summary>
    /// Writes a uniquely named temp file beside the target and flushes it to disk. It then moves
    /// the temp over the target with overwrite, so the target is replaced in one move rather than
    /// rewritten in place. The finally removes the temp if writing or the move failed.
    /// </summary>
    static void AtomicText(string path,string content){string tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp"; try{using(FileStream f=new(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){byte[] bytes=System.Text.Encoding.UTF8.GetBytes(content);f.Write(bytes);f.Flush(true);}File.Move(tmp,path,true);}finally{if(File.Exists(tmp))File.Delete(tmp);}}
    /// <summary>
    /// Copies source to destination and throws unless both still match the hash taken from source
    /// before copying.
    /// </summary>
    public static void Transfer(string source,string destination)
    {
        string expected=Hash(source);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // The external copy tool is used when the path from the environment variable, or the
        // default under the user profile, names an existing file. Otherwise the built-in copy
        // below runs.
        string? transfer=Environment.GetEnvironmentVariable("ZENRAFEN_FASTCOPY");
        if(string.IsNullOrWhiteSpace(transfer))transfer=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"FastCopy","fcp.exe");
        if(File.Exists(transfer))
        {
            // The tool is told only the destination folder and keeps the source's leaf name, so
            // differing names would leave the copy under the wrong name.
            if(Path.GetFileName(source)!=Path.GetFileName(destination))throw new IOException("FastCopy transfer requires matching leaf names.");
            var psi=new ProcessStartInfo(transfer){UseShellExecute=false,CreateNoWindow=true};
            foreach(string a in new[] { "/cmd=force_copy","/verify","/verifyinfo=FALSE","/postproc=FALSE","/no_ui",source,"/to="+Path.GetDirectoryName(destination) })psi.ArgumentList.Add(a);
            using Process p=Process.Start(psi)!;p.WaitForExit();if(p.ExitCode!=0)throw new IOException("Verified FastCopy transfer failed.");
        }
        else
        {
            // Copies into a unique temp beside destination and checks both the temp and the source
            // against the first hash before moving it into place. The finally deletes the temp on
            // any failure.
            string tmp=destination+"."+Guid.NewGuid().ToString("N")+".tmp";
            try{using(FileStream i=File.OpenRead(source))using(FileStream o=new(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){i.CopyTo(o);o.Flush(true);}if(Hash(tmp)!=expected||Hash(source)!=expected)throw new IOException("Transfer hash mismatch.");File.Move(tmp,destination,true);}finally{if(File.Exists(tmp))File.Delete(tmp);}
        }
        // Both files are hashed again whichever copy route ran, which also catches a source
        // changed during the copy.
        if(Hash(destination)!=expected||Hash(source)!=expected)throw new IOException("Source/destination SHA256 mismatch.");
    }
    /// <summary>
    /// Returns the new backup folder. All checks run before the first write. With verifyGame false,
    /// both the executable hash and every companion-binding step are skipped: no check, backup,
    /// save or rollback.
    /// </summary>
    public static string Install(string root,string payloadRoot,string backupRoot,bool verifyGame=true)
    {
        Stopped();root=Path.GetFullPath(root);
        if(verifyGame&&Hash(Path.Combine(root,"VisionsofMana-Win64-Shipping.exe"))!=TestedExeHash)throw new InvalidDataException("This executable does not match the recorded Steam build 15634602. No changes made.");
        Payload payload=JsonSerializer.Deserialize<Payload>(File.ReadAllText(Path.Combine(payloadRoot,"payload.json")))??throw new InvalidDataException("Payload manifest missing.");
        // The version must be 1 to 60 letters, digits or . + _ - characters, so 1.4.0+r2 passes
        // and 1 4 fails.
        if(string.IsNullOrWhiteSpace(payload.Version)||!Regex.IsMatch(payload.Version,"^[A-Za-z0-9.+_-]{1,60}$"))throw new InvalidDataException("Invalid payload version.");
        CheckList(root,payload.Files);
        Installation? existing=ReadInstalled(root);RegistryCompanionBinding? companion=null;
        if(verifyGame)
        {
            // The binding is built from the payload folder's parent and the full root path.
            companion=RegistryCompanionBinding.ForPackage(Directory.GetParent(Path.GetFullPath(payloadRoot))!.FullName,root);
            string companionPath=RegistryCompanionBinding.ConfigPath;
            if(File.Exists(companionPath))
            {
                // Preserve a foreign same-filename binding instead of making blind ownership assumptions.
                var info=new FileInfo(companionPath);
                if(info.Length>8192||(info.Attributes&FileAttributes.ReparsePoint)!=0)
                    throw new IOException("Existing registry companion binding needs review.");
                RegistryCompanionBinding? binding=JsonSerializer.Deserialize<RegistryCompanionBinding>(File.ReadAllText(companionPath));
                // An existing binding is kept only if it has schema 1 and names this exact root.
                // Anything else stops the install before any write.
                if(binding?.Schema != 1 || binding.GameRoot != root)
                    throw new IOException("Foreign registry companion binding is preserved.");
            }
        }
        if(HasForeignSignatures(root,existing?.Files))throw new IOException("Existing unowned engine signatures need manual review. Nothing overwritten.");
        // An update needs every file of the current manifest present with its recorded hash.
        if(existing is not null&&existing.Files.Any(f=>!File.Exists(SafePath(root,f.Path))||Hash(SafePath(root,f.Path))!=f.Sha256))throw new IOException("The managed installation changed. Review it before updating.");
        foreach(PayloadFile file in payload.Files){if(Hash(SafePath(payloadRoot,file.Path))!=file.Sha256)throw new InvalidDataException("Release payload hash mismatch: "+file.Path);
            // A destination may be replaced only when the current manifest lists that path with
            // the hash the file has now. On a fresh install, any file already at a payload path
            // stops the install.
            string destination=SafePath(root,file.Path);if(File.Exists(destination)&&(existing is null||!existing.Files.Any(p=>p.Path==file.Path&&p.Sha256==Hash(destination))))throw new IOException("Existing or modified file needs manual review; nothing overwritten: "+file.Path);}
        // Any of these loader names in the binary folder stops the install, whatever its content.
        foreach(string conflict in new[] { "xinput1_3.dll","dinput8.dll","version.dll","dxgi.dll","winmm.dll"}) if(File.Exists(Path.Combine(root,conflict)))throw new IOException("Possible loader conflict: "+conflict+". No automatic replacement.");
        // Checked only for fresh installs. On an update, the existing Mods/VisionsProbe files were
        // already verified against the manifest.
        if(existing is null&&HasExistingMods(root))throw new IOException("Existing Mods directory: use an isolated installation or review the conflict manually.");
        // Backup folder names sort by UTC time to the millisecond (yyyyMMddTHHmmssfff), and six
        // GUID hex characters keep two installs in the same millisecond apart.
        string backup=Path.Combine(backupRoot,DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff")+"-"+Guid.NewGuid().ToString("N")[..6]);Directory.CreateDirectory(backup);
        string companionBackup=Path.Combine(backup,"registry-companion.json");
        // The binding is backed up only when one exists, so rollback can choose between restoring
        // and deleting by whether companionBackup exists.
        if(companion is not null&&File.Exists(RegistryCompanionBinding.ConfigPath))Transfer(RegistryCompanionBinding.ConfigPath,companionBackup);
        // The manifest and each owned file go into the backup under the same relative paths, which
        // rollback uses to restore them.
        if(existing is not null){Transfer(Path.Combine(root,ManifestName),Path.Combine(backup,ManifestName));foreach(PayloadFile file in existing.Files)Transfer(SafePath(root,file.Path),SafePath(backup,file.Path));}
        // A prepared marker is written before any file is copied and replaced by complete after
        // the manifest and binding are saved.
        AtomicText(Path.Combine(backup,"transaction.json"),JsonSerializer.Serialize(new{payload.Version,State="prepared",payload.Files}));
        var copied=new List<PayloadFile>();
        // Each file is added to copied before its Transfer starts, so a file whose copy failed
        // midway is still rolled back.
        try{foreach(PayloadFile file in payload.Files){copied.Add(file);Transfer(SafePath(payloadRoot,file.Path),SafePath(root,file.Path));}
            // The manifest is written only after every file is in place, and the binding is saved
            // after it.
            AtomicText(Path.Combine(root,ManifestName),JsonSerializer.Serialize(new Installation(payload.Version,payload.Files,"enabled",companion)));
            companion?.Save();
            AtomicText(Path.Combine(backup,"transaction.json"),JsonSerializer.Serialize(new{payload.Version,State="complete",payload.Files}));
        }catch{foreach(PayloadFile file in copied.AsEnumerable().Reverse()){string dest=SafePath(root,file.Path),bkp=SafePath(backup,file.Path);if(File.Exists(bkp))Transfer(bkp,dest);else if(File.Exists(dest)&&Hash(dest)==file.Sha256)File.Delete(dest);}
            // Restores the previous manifest, or removes the newly written one after a failed
            // fresh install.
            if(existing is not null)Transfer(Path.Combine(backup,ManifestName),Path.Combine(root,ManifestName)); else if(File.Exists(Path.Combine(root,ManifestName)))File.Delete(Path.Combine(root,ManifestName));
            if(companion is not null)
            {
                // Restores the backed-up binding if there was one. Otherwise the current binding
                // is deleted only if Same matches it against the binding this install created.
                if(File.Exists(companionBackup))Transfer(companionBackup,RegistryCompanionBinding.ConfigPath);
                else if(File.Exists(RegistryCompanionBinding.ConfigPath)&&companion.Same(JsonSerializer.Deserialize<RegistryCompanionBinding>(File.ReadAllText(RegistryCompanionBinding.ConfigPath))))File.Delete(RegistryCompanionBinding.ConfigPath);
            }
            // The original exception is rethrown once rollback finishes.
            throw;}
        return backup;
    }
    /// <summary>
    /// Rewrites only Mods/mods.txt with a 1 or 0 flag, then stores its new hash and state in the
    /// manifest. Single finds the entry because every allow-list includes Mods/mods.txt.
    /// </summary>
    public static void SetEnabled(string root,bool enabled)
    {
        Stopped();Installation installed=ReadInstalled(root)??throw new IOException("No managed installation found.");
        var mod=installed.Files.Single(f=>f.Path=="Mods/mods.txt");string modPath=SafePath(root,mod.Path);
        // A mod list edited outside the installer is left as it is.
        if(!File.Exists(modPath)||Hash(modPath)!=mod.Sha256)throw new IOException("Mod list changed externally; no modification made.");
        AtomicText(modPath,"VisionsProbe : "+(enabled?"1":"0")+"\n");
        // Rehashing keeps the manifest in step, so later Install and Uninstall integrity checks
        // accept the rewritten list.
        PayloadFile[] updated=[.. installed.Files.Select(f=>f.Path==mod.Path?new PayloadFile(f.Path,Hash(modPath)):f)];
        AtomicText(Path.Combine(root,ManifestName),JsonSerializer.Serialize(installed with { Files=updated,State=enabled?"enabled":"disabled" }));
    }
    /// <summary>
    /// Every refusal below happens before the first deletion, so a stopped uninstall leaves the
    /// installation intact. The returned text is the success message.
    /// </summary>
    public static string Uninstall(string root)
    {
        Stopped();Installation installed=ReadInstalled(root)??throw new IOException("No managed installation found.");
        string layoutConfig=Path.Combine(root,"VTableLayout.ini");
        // When the manifest does not own VTableLayout.ini, anything at that path blocks uninstall:
        // a file, a folder, or a link whose target is missing, which LinkTarget still reports.
        if(!installed.Files.Any(f=>f.Path=="VTableLayout.ini")&&(File.Exists(layoutConfig)||Directory.Exists(layoutConfig)||new FileInfo(layoutConfig).LinkTarget is not null))
            throw new IOException("Additional VTableLayout.ini must be retained and removed by its owner before probe uninstall.");
        if(HasForeignSignatures(root,installed.Files))throw new IOException("Other engine signatures now use this loader. Automatic uninstall stopped.");
        // Owned files that are missing are tolerated, but any present file with a different hash
        // stops uninstall and its path is listed.
        var changed=installed.Files.Where(f=>File.Exists(SafePath(root,f.Path))&&Hash(SafePath(root,f.Path))!=f.Sha256).ToArray();
        if(changed.Length>0)throw new IOException("Modified files preserved; uninstall stopped before changes: "+string.Join(", ",changed.Select(f=>f.Path)));
        string modsRoot=Path.Combine(root,"Mods");
        // Any folder under Mods other than VisionsProbe stops uninstall, while loose files there
        // do not.
        if(Directory.Exists(modsRoot)&&Directory.EnumerateDirectories(modsRoot).Any(d=>Path.GetFileName(d)!="VisionsProbe"))throw new IOException("Other mods now use this loader. Automatic uninstall stopped; disable this mod instead.");
        if(installed.RegistryHelper is not null&&File.Exists(RegistryCompanionBinding.ConfigPath))
        {
            // Remove the shared companion binding only while it is still
            // the binding recorded for this installation. Preserve a changed one.
            var info=new FileInfo(RegistryCompanionBinding.ConfigPath);
            // The binding is deleted only when it is a plain file of at most 8192 bytes that Same
            // matches against the recorded binding.
            if(info.Length>8192||info.Attributes.HasFlag(FileAttributes.ReparsePoint)||!installed.RegistryHelper.Same(JsonSerializer.Deserialize<RegistryCompanionBinding>(File.ReadAllText(info.FullName))))
                throw new IOException("Changed registry companion binding preserved; uninstall stopped.");
            File.Delete(info.FullName);
        }
        // Owned files that are already gone are skipped. Every other owned file was hash-checked
        // above.
        foreach(PayloadFile file in installed.Files){string path=SafePath(root,file.Path);if(File.Exists(path))File.Delete(path);}
        File.Delete(Path.Combine(root,ManifestName));
        string installRoot=Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // Collects each folder holding an owned file, leaving out root itself.
        HashSet<string> folders=installed.Files.Select(f=>Path.GetDirectoryName(SafePath(root,f.Path))).Where(p=>p is not null&&!string.Equals(p,installRoot,StringComparison.OrdinalIgnoreCase)).Cast<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Adds every ancestor up to, but not including, root, so Mods/VisionsProbe/Scripts also
        // adds Mods/VisionsProbe and Mods. Deleting longest paths first then empties the chain
        // bottom-up.
        foreach(string p in folders.ToArray()){string? parent=Path.GetDirectoryName(p);while(parent is not null&&parent.Length>installRoot.Length){folders.Add(parent);parent=Path.GetDirectoryName(parent);}}
        // Remove only the emptied installer-created folder chain; preserve content and never escape the install root.
        foreach(string folder in folders.OrderByDescending(p=>p.Length)) if(Directory.Exists(folder)&&!new DirectoryInfo(folder).Attributes.HasFlag(FileAttributes.ReparsePoint)&&!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder,false);
        return "Owned files removed. Profiles, logs, backups and all unrelated files were preserved.";
    }
}

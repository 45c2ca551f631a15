/*
 * Installs into a chosen folder. The root path is vetted first, then the bundled launcher and any
 * launcher or config already in the folder are checked. A PatchEngine brings the folder's files up
 * to the feed's manifest, with a free-space check before it downloads. Install repeats the update
 * until it matches a fresh read of the remote release, checks the launcher again, and only then
 * writes the launcher, its config, default settings and shortcuts. A lock under .aurora is held
 * for the whole run, and a JSON receipt is written last.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.CSharp.RuntimeBinder;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Collections.Generic;
namespace Aurora {
/// <summary>
/// Serialized as install-receipt.json; launcherSha256 is hashed from the launcher file on disk
/// after it is written.
/// </summary>
public sealed class InstallResult { public string root; public long version; public int files; public bool desktopShortcut; public string launcherSha256; }
public sealed class InstallerEngine {
public const string Feed = "http://203.0.113.10:8080/";
public const string LauncherHash = "f24519bf530db1118a72dc14da00e59804c98f4ff608e0d9153b548788435c11";
string root, feed, key; byte[] launcher; Action<Progress> report;
public InstallerEngine(string root, string feed, string key, byte[] launcher, Action<Progress> report) { this.root = ValidateRoot(root); this.feed = feed; this.key = key; this.launcher = launcher; this.report = report; }
/// <summary>
/// Trailing separators are trimmed, so "C:\" becomes "C:" (length 2) and is rejected as a drive
/// root. Every ancestor of the path, up to the drive, is checked for a reparse point. For example,
/// "D:\Games\Aurora" passes only if no existing folder on that chain is a link.
/// </summary>
public static string ValidateRoot(string path) { string r=System.IO.Path.GetFullPath(path).TrimEnd(System.IO.Path.DirectorySeparatorChar); if(r.Length<4||r.StartsWith(@"\\")||r.Length>130) throw new IOException("Choose a local game folder, not a drive root or network share."); foreach(string sys in new[]{Environment.GetFolderPath(Environment.SpecialFolder.Windows),Environment.GetFolderPath(Environment.SpecialFolder.System),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)}) if(!string.IsNullOrEmpty(sys)&&(r.Equals(sys,StringComparison.OrdinalIgnoreCase)||r.StartsWith(sys.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase))) throw new IOException("Choose a folder outside Windows and Program Files."); for(string p=r;p!=null;p=Path.GetDirectoryName(p)) if((Directory.Exists(p)||File.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0) throw new IOException("The install folder cannot contain links."); return r; }
/// <summary>
/// Throws IOException when the named manifest resource is absent, rather than returning null.
/// </summary>
static byte[] ReadResource(string name) { using(Stream s=typeof(InstallerEngine).Assembly.GetManifestResourceStream(name)) using(MemoryStream m=new MemoryStream()) { if(s==null) throw new IOException("Missing installer resource"); s.CopyTo(m); return m.ToArray(); } }
/// <summary>
/// The environment variable AURORA_FEED, when set, points the installer at another feed than Feed.
/// </summary>
public static InstallerEngine Production(string root, Action<Progress> report) { return new InstallerEngine(root, Environment.GetEnvironmentVariable("AURORA_FEED") ?? Feed, Encoding.UTF8.GetString(ReadResource("Aurora.PublicKey")), ReadResource("Aurora.Bootstrap"), report); }
/// <summary>
/// Does nothing when no report callback was given.
/// </summary>
void Tell(string text, long done=0, long total=0, bool bytes=false) { if(report!=null) report(new Progress{text=text,done=done,total=total,bytes=bytes}); }
/// <summary>
/// The embedded launcher must match LauncherHash. An existing launcher must match that hash or one
/// of the listed accepted ones. Opening it with FileShare.None throws if another process holds it.
/// An existing config must name the same feed, and any running AuroraLauncher from this root blocks
/// the install.
/// </summary>
void GuardBootstrap() { string target=Path.Combine(root,"AuroraLauncher.exe"), cfg=Path.Combine(root,"AuroraLauncher.json"); if(PatchEngine.Digest(launcher)!=LauncherHash) throw new IOException("Installer launcher checksum mismatch."); if(File.Exists(target)) { string h=PatchEngine.Hash(target); if(h!=LauncherHash&&h!="0ac458cfc291a6e2ab888820d1ab4dbf20a7e49a656952f5801d6b0a28050538"&&h!="6a230f3b4d4c4f87d23026221ec97e1ed8924af185ac461834e866b81b2c4394"&&h!="4f9e4ce3004b9a8a8cd557ce303f131634f95560b495a9aa9abac833f0760845") throw new IOException("This folder has a different launcher. Use a new folder or the latest installer."); using(new FileStream(target,FileMode.Open,FileAccess.ReadWrite,FileShare.None)) {} } if(File.Exists(cfg)&&Json.Read<LauncherConfig>(File.ReadAllText(cfg)).feed!=feed) throw new IOException("This folder belongs to a different server. Choose a new folder."); foreach(Process p in Process.GetProcessesByName("AuroraLauncher")) using(p) { try { if(string.Equals(Path.GetDirectoryName(p.MainModule.FileName),root,StringComparison.OrdinalIgnoreCase)) throw new IOException("Close the launcher in this folder before installing."); } catch(System.ComponentModel.Win32Exception) { throw new IOException("Cannot check the running launcher. Close it and try again."); } } }
public InstallResult Install(CancellationToken token,bool desktop,string language,bool shortcuts=true) {
 // install.lock is opened without sharing, so a second installer on the same folder fails here
 // until this block ends.
 GuardBootstrap(); Directory.CreateDirectory(root); string meta=Path.Combine(root,".aurora"); Directory.CreateDirectory(meta); using(new FileStream(Path.Combine(meta,"install.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)) {
 // Each changed file counts its size once, and once more unless a cached copy with a matching size
 // and hash exists. For example, two changed 100 MB files with one cached need 300 MB, plus a 512
 // MB margin, which is 812 MB, shown rounded up as 1 GB.
 PatchEngine p=new PatchEngine(root,key,feed,report,(manifest,changed)=>{ long need=0; foreach(var f in changed) { token.ThrowIfCancellationRequested(); need+=f.size; string cache=PatchEngine.SafePath(root,".aurora/downloads/"+f.sha256,true); if(!(File.Exists(cache)&&new FileInfo(cache).Length==f.size&&PatchEngine.Hash(cache)==f.sha256)) need+=f.size; } DriveInfo d=new DriveInfo(Path.GetPathRoot(root)); if(d.AvailableFreeSpace<need+512L*1024*1024) throw new IOException("Not enough free space. Required: "+Math.Ceiling((need+512L*1024*1024)/1073741824.0)+" GB."); });
 Manifest m=null; bool stable=false;
 // At most three rounds. A round is stable only when both the version and the manifest digest
 // equal a fresh remote read taken after the update.
 for(int tries=0;tries<3;tries++) { m=p.Update(token,false); VerifiedRelease latest=p.ReadRemoteRelease(token); if(m.version==latest.manifest.version&&p.LastManifestDigest==latest.digest) { stable=true; break; } }
 if(!stable) throw new IOException("The server is publishing an update. Open this installer again in a moment.");
 // The guard runs again because the folder or running processes may have changed during the
 // download.
 token.ThrowIfCancellationRequested(); GuardBootstrap(); Tell("finishing");
 Atomic(Path.Combine(root,"AuroraLauncher.exe"),launcher); Atomic(Path.Combine(root,"AuroraLauncher.json"),Encoding.UTF8.GetBytes(Json.Write(new LauncherConfig{feed=feed})));
 // Existing settings are kept; only a fresh folder gets the chosen language.
 if(!File.Exists(Path.Combine(root,"GameSettings.ini"))) new GameSettings{language=language}.Save(root);
 // Both the Start menu and desktop shortcuts need shortcuts and desktop to be true.
 bool shortcut=false; if(shortcuts&&desktop) { string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"AURORA SKY2"); Directory.CreateDirectory(folder); Shortcut(Path.Combine(folder,"AURORA SKY2.lnk")); Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"AURORA SKY2.lnk")); shortcut=true; }
 // Cached downloads for manifest files are removed; failures are ignored, so stale cache entries
 // can remain.
 foreach(PatchFile f in m.files) { string c=PatchEngine.SafePath(root,".aurora/downloads/"+f.sha256,true); if(File.Exists(c)) { try { File.Delete(c); } catch(IOException) { } catch(UnauthorizedAccessException) { } } }
 var result=new InstallResult{root=root,version=m.version,files=m.files.Length,desktopShortcut=shortcut,launcherSha256=PatchEngine.Hash(Path.Combine(root,"AuroraLauncher.exe"))}; Atomic(Path.Combine(meta,"install-receipt.json"),Encoding.UTF8.GetBytes(Json.Write(result))); Tell("complete",1,1); return result; } }
/// <summary>
/// The data is flushed to disk in a temp file first, then swapped in with File.Replace, or moved
/// when no target exists yet.
/// </summary>
static void Atomic(string path,byte[] bytes) { string tmp=path+".installer-new"; using(System.IO.FileStream f=new System.IO.FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None)) { f.Write(bytes,0,bytes.Length); f.Flush(true); } if(File.Exists(path)) File.Replace(tmp,path,null); else File.Move(tmp,path); }
void Shortcut(string path) {
// An existing shortcut is left untouched. The shortcut is built through the WScript.Shell COM
// object, uses the launcher's first icon, and both COM objects are released after saving.
if(File.Exists(path)) return; Type shell = Type.GetTypeFromProgID("WScript.Shell"); dynamic obj = Activator.CreateInstance(shell); dynamic lnk = obj.CreateShortcut(path); lnk.TargetPath = Path.Combine(root,"AuroraLauncher.exe"); lnk.WorkingDirectory = root; lnk.Description = "AURORA SKY2"; lnk.IconLocation = lnk.TargetPath + ",0"; lnk.Save(); Marshal.FinalReleaseComObject(lnk); Marshal.FinalReleaseComObject(obj); }
}
}

/*
 * Decides where Codex logs, the Codex executable and an account folder are found, preferring paths
 * saved in a JSON settings file under Data.DataDir. The settings file is read lazily under one
 * lock; an unreadable file falls back to empty settings and sets a message. A missing executable
 * path triggers a search of PATH and known install folders, whose result, even null, is cached
 * until Apply or InvalidateDiscovery. Validate checks user-entered paths, and Apply writes them
 * and swaps the cached settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
namespace PearlMonitor {
 internal static class RuntimePaths {
  /// <summary>
  /// Discover takes its search roots from this object rather than the environment, so the roots can
  /// be supplied by the caller.
  /// </summary>
  internal sealed class DiscoveryRoots { internal string Profile, Local, Roaming, ProgramFiles, PathVariable; }
  /// <summary>
  /// gate guards all four cached fields; discoveryDone is separate so a null search result is
  /// cached too.
  /// </summary>
  const string SettingsFile="environment-settings.json"; static readonly object gate=new object(); static RuntimeSettings settings; static string settingsError="", discovered; static bool discoveryDone;
  internal static RuntimeSettings Settings { get { lock(gate){ if(settings==null)Load(); return settings; } } }
  internal static string SettingsError { get { lock(gate){ if(settings==null)Load(); return settingsError; } } }
  /// <summary>
  /// Recomputed on every read, so environment variable changes take effect immediately.
  /// </summary>
  internal static string LogHome { get { return ResolveLogHome(Settings,Environment.GetEnvironmentVariable,Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)); } }
  internal static string CodexExecutable { get {
   // A saved path is returned as is, without validation.
   string saved=Settings.CodexExecutable; if(!string.IsNullOrWhiteSpace(saved))return saved;
   // The search runs while holding the lock, so concurrent readers wait and it runs at most once
   // until invalidated.
   lock(gate){ if(!discoveryDone){ discovered=Discover(new DiscoveryRoots{Profile=Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),Local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Roaming=Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),ProgramFiles=Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),PathVariable=Environment.GetEnvironmentVariable("PATH")}); discoveryDone=true; } return discovered; } } }
  static void Load(){
   // A missing file leaves empty settings and no error message.
   settings=new RuntimeSettings(); settingsError=""; string file=Path.Combine(Data.DataDir,SettingsFile); if(!File.Exists(file))return;
   // Any read or parse failure discards partly filled settings via the catch.
   try{ var v=Data.Parse(File.ReadAllText(file,Encoding.UTF8)); settings.LogHome=Data.S(v,"logHome"); settings.CodexExecutable=Data.S(v,"codexExecutable"); settings.AccountHome=Data.S(v,"accountHome"); }
   catch{ settings=new RuntimeSettings(); settingsError="环境设置文件无法读取，已改用自动识别。"; }
  }
  /// <summary>
  /// Precedence is the saved path, CODEX_MONITOR_HOME, CODEX_HOME, then .codex under the profile.
  /// </summary>
  internal static string ResolveLogHome(RuntimeSettings s,Func<string,string> env,string profile){
   if(!string.IsNullOrWhiteSpace(s.LogHome))return s.LogHome;
   foreach(string name in new[]{"CODEX_MONITOR_HOME","CODEX_HOME"}){ string v=env(name); if(!string.IsNullOrWhiteSpace(v))return v; }
   return Path.Combine(profile,".codex");
  }
  /// <summary>
  /// IsPathRooted accepts C:logs and \logs, which this rejects; C:\logs and \\server\share pass.
  /// &amp;&amp; binds tighter than ||.
  /// </summary>
  static bool Qualified(string p){ if(!Path.IsPathRooted(p))return false; if(Path.DirectorySeparatorChar=='/')return p[0]=='/'; return p.Length>2&&p[1]==':'&&(p[2]=='\\'||p[2]=='/')||p.StartsWith(@"\\")||p.StartsWith("//"); }
  /// <summary>
  /// Returns an empty string for an existing folder and a message otherwise.
  /// </summary>
  static string Folder(string path,string what){ if(File.Exists(path))return what+"应是文件夹，不是文件。"; return Directory.Exists(path)?"":what+"不存在，请确认路径。"; }
  internal static string Validate(RuntimeSettings s){
   var fields=new[]{Tuple.Create(s.LogHome,"日志目录",(Func<string,string>)CheckLogHome),Tuple.Create(s.CodexExecutable,"Codex 程序",(Func<string,string>)ValidateExecutable),Tuple.Create(s.AccountHome,"账户配置目录",(Func<string,string>)(p=>Folder(p,"账户配置目录")))};
   // Empty fields are skipped; the first failing field, in log, executable, account order, decides
   // the message.
   foreach(var f in fields){ if(string.IsNullOrWhiteSpace(f.Item1))continue; if(!Qualified(f.Item1))return f.Item2+"必须是完整的绝对路径（例如 C:\\Users\\…）。"; string error=f.Item3(f.Item1); if(error!="")return error; }
   return "";
  }
  internal static string CheckLogHome(string home){
   if(string.IsNullOrWhiteSpace(home))return "日志目录为空。"; string error=Folder(home,"日志目录"); if(error!="")return error;
   // The two subfolders may be missing but must not be files.
   foreach(string sub in new[]{"sessions","archived_sessions"}) if(File.Exists(Path.Combine(home,sub)))return "日志目录中的 "+sub+" 应是文件夹，不是文件。";
   // Any() forces enumeration, surfacing permission errors as a message.
   try{ Directory.EnumerateFileSystemEntries(home).Any(); return ""; }catch{ return "日志目录无法读取，请检查权限。"; }
  }
  internal static string ValidateExecutable(string path){
   if(!File.Exists(path))return "Codex 程序不存在，请确认路径。";
   if(!Path.GetExtension(path).Equals(".exe",StringComparison.OrdinalIgnoreCase))return "请选择 Codex 的 .exe 程序，不是脚本。";
   try{ byte[] b=new byte[4096]; int n; using(var f=File.OpenRead(path))n=f.Read(b,0,b.Length);
    // In an MZ file the 32-bit value at offset 0x3C gives the PE header offset; requiring 64 bytes
    // keeps that read in bounds.
    int pe=n>=64&&b[0]=='M'&&b[1]=='Z'?BitConverter.ToInt32(b,0x3C):-1;
    // The header must lie inside the 4096 bytes read; a negative or too-large offset fails.
    if(pe>=64&&pe+4<=n&&b[pe]=='P'&&b[pe+1]=='E'&&b[pe+2]==0&&b[pe+3]==0)return "";
   }catch{}
   return "所选文件不是有效的可执行程序。";
  }
  static string Valid(string file){ return ValidateExecutable(file)==""?file:null; }
  static string Newest(string parent,string pattern,string tail){
   // Checks at most the 16 most recently written matching folders, newest first; a missing parent
   // yields null.
   try{ foreach(var d in new DirectoryInfo(parent).GetDirectories(pattern).OrderByDescending(x=>x.LastWriteTimeUtc).Take(16)){ string f=Valid(Path.Combine(d.FullName,tail)); if(f!=null)return f; } }catch{}
   return null;
  }
  internal static string Discover(DiscoveryRoots r){
   // PATH entries are searched first; quoted entries are unquoted, and entries that make
   // Path.Combine throw are skipped.
   foreach(string dir in (r.PathVariable??"").Split(Path.PathSeparator)){ string d=dir.Trim().Trim('"'); if(d.Length==0)continue; try{ string f=Valid(Path.Combine(d,"codex.exe")); if(f!=null)return f; }catch{} }
   string found=r.Local==null?null:Newest(Path.Combine(r.Local,"OpenAI","Codex","bin"),"*","codex.exe");
   if(found==null&&r.Roaming!=null)found=Valid(Path.Combine(r.Roaming,"npm","node_modules","@openai","codex","node_modules","@openai","codex-win32-x64","vendor","x86_64-pc-windows-msvc","codex","codex.exe"));
   if(found==null&&r.ProgramFiles!=null)found=Newest(Path.Combine(r.ProgramFiles,"WindowsApps"),"OpenAI.Codex_*",Path.Combine("app","resources","codex.exe"));
   return found;
  }
  internal static void InvalidateDiscovery(){ lock(gate){ discoveryDone=false; discovered=null; } }
  internal static void WriteSettings(string folder,RuntimeSettings s){
   Directory.CreateDirectory(folder);
   // Null settings are written as empty strings.
   Data.Write(Path.Combine(folder,SettingsFile),new JavaScriptSerializer().Serialize(new Dictionary<string,object>{{"logHome",s.LogHome??""},{"codexExecutable",s.CodexExecutable??""},{"accountHome",s.AccountHome??""}}));
  }
  /// <summary>
  /// The file is written first, so a failed write throws before the cached settings change;
  /// invalidation makes an empty executable setting trigger a fresh search.
  /// </summary>
  internal static void Apply(RuntimeSettings s){ WriteSettings(Data.DataDir,s); lock(gate){ settings=s.Clone(); settingsError=""; } InvalidateDiscovery(); }
  /// <summary>
  /// Without an account folder the child keeps the inherited CODEX_HOME.
  /// </summary>
  internal static void ConfigureAccountProcess(ProcessStartInfo info,string accountHome){ if(!string.IsNullOrWhiteSpace(accountHome))info.EnvironmentVariables["CODEX_HOME"]=accountHome; }
 }
}

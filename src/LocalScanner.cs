/*
 * Incrementally totals token usage from Codex rollout JSONL files under the home's sessions and
 * archived_sessions folders. Per-file progress is kept in a version-1 cache file, so later scans
 * only read bytes appended since the last scan. Scan loads the cache once and drops entries for
 * vanished files. Read passes each new complete line to Event, which turns token_count events into
 * deltas against the previous cumulative counts. Scan then merges per-file totals, per-day sums
 * and warning counters, taking titles from session_index.jsonl and then from the highest-numbered
 * state database.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
namespace PearlMonitor {
 internal sealed class LocalScanner {
  /// <summary>
  /// The order of K fixes the index of every long[] below: 0 input, 1 cached input, 2 output, 3
  /// reasoning output, 4 total.
  /// </summary>
  static readonly string[] K={"input_tokens","cached_input_tokens","output_tokens","reasoning_output_tokens","total_tokens"};
  /// <summary>
  /// gate is static, so scans from all instances run one at a time, though each instance keeps its
  /// own files map.
  /// </summary>
  static readonly object gate=new object();
  readonly string home,cachePath; readonly JsonEventProbe probe=new JsonEventProbe(); Dictionary<string,object> files;
  internal LocalScanner(string home,string dataDir){this.home=home;cachePath=Path.Combine(dataDir,"cache-v1.json");}
  internal Dictionary<string,object> Scan(){return Scan(DateTime.Now);}
  internal Dictionary<string,object> Scan(DateTime today){
   lock(gate){
    // The cache is loaded only on the first scan. An unreadable file or another version starts
    // from an empty map, which makes every file be read again from offset 0.
    if(files==null){ try{ var c=Data.Parse(File.ReadAllText(cachePath,Encoding.UTF8)); if(Data.N(c,"version")==1)files=Data.Get(c,"files") as Dictionary<string,object>; }catch{} if(files==null)files=new Dictionary<string,object>(); }
    // Each folder's paths are sorted ordinally, and sessions comes before archived_sessions; this
    // order decides which copy wins when two files share an id.
    var found=new[]{"sessions","archived_sessions"}.Select(d=>Path.Combine(home,d)).Where(Directory.Exists).SelectMany(d=>Directory.EnumerateFiles(d,"rollout-*.jsonl",SearchOption.AllDirectories).OrderBy(p=>p,StringComparer.Ordinal)).ToList();
    bool changed=false;
    // Except yields cached paths no longer on disk. ToList is needed because files changes inside
    // the loop.
    foreach(string p in files.Keys.Except(found).ToList()){files.Remove(p);changed=true;}
    foreach(string p in found)changed|=Read(p);
    // The cache is rewritten only when an entry was added, removed or advanced; MaxJsonLength is
    // raised to int.MaxValue so a large cache can be serialized.
    if(changed){ Directory.CreateDirectory(Path.GetDirectoryName(cachePath)); Data.Write(cachePath,new JavaScriptSerializer{MaxJsonLength=int.MaxValue}.Serialize(new Dictionary<string,object>{{"version",1},{"files",files}})); }
    var titles=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); string index=Path.Combine(home,"session_index.jsonl");
    // FileShare.ReadWrite|Delete lets the index be read while another process writes it. Bad lines
    // are skipped, and a later line overwrites an earlier title for the same id, ignoring case.
    if(File.Exists(index)) using(var r=new StreamReader(new FileStream(index,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete),Encoding.UTF8)) for(string line;(line=r.ReadLine())!=null;) try{ var x=Data.Parse(line); if(Data.S(x,"id")!="")titles[Data.S(x,"id")]=Data.S(x,"thread_name"); }catch{}
    // Picks the state_N.sqlite with the largest N, so state_12 beats state_9; at most 18 digits
    // keeps long.Parse from overflowing.
    var db=Directory.GetFiles(home,"state_*.sqlite").Select(f=>Regex.Match(Path.GetFileName(f),@"^state_(\d{1,18})\.sqlite$")).Where(m=>m.Success).OrderByDescending(m=>long.Parse(m.Groups[1].Value)).FirstOrDefault();
    if(db!=null)NativeSqlite.TryReadTitles(Path.Combine(home,db.Value),titles);
    // Files sharing an id count once, from the first path in found order, and duplicateFiles
    // reports how many were skipped.
    var chosen=found.GroupBy(Id).Select(g=>g.First()).ToList(); string tk=Data.DateKey(today),yk=Data.DateKey(today.AddDays(-1));
    long[] tot=new long[5],w=new long[4]; var days=new Dictionary<string,object>(); var sessions=new List<object>();
    foreach(string p in chosen){
     var e=(Dictionary<string,object>)files[p]; var ed=Data.Obj(Data.Get(e,"days")); string title; titles.TryGetValue(Id(p),out title);
     tot=Sum(tot,L(Data.Get(e,"totals"))); foreach(var kv in ed)days[kv.Key]=D(Sum(L(Data.Get(days,kv.Key)),L(kv.Value)));
     // Warning counters add up by position, in the same order as the output names.
     w=new[]{"duplicates","regressions","invalid","unattributed"}.Select((k,i)=>w[i]+Data.N(e,k)).ToArray();
     sessions.Add(new Dictionary<string,object>{{"id",Id(p)},{"title",title??""},{"lastAt",Data.Get(e,"lastAt")},{"totals",D(L(Data.Get(e,"totals")))},{"today",D(L(Data.Get(ed,tk)))},{"yesterday",D(L(Data.Get(ed,yk)))}});
    }
    return new Dictionary<string,object>{{"totals",D(tot)},{"today",D(L(Data.Get(days,tk)))},{"yesterday",D(L(Data.Get(days,yk)))},{"days",days},{"sessions",sessions.ToArray()},
     {"warnings",new Dictionary<string,object>{{"duplicateEvents",w[0]},{"regressions",w[1]},{"invalid",w[2]},{"unattributed",w[3]}}},
     {"fileCount",found.Count},{"duplicateFiles",found.Count-chosen.Count},{"updatedAt",DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture)}};
   }
  }
  bool Read(string p){
   var e=Data.Get(files,p) as Dictionary<string,object>; bool changed=false;
   using(var s=new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)){
    long len=s.Length;
    // The cached entry is discarded, forcing a full re-read, when the file is shorter than the
    // saved offset. The same happens when the hash of the bytes before the offset no longer
    // matches, meaning earlier content was rewritten.
    if(e!=null){ long o=Data.N(e,"offset"); string t=Data.S(e,"tail"); if(len<o||t!=""&&t!=Tail(s,o))e=null; }
    if(e==null){ e=new Dictionary<string,object>{{"id",Id(p)},{"offset",0L},{"prev",null},{"totals",D(new long[5])},{"days",new Dictionary<string,object>()},{"lastAt",null},{"events",0},{"duplicates",0},{"regressions",0},{"invalid",0},{"unattributed",0}}; files[p]=e; changed=true; }
    long off=Data.N(e,"offset"); if(len<=off)return changed;
    // Only bytes up to the last newline are used, so a half-written final line waits for the next
    // scan; the offset advances by exactly that many bytes.
    byte[] b=Bytes(s,off,len-off); int end=Array.LastIndexOf(b,(byte)10)+1; if(end==0)return changed;
    // A plain substring test skips lines that cannot be token events before any JSON work.
    foreach(string line in Encoding.UTF8.GetString(b,0,end).Split('\n')) if(line.Contains("token_count"))Event(e,line);
    e["offset"]=off+end; e["tail"]=Tail(s,off+end); return true;
   }
  }
  void Event(Dictionary<string,object> e,string line){
   // A probe result of 0 ignores the line and a positive one parses it. A negative result, like a
   // failed parse, counts as invalid.
   int c=probe.Classify(Encoding.UTF8.GetBytes(line)); Dictionary<string,object> o=null; if(c==0)return;
   if(c>0)try{ o=Data.Parse(line); }catch{} if(o==null){Inc(e,"invalid");return;}
   var u=Data.Get(Data.Obj(Data.Get(Data.Obj(Data.Get(o,"payload")),"info")),"total_token_usage") as Dictionary<string,object>; if(u==null)return;
   // All five counters must be whole numbers in 0..2^53-1; one bad value makes the whole event
   // invalid.
   long[] cur=new long[5]; for(int i=0;i<5;i++) if(!Count(Data.Get(u,K[i]),out cur[i])){Inc(e,"invalid");return;}
   // Usage is cumulative, so the delta is the current minus the previous counts; a file's first
   // event counts in full. Example: previous input 100 and current 160 give a delta of 60.
   long[] prev=Data.Get(e,"prev")==null?null:L(e["prev"]), d=prev==null?cur:cur.Select((v,i)=>v-prev[i]).ToArray();
   if(prev!=null&&d.All(v=>v==0)){Inc(e,"duplicates");return;}
   // prev moves to the current counts before the checks below, so after a regression the next
   // event is measured from the lower values.
   e["prev"]=D(cur);
   if(d.Any(v=>v<0)){Inc(e,"regressions");return;}
   // Within one delta, cached input may not exceed input, and reasoning output may not exceed
   // output.
   if(d[1]>d[0]||d[3]>d[2]){Inc(e,"invalid");return;}
   Inc(e,"events"); e["totals"]=D(Sum(L(Data.Get(e,"totals")),d));
   // Totals are already added when the timestamp fails; such an event is missing only from the
   // per-day sums. A timestamp without an offset is read as UTC, and the day key uses local time.
   DateTimeOffset t; if(!DateTimeOffset.TryParse(Data.S(o,"timestamp"),CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out t)){Inc(e,"unattributed");return;}
   var days=Data.Obj(Data.Get(e,"days")); string k=Data.DateKey(t.LocalDateTime); days[k]=D(Sum(L(Data.Get(days,k)),d)); e["days"]=days; e["lastAt"]=t.UtcDateTime.ToString("o",CultureInfo.InvariantCulture);
  }
  /// <summary>
  /// Decimal conversion catches doubles too large for decimal; the same whole-number 0..2^53-1 rule
  /// as lifetimeTokens then applies.
  /// </summary>
  static bool Count(object v,out long n){ n=0; decimal d; if(!(v is int||v is long||v is decimal||v is double))return false; try{d=Convert.ToDecimal(v,CultureInfo.InvariantCulture);}catch(OverflowException){return false;} if(d<0||d>=9007199254740992m||d!=decimal.Truncate(d))return false; n=(long)d; return true; }
  static void Inc(Dictionary<string,object> e,string k){e[k]=Data.N(e,k)+1;}
  /// <summary>
  /// The session id is the file name's trailing GUID, lowercased, or the whole name when none
  /// matches.
  /// </summary>
  static string Id(string p){ string n=Path.GetFileNameWithoutExtension(p); Match m=Regex.Match(n,@"[0-9a-fA-F]{8}-(?:[0-9a-fA-F]{4}-){3}[0-9a-fA-F]{12}$"); return (m.Success?m.Value:n).ToLowerInvariant(); }
  static long[] L(object o){ var x=Data.Obj(o); return K.Select(k=>Data.N(x,k)).ToArray(); }
  static long[] Sum(long[] a,long[] b){ return a.Select((v,i)=>v+b[i]).ToArray(); }
  static Dictionary<string,object> D(long[] a){ var d=new Dictionary<string,object>(); for(int i=0;i<5;i++)d[K[i]]=a[i]; return d; }
  /// <summary>
  /// Fingerprints with SHA-1 up to 4096 bytes ending at end, or fewer near the start of the file.
  /// </summary>
  static string Tail(FileStream s,long end){ long at=Math.Max(0,end-4096); using(var h=SHA1.Create())return Convert.ToBase64String(h.ComputeHash(Bytes(s,at,end-at))); }
  /// <summary>
  /// Reads until n bytes or end of file, then shrinks the array to what was actually read.
  /// </summary>
  static byte[] Bytes(FileStream s,long at,long n){ var b=new byte[n]; s.Position=at; int i=0,r; while(i<n&&(r=s.Read(b,i,(int)n-i))>0)i+=r; Array.Resize(ref b,i); return b; }
 }
}

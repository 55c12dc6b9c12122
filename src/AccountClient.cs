/*
 * Reads quota and lifetime token usage from a Codex CLI "app-server" child process over
 * line-delimited JSON. It turns the replies into normalized dictionaries or Chinese user-facing
 * error text. Read starts the process and sends initialize, initialized and two reads with ids 2
 * and 3. It then feeds each output line to a ResponseSession until both halves are settled or 20
 * seconds pass. The session settles each half once and hands the optional observer a copy as it
 * does. FailPending then marks any half still open with the final failure text, and Snapshot
 * returns copies of everything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
namespace PearlMonitor {
 internal static class AccountClient {
  /// <summary>
  /// Only the numeric types a JSON deserializer produces count here; a string holding digits does
  /// not.
  /// </summary>
  static bool Number(object v){ return v is int||v is long||v is decimal||v is double; }
  /// <summary>
  /// Round-trip "o" format with invariant culture keeps observedAt sortable and independent of the
  /// machine's culture.
  /// </summary>
  static string Stamp(DateTime now){ return now.ToString("o",CultureInfo.InvariantCulture); }
  internal static Dictionary<string,object> NormalizeQuota(Dictionary<string,object> result,DateTime now){
   var by=Data.Get(result,"rateLimitsByLimitId")as Dictionary<string,object>; var buckets=new List<object>();
   // The per-limit map wins. When it is missing or empty, a lone "rateLimits" object is wrapped
   // under the key "codex", and with neither the result has no buckets.
   if(by==null||by.Count==0)by=Data.Get(result,"rateLimits") is Dictionary<string,object>?new Dictionary<string,object>{{"codex",result["rateLimits"]}}:new Dictionary<string,object>();
   foreach(var p in by){ var b=Data.Obj(p.Value); var ws=new List<object>();
    foreach(string k in new[]{"primary","secondary"}){ var w=Data.Obj(Data.Get(b,k)); object u=Data.Get(w,"usedPercent"),m=Data.Get(w,"windowDurationMins"),r=Data.Get(w,"resetsAt");
     // A window is dropped unless usedPercent is a number within 0..100, so 104 or the string "20"
     // skip it. Duration and reset time are kept only if numeric, otherwise null.
     if(!Number(u)||Convert.ToDouble(u)<0||Convert.ToDouble(u)>100)continue;
     ws.Add(new Dictionary<string,object>{{"usedPercent",Convert.ToDouble(u)},{"windowDurationMins",Number(m)?m:null},{"resetsAt",Number(r)?r:null}}); }
    // The id falls back to the map key and the label to the id; a bucket left with no valid window
    // is omitted.
    string id=Data.S(b,"limitId"),name=Data.S(b,"limitName"); if(id=="")id=p.Key;
    if(ws.Count>0)buckets.Add(new Dictionary<string,object>{{"id",id},{"label",name!=""?name:id},{"windows",ws.ToArray()}}); }
   return new Dictionary<string,object>{{"source","Codex app-server"},{"observedAt",Stamp(now)},{"buckets",buckets.ToArray()}};
  }
  internal static Dictionary<string,object> NormalizeAccount(Dictionary<string,object> result,DateTime now){
   // A missing summary or a non-numeric value becomes -1, which fails the range test and throws.
   // The bound 9007199254740991 is 2^53-1, the largest whole number a double holds exactly.
   object v=Data.Get(Data.Obj(Data.Get(result,"summary")),"lifetimeTokens"); double n=Number(v)?Convert.ToDouble(v):-1;
   if(n<0||n>9007199254740991d||Math.Floor(n)!=n)throw new ArgumentException("lifetimeTokens is not a whole number in 0..2^53-1");
   return new Dictionary<string,object>{{"lifetimeTokens",(long)n},{"observedAt",Stamp(now)}};
  }
  internal static string DescribeError(Dictionary<string,object> error,string what){
   // Order of the tests matters: the API-key check runs first, so a message naming both an API key
   // and login reads as an API-key sign-in. Codes -32601 and -32600 are JSON-RPC method-not-found
   // and invalid-request, read here as an outdated CLI.
   object c=Data.Get(error,"code"); long code=Number(c)?Convert.ToInt64(c):0; string m=Data.S(error,"message").ToLowerInvariant();
   if(m.Contains("api key")||m.Contains("apikey"))return what+"需要 ChatGPT 账户登录：当前登录方式为 API 密钥，无法读取";
   if(code==-32601||code==-32600)return what+"暂不可读：当前 Codex CLI 版本不支持此接口，请更新 Codex";
   if(code==401||m.Contains("expired")||m.Contains("login")||m.Contains("logged in")||m.Contains("unauthorized"))return what+"读取失败：登录已失效，请在 Codex 中重新登录";
   if(m.Contains("network")||m.Contains("connect"))return what+"读取失败：网络连接异常，请检查网络后重试";
   if(m.Contains("timed out")||m.Contains("timeout"))return what+"读取失败：服务响应超时，请稍后重试";
   if(code==403||m.Contains("forbidden"))return what+"读取失败：当前账户没有访问权限";
   return what+"读取失败，请稍后重试";
  }
  internal static AccountSnapshot Read(string executable,string accountHome,Action<AccountSnapshot> observer){
   var s=new ResponseSession(observer);
   // With no usable executable both halves settle at once with the same message, and no process is
   // started.
   if(string.IsNullOrWhiteSpace(executable)||!File.Exists(executable)){s.FailPending("未找到 Codex CLI，请在环境设置中选择 codex.exe");return s.Snapshot();}
   var info=new ProcessStartInfo(executable,"app-server"){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,RedirectStandardInput=true,RedirectStandardOutput=true,StandardOutputEncoding=new UTF8Encoding(false)};
   // fail starts as the timeout text because leaving the loop at the deadline sets nothing else.
   RuntimePaths.ConfigureAccountProcess(info,accountHome); string fail="账户服务响应超时，请稍后重试"; Process p=null;
   try{
    p=Process.Start(info); var w=new StreamWriter(p.StandardInput.BaseStream,new UTF8Encoding(false)){AutoFlush=true,NewLine="\n"};
    w.WriteLine("{\"id\":1,\"method\":\"initialize\",\"params\":{\"clientInfo\":{\"name\":\"codex_monitor_pearl\",\"title\":\"Codex Monitor Pearl\",\"version\":\"1.0\"},\"capabilities\":{\"experimentalApi\":true}}}");
    w.WriteLine("{\"method\":\"initialized\"}"); w.WriteLine("{\"id\":2,\"method\":\"account/rateLimits/read\"}"); w.WriteLine("{\"id\":3,\"method\":\"account/usage/read\"}");
    // One deadline covers all reads: each ReadLineAsync waits only for the time still left, so a
    // silent process ends the loop after at most 20 seconds.
    DateTime end=DateTime.UtcNow.AddSeconds(20);
    while(!s.Done){ var t=p.StandardOutput.ReadLineAsync(); var left=end-DateTime.UtcNow; if(left<=TimeSpan.Zero||!t.Wait(left))break;
     // A null line means stdout closed. A line whose parse throws ArgumentException is skipped and
     // does not end the session.
     if(t.Result==null){fail="Codex CLI 已退出，未返回账户数据";break;} Dictionary<string,object> m; try{m=Data.Parse(t.Result);}catch(ArgumentException){continue;} s.Accept(m,DateTime.UtcNow); }
   }catch(Exception){fail="无法启动 Codex CLI，请检查环境设置中的 codex.exe";}
   finally{ if(p!=null){ try{if(!p.HasExited)p.Kill();}catch{} p.Dispose(); } }
   s.FailPending(fail); return s.Snapshot();
  }
  /// <summary>
  /// Deep-copies nested dictionaries and object arrays, so holders of a copy cannot change the
  /// session's stored results; other values are passed through as they are.
  /// </summary>
  static object Copy(object v){ var d=v as Dictionary<string,object>; if(d!=null){ var c=new Dictionary<string,object>(); foreach(var p in d)c[p.Key]=Copy(p.Value); return c; } var a=v as object[]; return a!=null?Array.ConvertAll(a,Copy):v; }
  internal sealed class ResponseSession {
   readonly Action<AccountSnapshot> observer; Dictionary<string,object> quota,account; string quotaError="",accountError=""; bool quotaDone,accountDone;
   internal ResponseSession():this(null){}
   internal ResponseSession(Action<AccountSnapshot> observer){this.observer=observer;}
   internal bool Done{get{return quotaDone&&accountDone;}}
   internal bool Accept(Dictionary<string,object> message,DateTime now){
    // Only int ids are handled, and nothing is taken once both halves are done; messages without
    // an id return false.
    object id=Data.Get(message,"id"); if(!(id is int)||Done)return false; var err=Data.Get(message,"error") as Dictionary<string,object>; var r=Data.Obj(Data.Get(message,"result"));
    switch((int)id){
     // An initialize error settles both halves with that error. A successful initialize settles
     // nothing, yet still returns true.
     case 1: if(err!=null){Resolve(true,null,DescribeError(err,"额度"));Resolve(false,null,DescribeError(err,"账户累计用量"));} return true;
     case 2: return Resolve(true,err==null?NormalizeQuota(r,now):null,err==null?"":DescribeError(err,"额度"));
     case 3: if(err!=null)return Resolve(false,null,DescribeError(err,"账户累计用量"));
      // A lifetime total that fails NormalizeAccount is reported as invalid data, not as a server
      // error.
      try{return Resolve(false,NormalizeAccount(r,now),"");}catch(ArgumentException){return Resolve(false,null,"账户累计用量数据无效");}
    }
    return false;
   }
   bool Resolve(bool q,Dictionary<string,object> value,string error){
    // The first resolution of a half wins. Later calls, including FailPending after a success,
    // return false and change nothing.
    if(q?quotaDone:accountDone)return false;
    if(q){quotaDone=true;quota=value;quotaError=error;}else{accountDone=true;account=value;accountError=error;}
    // The observer gets only the half just settled, as a copy. Its exceptions are swallowed so
    // that the session carries on.
    if(observer!=null)try{observer(q?new AccountSnapshot{Quota=(Dictionary<string,object>)Copy(value),QuotaError=error}:new AccountSnapshot{Account=(Dictionary<string,object>)Copy(value),AccountError=error});}catch{}
    return true;
   }
   internal void FailPending(string error){Resolve(true,null,error);Resolve(false,null,error);}
   internal AccountSnapshot Snapshot(){return new AccountSnapshot{Quota=(Dictionary<string,object>)Copy(quota),Account=(Dictionary<string,object>)Copy(account),QuotaError=quotaError,AccountError=accountError};}
  }
 }
}

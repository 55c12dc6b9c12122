// Plain stand-in for the Codex CLI's app-server, which fronts OpenAI's account and billing service and cannot be had here.
// It answers only what AccountClient calls: the account methods pass through account-stand-in.json from CODEX_HOME.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
namespace CodexStandIn {
 static class Program {
  static object Get(Dictionary<string,object> d,string k){ object v; return d!=null&&d.TryGetValue(k,out v)?v:null; }
  static int Main(string[] args){
   if(args.Length==0||args[0]!="app-server")return 2;
   var js=new JavaScriptSerializer(); var utf8=new UTF8Encoding(false); var input=new StreamReader(Console.OpenStandardInput(),utf8); var output=new StreamWriter(Console.OpenStandardOutput(),utf8){AutoFlush=true,NewLine="\n"};
   string home=Environment.GetEnvironmentVariable("CODEX_HOME"); if(string.IsNullOrEmpty(home))home=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".codex");
   string file=Path.Combine(home,"account-stand-in.json"),line;
   while((line=input.ReadLine())!=null){
    var m=js.DeserializeObject(line) as Dictionary<string,object>; object id=Get(m,"id"); string method=Get(m,"method") as string; if(id==null)continue;
    var reply=new Dictionary<string,object>{{"id",id}};
    if(method=="initialize")reply["result"]=new Dictionary<string,object>{{"userAgent","codex-stand-in"}};
    else if(method!="account/rateLimits/read"&&method!="account/usage/read")reply["error"]=new Dictionary<string,object>{{"code",-32601},{"message","Method not found"}};
    else if(!File.Exists(file))reply["error"]=new Dictionary<string,object>{{"code",401},{"message","not logged in"}};
    else{ var d=js.DeserializeObject(File.ReadAllText(file,Encoding.UTF8)) as Dictionary<string,object>;
     reply["result"]=method=="account/usage/read"?Get(d,"usage"):new Dictionary<string,object>{{"rateLimits",Get(d,"rateLimits")},{"rateLimitsByLimitId",Get(d,"rateLimitsByLimitId")}}; }
    output.WriteLine(js.Serialize(reply));
   }
   return 0;
  }
 }
}

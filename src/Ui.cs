/*
 * Builds and drives the monitor's main WPF window entirely in code: a custom title bar with five
 * page buttons and an overlay switch, plus overview, chat, trend, details and settings pages.
 * Outside self-test, dispatcher timers start a local log scan every 15 seconds and an account and
 * quota read every 60 seconds; each runs on a worker task and hands its result to Display or
 * AcceptBilling. Those paint only while the window is visible and not minimized; otherwise they
 * set pending flags that Restore consumes later. The source counter lets ClearSourceData discard
 * reads already in flight, and elements registered through N are later found by name.
 */
using System.Collections.Generic; using System.Diagnostics; using System.Drawing; using System.Drawing.Imaging; using System.Globalization; using System.IO; using System.Linq; using System.Runtime.InteropServices; using System.Runtime.Serialization.Json; using System.Text; using System.Text.RegularExpressions; using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Forms;
using System; using System.Threading.Tasks; using System.Windows.Controls; using System.Windows.Documents;
using Button=System.Windows.Controls.Button; using TextBox=System.Windows.Controls.TextBox; using DataGrid=System.Windows.Controls.DataGrid; using Control=System.Windows.Controls.Control; using Orientation=System.Windows.Controls.Orientation; using HorizontalAlignment=System.Windows.HorizontalAlignment;
using Color=System.Windows.Media.Color; using Brush=System.Windows.Media.Brush; using Brushes=System.Windows.Media.Brushes; using FontFamily=System.Windows.Media.FontFamily; using Point=System.Windows.Point; using Chrome=System.Windows.Shell.WindowChrome;
namespace PearlMonitor {
 internal sealed class MainController : IDisposable {
  /// <summary>
  /// Shared palette; Br freezes each brush, so the same static instances can be used by every
  /// element and dialog.
  /// </summary>
  static readonly Brush ink=Br("#302D34"),muted=Br("#786F80"),accent=Br("#A1649D"),line=Br("#EAE3ED"),paper=Br("#FFFCFF"),chosen=Br("#EEDCF1"),alert=Br("#B5475A");
  /// <summary>
  /// inv keeps percentages and parsed timestamps culture-independent; zh supplies the Chinese month
  /// and weekday names in the date header.
  /// </summary>
  static readonly CultureInfo inv=CultureInfo.InvariantCulture,zh=CultureInfo.GetCultureInfo("zh-CN");
  readonly bool selfTest; readonly Dictionary<string,FrameworkElement> named=new Dictionary<string,FrameworkElement>(); readonly List<DispatcherTimer> timers=new List<DispatcherTimer>();
  readonly ScaleTransform zoom=new ScaleTransform(); readonly FrameworkElement[] pages; readonly Button[] navs=new Button[5];
  readonly TextBox OverviewSearch,ChatSearch; readonly DataGrid RecentGrid,FullGrid; readonly Border track,thumb,QuotaFill; readonly TextBlock Comparison,RecentEmpty,Status; readonly Button QuotaPeriod,Subscription;
  /// <summary>
  /// quota keeps the last good quota dictionary so NextQuota and PaintBilling can redraw it; source
  /// is a generation number bumped by ClearSourceData; scanPending and billPending record paints
  /// skipped while hidden; quitting lets Closing really close.
  /// </summary>
  Dictionary<string,object> quota; string quotaError="",accountError="",quotaPeriod="7 天"; long? account; DateTime? accountAt; int period=7,source,opacity; bool overlayOn,scanPending,billPending,quitting;
  /// <summary>
  /// Both tasks start out completed, so the first Scan or Bill call starts a loop; while a loop is
  /// still running, later calls get that same task instead of starting a second one.
  /// </summary>
  Task scanTask=Task.FromResult(0),billTask=Task.FromResult(0);
  internal MainController(bool selfTest,bool firstLaunch){
   // Sizes are capped by the work area so the window still fits on screens smaller than the
   // 1050×760 minimum.
   this.selfTest=selfTest; Rows=new List<ChatRow>(); Details=new DetailsPanel(); Chart=new TrendChart(); var wa=SystemParameters.WorkArea;
   Window=new Window{Title="Codex 用量监控 · 浅色新版",MinWidth=Math.Min(1050,wa.Width),MinHeight=Math.Min(760,wa.Height),Width=Math.Min(1240,wa.Width),Height=Math.Min(860,wa.Height),WindowStartupLocation=WindowStartupLocation.CenterScreen,Background=Br("#F7F2F8"),Foreground=ink,FontFamily=new FontFamily("Microsoft YaHei UI"),FontSize=13};
   // The custom chrome turns the top 50 pixels into a draggable caption, which is why the button
   // panel must be marked hit-test visible for clicks to reach it.
   Chrome.SetWindowChrome(Window,new Chrome{CaptionHeight=50,ResizeBorderThickness=new Thickness(6),GlassFrameThickness=new Thickness(0),CornerRadius=new CornerRadius(0),UseAeroCaptionButtons=false});
   Window.Resources[typeof(Button)]=ButtonStyle();
   // A missing "enabled" value means the overlay is on. A missing opacity means 100; any stored
   // value is clamped to 20..100, so 5 becomes 20 and 150 becomes 100.
   var o=Data.Read("overlay-settings.json"); overlayOn=Data.Get(o,"enabled")==null||Convert.ToBoolean(Data.Get(o,"enabled")); opacity=Data.Get(o,"opacity")==null?100:(int)Math.Max(20,Math.Min(100,Data.N(o,"opacity")));
   var right=new StackPanel{Orientation=Orientation.Horizontal}; Chrome.SetIsHitTestVisibleInChrome(right,true);
   string[] ids={"NavOverview","NavChats","NavTrends","NavDetails","NavSettings"},titles={"概览","聊天","趋势","数据明细","设置"};
   // k copies the loop index because a for-loop variable is shared by every closure; capturing i
   // directly would make each button switch to page 5.
   for(int i=0;i<5;i++){int k=i; right.Children.Add(navs[i]=Flat(N(ids[i],Btn(titles[i],()=>SwitchPage(k)))));}
   thumb=N("OverlayThumb",new Border{Width=14,Height=14,CornerRadius=new CornerRadius(7),Background=Brushes.White,Margin=new Thickness(2),HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Center});
   track=N("OverlayTrack",new Border{Width=34,Height=18,CornerRadius=new CornerRadius(9),Child=thumb}); SoftMotion.SetSwitch(track,thumb,overlayOn,false);
   var toggle=Flat(N("OverlayToggle",Btn("",ToggleOverlay))); toggle.Content=new StackPanel{Orientation=Orientation.Horizontal,Children={new TextBlock{Text="浮窗",Margin=new Thickness(0,0,8,0),VerticalAlignment=VerticalAlignment.Center},track}}; toggle.Margin=new Thickness(14,0,10,0); toggle.ToolTip="显示或隐藏浮窗"; right.Children.Add(toggle);
   // The maximize button toggles between Maximized and Normal instead of only maximizing.
   right.Children.Add(Flat(N("Minimize",Btn("—",()=>Window.WindowState=WindowState.Minimized)),46)); right.Children.Add(Flat(N("Maximize",Btn("☐",()=>Window.WindowState=Window.WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized)),46)); right.Children.Add(Flat(N("Close",Btn("✕",Window.Close)),46));
   var brand=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(24,0,0,0),VerticalAlignment=VerticalAlignment.Center,Children={new Border{Width=22,Height=22,CornerRadius=new CornerRadius(7),Background=accent,Margin=new Thickness(0,0,10,0)},Tb("Codex 用量监控",16,ink,true),new TextBlock{Text="浅色新版",FontSize=12,Foreground=muted,Margin=new Thickness(8,3,0,0)}}};
   // The null middle item leaves the star column empty, pushing the brand to the left edge and the
   // buttons to the right.
   var bar=N("TitleBar",Lay(true,"Auto,*,Auto",0,brand,null,right)); bar.Height=60; bar.Background=paper;
   // The left-center origin makes the X scale set in ShowQuota shrink the bar toward its left
   // edge.
   Comparison=N("Comparison",Tb("",13,muted,false,2)); QuotaFill=N("QuotaFill",new Border{CornerRadius=new CornerRadius(4),RenderTransformOrigin=new Point(0,.5)});
   QuotaPeriod=N("QuotaPeriod",Small(Btn("7 天额度 ⇄",NextQuota))); QuotaPeriod.HorizontalAlignment=HorizontalAlignment.Right; Subscription=N("Subscription",Small(Btn("设置订阅日期",EditSubscription))); Subscription.Margin=new Thickness(0,6,0,0);
   var todayCard=Card(Stack(Lay(true,"*,Auto",0,Tb("今日 Token",13,muted),N("TodayDate",Tb("",13,muted))),N("TodayValue",Tb("—",32,accent,true,4)),Comparison,
    M(Lay(true,"*,*",14,Stack(Tb("昨日 Token",12,muted),N("YesterdayValue",Tb("—",20,ink,true,2))),Stack(Tb("缓存命中率",12,muted),N("CacheValue",Tb("—",20,accent,true,2)),N("CacheDetail",Tb("—",12,muted)))),14)));
   var quotaCard=Card(Stack(Lay(true,"*,Auto",0,Tb("订阅额度",13,muted),QuotaPeriod),N("QuotaValue",Tb("—",32,ink,true,2)),new Border{Height=8,CornerRadius=new CornerRadius(4),Background=Br("#F1E9F3"),Margin=new Thickness(0,8,0,8),Child=QuotaFill},
    N("QuotaDetail",Tb("—",12,muted)),Subscription,N("QuotaWarning",Hidden(Tb("",12,alert,true,6))),N("SubscriptionWarning",Hidden(Tb("",12,alert,true,6))),N("QuotaUpdated",Tb("",11,muted,false,6))));
   // Builds a small card whose value TextBlock is registered under the given name and starts as
   // "—" until Render fills it.
   Func<string,string,Brush,UIElement> metric=(label,name,fg)=>Card(Stack(Tb(label,12,muted),N(name,Tb("—",22,fg,true,2))),18,12);
   // The casts hold because Card returns a Border whose child is the StackPanel built by Stack;
   // the extra line shows when the account total was last read.
   var account=(Border)metric("账户累计 Token","AccountTotal",accent); ((StackPanel)account.Child).Children.Add(N("AccountUpdated",Tb("",11,muted,false,2)));
   // Each keystroke re-filters the recent list through ShowRecent.
   OverviewSearch=N("OverviewSearch",new TextBox{Width=200,Padding=new Thickness(8,4,8,4),ToolTip="搜索聊天标题"}); OverviewSearch.TextChanged+=(s,e)=>ShowRecent();
   // Each column spec is header|binding path|sort path|width, with an optional fifth format part,
   // separated by ";". Text columns such as TodayText therefore sort by the numeric Today
   // property.
   RecentGrid=N("RecentGrid",Table("聊天|Title|Title|*;最近活跃|LastText|Last|160;今日 Token|TodayText|Today|96;昨日 Token|YesterdayText|Yesterday|96;累计 Token|TotalText|Total|96;缓存命中率|RateText|Rate|92")); RecentGrid.Height=190;
   // The empty-state text lies over the grid in the same cell; it ignores hit testing so clicks
   // still reach the rows.
   RecentEmpty=N("RecentEmpty",Tb("",13,muted)); RecentEmpty.HorizontalAlignment=HorizontalAlignment.Center; RecentEmpty.VerticalAlignment=VerticalAlignment.Center; RecentEmpty.IsHitTestVisible=false;
   // "View all" copies the overview query into the chat search before switching, so the full list
   // opens already filtered the same way.
   var recent=Card(Stack(Lay(true,"*,Auto,Auto",10,Tb("最近聊天",15,ink,true),OverviewSearch,N("ViewAll",Btn("查看全部",()=>{ChatSearch.Text=OverviewSearch.Text;SwitchPage(1);}))),M(new Grid{Children={RecentGrid,RecentEmpty}},8)),18,12);
   Status=N("Status",Tb("",12,muted)); Status.VerticalAlignment=VerticalAlignment.Center;
   // The null fourth item leaves an empty star row that pushes the status line and refresh buttons
   // to the bottom.
   var overview=N("OverviewPage",Lay(false,"Auto,Auto,Auto,*,Auto",12,Lay(true,"1.1*,*",14,todayCard,quotaCard),Lay(true,"*,*,*,1.4*",12,metric("本机累计 Token","LocalTotal",ink),metric("历史输入","HistoryInput",ink),metric("历史输出","HistoryOutput",ink),account),recent,null,
    Lay(true,"*,Auto,Auto",10,Status,N("ViewDataDetails",Btn("查看数据明细",()=>SwitchPage(3))),N("Refresh",Btn("刷新",RefreshNow))))); overview.Margin=new Thickness(24,12,24,14);
   // The Current column shows the marker set by UpdateCurrent; Input and Output use the N0 format
   // for thousands separators.
   FullGrid=N("FullGrid",Table("当前|Current|Current|52;聊天|Title|Title|*;最近活跃|LastText|Last|150;今日 Token|TodayText|Today|92;昨日 Token|YesterdayText|Yesterday|92;累计 Token|TotalText|Total|92;缓存命中率|RateText|Rate|90;输入|Input|Input|120|N0;输出|Output|Output|110|N0"));
   // FullGrid binds directly to the Rows list, which raises no change events, so changes to Rows
   // appear only after the Items.Refresh call in UpdateCurrent.
   FullGrid.ItemsSource=Rows; ChatSearch=N("ChatSearch",new TextBox{Width=240,Padding=new Thickness(8,4,8,4),VerticalAlignment=VerticalAlignment.Bottom,ToolTip="搜索聊天标题"});
   // The filter reads ChatSearch.Text each time the view refreshes, which is why typing triggers a
   // refresh.
   FullGrid.Items.Filter=r=>Hit((ChatRow)r,ChatSearch.Text); ChatSearch.TextChanged+=(s,e)=>FullGrid.Items.Refresh();
   var chats=N("ChatsPage",Lay(false,"Auto,*",16,Lay(true,"*,Auto",10,Stack(Tb("全部聊天",23,ink,true),Tb("双击一行查看用量明细；点击表头排序。",12,muted,false,6)),ChatSearch),Card(FullGrid,12,10)));
   // Period buttons are registered as Days7, Days15 and Days30 so SetPeriod can find and highlight
   // them.
   Func<int,UIElement> day=n=>Small(N("Days"+n,Btn(n+" 天",()=>SetPeriod(n))));
   Func<string,string,UIElement> stat=(label,name)=>Card(Stack(Tb(label,12,muted),N(name,Tb("—",22,ink,true,2))),18,12);
   var trends=N("TrendsPage",Lay(false,"Auto,Auto,*",16,Lay(true,"*,Auto,Auto,Auto",6,Tb("用量趋势",23,ink,true),day(7),day(15),day(30)),Lay(true,"*,*,*",12,stat("合计","TrendTotal"),stat("日均","TrendAverage"),stat("峰值","TrendPeak")),Card(N("ChartHost",new Grid{Children={Chart}}))));
   foreach(var p in new FrameworkElement[]{chats,trends})p.Margin=new Thickness(38,24,38,24);
   EnvironmentButton=Btn("环境检测与路径设置…",()=>new EnvironmentDialog(this).ShowDialog()); EnvironmentButton.Margin=new Thickness(0,14,0,0);
   // The slider moves in steps of 5 from 20 to 100, the same range the loaded opacity is clamped
   // to.
   var slider=new Slider{Minimum=20,Maximum=100,Value=opacity,Width=280,IsSnapToTickEnabled=true,TickFrequency=5,VerticalAlignment=VerticalAlignment.Center}; var shown=Tb(opacity+"%",13,ink);
   // Every slider change is pushed to the overlay at once and written to the settings file.
   slider.ValueChanged+=(s,e)=>{opacity=(int)slider.Value;shown.Text=opacity+"%";if(Overlay!=null)Overlay.SetOpacity(opacity);SaveOverlay();};
   var settings=N("SettingsPage",new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Content=M(Lay(false,"Auto,Auto,Auto",18,Tb("设置",23,ink,true),
    Card(Stack(Tb("数据来源与环境",18,ink,true),Tb("检测日志目录、Codex 程序与账户目录；检测不到时可手动指定路径，也可导出脱敏诊断。",13,muted,false,8),EnvironmentButton)),
    Card(Stack(Tb("浮窗透明度",18,ink,true),Tb("标题栏的“浮窗”开关控制浮窗显示；这里调整它的透明度。",13,muted,false,8),M(Lay(true,"Auto,Auto",12,slider,shown),14)))),24,38)});
   // The order must match the navigation buttons and the indexes passed to SwitchPage: 0 overview,
   // 1 chats, 2 trends, 3 details, 4 settings.
   pages=new FrameworkElement[]{overview,chats,trends,N("DetailsHost",new Grid{Children={Details}}),settings};
   // All pages share one grid cell; SwitchPage only changes which one is visible.
   var body=new Grid(); foreach(var p in pages)body.Children.Add(p);
   var root=Lay(false,"Auto,*",0,bar,body); root.LayoutTransform=zoom; Window.Content=root; SoftCards.Apply(root); SoftCards.AttachButtons(root);
   // The layout shrinks proportionally below the 1050×760 design size and is never enlarged. For
   // example, 840×760 gives min(0.8, 1) = 0.8.
   Window.SizeChanged+=(s,e)=>zoom.ScaleX=zoom.ScaleY=Math.Min(1,Math.Min(e.NewSize.Width/1050,e.NewSize.Height/760));
   // Becoming visible again runs Restore, so a scan or billing result that arrived while hidden is
   // painted then.
   Window.LayoutUpdated+=(s,e)=>LayoutPasses++; Window.IsVisibleChanged+=(s,e)=>Restore();
   // Leaving the minimized state makes CanRender true, so Restore paints any pending data.
   Window.StateChanged+=(s,e)=>{root.Margin=new Thickness(Window.WindowState==WindowState.Maximized?7:0);Restore();};
   // Closing is cancelled and the window only hides, so timers and the overlay keep running; only
   // Quit, which sets quitting, lets the close go through.
   Window.Closing+=(s,e)=>{if(quitting)return;e.Cancel=true;Window.Hide();};
   // Double-clicking opens the selected row's details; with no selection, the null row is ignored
   // by ShowChat.
   RecentGrid.MouseDoubleClick+=(s,e)=>ShowChat(RecentGrid.SelectedItem as ChatRow); FullGrid.MouseDoubleClick+=(s,e)=>ShowChat(FullGrid.SelectedItem as ChatRow);
   // Self-test builds the window without the overlay, timers or any data reads.
   if(!selfTest){
    if(firstLaunch)LegacyInstanceGuard.Stop();
    // The overlay is suppressed whenever LegacyInstanceGuard.Find returns entries; this is
    // rechecked on every 15-second tick below.
    Overlay=new OverlayController(); Overlay.CurrentChanged+=id=>UpdateCurrent(); Overlay.EnabledOverlay=overlayOn; Overlay.SetOpacity(opacity); Overlay.SuppressedByOtherMonitor=LegacyInstanceGuard.Find().Count>0;
    Every(15,()=>{Scan();if(Overlay!=null)Overlay.SuppressedByOtherMonitor=LegacyInstanceGuard.Find().Count>0;}); Every(60,()=>Bill());
    // The first refresh is queued on the dispatcher so it starts after construction has finished.
    Window.Dispatcher.BeginInvoke(new Action(()=>RefreshAll()));
   }
   // This first render runs with no scan, so every figure shows its placeholder.
   SwitchPage(0); Render();
  }
  internal Window Window{get;private set;}
  internal DetailsPanel Details{get;private set;}
  internal TrendChart Chart{get;private set;}
  internal OverlayController Overlay{get;set;}
  internal Button EnvironmentButton{get;private set;}
  internal Dictionary<string,object> LastScan{get;private set;}
  internal List<ChatRow> Rows{get;private set;}
  internal int RenderCount{get;private set;}
  internal int LayoutPasses{get;private set;}
  internal bool CanRender{get{return Window.IsVisible&&Window.WindowState!=WindowState.Minimized;}}
  /// <summary>
  /// Returns the registered element of that name, or null when the name is unknown or the element
  /// is not of type T.
  /// </summary>
  internal T C<T>(string name) where T:class{FrameworkElement e;return named.TryGetValue(name,out e)?e as T:null;}

  /// <summary>
  /// The overlay gets new sessions even while the window is hidden; only the window's own painting
  /// is deferred.
  /// </summary>
  internal void Display(Dictionary<string,object> scan){LastScan=scan;if(Overlay!=null)Overlay.SetSessions(Data.Get(scan,"sessions") as object[]);if(CanRender)Render();else scanPending=true;}
  /// <summary>
  /// A pending scan render already calls PaintBilling, so billing is repainted on its own only when
  /// no scan render is pending.
  /// </summary>
  void Restore(){if(!CanRender)return;if(scanPending)Render();else if(billPending)PaintBilling();}
  void Render(){
   // Without a scan, an empty dictionary stands in and has is false, so every figure falls back to
   // its placeholder.
   RenderCount++; scanPending=false; bool has=LastScan!=null; var s=LastScan??new Dictionary<string,object>();
   Dictionary<string,object> td=Data.Obj(Data.Get(s,"today")),ye=Data.Obj(Data.Get(s,"yesterday")),all=Data.Obj(Data.Get(s,"totals"));
   // The scan's updatedAt, or the current time, decides which day counts as today for the header
   // and the trend window.
   DateTime at=Time(s,"updatedAt")??DateTime.Now; long today=Data.N(td,"total_tokens"),yest=Data.N(ye,"total_tokens"),input=Data.N(td,"input_tokens"),cached=Data.N(td,"cached_input_tokens"),d=today-yest;
   Func<long,string> x=v=>has?Data.Exact(v):"—";
   // Chart.Today is set before SetPeriod runs below, because the trend sums count back from it.
   Chart.Today=at.Date; Put("TodayDate",at.ToString("M月d日 · dddd",zh)); Put("TodayValue",x(today));
   Put("YesterdayValue",x(yest),has?"昨日输入 "+Data.Exact(Data.N(ye,"input_tokens"))+"\n昨日输出 "+Data.Exact(Data.N(ye,"output_tokens")):null);
   Comparison.Inlines.Clear(); if(!has)Comparison.Inlines.Add(new Run("暂无本机数据"));
   else{Comparison.Inlines.Add(new Run(d==0?"与昨日持平 · 变化 0 Token · ":"较昨日"+(d>0?"增加 ":"减少 ")+Data.Exact(Math.Abs(d))+" Token · "));
    // The ratio is relative to yesterday. For example, today 1200 and yesterday 1000 give d = 200
    // and "+20.0%", colored by ComparisonColor; when yesterday is 0, no ratio is computed and the
    // text stays muted.
    Comparison.Inlines.Add(new Run(yest>0?(100.0*d/yest).ToString("+0.0;-0.0;0.0",inv)+"%":"暂无可比比例"){Foreground=yest>0?new SolidColorBrush(ComparisonColor(today,yest)):muted});}
   // Uncached input is clamped at 0 in case the cached count exceeds the input count.
   Put("CacheValue",has?Data.Percent(cached,input):"—"); Put("CacheDetail",has?"缓存 "+Data.Exact(cached)+" / 输入 "+Data.Exact(input):"—",has?"缓存输入 "+Data.Exact(cached)+"\n总输入 "+Data.Exact(input)+"\n未缓存输入 "+Data.Exact(Math.Max(0,input-cached)):null);
   Put("LocalTotal",x(Data.N(all,"total_tokens"))); Put("HistoryInput",x(Data.N(all,"input_tokens"))); Put("HistoryOutput",x(Data.N(all,"output_tokens")));
   // Sessions with blank titles are dropped, and the rest are sorted newest first, so the first
   // four are the most recent.
   Rows.Clear(); Rows.AddRange(((Data.Get(s,"sessions") as object[])??new object[0]).Select(Data.Obj).Where(o=>Data.S(o,"title").Trim()!="").Select(ChatRow.From).OrderByDescending(r=>r.Last));
   // UpdateCurrent marks the current row and refreshes FullGrid; SetPeriod redraws the chart for
   // the selected period; PaintBilling also clears any pending billing paint.
   UpdateCurrent(); ShowRecent(); Details.UpdateScan(LastScan); SetPeriod(period); ShowSubscription(); PaintBilling();
   Status.Text=has?"本机数据更新于 "+at.ToString("yyyy-MM-dd HH:mm:ss"):"等待本机数据";
  }
  /// <summary>
  /// An empty query shows the four most recent chats, while a query searches every row. The
  /// empty-state text tells "no chats at all" apart from "no match".
  /// </summary>
  void ShowRecent(){string q=OverviewSearch.Text.Trim();var l=(q==""?Rows.Take(4):Rows.Where(r=>Hit(r,q))).ToList();RecentGrid.ItemsSource=l;RecentEmpty.Text=Rows.Count==0?"暂无聊天记录":"没有找到匹配的聊天";RecentEmpty.Visibility=l.Count==0?Visibility.Visible:Visibility.Collapsed;}
  /// <summary>
  /// Titles match by case-insensitive substring; a blank query matches every row.
  /// </summary>
  static bool Hit(ChatRow r,string q){q=q.Trim();return q==""||r.Title.IndexOf(q,StringComparison.OrdinalIgnoreCase)>=0;}
  /// <summary>
  /// Only the row whose Id equals the overlay's current id is marked. The refresh also reapplies
  /// the chat search filter.
  /// </summary>
  internal void UpdateCurrent(){string id=Overlay==null?null:Overlay.CurrentId;foreach(var r in Rows)r.Current=id!=null&&r.Id==id?"当前":"";FullGrid.Items.Refresh();}
  /// <summary>
  /// Shows the page at index and highlights its navigation button; every other page is collapsed.
  /// </summary>
  internal void SwitchPage(int index){for(int i=0;i<5;i++){pages[i].Visibility=i==index?Visibility.Visible:Visibility.Collapsed;navs[i].Background=i==index?chosen:Brushes.Transparent;navs[i].Foreground=i==index?accent:ink;}}
  internal void SetPeriod(int days){
   // With no scan, Data.Obj(null) is passed on, so the chart and the sums see no day entries.
   period=days; bool has=LastScan!=null; var d=Data.Obj(has?Data.Get(LastScan,"days"):null); Chart.SetData(d,days);
   // The window ends on Chart.Today: with days = 7, i = 0 reads Today−6 and i = 6 reads Today.
   // Days without an entry count as 0.
   var v=Enumerable.Range(0,days).Select(i=>Data.N(Data.Obj(Data.Get(d,Data.DateKey(Chart.Today.AddDays(i-days+1)))),"total_tokens")).ToList();
   // The average uses integer division by the period length, so 100 tokens over 7 days shows 14.
   Action<string,long> put=(n,t)=>Put(n,has?Data.Compact(t):"—",has?Data.Exact(t)+" Token":null); put("TrendTotal",v.Sum()); put("TrendAverage",v.Sum()/days); put("TrendPeak",v.Max());
   foreach(int p in new[]{7,15,30})((Button)named["Days"+p]).Background=p==days?chosen:Brushes.Transparent;
  }
  internal void ShowQuota(Dictionary<string,object> quota){
   // Picks the window whose period matches the chosen one, or the first window if none matches; a
   // null quota is parsed as an empty dictionary.
   this.quota=quota; var ws=QuotaWindow.Parse(quota??new Dictionary<string,object>()); var w=ws.FirstOrDefault(q=>q.Period==quotaPeriod)??ws.FirstOrDefault(); DateTime? at=Time(quota,"observedAt");
   // With no window, remaining is 0, so the bar is empty and the color is the lowest shade.
   double r=w==null?0:w.Remaining; string used=w==null?"":w.Used.ToString("0.#",inv)+"%",left=r.ToString("0.#",inv)+"%"; Color c=QuotaColor(r);
   QuotaPeriod.Content=(w==null?"":w.Period)+"额度 ⇄"; Put("QuotaValue",w==null?"—":left);
   // The fill's width follows the remaining share: 40% remaining scales it to 0.4 of the track.
   // The gradient runs from a translucent copy of the color to the solid color.
   QuotaFill.Background=new LinearGradientBrush(Color.FromArgb(150,c.R,c.G,c.B),c,0); QuotaFill.RenderTransform=new ScaleTransform(r/100,1);
   // The status word depends on the remaining share: 0 or less reads "used up", up to 30 reads
   // "running low", and anything higher reads "plenty left".
   Put("QuotaDetail",w==null?"暂无额度窗口":(r<=0?"已用完":r<=30?"即将用光":"剩余充足")+" · 已用 "+used+" · "+(w.ResetAt.HasValue?"重置 ":"")+w.Reset,w==null?null:(w.Label+" · "+w.Period).Trim(' ','·')+"\n已用 "+used+" · 剩余 "+left+"\n重置时间 "+w.FullReset);
   // The warning appears only when a window exists and 30% or less remains.
   var warn=(TextBlock)named["QuotaWarning"]; warn.Text=r<=0?"额度已用完":"额度即将用完"; warn.Visibility=w!=null&&r<=30?Visibility.Visible:Visibility.Collapsed;
   Put("QuotaUpdated",Since("额度",at,quotaError,quota!=null)); Details.UpdateQuota(ws,at,quotaError);
  }
  /// <summary>
  /// Steps to the next period and wraps around; if the current period is not found, FindIndex gives
  /// −1 and the first window is chosen. For example, with two windows, index 1 goes to 0.
  /// </summary>
  void NextQuota(){var ws=QuotaWindow.Parse(quota??new Dictionary<string,object>());if(ws.Count==0)return;quotaPeriod=ws[(ws.FindIndex(w=>w.Period==quotaPeriod)+1)%ws.Count].Period;ShowQuota(quota);}
  /// <summary>
  /// Receives both partial progress snapshots and final ones. New data replaces the old value and
  /// clears its error; a failure keeps the last value and only records the error, so Since reports
  /// "update failed · last data".
  /// </summary>
  internal void AcceptBilling(AccountSnapshot s,bool partial){
   if(Overlay!=null)Overlay.UpdateQuota(s.Quota,s.QuotaError,partial);
   if(s.Account!=null){account=Data.N(s.Account,"lifetimeTokens");accountAt=Time(s.Account,"observedAt");accountError="";}else if(!string.IsNullOrEmpty(s.AccountError))accountError=s.AccountError;
   if(s.Quota!=null){quota=s.Quota;quotaError="";}else if(!string.IsNullOrEmpty(s.QuotaError))quotaError=s.QuotaError;
   if(CanRender)PaintBilling();else billPending=true;
  }
  /// <summary>
  /// Repaints the account card, the details panel and the quota card from the stored fields, and
  /// clears any pending billing paint.
  /// </summary>
  void PaintBilling(){billPending=false;Put("AccountTotal",account.HasValue?Data.Exact(account.Value):"—");Put("AccountUpdated",Since("账户",accountAt,accountError,account.HasValue));Details.UpdateAccount(account,accountAt,accountError);ShowQuota(quota);}
  /// <summary>
  /// Four outcomes: an error with old data, an error with no data, fresh data, or still waiting.
  /// Each timestamp falls back to "time unknown".
  /// </summary>
  static string Since(string what,DateTime? at,string error,bool has){string t=at.HasValue?at.Value.ToString("MM-dd HH:mm:ss"):"时间未知";return error!=""?(has?what+"更新失败 · 上次数据 "+t:what+"暂不可用"):has?what+"更新于 "+t:"等待"+what+"数据";}
  internal void ClearSourceData(){
   // Bumping source makes running scan and billing loops ignore their results and loop again
   // against the new source.
   source++; LastScan=null; account=null; accountAt=null; quota=null; accountError=quotaError="";
   if(Overlay!=null){Overlay.ClearQuota();Overlay.SetSessions(new object[0]);} Render();
  }
  /// <summary>
  /// Both reads start together, or join loops already running, and the returned task completes when
  /// both have finished.
  /// </summary>
  internal Task RefreshAll(){return Task.WhenAll(Scan(),Bill());}
  Task Scan(){return scanTask.IsCompleted?scanTask=ScanLoop():scanTask;}
  Task Bill(){return billTask.IsCompleted?billTask=BillLoop():billTask;}
  /// <summary>
  /// g starts at −1, so the loop runs at least once. If source changes during a scan, the outdated
  /// result is dropped and the loop scans again instead of leaving the new source unread.
  /// </summary>
  async Task ScanLoop(){for(int g=-1;g!=source;){g=source;
   // The work runs on the thread pool; a log-directory problem is thrown as an IOException so it
   // reaches the catch below like any read failure.
   try{var r=await Task.Run(()=>{string home=RuntimePaths.LogHome,error=RuntimePaths.CheckLogHome(home);if(error!="")throw new IOException(error);return new LocalScanner(home,Data.DataDir).Scan();});if(g==source)Display(r);}
   catch(Exception e){if(g==source){Details.SetScanError(e.Message);SetStatus("本机日志读取失败 · "+e.Message);}}}}
  async Task BillLoop(){for(int g=-1;g!=source;){g=source;int at=g;AccountSnapshot s;
   // Progress snapshots are posted to the dispatcher as partial updates and are ignored once the
   // source has changed since this pass began.
   try{s=await Task.Run(()=>AccountClient.Read(RuntimePaths.CodexExecutable,RuntimePaths.Settings.AccountHome,p=>Window.Dispatcher.BeginInvoke(new Action(()=>{if(at==source)AcceptBilling(p,true);}))));}
   catch(Exception e){s=new AccountSnapshot{AccountError=e.Message,QuotaError=e.Message};}
   if(g==source)AcceptBilling(s,false);}}
  /// <summary>
  /// The button stays disabled until both reads finish, and the finally block re-enables it even if
  /// they throw.
  /// </summary>
  async void RefreshNow(){var b=(Button)named["Refresh"];b.IsEnabled=false;SetStatus("正在刷新…");try{await RefreshAll();}finally{b.IsEnabled=true;}}
  /// <summary>
  /// New paths take effect first, then old figures are cleared so nothing from the previous source
  /// stays visible before the fresh reads finish.
  /// </summary>
  internal async Task ApplyEnvironment(RuntimeSettings s){RuntimePaths.Apply(s);ClearSourceData();if(!selfTest)await RefreshAll();}
  /// <summary>
  /// Builds the environment report. For display it shows real paths and current figures; otherwise
  /// paths become "auto" or "manual" labels, and hide replaces the log home, data folder, profile
  /// folder and user name with "…".
  /// </summary>
  internal string SupportStatus(bool forDisplay){
   var st=RuntimePaths.Settings; string home=RuntimePaths.LogHome,check=RuntimePaths.CheckLogHome(home),exe=RuntimePaths.CodexExecutable,error=RuntimePaths.SettingsError;
   // Newlines become " · " in both modes so each entry stays on one report line; the path masking
   // runs only when the report is not for display.
   Func<string,string> hide=t=>{t=(t??"").Replace("\n"," · ");if(!forDisplay)foreach(var p in new[]{home,Data.DataDir,Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),Environment.UserName})if(!string.IsNullOrEmpty(p))t=t.Replace(p,"…");return t;};
   // Current figures are appended only to the displayed report and are left out otherwise.
   Func<string,string,string> figure=(label,n)=>forDisplay?" · "+label+" "+C<TextBlock>(n).Text:"";
   return "Codex 用量监控 · 浅色新版 · 环境检测\n日志目录："+(forDisplay?home:string.IsNullOrEmpty(st.LogHome)?"自动识别":"手动指定")+" · "+(string.IsNullOrEmpty(check)?"可读取":hide(check))
    +"\nCodex 程序："+(string.IsNullOrEmpty(exe)?"未找到（账户与额度暂不可用）":forDisplay?exe:"已找到")
    +"\n账户目录："+(string.IsNullOrEmpty(st.AccountHome)?"跟随 Codex 默认":forDisplay?st.AccountHome:"手动指定")
    +"\n设置文件："+(string.IsNullOrEmpty(error)?"正常":hide(error))
    +"\n刷新间隔：本机日志每 15 秒 · 账户与额度每 60 秒"
    +"\n本机数据："+hide(Details.ScanStatus.Text)+figure("今日","TodayValue")
    +"\n账户："+hide(Details.AccountStatus.Text)+figure("累计","AccountTotal")
    +"\n额度："+hide(Details.QuotaStatus.Text)+figure("剩余","QuotaValue");
  }
  internal void SetStatus(string text){Status.Text=text;}
  /// <summary>
  /// The window is restored if it was minimized, since Show alone would leave it minimized.
  /// </summary>
  internal void Show(){Window.Show();if(Window.WindowState==WindowState.Minimized)Window.WindowState=WindowState.Normal;Window.Activate();}
  /// <summary>
  /// quitting must be set before Shutdown, or the Closing handler would cancel the close and only
  /// hide the window.
  /// </summary>
  internal void Quit(){quitting=true;System.Windows.Application.Current.Shutdown();}
  /// <summary>
  /// Timers stop first so no further scan or billing tick starts after the overlay is disposed.
  /// </summary>
  public void Dispose(){foreach(var t in timers)t.Stop();if(Overlay!=null){Overlay.Dispose();Overlay=null;}}
  void ToggleOverlay(){overlayOn=!overlayOn;SoftMotion.SetSwitch(track,thumb,overlayOn,true);if(Overlay!=null)Overlay.EnabledOverlay=overlayOn;SaveOverlay();}
  void SaveOverlay(){Data.Save("overlay-settings.json",new Dictionary<string,object>{{"enabled",overlayOn},{"opacity",opacity}});}
  /// <summary>
  /// Each timer is kept in the list so Dispose can stop it.
  /// </summary>
  void Every(int seconds,Action a){var t=new DispatcherTimer{Interval=TimeSpan.FromSeconds(seconds)};t.Tick+=(s,e)=>a();t.Start();timers.Add(t);}

  void ShowSubscription(){
   // A missing or malformed date or time parses to null, which leads to the "set subscription
   // date" label and no reminder.
   var v=Data.Read("subscription-date.json"); DateTime? d=Day(Data.S(v,"date")); TimeSpan? t=Clock(Data.S(v,"time")); string k=Kind(v);
   Subscription.Content=d.HasValue?"订阅"+k+" "+Data.DateKey(d.Value)+(t.HasValue?" "+t.Value.ToString(@"hh\:mm"):""):"设置订阅日期";
   // An empty reminder collapses the warning line.
   var warn=(TextBlock)named["SubscriptionWarning"]; warn.Text=SubscriptionReminder(d,t,DateTime.Now,k); warn.Visibility=warn.Text==""?Visibility.Collapsed:Visibility.Visible;
  }
  void EditSubscription(){
   var v=Data.Read("subscription-date.json");
   var date=new DatePicker{SelectedDate=Day(Data.S(v,"date")),Margin=new Thickness(0,6,0,12)}; var time=new TextBox{Text=Data.S(v,"time"),Padding=new Thickness(6,4,6,4),Margin=new Thickness(0,6,0,0)}; var note=Tb("",12,alert,false,6);
   var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,14,0,0)};
   var dialog=Dialog("设置订阅日期",new StackPanel{Width=300,Margin=new Thickness(22),Children={Tb("订阅日期",13,muted),date,Tb("具体时间（可选，HH:mm）",13,muted),time,note,buttons}});
   Action<string,Action> add=(text,act)=>{var b=Btn(text,act);b.Margin=new Thickness(8,0,0,0);buttons.Children.Add(b);};
   // A date is required, while a time may be left blank; non-blank time text that fails to parse
   // keeps the dialog open with a format hint.
   add("保存",()=>{TimeSpan? t=Clock(time.Text);if(!date.SelectedDate.HasValue||time.Text.Trim()!=""&&!t.HasValue){note.Text=date.SelectedDate.HasValue?"时间格式应为 HH:mm，例如 23:10":"请选择日期";return;}
    // The kind is carried over from the file read before the dialog opened, and the time is saved
    // in padded hh:mm form, so "9:05" is stored as "09:05".
    Data.Save("subscription-date.json",new Dictionary<string,object>{{"date",Data.DateKey(date.SelectedDate.Value)},{"time",t.HasValue?t.Value.ToString(@"hh\:mm"):""},{"kind",Kind(v)}});dialog.Close();});
   // Clearing writes an empty object. Whichever button closes the dialog, ShowSubscription then
   // re-reads the file.
   add("取消",dialog.Close); add("清除日期",()=>{Data.Save("subscription-date.json",new Dictionary<string,object>());dialog.Close();});
   dialog.ShowDialog(); ShowSubscription();
  }
  void ShowChat(ChatRow r){if(r!=null)Dialog("聊天用量明细",new TextBox{IsReadOnly=true,Text=r.Detail,TextWrapping=TextWrapping.Wrap,Width=380,Padding=new Thickness(18),BorderThickness=new Thickness(0),Background=Brushes.Transparent,FontSize=14}).ShowDialog();}
  /// <summary>
  /// The dialog shares the main window's resources so the same button style applies; AttachButtons
  /// runs once its content has loaded.
  /// </summary>
  Window Dialog(string title,UIElement content){var d=new Window{Title=title,Owner=Window,Content=content,SizeToContent=SizeToContent.WidthAndHeight,ResizeMode=ResizeMode.NoResize,ShowInTaskbar=false,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Window.Background,Foreground=ink,FontFamily=Window.FontFamily,FontSize=13};
   d.Resources.MergedDictionaries.Add(Window.Resources);d.Loaded+=(s,e)=>SoftCards.AttachButtons(d);return d;}
  /// <summary>
  /// Any stored kind other than "续费日", including a missing one, is treated as "到期日".
  /// </summary>
  static string Kind(Dictionary<string,object> v){return Data.S(v,"kind")=="续费日"?"续费日":"到期日";}
  /// <summary>
  /// Only the exact yyyy-MM-dd form is accepted; anything else gives null.
  /// </summary>
  static DateTime? Day(string s){DateTime d;return DateTime.TryParseExact(s,"yyyy-MM-dd",inv,DateTimeStyles.None,out d)?d:(DateTime?)null;}
  static TimeSpan? Clock(string s){TimeSpan t;return TimeSpan.TryParseExact((s??"").Trim(),@"h\:mm",inv,out t)?t:(TimeSpan?)null;}
  /// <summary>
  /// RoundtripKind keeps any UTC or offset marker before converting to local time; a missing
  /// dictionary or unparsable text gives null.
  /// </summary>
  static DateTime? Time(Dictionary<string,object> o,string key){DateTime t;return o!=null&&DateTime.TryParse(Data.S(o,key),inv,DateTimeStyles.RoundtripKind,out t)?t.ToLocalTime():(DateTime?)null;}
  /// <summary>
  /// now is passed in, so the result depends only on the arguments. Without a time, the day
  /// difference decides: 7 or more days gives no text, and a past date gives "已过". With a time, for
  /// example, 2 days 5 hours reads "2 天 5 小时", 3 h 20 min reads "3 小时 20 分钟", and 30 seconds rounds
  /// up to "1 分钟".
  /// </summary>
  internal static string SubscriptionReminder(DateTime? date,TimeSpan? time,DateTime now,string kind){
   // The trailing "日" is trimmed from the kind so each message below can append its own ending,
   // such as "日已过" or "时间已到".
   if(!date.HasValue)return ""; string k="订阅"+(kind??"到期日").TrimEnd('日');
   if(!time.HasValue){int d=(int)(date.Value.Date-now.Date).TotalDays;return d>=7?"":d<0?k+"日已过":(d==0?k+"日为今天":k+"日还有 "+d+" 天")+"\n设置具体时间可显示倒计时";}
   TimeSpan left=date.Value.Date+time.Value-now; if(left.TotalDays>=7)return ""; if(left<=TimeSpan.Zero)return k+"时间已到";
   return k+"剩余 "+(left.Days>0?left.Days+" 天"+(left.Hours>0?" "+left.Hours+" 小时":""):left.Hours>0?left.Hours+" 小时 "+left.Minutes+" 分钟":Math.Max(1,left.Minutes)+" 分钟");
  }
  /// <summary>
  /// More usage than yesterday gives red, less gives green, and equal usage gives a neutral purple.
  /// </summary>
  internal static Color ComparisonColor(long today,long yesterday){return today>yesterday?Color.FromRgb(194,81,89):today<yesterday?Color.FromRgb(46,140,99):Color.FromRgb(128,96,120);}
  internal static Color QuotaColor(double remaining){
   // The remaining share is clamped to 0..100 and blended in two halves: red to amber over 0..50,
   // then amber to green over 50..100. So 0 is red, 50 is exactly amber (t = 1 in the first half)
   // and 100 is green.
   double r=Math.Max(0,Math.Min(100,remaining)),t=r<=50?r/50:(r-50)/50; Color a=r<=50?Color.FromRgb(205,70,78):Color.FromRgb(222,163,81),b=r<=50?Color.FromRgb(222,163,81):Color.FromRgb(104,172,142);
   Func<byte,byte,byte> mix=(x,y)=>(byte)Math.Round(x+(y-x)*t); return Color.FromRgb(mix(a.R,b.R),mix(a.G,b.G),mix(a.B,b.B));
  }

  /// <summary>
  /// Sets the element's Name and registers it; reusing a name replaces the earlier registration.
  /// </summary>
  T N<T>(string name,T e) where T:FrameworkElement{e.Name=name;named[name]=e;return e;}
  /// <summary>
  /// The name must belong to a registered TextBlock, or the cast throws. A null tip clears any
  /// earlier tooltip.
  /// </summary>
  void Put(string name,string text,object tip=null){var b=(TextBlock)named[name];b.Text=text;b.ToolTip=tip;}
  static Brush Br(string c){var b=new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(c));b.Freeze();return b;}
  static TextBlock Tb(string t,double size,Brush fg,bool bold=false,double top=0){return new TextBlock{Text=t,FontSize=size,Foreground=fg,FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,top,0,0)};}
  static Button Btn(string text,Action click){var b=new Button{Content=text,HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Center};b.Click+=(s,e)=>click();return b;}
  static Button Flat(Button b,double width=double.NaN){b.Background=Brushes.Transparent;b.BorderThickness=new Thickness(0);b.Width=width;b.Margin=new Thickness(2,0,2,0);return b;}
  static Button Small(Button b){b.FontSize=12;b.Padding=new Thickness(10,3,10,3);return b;}
  static TextBlock Hidden(TextBlock t){t.Visibility=Visibility.Collapsed;return t;}
  /// <summary>
  /// With side 0 only the top margin is set; otherwise top applies to both top and bottom and side
  /// to both edges, so M(x,24,38) gives (38,24,38,24).
  /// </summary>
  static T M<T>(T e,double top,double side=0) where T:FrameworkElement{e.Margin=new Thickness(side,top,side,side==0?0:top);return e;}
  static StackPanel Stack(params UIElement[] items){var p=new StackPanel();foreach(var e in items)p.Children.Add(e);return p;}
  /// <summary>
  /// h sets the left and right padding, v the top and bottom.
  /// </summary>
  static Border Card(UIElement child,double h=20,double v=16){return new Border{Tag="soft-card",Background=paper,BorderBrush=line,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(14),Padding=new Thickness(h,v,h,v),Child=child};}
  /// <summary>
  /// Each spec entry ("Auto", "*", "1.4*") becomes a column or row, and item i goes into slot i.
  /// Null or non-FrameworkElement items leave their slot empty, and items beyond the spec are
  /// ignored. The gap overwrites the whole margin of every item after the first.
  /// </summary>
  static Grid Lay(bool across,string spec,double gap,params UIElement[] items){
   var g=new Grid(); var parts=spec.Split(',');
   for(int i=0;i<parts.Length;i++){var len=(GridLength)new GridLengthConverter().ConvertFromInvariantString(parts[i]);if(across)g.ColumnDefinitions.Add(new ColumnDefinition{Width=len});else g.RowDefinitions.Add(new RowDefinition{Height=len});
    var e=i<items.Length?items[i] as FrameworkElement:null;if(e==null)continue;if(i>0&&gap>0)e.Margin=across?new Thickness(gap,0,0,0):new Thickness(0,gap,0,0);if(across)Grid.SetColumn(e,i);else Grid.SetRow(e,i);g.Children.Add(e);}
   return g;
  }
  static DataGrid Table(string spec){
   var g=new DataGrid{AutoGenerateColumns=false,IsReadOnly=true,HeadersVisibility=DataGridHeadersVisibility.Column,GridLinesVisibility=DataGridGridLinesVisibility.Horizontal,HorizontalGridLinesBrush=line,SelectionMode=DataGridSelectionMode.Single,CanUserResizeRows=false,RowHeight=30,Background=Brushes.Transparent,RowBackground=Brushes.Transparent,BorderThickness=new Thickness(0),FontSize=12};
   var cell=new Style(typeof(TextBlock)){Setters={new Setter(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis),new Setter(FrameworkElement.MarginProperty,new Thickness(6,0,6,0)),new Setter(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Center)}};
   // Columns are split on "|"; the fifth part, when present, is the binding's format string, and
   // SortMemberPath lets sorting use a different property than the shown text.
   foreach(var c in spec.Split(';')){var p=c.Split('|');g.Columns.Add(new DataGridTextColumn{Header=p[0],Binding=new System.Windows.Data.Binding(p[1]){StringFormat=p.Length>4?p[4]:null},SortMemberPath=p[2],Width=(DataGridLength)new DataGridLengthConverter().ConvertFromInvariantString(p[3]),ElementStyle=cell});}
   return g;
  }
  static Style ButtonStyle(){
   // The template draws a Border named Surface around the content, so the triggers below can
   // target it by name.
   var surface=new FrameworkElementFactory(typeof(Border),"Surface"); var content=new FrameworkElementFactory(typeof(ContentPresenter)); surface.AppendChild(content);
   surface.SetValue(Border.BackgroundProperty,new TemplateBindingExtension(Control.BackgroundProperty)); surface.SetValue(Border.BorderBrushProperty,new TemplateBindingExtension(Control.BorderBrushProperty));
   surface.SetValue(Border.BorderThicknessProperty,new TemplateBindingExtension(Control.BorderThicknessProperty)); surface.SetValue(Border.CornerRadiusProperty,new CornerRadius(10));
   // The transform group holds a scale and a translate around the center, both left at identity
   // here.
   surface.SetValue(UIElement.RenderTransformProperty,new TransformGroup{Children={new ScaleTransform(),new TranslateTransform()}}); surface.SetValue(UIElement.RenderTransformOriginProperty,new Point(.5,.5));
   content.SetValue(FrameworkElement.MarginProperty,new TemplateBindingExtension(Control.PaddingProperty)); content.SetValue(FrameworkElement.HorizontalAlignmentProperty,new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty)); content.SetValue(FrameworkElement.VerticalAlignmentProperty,new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
   var template=new ControlTemplate(typeof(Button)){VisualTree=surface};
   // Hovering dims the surface to 0.86 opacity and disabling it drops to 0.45, which is how the
   // disabled refresh button looks while a refresh runs.
   template.Triggers.Add(new Trigger{Property=UIElement.IsMouseOverProperty,Value=true,Setters={new Setter(UIElement.OpacityProperty,.86,"Surface")}}); template.Triggers.Add(new Trigger{Property=UIElement.IsEnabledProperty,Value=false,Setters={new Setter(UIElement.OpacityProperty,.45,"Surface")}});
   return new Style(typeof(Button)){Setters={new Setter(Control.TemplateProperty,template),new Setter(Control.BackgroundProperty,Br("#F6EEF7")),new Setter(Control.BorderBrushProperty,Br("#E2D3E6")),new Setter(Control.BorderThicknessProperty,new Thickness(1)),
    new Setter(Control.PaddingProperty,new Thickness(14,6,14,6)),new Setter(Control.ForegroundProperty,ink),new Setter(Control.HorizontalContentAlignmentProperty,HorizontalAlignment.Center),new Setter(Control.VerticalContentAlignmentProperty,VerticalAlignment.Center),
    new Setter(FrameworkElement.CursorProperty,System.Windows.Input.Cursors.Hand),new Setter(FrameworkElement.FocusVisualStyleProperty,null)}};
  }
 }
}

/*
 * Builds a WPF dialog that shows an environment report and lets the user override the Codex log
 * directory, the codex executable, the account home and the desktop executable. It also holds a
 * test routine that drives the dialog and the controller. The constructor builds the layout in
 * code. A scrolling area holds the report and the path fields, and a fixed bottom row holds
 * feedback text and the action buttons. Save validates the form, then disables every registered
 * button while the owning controller applies the settings. PublicTests covers invalid input,
 * resizing, PNG rendering and a source switch, then restores automatic settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
namespace PearlMonitor {
internal sealed class EnvironmentDialog : Window {
    private readonly MainController owner;
    /// <summary>
    /// These are internal so PublicTests can type into the fields, press Save and read Feedback
    /// directly.
    /// </summary>
    internal readonly TextBox LogPath, CodexPath, AccountPath, DesktopPath, Report;
    internal readonly CheckBox Manual;
    internal readonly Button SaveButton;
    internal readonly TextBlock Feedback;
    /// <summary>
    /// Collects every button made by ButtonAction and every browse button from PathField. Save
    /// disables them all while applying, so no second save, reset or browse can start mid-apply.
    /// </summary>
    private readonly List<Button> buttons = new List<Button>();
    internal EnvironmentDialog(MainController controller) {
        owner=controller; Owner=controller.Window; Title="环境检测与路径设置"; Width=860; Height=780; MinWidth=620;MinHeight=500;
        WindowStartupLocation=WindowStartupLocation.CenterOwner; Background=new SolidColorBrush(Color.FromRgb(254,251,255)); FontFamily=Owner.FontFamily; FontSize=13;
        // Merging the owner's resources lets the main window's shared styles apply to these
        // controls.
        Resources.MergedDictionaries.Add(Owner.Resources);
        // The star row scrolls and the auto row does not, so the Save row stays on screen at any
        // height; PublicTests checks this at 620x500.
        var root=new Grid{Margin=new Thickness(24)}; root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)});
        root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto}); Content=root;
        var scroll=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto}; root.Children.Add(scroll);
        var main=new StackPanel{Margin=new Thickness(0,0,14,12)}; scroll.Content=main; main.Children.Add(Text("环境检测",22,true));
        main.Children.Add(Text("自动识别通常即可使用。只有检测不到时才需要填写路径；留空使用自动识别。",13,false));
        Report=new TextBox{IsReadOnly=true,TextWrapping=TextWrapping.Wrap,MinHeight=160,MaxHeight=260,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Background=new SolidColorBrush(Color.FromRgb(249,245,251)),BorderBrush=new SolidColorBrush(Color.FromRgb(225,210,230)),Padding=new Thickness(12),Margin=new Thickness(0,14,0,10)};
        AutomationProperties.SetAutomationId(Report,"EnvironmentReport"); main.Children.Add(Report);
        // Clearing the cached discovery before RefreshAll makes detection run again rather than
        // reuse earlier results.
        var actions=new WrapPanel(); main.Children.Add(actions); ButtonAction(actions,"重新检测",async()=>{Report.Text="正在检测…";RuntimePaths.InvalidateDiscovery();await owner.RefreshAll();RefreshReport();}); ButtonAction(actions,"导出脱敏诊断",Export);
        var settings=RuntimePaths.Settings;
        // Each field starts with the saved value, and an empty value means automatic detection.
        LogPath=PathField(main,"日志目录","请选择包含 sessions 或 archived_sessions 的 Codex 主目录。只影响本机统计。",settings.LogHome,false,"LogHomePath");
        CodexPath=PathField(main,"Codex 程序","选择 codex.exe，用于读取已登录账户的额度与累计数据。",settings.CodexExecutable,true,"CodexExecutablePath");
        var advanced=new Expander{Header="高级设置：账户目录与浮窗",Margin=new Thickness(0,18,0,8)}; main.Children.Add(advanced);
        var sub=new StackPanel{Margin=new Thickness(0,12,0,0)}; advanced.Content=sub;
        AccountPath=PathField(sub,"账户配置目录","通常留空。与日志目录独立；填写后使用该 Codex 主目录的登录环境。",settings.AccountHome,false,"AccountHomePath");
        // With no overlay the field starts empty.
        DesktopPath=PathField(sub,"Codex 桌面程序","自动跟随无法识别安装渠道时，可选择桌面程序 exe；这与上面的账户命令行程序不同。",owner.Overlay==null?"":owner.Overlay.DesktopExecutable,true,"DesktopExecutablePath");
        Manual=new CheckBox{Content="使用手动位置浮窗（可拖动并记住位置）",IsChecked=owner.Overlay!=null&&owner.Overlay.ManualMode,Margin=new Thickness(0,14,0,8)}; sub.Children.Add(Manual);
        sub.Children.Add(Text("自动模式无法定位输入框时也可拖动浮窗；未识别当前聊天时会明确提示，不用最近聊天冒充。",12,false));
        var overlayActions=new WrapPanel(); sub.Children.Add(overlayActions);
        // This lambda uses Feedback, which is assigned later in the constructor; that works
        // because it only runs on a click.
        ButtonAction(overlayActions,"重置浮窗位置",()=>{if(owner.Overlay!=null)owner.Overlay.ResetPosition();Feedback.Text="浮窗位置已重置。";});
        main.Children.Add(Text("本工具为独立的用量查看软件。不会修改 Codex 聊天或登录凭据；账户数据通过本机 Codex 获取。",12,false));
        var bottom=new StackPanel{Margin=new Thickness(0,12,0,0)}; Grid.SetRow(bottom,1); root.Children.Add(bottom);
        Feedback=Text("修改路径后点击“保存并刷新”，新来源的数据将重新读取。",12,false); bottom.Children.Add(Feedback);
        var buttonsPanel=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,10,0,0)}; bottom.Children.Add(buttonsPanel);
        // This only resets the form; nothing is persisted until Save runs.
        ButtonAction(buttonsPanel,"恢复自动识别",()=>{LogPath.Text=CodexPath.Text=AccountPath.Text=DesktopPath.Text="";Manual.IsChecked=false;Feedback.Text="已填写自动识别选项，保存后生效。";});
        ButtonAction(buttonsPanel,"关闭",Close); SaveButton=ButtonAction(buttonsPanel,"保存并刷新",Save); SaveButton.IsDefault=true;
        // Size is clamped to the work area minus 24 px, with floors of 460 and 620. For example, a
        // work area 700 high gives Height = min(780, max(460, 676)) = 676.
        Loaded+=(_,__)=>{var w=SystemParameters.WorkArea;Height=Math.Min(Height,Math.Max(460,w.Height-24));Width=Math.Min(Width,Math.Max(620,w.Width-24));SoftCards.AttachButtons(this);RefreshReport();};
        // SaveButton is disabled only during a save, so Escape cannot close the window while
        // settings are being applied.
        PreviewKeyDown+=(sender,e)=>{if(e.Key==Key.Escape&&SaveButton.IsEnabled)Close();};
    }
    private static TextBlock Text(string text,double size,bool bold){return new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap,FontSize=size,FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal,Foreground=new SolidColorBrush(Color.FromRgb(93,78,100)),Margin=new Thickness(0,4,0,4)};}
    /// <summary>
    /// Wraps a parameterless action as a Click handler and registers the button for bulk enable and
    /// disable.
    /// </summary>
    private Button ButtonAction(Panel panel,string text,Action action){var b=new Button{Content=text,Padding=new Thickness(14,7,14,7),Margin=new Thickness(0,0,10,4)};b.Click+=(s,e)=>action();buttons.Add(b);panel.Children.Add(b);return b;}
    /// <summary>
    /// Lays out a bold title, a hint and a grid row in which the TextBox takes the remaining width
    /// and the browse button takes its own width.
    /// </summary>
    private TextBox PathField(Panel panel,string title,string hint,string value,bool file,string id){panel.Children.Add(Text(title,15,true));panel.Children.Add(Text(hint,12,false));var row=new Grid{Margin=new Thickness(0,2,0,10)};row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});row.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});panel.Children.Add(row);var input=new TextBox{Text=value??"",Padding=new Thickness(8),VerticalContentAlignment=VerticalAlignment.Center,MinWidth=100};AutomationProperties.SetAutomationId(input,id);row.Children.Add(input);var browse=new Button{Content="选择…",Margin=new Thickness(10,0,0,0),Padding=new Thickness(12,7,12,7)};Grid.SetColumn(browse,1);row.Children.Add(browse);buttons.Add(browse);
        // File mode accepts only existing .exe files and returns early, so the folder branch below
        // does not run.
        browse.Click+=(s,e)=>{if(file){var d=new Microsoft.Win32.OpenFileDialog{Title=title,Filter="程序文件 (*.exe)|*.exe",CheckFileExists=true};if(d.ShowDialog(this)==true)input.Text=d.FileName;return;}
        // The folder picker starts at the typed path only when that directory exists, and the
        // using block disposes the WinForms dialog.
        using(var d=new Forms.FolderBrowserDialog{Description=title,ShowNewFolderButton=false}){if(Directory.Exists(input.Text))d.SelectedPath=input.Text;if(d.ShowDialog()==Forms.DialogResult.OK)input.Text=d.SelectedPath;}};
        return input;}
    /// <summary>
    /// Any exception from building the report is replaced by a generic retry message.
    /// </summary>
    internal void RefreshReport(){try{Report.Text=owner.SupportStatus(true);}catch{Report.Text="环境检测未完成，请检查路径后重试。";}}
    /// <summary>
    /// This is async void because it is passed as an Action click handler. Values are trimmed
    /// before validation, and Validate's empty or null result means the settings are valid.
    /// </summary>
    private async void Save(){var candidate=new RuntimeSettings{LogHome=LogPath.Text.Trim(),CodexExecutable=CodexPath.Text.Trim(),AccountHome=AccountPath.Text.Trim()};string desktop=DesktopPath.Text.Trim();string error=RuntimePaths.Validate(candidate);
        // The desktop path is checked only when the other settings passed and the field is
        // non-empty. It must be rooted, must exist and must end in .exe, with case ignored.
        if(string.IsNullOrEmpty(error)&&desktop.Length>0&&(!Path.IsPathRooted(desktop)||!File.Exists(desktop)||!desktop.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)))error="桌面程序路径无效，请选择存在的 exe 文件。";
        // Validation errors return before the buttons are disabled, so Save stays usable;
        // PublicTests checks this.
        if(!string.IsNullOrEmpty(error)){Feedback.Text=error;return;}foreach(var b in buttons)b.IsEnabled=false;Feedback.Text="正在应用设置并读取数据…";
        // Overlay settings are applied only after ApplyEnvironment succeeds; if it throws, the
        // overlay keeps its old desktop path and mode.
        try{await owner.ApplyEnvironment(candidate);if(owner.Overlay!=null){owner.Overlay.ConfigureDesktopExecutable(desktop);owner.Overlay.ConfigureMode(Manual.IsChecked==true);}
            Feedback.Text="设置已保存。检测结果如下；未安装或未登录 Codex 时可稍后配置。";RefreshReport();
        }catch(Exception){Feedback.Text="未能完成保存或刷新，请检查路径是否可读及设置目录是否可写。";}finally{foreach(var b in buttons)b.IsEnabled=true;}}
    /// <summary>
    /// The user-cancelled case returns without touching Feedback.
    /// </summary>
    private void Export(){var d=new Microsoft.Win32.SaveFileDialog{Title="导出脱敏诊断",Filter="文本文件 (*.txt)|*.txt",FileName="Codex用量监控-环境诊断.txt"};if(d.ShowDialog(this)!=true)return;
        try{File.WriteAllText(d.FileName,owner.SupportStatus(false),new UTF8Encoding(true));Feedback.Text="已导出脱敏诊断，不包含聊天、凭据或个人路径。";}catch{Feedback.Text="导出失败，请选择可写入的文件夹。";}}
}
internal static class PublicTests {
    /// <summary>
    /// Each assertion goes through check as a condition and a description, so a failure is reported
    /// and the run continues.
    /// </summary>
    internal static void Run(MainController c,Application app,Action<bool,string> check){
        // Only the pair of the monitor name and the matching exe counts as legacy; a change to
        // either one must not match.
        check(LegacyInstanceGuard.IsLegacy("CodexMonitor","CodexMonitor-responsive.exe")&&!LegacyInstanceGuard.IsLegacy("Codex","CodexMonitor-responsive.exe")&&!LegacyInstanceGuard.IsLegacy("CodexMonitor","unrelated.exe"),"duplicate guard only recognizes legacy monitor identity");
        c.SwitchPage(4);c.Window.UpdateLayout();check(c.EnvironmentButton!=null&&c.EnvironmentButton.IsEnabled,"settings exposes environment dialog without a new homepage section");
        string before=File.Exists(Path.Combine(Data.DataDir,"environment-settings.json"))?File.ReadAllText(Path.Combine(Data.DataDir,"environment-settings.json")):null;
        // An empty Invoke at Render priority returns only after queued work up to that priority
        // has run, so Loaded and layout have happened.
        var dialog=new EnvironmentDialog(c);dialog.Show();app.Dispatcher.Invoke(DispatcherPriority.Render,new Action(()=>{}));
        check(dialog.Report.IsReadOnly&&dialog.Report.Text.Contains("15 秒")&&dialog.Report.Text.Contains("60 秒"),"environment report describes unchanged refresh intervals");
        // Validation fails before Save's first await, so Feedback already holds the error when
        // RaiseEvent returns.
        dialog.LogPath.Text="relative-folder";dialog.SaveButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        check(dialog.Feedback.Text.Contains("绝对路径")&&dialog.SaveButton.IsEnabled,"invalid path explains failure without disabling save");
        string after=File.Exists(Path.Combine(Data.DataDir,"environment-settings.json"))?File.ReadAllText(Path.Combine(Data.DataDir,"environment-settings.json")):null;
        check(before==after,"invalid environment input does not overwrite persisted settings");
        // The two sizes are the dialog's minimum and its default.
        foreach(Size size in new[]{new Size(620,500),new Size(860,780)}){dialog.Width=size.Width;dialog.Height=size.Height;dialog.UpdateLayout();app.Dispatcher.Invoke(DispatcherPriority.Render,new Action(()=>{}));
            Rect save=dialog.SaveButton.TransformToAncestor(dialog).TransformBounds(new Rect(new Point(),dialog.SaveButton.RenderSize));
            check(save.Left>=0&&save.Top>=0&&save.Right<=dialog.ActualWidth&&save.Bottom<=dialog.ActualHeight,"environment save remains reachable "+size);check(dialog.LogPath.ActualWidth>=200,"environment path input has usable width "+size);
        }
        // Saves the rendered dialog as a PNG under Data.Root's reports folder.
        var bitmap=new RenderTargetBitmap((int)dialog.ActualWidth,(int)dialog.ActualHeight,96,96,PixelFormats.Pbgra32);bitmap.Render(dialog);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using(var rendered=File.Create(Path.Combine(Data.Root,"reports","public-environment-render.png")))encoder.Save(rendered);
        dialog.Close();
        // The path mixes non-ASCII characters and spaces to test Unicode persistence.
        string newHome=Path.Combine(Data.DataDir,"新用户 with spaces",".codex");Directory.CreateDirectory(newHome);
        // Blocks until the source switch finishes so the checks below see its final state.
        c.ApplyEnvironment(new RuntimeSettings{LogHome=newHome}).GetAwaiter().GetResult();
        check(RuntimePaths.LogHome==newHome&&c.LastScan==null&&c.Rows.Count==0,"switching source persists Unicode path and discards old chat snapshot");
        check(c.C<TextBlock>("TodayValue").Text=="—"&&c.C<TextBlock>("AccountTotal").Text=="—"&&c.C<TextBlock>("QuotaValue").Text=="—"&&c.Details.TotalValue.Text=="—"&&c.Details.AccountValue.Text=="—","switching source cannot display data from prior source or account");
        check(new[]{"CacheDetail","QuotaDetail","TrendTotal","TrendAverage","TrendPeak"}.All(name=>c.C<TextBlock>(name).ToolTip==null),"switching source clears precise-value tooltips from the previous source");
        string diag=c.SupportStatus(false);check(!diag.Contains(Data.DataDir)&&!diag.Contains(newHome)&&!diag.Contains(Environment.UserName)&&!diag.Contains("4,512,267,667"),"exported diagnostics exclude personal paths, username and usage totals");
        // The main window minimums are lowered temporarily so a 1000x650 layout can be checked.
        c.Window.MinWidth=900;c.Window.MinHeight=600;c.Window.Width=1000;c.Window.Height=650;c.SwitchPage(0);c.Window.UpdateLayout();app.Dispatcher.Invoke(DispatcherPriority.Render,new Action(()=>{}));
        foreach(string name in new[]{"RecentGrid","TodayValue","AccountTotal","QuotaValue","Status"}){FrameworkElement e=c.C<FrameworkElement>(name);Rect b=e.TransformToAncestor(c.Window).TransformBounds(new Rect(new Point(),e.RenderSize));
            // One pixel of tolerance absorbs rounding in the transformed bounds.
            check(b.Left>=0&&b.Top>=0&&b.Right<=c.Window.ActualWidth+1&&b.Bottom<=c.Window.ActualHeight+1,"small-screen scaled layout keeps "+name+" inside window");}
        // Restores the window minimums and applies empty settings to return to automatic
        // detection.
        c.Window.MinWidth=1050;c.Window.MinHeight=760;c.ApplyEnvironment(new RuntimeSettings()).GetAwaiter().GetResult();
    }
}
}

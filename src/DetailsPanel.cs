/*
 * Builds a scrollable WPF details view with three cards: local log token totals for a selectable
 * range, an account-wide token total, and a table of quota windows, plus a collapsed data-checks
 * section. The constructor lays out every control once and keeps the value TextBlocks in fields.
 * Afterwards the owner pushes data in through UpdateScan, SetScanError, UpdateAccount and
 * UpdateQuota, which only rewrite text, colours and the quota rows. The last scan dictionary is
 * kept, so switching the range through SelectRange re-renders the token figures without any new
 * data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PearlMonitor {
    /// <summary>
    /// A ScrollViewer subclass whose Content is a single StackPanel; vertical scrolling appears on
    /// demand and horizontal scrolling is disabled, so long text wraps instead.
    /// </summary>
    sealed class DetailsPanel : ScrollViewer {
        /// <summary>
        /// Value labels for the token card; each starts as a dash and is rewritten by RenderRange.
        /// </summary>
        internal readonly TextBlock TotalValue, InputValue, CachedValue, UncachedValue, OutputValue, ReasoningValue, RateValue;
        internal readonly TextBlock AccountValue, AccountStatus, QuotaStatus, ScanStatus, DiagnosticsText, RangeDescription;
        internal readonly Button RangeToday, RangeYesterday, RangeHistory;
        internal readonly System.Windows.Controls.Expander DataChecks;
        internal readonly StackPanel QuotaRowsPanel;
        /// <summary>
        /// Plain-text copy of each quota row in the form "name | used | remaining | reset", rebuilt
        /// together with QuotaRowsPanel; its count also decides whether the empty-state message is
        /// shown.
        /// </summary>
        internal readonly List<string> QuotaRowTexts = new List<string>();
        /// <summary>
        /// Shared frozen brushes: ink is the default text colour, muted is for captions and status,
        /// accent is for highlighted values, and line is for borders and row separators.
        /// </summary>
        private readonly Brush ink = ColorBrush("#302D34"), muted = ColorBrush("#786F80"), accent = ColorBrush("#A1649D"), line = ColorBrush("#EAE3ED");
        /// <summary>
        /// Null until the first UpdateScan; RenderRange reads the per-range totals from it.
        /// </summary>
        private Dictionary<string, object> lastScan;
        /// <summary>
        /// Always "today", "yesterday" or "totals", because SelectRange rejects anything else; it
        /// doubles as the key into the scan dictionary.
        /// </summary>
        internal string SelectedRange { get; private set; }
        /// <summary>
        /// Last successful scan status line, reused by SetScanError so a failed refresh can still
        /// show when the data was last good.
        /// </summary>
        private string scanSuccessText = "";

        /// <summary>
        /// Creates the controls top to bottom in display order. The readonly fields can only be
        /// assigned here, so every label that later updates must be created in this constructor.
        /// </summary>
        internal DetailsPanel() {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto; HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            StackPanel root = new StackPanel { Margin = new Thickness(38, 24, 38, 24), HorizontalAlignment = HorizontalAlignment.Stretch };
            Content = root;
            root.Children.Add(Text("数据明细", 23, true));
            TextBlock intro = Text("分开查看本机日志、账户累计与订阅额度。不同来源的统计范围与更新时间独立。", 13, false);
            intro.Foreground = muted; intro.Margin = new Thickness(0, 10, 0, 24); root.Children.Add(intro);

            StackPanel tokenSection = Section(root);
            // A star column for the title and range description, and an auto-sized column that
            // keeps the range buttons at the right edge.
            Grid tokenTop = new Grid { Margin = new Thickness(0, 0, 0, 18) }; tokenTop.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); tokenTop.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); tokenSection.Children.Add(tokenTop);
            StackPanel toggleText = new StackPanel(); toggleText.Children.Add(Text("本机日志统计", 18, true)); RangeDescription = Text("", 12, false); RangeDescription.Foreground = muted; RangeDescription.Margin = new Thickness(0, 7, 0, 0); toggleText.Children.Add(RangeDescription); tokenTop.Children.Add(toggleText);
            StackPanel tokenButtons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top }; Grid.SetColumn(tokenButtons, 1); tokenTop.Children.Add(tokenButtons);
            // The range keys given to the buttons must match the three values that SelectRange
            // accepts, or clicking a button throws.
            RangeToday = RangeButton("今日", "today", tokenButtons); RangeYesterday = RangeButton("昨日", "yesterday", tokenButtons); RangeHistory = RangeButton("本机历史", "totals", tokenButtons);

            Grid tokenSummary = new Grid { Margin = new Thickness(0, 0, 0, 20) }; tokenSummary.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); tokenSummary.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); tokenSection.Children.Add(tokenSummary);
            TotalValue = Highlight(tokenSummary, 0, "总 Token", false); RateValue = Highlight(tokenSummary, 1, "缓存命中率", true);
            // Two equal star columns for the input and output rows, separated by a fixed 26-unit
            // gutter in column 1.
            Grid detailGrid = new Grid(); detailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); detailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) }); detailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); tokenSection.Children.Add(detailGrid);
            StackPanel inputRows = new StackPanel(); detailGrid.Children.Add(inputRows); InputValue = MetricRow(inputRows, "总输入"); CachedValue = MetricRow(inputRows, "其中缓存输入"); UncachedValue = MetricRow(inputRows, "未缓存输入");
            StackPanel outputRows = new StackPanel(); Grid.SetColumn(outputRows, 2); detailGrid.Children.Add(outputRows); OutputValue = MetricRow(outputRows, "总输出"); ReasoningValue = MetricRow(outputRows, "其中推理输出");
            TextBlock note = Text("输入包含缓存输入；未缓存输入 = 总输入 − 缓存输入。推理输出属于总输出，不重复计入总量。", 12, false); note.Foreground = muted; note.Margin = new Thickness(0, 16, 0, 0); tokenSection.Children.Add(note);
            ScanStatus = Text("等待本机数据", 12, false); ScanStatus.Foreground = muted; ScanStatus.Margin = new Thickness(0, 8, 0, 0); tokenSection.Children.Add(ScanStatus);

            StackPanel accountSection = Section(root);
            Grid accountGrid = new Grid(); accountGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); accountGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); accountSection.Children.Add(accountGrid);
            StackPanel accountLeft = new StackPanel(); accountGrid.Children.Add(accountLeft); accountLeft.Children.Add(Text("账户累计 Token", 18, true)); AccountValue = Text("—", 30, true); AccountValue.Foreground = accent; AccountValue.Margin = new Thickness(0, 10, 0, 0); accountLeft.Children.Add(AccountValue);
            StackPanel accountRight = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24, 0, 0, 0) }; Grid.SetColumn(accountRight, 1); accountGrid.Children.Add(accountRight);
            TextBlock accountNote = Text("账户累计可能包括其他设备，与本机历史独立展示，不相加。", 13, false); accountNote.Foreground = muted; accountRight.Children.Add(accountNote);
            AccountStatus = Text("等待账户数据", 12, false); AccountStatus.Foreground = muted; AccountStatus.Margin = new Thickness(0, 9, 0, 0); accountRight.Children.Add(AccountStatus);

            StackPanel quotaSection = Section(root);
            quotaSection.Children.Add(Text("全部额度窗口", 18, true));
            TextBlock quotaIntro = Text("各窗口独立计算使用比例；额度重置时间与手动订阅日期无关。", 12, false); quotaIntro.Foreground = muted; quotaIntro.Margin = new Thickness(0, 8, 0, 16); quotaSection.Children.Add(quotaIntro);
            Grid quotaHeader = QuotaGrid(); AddQuotaCell(quotaHeader, "额度名称与周期", 0, false); AddQuotaCell(quotaHeader, "已使用", 1, true); AddQuotaCell(quotaHeader, "剩余", 2, true); AddQuotaCell(quotaHeader, "重置时间", 3, true); quotaHeader.Margin = new Thickness(0, 0, 0, 4);
            // Every header child was created by AddQuotaCell as a TextBlock, so the cast holds;
            // this recolours the header captions to muted.
            foreach(UIElement cell in quotaHeader.Children) ((TextBlock)cell).Foreground = muted;
            quotaSection.Children.Add(quotaHeader);
            QuotaRowsPanel = new StackPanel(); quotaSection.Children.Add(QuotaRowsPanel);
            QuotaStatus = Text("等待额度数据", 12, false); QuotaStatus.Foreground = muted; QuotaStatus.Margin = new Thickness(0, 14, 0, 0); quotaSection.Children.Add(QuotaStatus);
            DiagnosticsText = Text("等待本机数据", 13, false); DiagnosticsText.Foreground = muted; DiagnosticsText.Margin = new Thickness(0, 14, 0, 2); DiagnosticsText.LineHeight = 24;
            // Collapsed by default; its only content is DiagnosticsText, which UpdateScan fills.
            DataChecks = new System.Windows.Controls.Expander { Header = "数据检查", IsExpanded = false, FontSize = 14, Padding = new Thickness(4), Content = DiagnosticsText, Foreground = muted, Margin = new Thickness(2, 0, 2, 0) };
            root.Children.Add(DataChecks);
            // Must run last, because it writes to the range buttons and RangeDescription. With
            // lastScan still null it only sets the date text and the dashes.
            SelectRange("today");
        }

        /// <summary>
        /// Freezing makes the brush immutable, so it can be shared between controls without change
        /// tracking.
        /// </summary>
        private static Brush ColorBrush(string color) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); b.Freeze(); return b; }
        private TextBlock Text(string value, double size, bool bold) { return new TextBlock { Text = value, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Foreground = ink, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center }; }
        /// <summary>
        /// Wraps a new StackPanel in a rounded Border tagged "soft-card", adds the border to the
        /// parent and returns the inner panel, so callers add content inside the card.
        /// </summary>
        private StackPanel Section(Panel parent) { var panel = new StackPanel(); parent.Children.Add(new Border { Tag = "soft-card", BorderBrush = line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Background = ColorBrush("#FFFCFF"), Padding = new Thickness(24, 20, 24, 20), Margin = new Thickness(0, 0, 0, 18), Child = panel }); return panel; }
        /// <summary>
        /// The lambda captures the range key, so each button always selects its own range.
        /// </summary>
        private Button RangeButton(string title, string range, Panel parent) { var button = new Button { Tag = "quiet", Content = title, Padding = new Thickness(15, 7, 15, 7), FontSize = 13, Margin = new Thickness(3, 0, 0, 0), BorderThickness = new Thickness(0), Background = Brushes.Transparent }; button.Click += (s, e) => SelectRange(range); parent.Children.Add(button); return button; }
        /// <summary>
        /// Columns after the first get a 24-unit left margin for spacing; tinted values use the
        /// accent colour instead of ink.
        /// </summary>
        private TextBlock Highlight(Grid parent, int column, string label, bool tinted) { var panel = new StackPanel { Margin = new Thickness(column == 0 ? 0 : 24, 0, 0, 0) }; Grid.SetColumn(panel, column); parent.Children.Add(panel); TextBlock caption = Text(label, 13, false); caption.Foreground = muted; panel.Children.Add(caption); TextBlock value = Text("—", 32, true); if(tinted) value.Foreground = accent; value.Margin = new Thickness(0, 7, 0, 0); panel.Children.Add(value); return value; }
        private TextBlock MetricRow(Panel parent, string title) { Grid row = new Grid { Margin = new Thickness(0, 0, 0, 7) }; row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); TextBlock label = Text(title, 13, false); label.Foreground = muted; label.Margin = new Thickness(0, 8, 12, 8); row.Children.Add(label); TextBlock value = Text("—", 18, true); value.HorizontalAlignment = HorizontalAlignment.Right; Grid.SetColumn(value, 1); row.Children.Add(value); parent.Children.Add(row); return value; }
        /// <summary>
        /// The header and every data row use this same 1.6 / 0.7 / 0.7 / 1.2 star split, which
        /// keeps the columns aligned down the table.
        /// </summary>
        private Grid QuotaGrid() { return new Grid { ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) }, new ColumnDefinition { Width = new GridLength(.7, GridUnitType.Star) }, new ColumnDefinition { Width = new GridLength(.7, GridUnitType.Star) }, new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) } } }; }
        /// <summary>
        /// Columns after the first get a 12-unit left gap; right-aligned cells line the numbers up
        /// under their headers.
        /// </summary>
        private void AddQuotaCell(Grid grid, string value, int column, bool right) { TextBlock cell = Text(value, 13, false); cell.HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left; cell.Margin = new Thickness(column == 0 ? 0 : 12, 10, 0, 10); Grid.SetColumn(cell, column); grid.Children.Add(cell); }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for any key other than the three ranges. It stores
        /// the key, highlights exactly one button, clears the other two and re-renders.
        /// </summary>
        internal void SelectRange(string range) {
            if(range != "today" && range != "yesterday" && range != "totals") throw new ArgumentOutOfRangeException("range");
            SelectedRange = range; RangeToday.Background = range == "today" ? ColorBrush("#EEDCF1") : Brushes.Transparent; RangeYesterday.Background = range == "yesterday" ? ColorBrush("#EEDCF1") : Brushes.Transparent; RangeHistory.Background = range == "totals" ? ColorBrush("#EEDCF1") : Brushes.Transparent;
            RenderRange();
        }

        private void RenderRange() {
            RangeDescription.Text = SelectedRange == "today" ? DateTime.Today.ToString("yyyy-MM-dd") + " · 截至目前" :
                SelectedRange == "yesterday" ? DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd") + " · 全天" : "本机现有日志的全部历史";
            // Before any scan arrives, or after a null scan, all seven labels are reset to a dash
            // and nothing is read.
            if(lastScan == null) { foreach(var label in new[] { TotalValue, InputValue, CachedValue, UncachedValue, OutputValue, ReasoningValue, RateValue }) label.Text = "—"; return; }
            // The selected range name is used directly as the key of a nested totals dictionary
            // inside the scan.
            var totals = Data.Obj(Data.Get(lastScan, SelectedRange));
            long input = Data.N(totals, "input_tokens"), cached = Data.N(totals, "cached_input_tokens");
            // Uncached input is clamped at zero: input 1000 with cached 250 shows 750, while
            // cached 1200 against input 1000 shows 0 instead of -200. The hit rate is computed
            // from cached over input.
            TotalValue.Text = Data.Exact(Data.N(totals, "total_tokens")); InputValue.Text = Data.Exact(input); CachedValue.Text = Data.Exact(cached); UncachedValue.Text = Data.Exact(Math.Max(0, input - cached)); OutputValue.Text = Data.Exact(Data.N(totals, "output_tokens")); ReasoningValue.Text = Data.Exact(Data.N(totals, "reasoning_output_tokens")); RateValue.Text = Data.Percent(cached, input);
        }

        internal void UpdateScan(Dictionary<string, object> scan) {
            // Stores the scan and re-renders before the null check, so a null scan also clears the
            // token labels back to dashes.
            lastScan = scan; RenderRange();
            if(scan == null) { ScanStatus.Text = "等待本机数据"; DiagnosticsText.Text = "等待本机数据"; return; }
            // The timestamp is parsed with the invariant culture and RoundtripKind, so a UTC or
            // offset suffix is honoured before conversion to local time. If parsing fails, a
            // generic loaded message is shown instead.
            DateTime updated; ScanStatus.Text = DateTime.TryParse(Data.S(scan, "updatedAt"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out updated) ? "本机数据更新于 " + updated.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") : "本机数据已读取";
            // Saves the success text for SetScanError and restores the muted colour after any
            // earlier error.
            scanSuccessText = ScanStatus.Text; ScanStatus.Foreground = muted;
            var warnings = Data.Obj(Data.Get(scan, "warnings"));
            // Builds three lines of two counts each. File counts come from the top level of the
            // scan, and the event counts come from its nested warnings dictionary.
            DiagnosticsText.Text = "日志文件  " + Data.Exact(Data.N(scan, "fileCount")) + "    ·    重复文件  " + Data.Exact(Data.N(scan, "duplicateFiles")) + "\n重复事件  " + Data.Exact(Data.N(warnings, "duplicateEvents")) + "    ·    累计回退  " + Data.Exact(Data.N(warnings, "regressions")) + "\n异常事件  " + Data.Exact(Data.N(warnings, "invalid")) + "    ·    无日期事件  " + Data.Exact(Data.N(warnings, "unattributed"));
        }
        /// <summary>
        /// If no scan has ever loaded, the error text itself is shown. Otherwise the earlier
        /// numbers stay on screen, and the status shows the last success line under the failure
        /// notice. Both cases use the error colour.
        /// </summary>
        internal void SetScanError(string error) { ScanStatus.Text = lastScan == null ? "本机数据暂不可用 · " + error : "本机更新失败 · 显示上次数据\n" + scanSuccessText; ScanStatus.Foreground = ColorBrush("#A6654E"); }

        /// <summary>
        /// A missing total shows a dash. The status colour switches to the error brush whenever an
        /// error string is present, even if a total is also supplied.
        /// </summary>
        internal void UpdateAccount(long? total, DateTime? observed, string error) { AccountValue.Text = total.HasValue ? Data.Exact(total.Value) : "—"; AccountStatus.Text = StatusText(total.HasValue, observed, error, "账户"); AccountStatus.Foreground = string.IsNullOrEmpty(error) ? muted : ColorBrush("#A6654E"); }
        internal void UpdateQuota(List<QuotaWindow> windows, DateTime? observed, string error) {
            // Rows and their text copies are cleared together, so the two lists always have the
            // same count.
            QuotaRowsPanel.Children.Clear(); QuotaRowTexts.Clear();
            if(windows != null) foreach(var window in windows) {
                // A null Label becomes empty and a null Period falls back to a generic window
                // name. Percentages use the invariant "0.#" format, so 12.34 becomes "12.3%" and
                // 50 becomes "50%".
                string name = (window.Label ?? "") + " · " + (window.Period ?? "额度窗口"), percent = window.Used.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%",
                    remainingPercent = window.Remaining.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%", reset = window.FullReset ?? "重置时间未知";
                Grid row = QuotaGrid(); AddQuotaCell(row, name, 0, false); AddQuotaCell(row, percent, 1, true); AddQuotaCell(row, remainingPercent, 2, true); AddQuotaCell(row, reset, 3, true);
                // Each row sits in a Border with only a top edge, which draws a separator line
                // above it.
                QuotaRowsPanel.Children.Add(new Border { BorderBrush = line, BorderThickness = new Thickness(0, 1, 0, 0), Child = row });
                QuotaRowTexts.Add(name + " | " + percent + " | " + remainingPercent + " | " + reset);
            }
            // With no rows, an observed time and no error mean the account answered with no quota
            // windows; any other case is reported as no quota data.
            if(QuotaRowTexts.Count == 0) { TextBlock empty = Text(observed.HasValue && string.IsNullOrEmpty(error) ? "账户未返回额度窗口" : "暂无额度数据", 13, false); empty.Foreground = muted; empty.Margin = new Thickness(0, 14, 0, 8); QuotaRowsPanel.Children.Add(empty); }
            // The quota card counts as having data if rows were produced or an observation time
            // exists, even when the window list was empty.
            QuotaStatus.Text = StatusText(QuotaRowTexts.Count > 0 || observed.HasValue, observed, error, "额度"); QuotaStatus.Foreground = string.IsNullOrEmpty(error) ? muted : ColorBrush("#A6654E");
        }
        /// <summary>
        /// Picks one of four messages. Error with data reports an update failure that keeps the
        /// previous data and shows the last success time. Error without data shows the error.
        /// Success with data shows the update time, and no data shows a waiting message.
        /// </summary>
        private static string StatusText(bool hasData, DateTime? observed, string error, string source) { string when = observed.HasValue ? observed.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") : "时间未知"; if(!string.IsNullOrEmpty(error)) return hasData ? source + "更新失败 · 显示上次数据\n上次成功 " + when : source + "暂不可用 · " + error; return hasData ? source + "数据更新于 " + when : "等待" + source + "数据"; }
    }
}

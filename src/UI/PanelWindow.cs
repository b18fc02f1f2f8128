/*
 * Builds a floating panel that mirrors a PlayerEngine's state and forwards clicks to it. The
 * constructor builds the controls once in code. Refresh then repaints every colour, text and glyph
 * from the engine each time StateChanged fires, so the controls keep no state of their own.
 * Position follows its own path: a left-button drag moves the window, and ApplySnap pulls it to a
 * nearby work-area edge and records that side in dock, which ShowPanel reuses when a hidden panel
 * is shown again. Losing activation starts a short timer that hides the panel unless a menu is
 * open or a drag is running.
 */
using MoodOn.Core;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace MoodOn.UI
{
    /// <summary>
    /// 悬浮面板：四个情绪圆圈 + 色彩图形（点选 = 以当下情绪决策播放，再点 = 换首）、共享状态面板、
    /// 居中的播放键、右侧换首小按钮，底部为定时与关于入口。
    /// 拖到左/右/上/下任一屏幕边缘会吸附停靠（四边均可）。
    /// </summary>
    public partial class PanelWindow : Window
    {
        private readonly PlayerEngine engine;
        /// <summary>
        /// These arrays are indexed like MoodInfo.All, filled by BuildUi and restyled by Refresh,
        /// so index i in each refers to the same mood.
        /// </summary>
        private readonly Ellipse[] moodCircles = new Ellipse[4];
        private readonly Path[] moodGlyphs = new Path[4];
        private readonly TextBlock[] feelTexts = new TextBlock[4];
        private readonly Border[] moodCells = new Border[4];
        private Ellipse playCircle;
        private Path playGlyph;
        private Border shuffleButton;
        private TextBlock sharedText;
        private TextBlock sleepText;
        private TextBlock timerLabel;
        private TextBlock aboutLabel;
        private ContextMenu timerMenu;      // 点「定时」弹出的停止时刻选项
        private bool menuOpen;              // 选项菜单是否打开（打开期间禁止自动收起）
        /// <summary>
        /// Side the panel last docked to, which ShowPanel places the window against; it stays Right
        /// until AutoDockToCursor or ApplySnap sets it.
        /// </summary>
        private Dock dock = Dock.Right;
        // 拖动状态
        private bool dragging;
        /// <summary>
        /// The screen cursor position and window origin at drag start; OnDragMove adds the cursor's
        /// total offset to the saved origin instead of summing per-event deltas, so a missed move
        /// event causes no drift.
        /// </summary>
        private Point dragStartScreen;
        private double dragStartLeft, dragStartTop;
        /// <summary>
        /// Distance kept between a docked panel and the work-area edge.
        /// </summary>
        private const double EdgeGap = 12;
        /// <summary>
        /// A window edge within this many units of a work-area edge snaps to it; farther away the
        /// window stays where it was dropped.
        /// </summary>
        private const double SnapThreshold = 28;
        private bool dockSet;               // 只按鼠标位置自动停靠一次
        public enum Dock { Left, Right, Top, Bottom }

        public PanelWindow(PlayerEngine engine)
        {
            InitializeComponent();
            this.engine = engine;
            // 阴影放在 WPF 里
            Root.Effect = new DropShadowEffect { BlurRadius = 28, ShadowDepth = 6, Opacity = 0.35 };
            BuildUi();
            // Refresh needs the controls BuildUi creates, so it must come after it; this first
            // call paints the state before any StateChanged arrives.
            Refresh();
            // Refresh writes to WPF controls directly, so StateChanged has to be raised on this
            // window's UI thread.
            engine.StateChanged += Refresh;
            Deactivated += (s, e) => ScheduleHide();   // 焦点延迟判定，避免弹出菜单时误收
            // 自绘拖动
            PreviewMouseLeftButtonDown += OnDragStart;
            MouseMove += OnDragMove;
            // handledEventsToo is true because the mood, play and shuffle borders mark
            // MouseLeftButtonUp handled; without it, releasing over them would leave dragging set.
            AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnDragEnd), true);
            // A fast drag can leave the window; capturing the mouse then keeps the release seen.
            MouseLeave += (s, e) => { if (dragging && e.LeftButton == MouseButtonState.Pressed) CaptureMouse(); };
            // LocationChanged also fires during a drag and after ApplySnap's own moves, so the
            // window snaps as soon as it comes within SnapThreshold, not only on release.
            LocationChanged += (s, e) => ApplySnap();
            // dock 初始化：根据鼠标在屏幕上的位置决定面板出现在哪边
            Loaded += (s, e) => AutoDockToCursor();
        }

        // 四个情绪先组成一行，统一状态面板置于行下方；
        // 播放键居中、换首按钮紧随其后。
        private void BuildUi()
        {
            var stack = new StackPanel();

            // Four equal cells in MoodInfo.All order, so the arrays line up with the loop in
            // Refresh.
            var row = new UniformGrid { Columns = 4, Margin = new Thickness(0, 2, 0, 0) };
            for (int i = 0; i < 4; i++)
            {
                var m = MoodInfo.All[i];
                var circle = new Ellipse { Width = 54, Height = 54 };
                var glyph = MoodGlyphFactory.MakePath(m, Colors.White, 24);
                var circleArea = new Grid();
                circleArea.Children.Add(circle);
                circleArea.Children.Add(glyph);
                // The fixed height and single-space text keep the row's height steady when Refresh
                // blanks the caption of an inactive mood.
                var feel = new TextBlock { FontSize = 10.5, Height = 15, Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Text = " " };
                var cell = new StackPanel();
                cell.Children.Add(circleArea);
                cell.Children.Add(feel);
                // A transparent background makes the whole cell hit-testable, including the
                // padding around the circle.
                var cellBorder = new Border { Child = cell, Cursor = System.Windows.Input.Cursors.Hand,
                    Background = Brushes.Transparent, Padding = new Thickness(0, 0, 0, 4) };
                // Per-iteration copy so each click handler captures its own mood.
                var mood = m;
                // Clicking the mood that is already current asks for another station, and any
                // other mood (or no current mood) starts that mood; Handled stops the click from
                // bubbling to ancestors.
                cellBorder.MouseLeftButtonUp += (s, e) => { e.Handled = true; if (engine.CurrentMood.HasValue && engine.CurrentMood.Value == mood) engine.ShuffleStation(); else engine.PlayMood(mood); };
                moodCircles[i] = circle; moodGlyphs[i] = glyph; feelTexts[i] = feel; moodCells[i] = cellBorder;
                row.Children.Add(cellBorder);
            }
            stack.Children.Add(row);

            // A fixed height and character ellipsis keep long status or song text on one line.
            sharedText = new TextBlock { FontSize = 12, Height = 18, Margin = new Thickness(20, 14, 20, 0), TextAlignment = System.Windows.TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Text = " " };
            stack.Children.Add(sharedText);

            // Stays collapsed until Refresh finds a non-empty sleep-remaining text.
            sleepText = new TextBlock { FontSize = 11, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, FontWeight = System.Windows.FontWeights.Medium, Visibility = Visibility.Collapsed };
            stack.Children.Add(sleepText);

            var ctrls = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 0) };
            playCircle = new Ellipse { Width = 68, Height = 68 };
            // Starts with the play triangle; Refresh replaces Data with the pause shape while
            // playing.
            playGlyph = new Path { Width = 22, Height = 22, Stretch = Stretch.Uniform, Data = Geometry.Parse("M 0,0 L 15,9 L 0,18 Z") };
            var play = new Grid();
            play.Children.Add(playCircle); play.Children.Add(playGlyph);
            var playBorder = new Border { Child = play, Cursor = Cursors.Hand, Background = Brushes.Transparent };
            playBorder.MouseLeftButtonUp += (s, e) => { e.Handled = true; engine.Toggle(); };
            ctrls.Children.Add(playBorder);
            var shuffleIcon = new Path { Width = 16, Height = 16, Stretch = Stretch.Uniform, Data = Geometry.Parse("M 0,0 L 9,6 L 0,12 Z M 11,0 L 13,0 L 13,12 L 11,12 Z") };
            // The shuffle button is always clickable; Refresh only dims its icon to 0.22 opacity
            // while no mood is current.
            shuffleButton = new Border { Child = shuffleIcon, Width = 44, Height = 44, Cursor = Cursors.Hand, Background = Brushes.Transparent, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(30, 0, 0, 0) };
            shuffleButton.MouseLeftButtonUp += (s, e) => { e.Handled = true; engine.ShuffleStation(); };
            ctrls.Children.Add(shuffleButton);
            stack.Children.Add(ctrls);

            // 定时 与 关于：只用一行的两侧，分别靠左/靠右
            var footer = new Grid { Margin = new Thickness(4, 16, 4, 2) };
            // Two equal star columns: the timer label is left-aligned in the first and the about
            // label right-aligned in the second.
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            timerLabel = new TextBlock { FontSize = 11.5, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Center, Cursor = Cursors.Hand, Padding = new Thickness(6, 3, 6, 3), Text = "定时" };
            timerMenu = new ContextMenu();
            // Each item passes its minutes to engine.SetSleep, and 0 is the item that turns the
            // timer off.
            timerMenu.Items.Add(MenuItemOf("关闭定时", 0));
            timerMenu.Items.Add(new System.Windows.Controls.Separator());
            timerMenu.Items.Add(MenuItemOf("15 分钟后停止", 15));
            timerMenu.Items.Add(MenuItemOf("30 分钟后停止", 30));
            timerMenu.Items.Add(MenuItemOf("60 分钟后停止", 60));
            // 菜单打开时关掉自动收起，关闭后再按焦点判定
            timerMenu.Opened += (s, e) => menuOpen = true;
            // On close, activation is checked again, because a Deactivated raised while the menu
            // was open returned early and scheduled nothing.
            timerMenu.Closed += (s, e) => { menuOpen = false; ScheduleHide(); };
            timerLabel.ContextMenu = timerMenu;
            // A left click opens the same ContextMenu above the label; attaching it as ContextMenu
            // also lets a right click open it.
            timerLabel.MouseLeftButtonUp += (s, e) => { e.Handled = true; timerMenu.PlacementTarget = timerLabel; timerMenu.Placement = PlacementMode.Top; timerMenu.IsOpen = true; };
            Grid.SetColumn(timerLabel, 0);
            footer.Children.Add(timerLabel);
            aboutLabel = new TextBlock { Text = "by Elbevo", FontSize = 10.5, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center, Cursor = Cursors.Hand, Padding = new Thickness(6, 3, 6, 3) };
            // ShowDialog blocks here until the about window closes.
            aboutLabel.MouseLeftButtonUp += (s, e) => { e.Handled = true; var about = new AboutWindow { Owner = null }; about.ShowDialog(); };
            Grid.SetColumn(aboutLabel, 1);
            footer.Children.Add(aboutLabel);
            stack.Children.Add(footer);

            Root.Child = stack;
        }

        /// <summary>
        /// Builds a timer item that passes its minutes to the engine, logs the choice and
        /// reactivates the panel, so the ScheduleHide run by the menu's Closed handler finds the
        /// window active and keeps it open.
        /// </summary>
        private MenuItem MenuItemOf(string title, int minutes)
        {
            var mi = new MenuItem { Header = title };
            mi.Click += (s, e) => { engine.SetSleep(minutes); Diag.Log("定时菜单点击: " + title); Activate(); };
            return mi;
        }

        /// <summary>
        /// Rewrites every visual property with new brushes on each call, so repeated calls do no
        /// harm and a theme change shows on the next refresh.
        /// </summary>
        private void Refresh()
        {
            bool dark = Theme.IsDark;
            Root.Background = new SolidColorBrush(Theme.Background(dark));
            Root.BorderBrush = new SolidColorBrush(Theme.Line(dark));
            Root.BorderThickness = new Thickness(1);
            Color foreground = Theme.Foreground(dark), foregroundSub = Theme.ForegroundSub(dark), highlight = Theme.Highlight(dark);

            for (int i = 0; i < 4; i++)
            {
                var m = MoodInfo.All[i];
                bool active = engine.CurrentMood.HasValue && engine.CurrentMood.Value == m;
                var tint = dark ? MoodInfo.TintDark(m) : MoodInfo.Tint(m);
                // The active mood gets alpha 235 (nearly opaque) with a white glyph; the others
                // get alpha 24 (a faint wash) with the glyph stroked in the mood tint.
                moodCircles[i].Fill = new SolidColorBrush(Color.FromArgb((byte)(active ? 235 : 24), tint.R, tint.G, tint.B));
                moodGlyphs[i].Stroke = new SolidColorBrush(active ? Colors.White : tint);
                feelTexts[i].Text = active ? MoodInfo.Feel(m) : " ";
                feelTexts[i].Foreground = new SolidColorBrush(active ? tint : foregroundSub);
            }

            string sharedValue;
            Color sharedColor;
            // Priority: a non-empty StatusText in the highlight colour, else the song text while a
            // mood is current (a space when empty, to keep the line height), else the idle slogan.
            if (!string.IsNullOrEmpty(engine.StatusText)) { sharedValue = engine.StatusText; sharedColor = highlight; }
            else if (engine.CurrentMood.HasValue) { sharedValue = string.IsNullOrEmpty(engine.SongText) ? " " : engine.SongText; sharedColor = foregroundSub; }
            else { sharedValue = "不推荐，只相遇。"; sharedColor = foregroundSub; }
            sharedText.Text = sharedValue;
            sharedText.Foreground = new SolidColorBrush(sharedColor);

            bool sleeping = !string.IsNullOrEmpty(engine.SleepRemainText);
            sleepText.Text = sleeping ? engine.SleepRemainText : "";
            sleepText.Visibility = sleeping ? Visibility.Visible : Visibility.Collapsed;
            sleepText.Foreground = new SolidColorBrush(highlight);

            bool playing = engine.CurrentPhase == PlayerEngine.Phase.Playing;
            // With no current mood, the play button takes the theme foreground; otherwise it takes
            // the mood's tint, with the circle behind it at alpha 33.
            var playTint = engine.CurrentMood.HasValue ? (dark ? MoodInfo.TintDark(engine.CurrentMood.Value) : MoodInfo.Tint(engine.CurrentMood.Value)) : foreground;
            playCircle.Fill = new SolidColorBrush(Color.FromArgb(33, playTint.R, playTint.G, playTint.B));
            playGlyph.Fill = new SolidColorBrush(playTint);
            // The pause shape while playing and the play triangle otherwise; both geometries are
            // parsed again on every refresh.
            playGlyph.Data = playing ? Geometry.Parse("M 0,0 L 6,0 L 6,18 L 0,18 Z M 12,0 L 18,0 L 18,18 L 12,18 Z") : Geometry.Parse("M 0,0 L 15,9 L 0,18 Z");

            bool ready = engine.CurrentMood.HasValue;
            ((Path)((Border)shuffleButton).Child).Opacity = ready ? 1 : 0.22;
            ((Path)((Border)shuffleButton).Child).Fill = new SolidColorBrush(foreground);
            // While sleep is active, the label shows the remaining text and falls back to a fixed
            // string if that text is null.
            timerLabel.Text = engine.SleepActive ? (engine.SleepRemainText ?? "定时中") : "定时";
            timerLabel.Foreground = new SolidColorBrush(engine.SleepActive ? highlight : foregroundSub);
            timerLabel.FontWeight = engine.SleepActive ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;
            aboutLabel.Foreground = new SolidColorBrush(foregroundSub);
        }

        private void OnDragStart(object sender, MouseButtonEventArgs e)
        {
            // 点在可交互控件上时不触发拖动（WPF 事件仍会正常派发给控件自身）
            if (IsOnInteractive(e.OriginalSource as DependencyObject)) return;
            dragging = true;
            // Kept in screen coordinates because the window moves during the drag, which would
            // shift any window-relative position.
            dragStartScreen = PointToScreen(e.GetPosition(this));
            dragStartLeft = Left; dragStartTop = Top;
        }

        /// <summary>
        /// Walks from the hit element up through its parents and returns true if any of them is a
        /// Button, MenuItem or ContextMenu; the panel's clickable Borders are not such types, so a
        /// press on a mood cell or the play button can still start a drag.
        /// </summary>
        private static bool IsOnInteractive(DependencyObject? src)
        {
            while (src != null)
            {
                if (src is Button || src is MenuItem || src is ContextMenu) return true;
                src = src is System.Windows.Media.Visual || src is System.Windows.Media.Media3D.Visual3D ? System.Windows.Media.VisualTreeHelper.GetParent(src) : LogicalTreeHelper.GetParent(src);   // 只有可视/三维对象才能走可视树
            }
            return false;
        }

        private void OnDragMove(object sender, MouseEventArgs e)
        {
            // Moves with the left button up are ignored, so the window stops following the cursor
            // even if the release was never seen.
            if (!dragging || e.LeftButton != MouseButtonState.Pressed) return;
            var now = PointToScreen(e.GetPosition(this));
            Left = dragStartLeft + (now.X - dragStartScreen.X);
            Top = dragStartTop + (now.Y - dragStartScreen.Y);
        }

        private void OnDragEnd(object sender, MouseButtonEventArgs e)
        {
            if (!dragging) return;
            dragging = false;
            // Drops the capture MouseLeave may have taken; when no capture is held, this does
            // nothing.
            ReleaseMouseCapture();
            ApplySnap();
        }

        /// <summary>窗口拖动/移动后，判断是否已靠近某条屏幕边缘；靠近则吸附并锁定停靠方向</summary>
        private void ApplySnap()
        {
            var wa = SystemParameters.WorkArea;
            // ActualWidth and ActualHeight are 0 before layout, so the code falls back to Width
            // and an assumed height of 430.
            double w = ActualWidth > 10 ? ActualWidth : Width, h = ActualHeight > 10 ? ActualHeight : 430;
            // Gaps to each work-area edge; a gap is negative when the window overhangs that edge,
            // which makes that edge the closest.
            double dL = Left - wa.Left;
            double dR = wa.Right - (Left + w);
            double dT = Top - wa.Top;
            double dB = wa.Bottom - (Top + h);
            double closest = Math.Min(Math.Min(dL, dR), Math.Min(dT, dB));
            if (closest > SnapThreshold) return;        // 离边缘较远，不吸附
            // Ties resolve in the order right, left, top, bottom. Example: a 0–1920 work area and
            // a 360-wide window at Left 1540 give dR = 1920 − 1900 = 20 ≤ 28, so Left becomes 1920
            // − 360 − 12 = 1548 and Top is clamped inside the vertical margins.
            if (closest == dR) { dock = Dock.Right; Left = wa.Right - w - EdgeGap; Top = Clamp(Top, wa.Top + EdgeGap, wa.Bottom - h - EdgeGap); }
            else if (closest == dL) { dock = Dock.Left; Left = wa.Left + EdgeGap; Top = Clamp(Top, wa.Top + EdgeGap, wa.Bottom - h - EdgeGap); }
            else if (closest == dT) { dock = Dock.Top; Top = wa.Top + EdgeGap; Left = Clamp(Left, wa.Left + EdgeGap, wa.Right - w - EdgeGap); }
            else { dock = Dock.Bottom; Top = wa.Bottom - h - EdgeGap; Left = Clamp(Left, wa.Left + EdgeGap, wa.Right - w - EdgeGap); }
        }

        /// <summary>
        /// If the window is larger than the range (hi &lt; lo), lo wins, so the top or left edge
        /// stays on screen.
        /// </summary>
        private static double Clamp(double v, double lo, double hi) => hi < lo ? lo : (v < lo ? lo : (v > hi ? hi : v));

        /// <summary>首次显示时，根据鼠标在屏幕上的位置决定从哪边出现</summary>
        private void AutoDockToCursor()
        {
            // dockSet makes this run only once, even if Loaded fires again.
            if (dockSet) return;
            dockSet = true;
            var wa = SystemParameters.WorkArea;
            double w = ActualWidth > 10 ? ActualWidth : Width, h = ActualHeight > 10 ? ActualHeight : 430;
            var pos = System.Windows.Forms.Cursor.Position;
            // Cursor.Position is in physical pixels while WorkArea is in device-independent units,
            // so the cursor is converted first.
            var dip = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice.Transform(new Point(pos.X, pos.Y));
            double relX = dip.X - wa.Left, relY = dip.Y - wa.Top;
            // The cursor position as fractions of the work area decides the side: past 0.6 docks
            // right, below 0.4 docks left, and the middle band docks top in the upper half and
            // bottom otherwise. Example: x 1000 of 1920 gives 0.52, so y decides.
            double xRatio = relX / wa.Width, yRatio = relY / wa.Height;
            if (xRatio > 0.6) { dock = Dock.Right; Left = wa.Right - w - EdgeGap; Top = TopForSide(wa, h); }
            else if (xRatio < 0.4) { dock = Dock.Left; Left = wa.Left + EdgeGap; Top = TopForSide(wa, h); }
            else if (yRatio <= 0.5) { dock = Dock.Top; Top = wa.Top + EdgeGap; Left = LeftForSide(wa, w); }
            else { dock = Dock.Bottom; Top = wa.Bottom - h - EdgeGap; Left = LeftForSide(wa, w); }
        }

        /// <summary>
        /// Centred vertically on the side, then moved 40 units down.
        /// </summary>
        private static double TopForSide(Rect wa, double h) => wa.Top + (wa.Height - h) / 2 + 40;
        /// <summary>
        /// Centred horizontally along the top or bottom edge.
        /// </summary>
        private static double LeftForSide(Rect wa, double w) => wa.Left + (wa.Width - w) / 2;

        /// <summary>
        /// Only a hidden panel is moved to the centre of its docked side, so a visible panel keeps
        /// any spot it was dragged to; the panel is activated and raised in both cases.
        /// </summary>
        public void ShowPanel()
        {
            if (!IsVisible)
            {
                var wa = SystemParameters.WorkArea;
                double w = ActualWidth > 10 ? ActualWidth : Width, h = ActualHeight > 10 ? ActualHeight : 430;
                switch (dock)
                {
                    case Dock.Right: Left = wa.Right - w - EdgeGap; Top = TopForSide(wa, h); break;
                    case Dock.Left:  Left = wa.Left + EdgeGap; Top = TopForSide(wa, h); break;
                    case Dock.Top:   Top = wa.Top + EdgeGap; Left = LeftForSide(wa, w); break;
                    case Dock.Bottom: Top = wa.Bottom - h - EdgeGap; Left = LeftForSide(wa, w); break;
                }
                Show();
            }
            // 先挪窗口、再激活：顶置反复切换是为了确保出现在最前，之后恢复为非顶置
            Activate();
            Topmost = true; Topmost = false;
            var wa2 = SystemParameters.WorkArea;
            Diag.Log("ShowPanel可见=" + IsVisible + " 停靠=" + dock + " 位置=(" + Math.Round(Left) + "," + Math.Round(Top) + ") 尺寸=" + Math.Round(ActualWidth) + "x" + Math.Round(ActualHeight) + " 工作区=" + wa2.Width + "x" + wa2.Height);
        }

        // 焦点延迟判定 + 菜单打开/拖动期间不自动收起。
        private void ScheduleHide()
        {
            if (menuOpen) return;
            if (dragging) return;
            // Each call creates its own one-shot timer; the tick checks the flags again because a
            // menu may have opened or a drag begun during the 150 ms.
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            t.Tick += (s, e2) =>
            {
                t.Stop();
                if (menuOpen || dragging) return;
                // 150ms 后仍未激活才收起
                if (!IsActive) Hide();
            };
            t.Start();
        }
    }
}

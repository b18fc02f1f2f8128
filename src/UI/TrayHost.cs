/*
 * Shows a notification-area icon through WinForms, animates it while playing and relays its clicks
 * as events. Update stores the playing flag and active index that Render reads. While playing, a
 * 15-per-second background-priority timer advances time and re-renders; stopping resets time and
 * draws one static frame. Each Render gives the icon a fresh HICON and destroys the previous one,
 * so only one handle is held, and Dispose destroys that last one. Init shows the icon, attaches
 * the menu and draws the first frame.
 */
using MoodOn.Core;
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using WF = System.Windows.Forms;

namespace MoodOn.UI
{
    /// <summary>托盘：WinForms NotifyIcon 承载，适配 WPF 主循环；图标由 DotsIcon 渲染。</summary>
    public sealed class TrayHost : IDisposable
    {
        private readonly WF.NotifyIcon icon = new WF.NotifyIcon();
        private readonly Dispatcher dispatcher;
        private readonly DispatcherTimer animTimer;
        /// <summary>
        /// -1 means no active mood, as passed by Init.
        /// </summary>
        private int activeIndex = -1;
        /// <summary>
        /// Animation time in seconds, advanced by 1/15 on each tick.
        /// </summary>
        private double time;
        private bool playing;
        private nint currentHIcon = IntPtr.Zero;   // 上一帧的 HICON，下一帧生成新图标后立刻释放

        public event Action? PanelClicked;
        public event Action? OpenRequested;
        public event Action? ExitRequested;

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(nint hIcon);

        public TrayHost(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
            animTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(1000.0 / 15.0) };
            animTimer.Tick += (s, e) => { time += 1.0 / 15.0; Render(); };
        }

        public void Init()
        {
            icon.Text = "MoodOn";
            icon.Visible = true;
            icon.ContextMenuStrip = BuildMenu();
            // Left clicks raise PanelClicked at once, while the menu items post their events to
            // the dispatcher.
            icon.MouseClick += (s, e) => { if (e.Button == WF.MouseButtons.Left) PanelClicked?.Invoke(); };
            try { icon.ShowBalloonTip(3000, "MoodOn 已在运行", "双击托盘图标打开面板；右键托盘图标可退出。", WF.ToolTipIcon.Info); } catch { }
            Update(false, -1);
        }

        private WF.ContextMenuStrip BuildMenu()
        {
            var menu = new WF.ContextMenuStrip();
            // The handler is read once into h and run later through BeginInvoke, so the menu click
            // returns before it executes.
            menu.Items.Add("打开 MoodOn").Click += (s, e) => { var h = OpenRequested; if (h != null) dispatcher.BeginInvoke(new Action(() => h())); };
            menu.Items.Add(new WF.ToolStripSeparator());
            menu.Items.Add("退出 MoodOn").Click += (s, e) => { var h = ExitRequested; if (h != null) dispatcher.BeginInvoke(new Action(() => h())); };
            return menu;
        }

        /// <summary>播放时启动图标动画；未播放时停在静态帧。</summary>
        public void Update(bool playing, int activeIndex)
        {
            this.playing = playing;
            this.activeIndex = activeIndex;
            if (playing)
            {
                if (!animTimer.IsEnabled) { animTimer.Start(); }
            }
            else
            {
                animTimer.Stop();
                time = 0;
                Render();       // 停在「播放符」静态帧
            }
        }

        private void Render()
        {
            try
            {
                using var bmp = DotsIcon.Render(32, playing, activeIndex, time);
                nint newH = bmp.GetHicon();
                icon.Icon = Icon.FromHandle(newH);      // 新图标设好后再释放上一帧的句柄
                nint old = currentHIcon;
                currentHIcon = newH;
                // 必须释放上一帧的图标，否则每帧泄漏一个 GDI HICON
                if (old != IntPtr.Zero) DestroyIcon(old);
            }
            catch { }
        }

        public void Dispose()
        {
            animTimer.Stop();
            icon.Visible = false;
            // The icon is cleared before the last HICON is destroyed below, so the destroyed
            // handle is no longer the icon's.
            icon.Icon = null;
            icon.Dispose();
            if (currentHIcon != IntPtr.Zero) { DestroyIcon(currentHIcon); currentHIcon = IntPtr.Zero; }
        }
    }
}

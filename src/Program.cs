using MoodOn.Core;
using MoodOn.UI;
using System;
using System.Windows;

namespace MoodOn
{
    /// <summary>启动：托盘常驻，面板只隐藏不关闭，仅「退出」结束程序。</summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var engine = new PlayerEngine(app.Dispatcher);
            var panel = new PanelWindow(engine);
            var tray = new TrayHost(app.Dispatcher);
            tray.Init();
            tray.PanelClicked += panel.ShowPanel;
            tray.OpenRequested += panel.ShowPanel;
            tray.ExitRequested += () => { engine.Shutdown(); tray.Dispose(); app.Shutdown(); };
            engine.StateChanged += () => tray.Update(engine.CurrentPhase == PlayerEngine.Phase.Playing,
                engine.CurrentMood.HasValue ? Array.IndexOf(MoodInfo.All, engine.CurrentMood.Value) : -1);
            if (!string.IsNullOrEmpty(engine.CatalogNote)) Diag.Log(engine.CatalogNote);
            app.Run();
        }
    }
}

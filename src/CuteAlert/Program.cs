/*
 * Runs a repeating reminder: a one-second DispatcherTimer counts up to the configured interval,
 * updating progress and remaining-time text on the indicator window, then stops and turns the
 * light red. Static fields hold the state shared by Main, the window's event handlers and the tick
 * handler. The window and the timer must both exist before the first StartCountdown call.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace CuteAlert
{
    public static class Program
    {
        private static ConfigManager configManager;
        private static Application application;
        private static IndicatorForm indicatorForm;
        private static DispatcherTimer timer;
        private static int totalSeconds;
        private static int elapsedSeconds;
        private static bool isPaused = false;

        [STAThread]
        public static void Main()
        {
            configManager = new ConfigManager();
            // The auto-start entry is rewritten only when it disagrees with the saved setting.
            if (configManager.GetAutoStart() != AutoStartManager.IsAutoStartEnabled())
            {
                AutoStartManager.SetAutoStart(configManager.GetAutoStart());
            }

            application = new Application();
            // Closing windows does not end the app; only the OnClose handler's Shutdown call ends
            // Run.
            application.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            indicatorForm = new IndicatorForm(configManager);
            indicatorForm.OnSingleClick += (s, e) => { if (indicatorForm.IsRedLight()) StartCountdown(); };
            indicatorForm.OnReset += (s, e) => StartCountdown();
            indicatorForm.OnPauseResume += (s, e) =>
            {
                // Pausing leaves the timer running; ticks are simply ignored while the flag is
                // set.
                isPaused = !isPaused;
                indicatorForm.UpdatePauseResumeMenuState(isPaused);
            };
            indicatorForm.OnClose += (s, e) =>
            {
                timer.Stop();
                indicatorForm.Close();
                application.Shutdown();
            };
            indicatorForm.OnPositionChanged += (s, location) => configManager.SetCustomPosition(location);
            indicatorForm.OnSizeChanged += (s, size) => configManager.SetIndicatorSize(size);
            indicatorForm.SetSavedPosition();

            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += Timer_Tick;
            StartCountdown();
            application.Run();
        }

        private static void StartCountdown()
        {
            // The interval is stored in minutes, so 30 gives 1800 seconds.
            totalSeconds = configManager.GetInterval() * 60;
            elapsedSeconds = 0;
            isPaused = false;
            indicatorForm.ShowGreenLight();
            UpdateCountdown();
            indicatorForm.UpdatePauseResumeMenuState(false);
            timer.Start();
        }

        private static void Timer_Tick(object sender, EventArgs e)
        {
            if (isPaused) return;

            elapsedSeconds++;
            UpdateCountdown();
            if (elapsedSeconds >= totalSeconds)
            {
                timer.Stop();
                indicatorForm.ShowRedLight();
                // isPaused is always false here, since paused ticks return early.
                indicatorForm.UpdatePauseResumeMenuState(isPaused);
            }
        }

        private static void UpdateCountdown()
        {
            int remaining = totalSeconds - elapsedSeconds;
            indicatorForm.SetProgress((float)elapsedSeconds / totalSeconds);
            // Example: total 1800 and elapsed 75 give remaining 1725, shown as 28 minutes 45
            // seconds with progress about 0.042.
            indicatorForm.SetCountdownText(string.Format("剩余：{0:D2}分{1:D2}秒", remaining / 60, remaining % 60));
        }
    }
}

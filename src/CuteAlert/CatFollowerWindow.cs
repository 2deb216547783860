/*
 * Shows a borderless, transparent, always-on-top image window that follows the mouse cursor while
 * visible. A DispatcherTimer moves it to the cursor position about sixty times a second, and it
 * runs only between Show and Hide or close. Show places the window at the cursor before displaying
 * it, and a repeated Show does nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using forms = System.Windows.Forms;

namespace CuteAlert
{
    [System.ComponentModel.DesignerCategory("Code")]
    public class CatFollowerWindow : Window
    {
        private Image catImage;
        private DispatcherTimer timer;

        public CatFollowerWindow(BitmapSource source)
        {
            this.WindowStyle = WindowStyle.None;
            this.AllowsTransparency = true;
            this.Background = Brushes.Transparent;
            this.Topmost = true;
            this.ShowInTaskbar = false;
            this.ResizeMode = ResizeMode.NoResize;
            // Fixed 100 by 119 size; the image is stretched to fill exactly this area.
            this.Width = 100;
            this.Height = 119;
            this.IsHitTestVisible = false;

            catImage = new Image();
            catImage.Source = source;
            catImage.Width = this.Width;
            catImage.Height = this.Height;
            catImage.Stretch = Stretch.Fill;
            this.Content = catImage;

            timer = new DispatcherTimer();
            // 16 ms gives roughly 60 position updates per second.
            timer.Interval = TimeSpan.FromMilliseconds(16);
            timer.Tick += (s, e) => UpdateLocation();
        }

        private void UpdateLocation()
        {
            // The WinForms cursor position is in physical pixels, while Left and Top are
            // device-independent units; at 150% scaling, pixel (300,150) becomes (200,100).
            var mousePos = forms.Cursor.Position;
            var source = PresentationSource.FromVisual(this);
            if (source?.CompositionTarget != null)
            {
                var point = source.CompositionTarget.TransformFromDevice.Transform(new Point(mousePos.X, mousePos.Y));
                this.Left = point.X;
                this.Top = point.Y;
            }
            else
            {
                // Without a presentation source, raw pixels are used, so on a scaled display the
                // first position is off until a later tick converts correctly.
                this.Left = mousePos.X;
                this.Top = mousePos.Y;
            }
        }

        public new void Show()
        {
            // Skipping when already visible keeps a second Show from restarting the timer.
            if (!this.IsVisible)
            {
                UpdateLocation();
                base.Show();
                timer.Start();
            }
        }

        public new void Hide()
        {
            timer.Stop();
            base.Hide();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stops the timer so no tick tries to move the closed window.
            timer.Stop();
            base.OnClosed(e);
        }
    }
}

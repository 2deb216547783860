/*
 * Draws a small borderless, always-on-top window that shows a green or red light image, with size
 * and opacity loaded from ConfigManager. Callers drive its state: SetProgress grays the green
 * image from the top down as the fraction grows, ShowRedLight switches to the red image and shows
 * the cursor-following cat window, and ShowGreenLight switches back. User input is reported
 * through events, not acted on: a press and release without movement raises OnSingleClick, a drag
 * raises OnPositionChanged, the wheel resizes and raises OnSizeChanged, and the context menu
 * raises OnPauseResume, OnReset or OnClose. Saving a new position or size is left to the event
 * handlers.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace CuteAlert
{
    [System.ComponentModel.DesignerCategory("Code")]
    public class IndicatorForm : Window
    {
        /// <summary>
        /// Left and Top are truncated to whole device-independent units, the same units
        /// SetSavedPosition applies back.
        /// </summary>
        public System.Drawing.Point SavedLocation { get { return new System.Drawing.Point((int)Left, (int)Top); } }
        public int SavedSize { get { return indicatorSize; } }

        public event EventHandler OnSingleClick;
        public event EventHandler OnReset;
        public event EventHandler OnClose;
        public event EventHandler OnPauseResume;
        public event EventHandler<System.Drawing.Point> OnPositionChanged;
        public event EventHandler<int> OnSizeChanged;

        /// <summary>
        /// Grab point inside the window, in window coordinates, recorded on button down.
        /// </summary>
        private Point mouseDownLocation;
        private readonly ConfigManager configManager;

        private BitmapSource greenImage;
        private BitmapSource redImage;
        private CatFollowerWindow catFollowerWindow;
        private readonly Grid rootGrid;
        private MenuItem countdownMenuItem;
        private MenuItem pauseResumeMenuItem;

        // State fields
        private float progress = 0f;
        /// <summary>
        /// Selects the image RenderIndicator draws and disables the pause menu item while true.
        /// </summary>
        private bool isRedLight = false;
        private bool isDragging = false;
        /// <summary>
        /// Set only after movement passes the threshold; it separates a drag from a click on
        /// release.
        /// </summary>
        private bool hasDragged = false;
        /// <summary>
        /// Side length of the square window, kept between the configured minimum and 200.
        /// </summary>
        private int indicatorSize = 60;
        private int indicatorOpacity = 100;

        public IndicatorForm(ConfigManager config)
        {
            configManager = config;
            // Must run before Width and Height are assigned below, since they copy indicatorSize.
            LoadSavedSize();
            LoadImages();

            this.WindowStyle = WindowStyle.None;
            this.AllowsTransparency = true;
            this.Background = Brushes.Transparent;
            this.Topmost = true;
            this.ShowInTaskbar = false;
            string icoPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cat.ico");
            if (File.Exists(icoPath))
            {
                this.Icon = LoadBitmap(icoPath);
            }
            this.ResizeMode = ResizeMode.NoResize;
            this.Width = indicatorSize;
            this.Height = indicatorSize;

            rootGrid = new Grid();
            this.Content = rootGrid;
            // Called after rootGrid exists, because ApplyIndicatorOpacity skips the update while
            // the grid is null.
            LoadSavedOpacity();

            SetupContextMenu();

            this.MouseLeftButtonDown += IndicatorForm_MouseLeftButtonDown;
            this.MouseMove += IndicatorForm_MouseMove;
            this.MouseLeftButtonUp += IndicatorForm_MouseLeftButtonUp;
            this.MouseWheel += IndicatorForm_MouseWheel;
        }

        /// <summary>
        /// The configured minimum is clamped to 10 to 200: 5 gives 10, 300 gives 200, and a minimum
        /// of 200 fixes the size at 200.
        /// </summary>
        private int GetMinimumIndicatorSize()
        {
            int configuredMin = configManager.GetIndicatorMinSize();
            if (configuredMin < 10) configuredMin = 10;
            if (configuredMin > 200) configuredMin = 200;
            return configuredMin;
        }

        private void LoadSavedSize()
        {
            indicatorSize = configManager.GetIndicatorSize();
            int minSize = GetMinimumIndicatorSize();
            // For example, a saved size of 8 with minimum 10 becomes 10, and 250 becomes 200.
            if (indicatorSize < minSize) indicatorSize = minSize;
            if (indicatorSize > 200) indicatorSize = 200;
        }

        private void LoadSavedOpacity()
        {
            SetIndicatorOpacity(configManager.GetIndicatorOpacity());
        }

        /// <summary>
        /// Changes only the display and field; it does not write the value to ConfigManager.
        /// </summary>
        public void SetIndicatorOpacity(int opacity)
        {
            if (opacity < 0) opacity = 0;
            if (opacity > 100) opacity = 100;

            indicatorOpacity = opacity;
            ApplyIndicatorOpacity();
        }

        public int GetIndicatorOpacity()
        {
            return indicatorOpacity;
        }

        private void ApplyIndicatorOpacity()
        {
            if (rootGrid != null)
            {
                // Percent to fraction on the grid, so 75 gives 0.75 for every drawn child.
                rootGrid.Opacity = indicatorOpacity / 100.0;
            }
        }

        private void LoadImages()
        {
            string appPath = AppDomain.CurrentDomain.BaseDirectory;
            string greenPath = System.IO.Path.Combine(appPath, "green.png");
            string redPath = System.IO.Path.Combine(appPath, "red.png");
            string catPath = System.IO.Path.Combine(appPath, "cat.png");

            // Missing files leave the fields null: the renderers fall back to gradient ellipses
            // and no cat window is created.
            if (File.Exists(greenPath))
            {
                greenImage = LoadBitmap(greenPath);
            }
            if (File.Exists(redPath))
            {
                redImage = LoadBitmap(redPath);
            }
            if (File.Exists(catPath))
            {
                catFollowerWindow = new CatFollowerWindow(LoadBitmap(catPath));
            }
        }

        private BitmapSource LoadBitmap(string path)
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri(path, UriKind.Absolute);
            // OnLoad decodes the whole file during EndInit so the file is not held open; Freeze
            // makes the bitmap immutable and usable from any thread.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }

        private void SetupContextMenu()
        {
            this.ContextMenu = new ContextMenu();
            this.ContextMenu.FontSize = 11;

            countdownMenuItem = new MenuItem();
            // Placeholder until SetCountdownText replaces it.
            countdownMenuItem.Header = "剩余：00分00秒";
            countdownMenuItem.IsEnabled = false;
            this.ContextMenu.Items.Add(countdownMenuItem);

            this.ContextMenu.Items.Add(new Separator());

            pauseResumeMenuItem = new MenuItem();
            // U+FE0F asks for emoji-style display of the pause symbol.
            pauseResumeMenuItem.Header = "暂停⏸\uFE0F";
            // The menu handlers only raise events; the form itself changes no timer state.
            pauseResumeMenuItem.Click += (s, e) => { if (OnPauseResume != null) OnPauseResume(this, EventArgs.Empty); };
            this.ContextMenu.Items.Add(pauseResumeMenuItem);

            MenuItem resetItem = new MenuItem();
            resetItem.Header = "重新开始";
            resetItem.Click += (s, e) => { if (OnReset != null) OnReset(this, EventArgs.Empty); };
            this.ContextMenu.Items.Add(resetItem);

            this.ContextMenu.Items.Add(new Separator());

            MenuItem exitItem = new MenuItem();
            exitItem.Header = "退出";
            exitItem.Click += (s, e) => { if (OnClose != null) OnClose(this, EventArgs.Empty); };
            this.ContextMenu.Items.Add(exitItem);
        }

        // ---- Mouse handling ----

        private void IndicatorForm_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            isDragging = true;
            hasDragged = false;
            mouseDownLocation = e.GetPosition(this);
            // Capture keeps move and release events coming even when the cursor leaves the small
            // window during a fast drag.
            this.CaptureMouse();
        }

        private void IndicatorForm_MouseMove(object sender, MouseEventArgs e)
        {
            if (isDragging && e.LeftButton == MouseButtonState.Pressed)
            {
                Point currentPos = e.GetPosition(this);
                // The offset is measured from the grab point in window coordinates; because the
                // window then moves by that offset, the grab point stays under the cursor.
                double dx = currentPos.X - mouseDownLocation.X;
                double dy = currentPos.Y - mouseDownLocation.Y;
                // Manhattan distance threshold: an offset of (3,3) sums to 6 and moves the window,
                // while (2,2) sums to 4 and is ignored.
                if (Math.Abs(dx) + Math.Abs(dy) > 5)
                {
                    hasDragged = true;
                    this.Left += dx;
                    this.Top += dy;
                }
            }
        }

        private void IndicatorForm_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (isDragging)
            {
                isDragging = false;
                this.ReleaseMouseCapture();
                // Exactly one event per release: a position change after a drag, otherwise a
                // click.
                if (hasDragged)
                {
                    if (OnPositionChanged != null) OnPositionChanged(this, SavedLocation);
                }
                else
                {
                    if (OnSingleClick != null) OnSingleClick(this, EventArgs.Empty);
                }
            }
        }

        private void IndicatorForm_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel event changes the size by 5 regardless of the delta's magnitude, so 60
            // becomes 65 on an upward notch, before clamping.
            indicatorSize += (e.Delta > 0 ? 5 : -5);
            int minSize = GetMinimumIndicatorSize();
            if (indicatorSize < minSize) indicatorSize = minSize;
            if (indicatorSize > 200) indicatorSize = 200;
            this.Width = indicatorSize;
            this.Height = indicatorSize;
            if (OnSizeChanged != null) OnSizeChanged(this, indicatorSize);
            // Children carry explicit sizes, so they must be rebuilt to match the new window size.
            RenderIndicator();
        }

        // ---- Rendering ----

        private void RenderIndicator()
        {
            // Content is rebuilt from scratch on every call, including each progress update.
            rootGrid.Children.Clear();
            if (isRedLight)
            {
                RenderRedIndicator();
            }
            else
            {
                RenderGreenIndicator();
            }
        }

        private void RenderGreenIndicator()
        {
            if (greenImage != null)
            {
                Image fgImage = new Image();
                fgImage.Source = greenImage;
                fgImage.Width = indicatorSize;
                fgImage.Height = indicatorSize;
                fgImage.Stretch = Stretch.Fill;
                rootGrid.Children.Add(fgImage);

                // Height of the gray overlay strip from the top: size 60 with progress 0.25 gives
                // 15; the cast truncates, so 0.01 gives 0 and no overlay.
                int revealSize = (int)(indicatorSize * progress);
                if (revealSize > 0)
                {
                    Image grayImg = new Image();
                    // The gray copy is computed again on every render, one full pixel pass each
                    // time.
                    grayImg.Source = CreateGrayImage(greenImage);
                    grayImg.Width = indicatorSize;
                    grayImg.Height = indicatorSize;
                    grayImg.Stretch = Stretch.Fill;
                    // The clip is in the image's own coordinates, so only the top revealSize rows
                    // of the gray copy cover the color image.
                    grayImg.Clip = new RectangleGeometry(new Rect(0, 0, indicatorSize, revealSize));
                    rootGrid.Children.Add(grayImg);
                }
            }
            else
            {
                Ellipse ellipse = new Ellipse();
                ellipse.Width = indicatorSize;
                ellipse.Height = indicatorSize;
                RadialGradientBrush brush = new RadialGradientBrush(
                    System.Windows.Media.Color.FromRgb(50, 255, 50),
                    System.Windows.Media.Color.FromRgb(30, 200, 30));
                ellipse.Fill = brush;
                rootGrid.Children.Add(ellipse);
            }
        }

        private BitmapSource CreateGrayImage(BitmapSource source)
        {
            // Converting to Bgra32 fixes four bytes per pixel in blue, green, red, alpha order
            // whatever the source format was.
            FormatConvertedBitmap formatConverted = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            int stride = formatConverted.PixelWidth * 4;
            byte[] pixels = new byte[formatConverted.PixelHeight * stride];
            formatConverted.CopyPixels(pixels, stride, 0);

            for (int i = 0; i < pixels.Length; i += 4)
            {
                byte b = pixels[i];
                byte g = pixels[i + 1];
                byte r = pixels[i + 2];
                // Weighted luminance; pure red (255,0,0) gives 76, and alpha at i+3 is left alone
                // so transparent areas stay transparent.
                byte gray = (byte)(0.299 * r + 0.587 * g + 0.114 * b);
                pixels[i] = gray;
                pixels[i + 1] = gray;
                pixels[i + 2] = gray;
            }

            // The source DPI is kept so the gray copy has the same logical size as the original.
            BitmapSource grayBitmap = BitmapSource.Create(formatConverted.PixelWidth, formatConverted.PixelHeight, formatConverted.DpiX, formatConverted.DpiY, System.Windows.Media.PixelFormats.Bgra32, null, pixels, stride);
            grayBitmap.Freeze();
            return grayBitmap;
        }

        private void RenderRedIndicator()
        {
            if (redImage != null)
            {
                Image image = new Image();
                image.Source = redImage;
                image.Width = indicatorSize;
                image.Height = indicatorSize;
                image.Stretch = Stretch.Fill;
                rootGrid.Children.Add(image);
            }
            else
            {
                Ellipse ellipse = new Ellipse();
                ellipse.Width = indicatorSize;
                ellipse.Height = indicatorSize;
                RadialGradientBrush brush = new RadialGradientBrush(
                    System.Windows.Media.Color.FromRgb(255, 80, 80),
                    System.Windows.Media.Color.FromRgb(180, 0, 0));
                ellipse.Fill = brush;
                rootGrid.Children.Add(ellipse);
            }
        }

        public void SetCountdownText(string text)
        {
            if (countdownMenuItem != null)
            {
                countdownMenuItem.Header = text;
            }
        }

        public void UpdatePauseResumeMenuState(bool isPaused)
        {
            if (pauseResumeMenuItem != null)
            {
                // While red, the item is disabled and isPaused is ignored, leaving the header
                // unchanged.
                if (isRedLight)
                {
                    pauseResumeMenuItem.IsEnabled = false;
                    pauseResumeMenuItem.Foreground = Brushes.Gray;
                }
                else
                {
                    pauseResumeMenuItem.IsEnabled = true;
                    pauseResumeMenuItem.Foreground = Brushes.Black;
                    if (isPaused)
                    {
                        pauseResumeMenuItem.Header = "运行✅";
                    }
                    else
                    {
                        pauseResumeMenuItem.Header = "暂停⏸\uFE0F";
                    }
                }
            }
        }

        public void SetProgress(float value)
        {
            if (value < 0) value = 0;
            if (value > 1) value = 1;
            progress = value;
            // The value is stored even when hidden or red, so the next green render uses it.
            if (this.IsVisible && !isRedLight)
            {
                RenderIndicator();
            }
        }

        public void ShowGreenLight()
        {
            isRedLight = false;
            // The cat window appears only during the red light.
            catFollowerWindow?.Hide();
            this.Show();
            RenderIndicator();
        }

        public void ShowRedLight()
        {
            isRedLight = true;
            catFollowerWindow?.Show();
            // Showing before rendering ensures the content matches the new state on first display.
            this.Show();
            RenderIndicator();
        }

        public void HideIndicator()
        {
            catFollowerWindow?.Hide();
            this.Hide();
        }

        /// <summary>
        /// Named corners sit 20 units inside the work area's right or bottom edge; unknown names
        /// fall to the top-right placement.
        /// </summary>
        public void SetPosition(string position)
        {
            System.Windows.Rect screen = SystemParameters.WorkArea;
            int padding = 20;
            switch (position)
            {
                case "TopLeft":
                    this.Left = padding;
                    this.Top = padding;
                    break;
                case "TopRight":
                    this.Left = screen.Right - this.Width - padding;
                    this.Top = padding;
                    break;
                case "BottomLeft":
                    this.Left = padding;
                    this.Top = screen.Bottom - this.Height - padding;
                    break;
                case "BottomRight":
                    this.Left = screen.Right - this.Width - padding;
                    this.Top = screen.Bottom - this.Height - padding;
                    break;
                case "Center":
                    this.Left = (screen.Width - this.Width) / 2;
                    this.Top = (screen.Height - this.Height) / 2;
                    break;
                case "Custom":
                    // Reads the stored coordinates without checking HasCustomPosition, so an
                    // unsaved position gives (0,0).
                    System.Drawing.Point pos = configManager.GetCustomPosition();
                    this.Left = pos.X;
                    this.Top = pos.Y;
                    break;
                default:
                    this.Left = screen.Right - this.Width - padding;
                    this.Top = padding;
                    break;
            }
        }

        public void SetSavedPosition()
        {
            if (configManager.HasCustomPosition())
            {
                // The stored point is applied as is, without checking that it lies on a screen.
                System.Drawing.Point pos = configManager.GetCustomPosition();
                this.Left = pos.X;
                this.Top = pos.Y;
            }
            else
            {
                SetPosition("TopRight");
            }
        }

        public bool IsRedLight()
        {
            return isRedLight;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Closing the cat window with the indicator stops its timer and keeps it from staying
            // on screen alone.
            catFollowerWindow?.Close();
            base.OnClosed(e);
        }
    }
}

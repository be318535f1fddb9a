/*
 * Shows a bitmap in a 260-unit square viewport with a 200-unit circle at (30, 30), and keeps a
 * round-crop preview up to date. The user pans by dragging and zooms with the wheel or the slider.
 * All of the view state lives in the pan and zoom fields: each input handler changes them,
 * UpdateTransforms pushes them into the image's scale-then-translate render transform, and
 * UpdatePreviews turns them into a cropped bitmap through AvatarImageHelper. The latest crop is
 * exposed as ResultCroppedBitmap and is refreshed once more on confirm; DialogResult then tells
 * the caller whether to use it.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ALDADOR.Core.Enums;
using ALDADOR.Core.Services;
using ALDADOR.UI.Utils;

namespace ALDADOR.UI.Views
{
    public partial class AvatarCropWindow : Window
    {
        private BitmapSource _originalBitmap;
        private bool _isDragging;
        private Point _lastMousePosition;
        /// <summary>
        /// Viewport position of the image's top-left corner. Because the transform scales first and
        /// then translates, a pixel at x lands at x * _zoomScale + _panX.
        /// </summary>
        private double _panX;
        private double _panY;

        private const double ViewportSize = 260.0;
        /// <summary>
        /// (260 - 200) / 2 = 30, which gives the circle offset used in UpdatePreviews and by the
        /// XAML ellipse.
        /// </summary>
        private const double CircleDiameter = 200.0;
        
        // Zoom properties
        private double _zoomScale = 1.0;
        /// <summary>
        /// The slider range and the percentage label are both measured against this value.
        /// </summary>
        private double _baseCoverScale = 1.0; // The zoom setting such that the image covers the whole viewport

        public BitmapSource ResultCroppedBitmap { get; private set; }

        public AvatarCropWindow(BitmapSource sourceImage)
        {
            InitializeComponent();
            ApplyThemeColors();
            SetImage(sourceImage);
        }

        private void ApplyThemeColors()
        {
            var theme = ThemeService.Instance.CurrentTheme;
            ThemeManager.ApplyTheme(this, theme);
        }

        public void SetImage(BitmapSource bitmap)
        {
            _originalBitmap = bitmap;
            ImgSource.Source = _originalBitmap;
            // Sizing the Image to its pixel dimensions with Stretch Fill makes one pixel equal one
            // viewport unit before scaling, whatever DPI the file declares.
            ImgSource.Width = _originalBitmap.PixelWidth;
            ImgSource.Height = _originalBitmap.PixelHeight;

            // Calculate baseline scale to cover the viewport
            double coverScale = Math.Max(ViewportSize / _originalBitmap.PixelWidth, ViewportSize / _originalBitmap.PixelHeight);
            if (coverScale <= 0) coverScale = 1.0;
            _baseCoverScale = coverScale;
            // Setting this before the slider means that when SliderZoom.Value becomes coverScale,
            // the ValueChanged handler sees no change and does not re-pan.
            _zoomScale = coverScale;

            if (SliderZoom != null)
            {
                // The range runs from half to four times the cover zoom, which the label shows as
                // 50% to 400%.
                SliderZoom.Minimum = coverScale * 0.5;
                SliderZoom.Maximum = coverScale * 4.0;
                SliderZoom.Value = coverScale;
            }

            // Center initially
            _panX = (ViewportSize - _originalBitmap.PixelWidth * coverScale) / 2.0;
            _panY = (ViewportSize - _originalBitmap.PixelHeight * coverScale) / 2.0;

            UpdateTransforms();
            UpdatePreviews();
        }

        private void UpdateTransforms()
        {
            if (ImgScaleTransform == null || ImgTranslateTransform == null || TxtZoomPercent == null || SliderZoom == null) return;

            ImgScaleTransform.ScaleX = _zoomScale;
            ImgScaleTransform.ScaleY = _zoomScale;
            ImgTranslateTransform.X = _panX;
            ImgTranslateTransform.Y = _panY;

            if (_baseCoverScale > 0)
            {
                // The label is relative to the cover zoom, so the initial view reads 100% and a
                // doubled zoom reads 200%.
                int percent = (int)Math.Round((_zoomScale / _baseCoverScale) * 100.0);
                TxtZoomPercent.Text = $"{percent}%";
            }
        }

        private void UpdatePreviews()
        {
            if (_originalBitmap == null || ImgPreviewLarge == null || ImgPreviewSmall == null) return;

            try
            {
                double circleX = 30.0;
                double circleY = 30.0;
                // Offset of the image relative to the circle's top-left corner.
                double offsetX = _panX - circleX;
                double offsetY = _panY - circleY;

                // One bitmap feeds both previews and the result; any exception leaves the previous
                // previews and result in place.
                var cropped = AvatarImageHelper.CreateCroppedBitmap(_originalBitmap, offsetX, offsetY, _zoomScale, CircleDiameter, 256);
                ImgPreviewLarge.Source = cropped;
                ImgPreviewSmall.Source = cropped;
                ResultCroppedBitmap = cropped;
            }
            catch { }
        }

        private void Viewport_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var viewportElement = (IInputElement)sender;
            _isDragging = true;
            _lastMousePosition = e.GetPosition(viewportElement);
            // Capturing keeps MouseMove and MouseLeftButtonUp arriving while the pointer is
            // outside the viewport, so a drag cannot get stuck.
            viewportElement.CaptureMouse();
        }

        private void Viewport_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isDragging)
            {
                _isDragging = false;
                var viewportElement = (IInputElement)sender;
                viewportElement.ReleaseMouseCapture();
                UpdatePreviews();
            }
        }

        private void Viewport_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isDragging)
            {
                var viewportElement = (IInputElement)sender;
                Point currentMousePosition = e.GetPosition(viewportElement);
                // Deltas are measured from the previous move event, not from the drag start, so
                // the pan accumulates step by step.
                double deltaX = currentMousePosition.X - _lastMousePosition.X;
                double deltaY = currentMousePosition.Y - _lastMousePosition.Y;

                _panX += deltaX;
                _panY += deltaY;

                _lastMousePosition = currentMousePosition;

                UpdateTransforms();
                UpdatePreviews();
            }
        }

        private void Viewport_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel event scales by a fixed 8%, whatever the size of Delta, and the result is
            // clamped to the slider's range.
            double zoomFactor = e.Delta > 0 ? 1.08 : 0.92;
            double newScale = Math.Max(SliderZoom.Minimum, Math.Min(SliderZoom.Maximum, _zoomScale * zoomFactor));

            const double viewportCenter = 130.0;
            // Keeps the image point under the viewport centre (130) in place. Going from scale 1
            // to 2 with _panX = -130, pixel 260 sits at the centre, and the new pan is 130 - 260 *
            // 2 = -390, which puts that pixel back at 260 * 2 - 390 = 130.
            _panX = viewportCenter - (viewportCenter - _panX) * (newScale / _zoomScale);
            _panY = viewportCenter - (viewportCenter - _panY) * (newScale / _zoomScale);

            _zoomScale = newScale;
            // This follows the _zoomScale update, so the ValueChanged it raises sees no difference
            // and does not re-zoom.
            SliderZoom.Value = newScale;

            UpdateTransforms();
            UpdatePreviews();
        }

        private void SliderZoom_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (ImgScaleTransform == null || _originalBitmap == null) return;

            double scale = e.NewValue;
            // The 0.001 tolerance skips echoes of values this class set itself.
            if (Math.Abs(scale - _zoomScale) > 0.001)
            {
                double viewportCenter = ViewportSize / 2.0;
                _panX = viewportCenter - (viewportCenter - _panX) * (scale / _zoomScale);
                _panY = viewportCenter - (viewportCenter - _panY) * (scale / _zoomScale);
                _zoomScale = scale;
                UpdateTransforms();
                UpdatePreviews();
            }
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be down, hence the check.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Overload for the header's close Border, whose MouseDown supplies MouseButtonEventArgs.
        /// </summary>
        private void BtnClose_Click(object sender, MouseButtonEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnChooseAnother_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "ALDADOR — Selecionar Foto de Perfil",
                Filter = "Imagens (*.png;*.jpg;*.jpeg;*.bmp;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.webp|Todos os Arquivos (*.*)|*.*",
                Multiselect = false
            };

            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // Reading the whole file and caching OnLoad decodes the image before the
                    // stream is disposed, so the file is not held open.
                    byte[] bytes = File.ReadAllBytes(dlg.FileName);
                    using (var ms = new MemoryStream(bytes))
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.StreamSource = ms;
                        bmp.EndInit();
                        bmp.Freeze();
                        SetImage(bmp);
                    }
                }
                catch (Exception ex)
                {
                    // A failed load leaves the current image, pan and zoom untouched.
                    MessageBox.Show($"Não foi possível carregar a imagem selecionada: {ex.Message}", "ALDADOR", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            // Recomputed so the result reflects the final pan and zoom.
            UpdatePreviews();
            DialogResult = true;
            Close();
        }
    }
}

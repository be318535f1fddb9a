/*
 * Round avatar of the signed-in user for the page header and the home greeting. It shows the
 * profile picture (AvatarImageHelper: cached file, base64 or web address) or, without one, the
 * initials of the name (first and last word) on an accent-coloured circle. It follows
 * UserService.ProfileChanged while it is on screen and fills its given size.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ALDADOR.Core.Models;
using ALDADOR.Core.Services;
using ALDADOR.UI.Utils;

namespace ALDADOR.UI.Controls
{
    public class UserAvatarControl : UserControl
    {
        private readonly Ellipse _circle = new Ellipse();
        private readonly Ellipse _photo = new Ellipse { Visibility = Visibility.Collapsed };
        private readonly TextBlock _initials = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White
        };

        public UserAvatarControl()
        {
            _circle.SetResourceReference(Shape.FillProperty, "AccentBrush");
            var grid = new Grid();
            grid.Children.Add(_circle);
            grid.Children.Add(_initials);
            grid.Children.Add(_photo);
            Content = grid;

            // The initials scale with the control, e.g. 13 px text in a 32 px circle.
            SizeChanged += (s, e) =>
            {
                double side = Math.Min(ActualWidth, ActualHeight);
                if (side > 0) _initials.FontSize = Math.Max(8, side * 0.4);
            };
            Loaded += (s, e) =>
            {
                UserService.Instance.ProfileChanged += OnProfileChanged;
                ShowProfile(UserService.Instance.CurrentUser);
            };
            Unloaded += (s, e) => UserService.Instance.ProfileChanged -= OnProfileChanged;
        }

        private void OnProfileChanged(UserProfile profile)
        {
            // The event can come from a background thread; the visuals change on the UI thread.
            if (Dispatcher.CheckAccess()) ShowProfile(profile);
            else Dispatcher.BeginInvoke(new Action(() => ShowProfile(profile)));
        }

        private void ShowProfile(UserProfile? user)
        {
            _initials.Text = GetInitials(user?.FullName);
            var bitmap = user == null ? null : AvatarImageHelper.LoadBitmap(user.AvatarUrl, user.AvatarImagePath);
            if (bitmap != null)
            {
                _photo.Fill = new ImageBrush(bitmap) { Stretch = Stretch.UniformToFill };
                _photo.Visibility = Visibility.Visible;
            }
            else
            {
                _photo.Fill = null;
                _photo.Visibility = Visibility.Collapsed;
            }
        }

        private static string GetInitials(string? name)
        {
            var parts = (name ?? string.Empty).Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 1) return $"{parts[0][0]}{parts[parts.Length - 1][0]}".ToUpper();
            if (parts.Length == 1) return parts[0][0].ToString().ToUpper();
            return "?";
        }
    }
}

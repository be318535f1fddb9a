/*
 * Tracks the current AppTheme; ThemeChanged passes the theme as its event argument.
 */
using ALDADOR.Core.Enums;

namespace ALDADOR.Core.Services
{
    public interface IThemeService
    {
        AppTheme CurrentTheme { get; }
        event System.EventHandler<AppTheme> ThemeChanged;
        void SetTheme(AppTheme theme);
    }
}

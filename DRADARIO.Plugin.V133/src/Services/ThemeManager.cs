using System;
using System.Windows;
using System.Windows.Controls;

namespace DRADARIO.Plugin.V133.Services
{
    /// <summary>
    /// Theme manager for handling dynamic theme switching
    /// </summary>
    public static class ThemeManager
    {
        /// <summary>
        /// A single static window is held. Calling Initialize again replaces it, and the previous
        /// window keeps whatever theme it had.
        /// </summary>
        private static UserControl _mainWindow;
        private static Theme _currentTheme;

        /// <summary>
        /// Get or set the current theme
        /// </summary>
        public static Theme CurrentTheme
        {
            get => _currentTheme;
            set
            {
                // Assigning the current value neither re-applies the theme nor raises
                // ThemeChanged.
                if (_currentTheme != value)
                {
                    _currentTheme = value;
                    ApplyTheme(value);
                    // The sender is null because the class is static.
                    ThemeChanged?.Invoke(null, value);
                }
            }
        }

        /// <summary>
        /// Event raised when theme changes
        /// </summary>
        public static event EventHandler<Theme> ThemeChanged;

        /// <summary>
        /// Initialize theme manager with main window reference
        /// </summary>
        /// <param name="mainWindow">Main window UserControl</param>
        public static void Initialize(UserControl mainWindow)
        {
            // This applies _currentTheme as it stands, which is the enum's zero value until
            // CurrentTheme has been set.
            _mainWindow = mainWindow;
            // Apply initial theme without triggering a write back to plugin settings
            ApplyTheme(_currentTheme);
        }

        /// <summary>
        /// Apply theme to main window by dynamically loading appropriate theme resource dictionary
        /// </summary>
        public static void ApplyTheme(Theme theme)
        {
            // Before Initialize this does nothing, yet CurrentTheme still updates and raises
            // ThemeChanged.
            if (_mainWindow?.Resources == null)
            {
                return;
            }

            // Remove current theme-specific resource dictionary
            RemoveCurrentTheme(_mainWindow.Resources);

            // Load and insert theme-specific resource dictionary before GlobalStyles
            var themeResourceDictionary = GetThemeResourceDictionary(theme);
            // If loading fails, no theme dictionary stays merged, because the previous one was
            // already removed above.
            if (themeResourceDictionary != null)
            {
                // Find the index of GlobalStyles.xaml so we can insert the theme BEFORE it
                int globalStylesIndex = FindGlobalStylesIndex(_mainWindow.Resources);
                if (globalStylesIndex >= 0)
                {
                    // Later merged dictionaries win on key lookup. Placing the theme before
                    // GlobalStyles therefore lets GlobalStyles override any key the two share.
                    _mainWindow.Resources.MergedDictionaries.Insert(globalStylesIndex, themeResourceDictionary);
                }
                else
                {
                    // Fallback: insert at beginning
                    _mainWindow.Resources.MergedDictionaries.Insert(0, themeResourceDictionary);
                }

                _mainWindow.InvalidateVisual();
                // This forces layout now, so the new brushes show without waiting for the next
                // pass.
                _mainWindow.UpdateLayout();
            }
        }

        /// <summary>
        /// Find index of GlobalStyles.xaml in merged dictionaries
        /// </summary>
        private static int FindGlobalStylesIndex(ResourceDictionary resources)
        {
            for (int i = 0; i < resources.MergedDictionaries.Count; i++)
            {
                var dict = resources.MergedDictionaries[i];
                // The match is a substring test on Source. Dictionaries built in code without a
                // Source are never found.
                if (dict.Source != null && dict.Source.ToString().Contains("GlobalStyles.xaml"))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Remove current theme-specific resource dictionary
        /// </summary>
        private static void RemoveCurrentTheme(ResourceDictionary resources)
        {
            // Find and remove any theme resource dictionaries (but NOT GlobalStyles.xaml)
            for (int i = resources.MergedDictionaries.Count - 1; i >= 0; i--)
            {
                var dict = resources.MergedDictionaries[i];
                // Any dictionary whose Source contains "Theme.xaml" is removed, such as
                // PorscheTheme.xaml or MustangTheme.xaml. The loop walks backwards so RemoveAt
                // never shifts an index still to be visited.
                if (dict.Source != null && dict.Source.ToString().Contains("Theme.xaml"))
                {
                    // Keep GlobalStyles.xaml, only remove theme-specific dictionaries
                    if (!dict.Source.ToString().Contains("GlobalStyles.xaml"))
                    {
                        resources.MergedDictionaries.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Load theme resource dictionary from assembly
        /// </summary>
        private static ResourceDictionary GetThemeResourceDictionary(Theme theme)
        {
            string themeFileName = GetThemeName(theme);
            try
            {
                // Use pack URI to load from embedded resources
                var uri = new Uri($"pack://application:,,,/DRADARIO.Plugin.V133;component/Views/Styles/Themes/{themeFileName}");
                return new ResourceDictionary { Source = uri };
            }
            catch (Exception)
            {
                // Silently handle error
                return null;
            }
        }

        /// <summary>
        /// Get theme name for resource dictionary lookup
        /// </summary>
        public static string GetThemeName(Theme theme)
        {
            switch (theme)
            {
                case Theme.Porsche:
                    return "PorscheTheme.xaml";
                case Theme.Mustang:
                    return "MustangTheme.xaml";
                // Any other enum value falls back to the Mustang file.
                default:
                    return "MustangTheme.xaml";
            }
        }

        /// <summary>
        /// Available themes
        /// </summary>
        public static string[] GetAvailableThemes()
        {
            // The names come back in declaration order, as strings rather than enum values.
            return Enum.GetNames(typeof(Theme));
        }
    }
}

/*
 * Swaps theme resource dictionaries in the merged dictionaries of one registered control.
 * Initialize stores the control and applies the current theme; until then ApplyTheme returns
 * without effect. Setting CurrentTheme to a different value applies it and then raises
 * ThemeChanged with a null sender, while setting the same value does nothing. ApplyTheme removes
 * the theme dictionaries already merged and inserts the new one ahead of the GlobalStyles
 * dictionary.
 */
using System.Windows.Controls;
using System;

// ReSharper disable CheckNamespace
using System.Windows;

namespace DRADARIO.Plugin.V1.Services
// ReSharper restore CheckNamespace
{
    public static class ThemeManager
    {
        /// <summary>
        /// Starts as default(Theme), numeric 0, until it is assigned.
        /// </summary>
        private static Theme _currentTheme;
        public static event EventHandler<Theme> ThemeChanged;
        
        public static Theme CurrentTheme
        {
            get => _currentTheme;
            set
            {
                if (_currentTheme != value)
                {
                    _currentTheme = value;
                    ApplyTheme(value);
                    ThemeChanged?.Invoke(null, value);
                }
            }
        }

        private static UserControl _mainWindow;
        public static void Initialize(UserControl mainWindow)
        {
            // A later call replaces the control, and the theme stays merged in the earlier
            // control's resources.
            _mainWindow = mainWindow;
            // Apply initial theme
            ApplyTheme(_currentTheme);
        }
        
        public static void ApplyTheme(Theme theme)
        {
            if (_mainWindow?.Resources == null) return;
            
            // Remove current theme dictionaries only (not GlobalStyles)
            RemoveCurrentTheme(_mainWindow.Resources);
            
            // Add new theme dictionary BEFORE GlobalStyles to allow proper override
            var themeResourceDict = GetThemeResourceDictionary(theme);
            // If loading failed, the old theme has already been removed, so the control is left
            // with no theme dictionary and nothing is refreshed.
            if (themeResourceDict != null)
            {
                // Find GlobalStyles position and insert theme before it
                var globalStylesIndex = FindGlobalStylesIndex(_mainWindow.Resources);
                // WPF gives later merged dictionaries priority for duplicate keys. With the theme
                // placed before GlobalStyles, GlobalStyles wins any key that both define.
                if (globalStylesIndex >= 0)
                {
                    // Insert theme dictionary before GlobalStyles to allow fallback
                    _mainWindow.Resources.MergedDictionaries.Insert(globalStylesIndex, themeResourceDict);
                }
                else
                {
                    // Fallback: insert at beginning if GlobalStyles not found
                    _mainWindow.Resources.MergedDictionaries.Insert(0, themeResourceDict);
                }
                
                // Force refresh of resources
                _mainWindow.InvalidateVisual();
                _mainWindow.UpdateLayout();
            }
        }
        
        private static int FindGlobalStylesIndex(ResourceDictionary resources)
        {
            for (int i = 0; i < resources.MergedDictionaries.Count; i++)
            {
                var dict = resources.MergedDictionaries[i];
                // Matches on a substring of the source URI, so the first dictionary whose path
                // contains GlobalStyles.xaml anywhere is used.
                if (dict.Source != null && dict.Source.ToString().Contains("GlobalStyles.xaml"))
                {
                    return i;
                }
            }
            return -1;
        }
        
        
        
        /// <summary>
        /// Walks backwards so that RemoveAt never shifts an entry that has not been visited yet.
        /// Every match is removed, not just the first one.
        /// </summary>
        private static void RemoveCurrentTheme(ResourceDictionary resources)
        {
            // Remove existing theme dictionary using exact filename matching
            for (int i = resources.MergedDictionaries.Count - 1; i >= 0; i--)
            {
                var dict = resources.MergedDictionaries[i];
                // Any source containing Theme.xaml counts, which covers each file name
                // GetThemeName returns. Dictionaries without a Source are kept.
                if (dict.Source != null && 
                    dict.Source.ToString().Contains("Theme.xaml") && 
                    !dict.Source.ToString().Contains("GlobalStyles.xaml"))
                {
                    resources.MergedDictionaries.RemoveAt(i);
                }
            }
        }
        
        private static ResourceDictionary GetThemeResourceDictionary(Theme theme)
        {
            string themeName = GetThemeName(theme);
            
            // Assembly name: DRADARIO.Plugin.V1.dll, path within: /Views/Styles/Themes/ThemeName.xaml
            try
            {
                // Setting Source loads the XAML at once, so a missing or broken file throws here
                // and the method returns null.
                var uri = new Uri($"pack://application:,,,/DRADARIO.Plugin.V1;component/Views/Styles/Themes/{themeName}");
                return new ResourceDictionary { Source = uri };
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string GetThemeName(Theme theme)
        {
            switch (theme)
            {
                case Theme.Porsche:
                    return "PorscheTheme.xaml";
                case Theme.Mustang:
                    return "MustangTheme.xaml";
                // Values without a case of their own share the second case's file.
                default:
                    return "MustangTheme.xaml";
            }
        }
        
        public static string[] GetAvailableThemes()
        {
            // Returns every member name of Theme in value order, including names that GetThemeName
            // maps to the default file.
            return Enum.GetNames(typeof(Theme));
        }
    }
}

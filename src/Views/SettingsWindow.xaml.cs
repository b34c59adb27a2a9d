/*
 * Backs a settings window that shows the vault path, the entry count and the favicon cache size,
 * and lets the user add, rename, recolor and delete entry categories. The categories live in an
 * ObservableCollection of CategoryItem bound to CategoriesList. Every change to that collection
 * ends in SaveCategories, which writes name-to-color pairs as indented JSON to settings.json in
 * the user profile's .pwmanager folder and then calls the owner's callback. The rename and color
 * pickers are modal windows built in code, owned by this window, that hand back the choice through
 * a captured local. The window can also clear the favicon cache, and can delete the whole
 * .pwmanager folder and shut the application down.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PasswordManager.Services;
using Path = System.IO.Path;

namespace PasswordManager.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Fixed in the constructor to UserProfile/.pwmanager/settings.json. SaveCategories writes here
    /// whatever vaultPath was passed, since vaultPath is only displayed.
    /// </summary>
    private readonly string _settingsPath;
    /// <summary>
    /// Supplied by the opener and invoked after each successful save, so the owner can reload its
    /// categories. The null-conditional invoke lets a null callback pass without error.
    /// </summary>
    private readonly Action _onCategoriesChanged;
    private int _totalEntries;

    /// <summary>
    /// Names that count as built-in. LoadCategories, AddNewCategory and the rename path set
    /// CanDelete to false for these, and DeleteCategory_Click refuses to remove them. Contains here
    /// is case-sensitive, so 'general' is not matched as a default.
    /// </summary>
    internal static readonly string[] DefaultCategoryNames = { "General", "Social", "Work", "Finance", "Shopping", "Entertainment", "Other" };
    /// <summary>
    /// Palette offered by both color pickers, one swatch per entry in this order. Each string must
    /// parse with ColorConverter or building a swatch throws.
    /// </summary>
    internal static readonly string[] AvailableColors = {
        "#8b949e", "#f472b6", "#60a5fa", "#4ade80", "#fbbf24", 
        "#22d3ee", "#a78bfa", "#fb7185", "#34d399", "#f97316",
        "#e879f9", "#2dd4bf"
    };
    
    /// <summary>
    /// Bound as CategoriesList.ItemsSource, and its order is the order written to settings.json.
    /// The add and rename paths keep names unique, ignoring case.
    /// </summary>
    private ObservableCollection<CategoryItem> _categories = new();
    /// <summary>
    /// Color for the next category added. It starts as the same hex CategoryItem defaults to and
    /// changes only through ShowColorPickerForNew.
    /// </summary>
    private string _newCategoryColor = "#8b949e";

    public SettingsWindow(string vaultPath, int totalEntries, Dictionary<string, string> categoryColors, Action onCategoriesChanged)
    {
        // InitializeComponent has to run first so the named XAML elements used below exist.
        InitializeComponent();
        _settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pwmanager", "settings.json");
        _onCategoriesChanged = onCategoriesChanged;
        _totalEntries = totalEntries;
        
        // The caller's dictionary is copied into _categories. Later edits go to the file and the
        // callback, never back into that dictionary.
        LoadCategories(categoryColors);

        VaultPathText.Text = vaultPath;
        TotalEntriesText.Text = totalEntries.ToString();
        UpdateCacheStats();
        
        CategoriesList.ItemsSource = _categories;
    }
    
    /// <summary>
    /// Scales the byte size for display. For example, 524288 bytes gives kb = 512, shown as '512
    /// KB'. 3145728 bytes gives kb = 3072, which is at least 1024, so it is shown as '3.0 MB'.
    /// </summary>
    private void UpdateCacheStats()
    {
        var (count, size) = FaviconCacheService.GetCacheStats();
        double kb = size / 1024.0;
        if (kb >= 1024)
            CacheStatsText.Text = $"{count} icons ({kb / 1024.0:F1} MB)";
        else
            CacheStatsText.Text = $"{count} icons ({kb:F0} KB)";
    }
    
    /// <summary>
    /// The stats are refreshed after clearing so the window shows the new count and size before the
    /// message box appears.
    /// </summary>
    private void ClearCache_Click(object sender, RoutedEventArgs e)
    {
        FaviconCacheService.ClearCache();
        UpdateCacheStats();
        MessageBox.Show("Favicon cache cleared successfully.\nRestart the app to reload icons.", "Cache Cleared", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Rebuilds the collection from the given map, one item per key in the dictionary's enumeration
    /// order. A color string that ColorConverter cannot parse throws here, during construction.
    /// </summary>
    private void LoadCategories(Dictionary<string, string> categoryColors)
    {
        _categories.Clear();

        foreach (var kvp in categoryColors)
        {
            _categories.Add(new CategoryItem
            {
                Name = kvp.Key,
                ColorHex = kvp.Value,
                Color = new SolidColorBrush((Color)ColorConverter.ConvertFromString(kvp.Value)),
                CanDelete = !DefaultCategoryNames.Contains(kvp.Key)
            });
        }
    }

    /// <summary>
    /// This button saves once more before closing. Closing the window any other way skips this
    /// save, but each edit has already saved on its own.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        SaveCategories();
        Close();
    }

    /// <summary>
    /// Builds a name-to-hex map from the list. Indexer assignment means a later duplicate name
    /// overwrites an earlier one instead of throwing. The folder is created if it is missing. The
    /// callback runs only after the write succeeds. Any exception from serializing, creating the
    /// folder or writing is shown in an error dialog, and the callback is then skipped.
    /// </summary>
    private void SaveCategories()
    {
        try
        {
            var dict = new Dictionary<string, string>();
            foreach (var cat in _categories)
            {
                dict[cat.Name] = cat.ColorHex;
            }

            var json = JsonSerializer.Serialize(dict, new JsonSerializerOptions { WriteIndented = true });
            
            var dir = Path.GetDirectoryName(_settingsPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            
            File.WriteAllText(_settingsPath, json);
            
            _onCategoriesChanged?.Invoke();
        }
        catch (Exception ex)
        {
            CustomDialog.ShowError($"Failed to save settings: {ex.Message}", "Error");
        }
    }

    private void AddCategory_Click(object sender, RoutedEventArgs e)
    {
        AddNewCategory();
    }

    /// <summary>
    /// Pressing Enter in the name box does the same as the Add button.
    /// </summary>
    private void NewCategoryName_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            AddNewCategory();
        }
    }

    /// <summary>
    /// Trims the typed name and rejects it if empty or if it matches an existing name ignoring
    /// case, so 'work' is refused when 'Work' exists. Otherwise it adds the category with the
    /// pending new-category color, clears the box and saves.
    /// </summary>
    private void AddNewCategory()
    {
        var name = NewCategoryName.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            CustomDialog.ShowWarning("Please enter a category name.", "Warning");
            return;
        }

        if (_categories.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            CustomDialog.ShowWarning("Category already exists.", "Warning");
            return;
        }

        _categories.Add(new CategoryItem
        {
            Name = name,
            ColorHex = _newCategoryColor,
            Color = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_newCategoryColor)),
            CanDelete = !DefaultCategoryNames.Contains(name)
        });

        // The box is cleared before saving, so it empties even if the save then fails.
        NewCategoryName.Clear();
        SaveCategories();
    }

    /// <summary>
    /// Each row's button carries its CategoryItem in Tag. The index lookup confirms the item is
    /// still in the collection before editing.
    /// </summary>
    private void EditCategory_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is CategoryItem item)
        {
            var index = _categories.IndexOf(item);
            if (index < 0) return;

            var newName = ShowInputDialog("Edit category", "Enter new name:", item.Name);
            // A null result (Cancel, or a close without OK), an empty name or an unchanged name
            // does nothing. The new name is used as typed, without the trimming AddNewCategory
            // applies.
            if (!string.IsNullOrEmpty(newName) && newName != item.Name)
            {
                // The duplicate check skips the item itself, so a change of letter case alone
                // passes: renaming 'work' to 'Work' is allowed.
                if (_categories.Any(c => c != item && c.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)))
                {
                    CustomDialog.ShowWarning("Category with this name already exists.", "Warning");
                    return;
                }
                // CategoryItem raises no property-change events. The item is therefore changed in
                // place, and the list is made to re-read it by clearing and resetting ItemsSource.
                item.Name = newName;
                // Renaming to a default name makes the category undeletable, and renaming a
                // default to something else makes it deletable.
                item.CanDelete = !DefaultCategoryNames.Contains(newName);
                _categories[index] = item;
                CategoriesList.ItemsSource = null;
                CategoriesList.ItemsSource = _categories;
                SaveCategories();
            }
        }
    }

    /// <summary>
    /// Default categories get a warning and stay. Any other category is removed only after the user
    /// confirms, then saved so that the callback reports the change.
    /// </summary>
    private void DeleteCategory_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is CategoryItem item)
        {
            if (!item.CanDelete)
            {
                CustomDialog.ShowWarning("Default categories cannot be deleted.", "Warning");
                return;
            }

            if (CustomDialog.Confirm($"Delete category '{item.Name}'?\n\nPasswords in this category will be moved to 'General'."))
            {
                _categories.Remove(item);
                SaveCategories();
            }
        }
    }

    private void ChangeColor_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is CategoryItem item)
        {
            ShowColorPicker(item);
        }
    }

    private void NewCategoryColor_Click(object sender, RoutedEventArgs e)
    {
        ShowColorPickerForNew();
    }

    /// <summary>
    /// Fills a picker with one swatch per palette color. Clicking a swatch stores its color in the
    /// captured local and sets DialogResult to true, which closes the modal dialog. Only a true
    /// result with a color updates the item's hex and brush, refreshes the list and saves.
    /// </summary>
    private void ShowColorPicker(CategoryItem item)
    {
        var colorWindow = CreateColorPickerWindow();
        string? selectedColor = null;

        // The cast chain below relies on CreateColorPickerWindow's layout: Content is a Border
        // whose Child is the WrapPanel.
        foreach (var color in AvailableColors)
        {
            var btn = CreateColorButton(color, () => {
                selectedColor = color;
                colorWindow.DialogResult = true;
            });
            ((WrapPanel)((Border)colorWindow.Content).Child).Children.Add(btn);
        }

        if (colorWindow.ShowDialog() == true && selectedColor != null)
        {
            item.ColorHex = selectedColor;
            item.Color = new SolidColorBrush((Color)ColorConverter.ConvertFromString(selectedColor));
            CategoriesList.ItemsSource = null;
            CategoriesList.ItemsSource = _categories;
            SaveCategories();
        }
    }

    /// <summary>
    /// Runs the same picker flow, but the choice only updates _newCategoryColor and the preview
    /// inside NewColorButton. Nothing is saved until a category is actually added.
    /// </summary>
    private void ShowColorPickerForNew()
    {
        var colorWindow = CreateColorPickerWindow();
        string? selectedColor = null;

        foreach (var color in AvailableColors)
        {
            var btn = CreateColorButton(color, () => {
                selectedColor = color;
                colorWindow.DialogResult = true;
            });
            ((WrapPanel)((Border)colorWindow.Content).Child).Children.Add(btn);
        }

        if (colorWindow.ShowDialog() == true && selectedColor != null)
        {
            _newCategoryColor = selectedColor;
            // The preview is recolored only when the button's content is an Ellipse. Otherwise
            // only the stored color changes.
            if (NewColorButton.Content is Ellipse ellipse)
            {
                ellipse.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(selectedColor));
            }
        }
    }

    /// <summary>
    /// Builds a borderless window with a transparent background, owned by this window, centered on
    /// it and kept topmost. Its content is a rounded Border holding an empty WrapPanel for the
    /// caller to fill. The 200-wide panel fits four 42-unit swatches per row (36 plus a 3 margin on
    /// each side), so the twelve palette colors take three rows.
    /// </summary>
    private Window CreateColorPickerWindow()
    {
        var colorWindow = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            Width = 240,
            Height = 180,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            Topmost = true
        };

        var mainBorder = new Border
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#21262d")),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#30363d")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16)
        };

        var wrapPanel = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, Width = 200 };

        mainBorder.Child = wrapPanel;
        colorWindow.Content = mainBorder;

        // Escape closes the dialog with a false result. Setting DialogResult works here because
        // callers show this window with ShowDialog.
        colorWindow.KeyDown += (s, e) => {
            if (e.Key == Key.Escape) colorWindow.DialogResult = false;
        };

        return colorWindow;
    }

    /// <summary>
    /// Wraps a 28-unit colored circle in a 36-unit transparent Border that highlights on hover. The
    /// click action fires on left-button release over the border.
    /// </summary>
    private Border CreateColorButton(string colorHex, Action onClick)
    {
        var ellipse = new Ellipse
        {
            Width = 28,
            Height = 28,
            Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex)),
            Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#30363d")),
            StrokeThickness = 1,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var border = new Border
        {
            Width = 36,
            Height = 36,
            Background = System.Windows.Media.Brushes.Transparent,
            CornerRadius = new CornerRadius(4),
            Child = ellipse,
            Cursor = Cursors.Hand,
            Margin = new Thickness(3)
        };

        border.MouseLeftButtonUp += (s, e) => onClick();
        border.MouseEnter += (s, e) => border.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#30363d"));
        border.MouseLeave += (s, e) => border.Background = System.Windows.Media.Brushes.Transparent;

        return border;
    }

    /// <summary>
    /// Builds a modal prompt whose text box is prefilled with defaultValue and fully selected. It
    /// returns the raw box text only if OK is clicked. Cancel, or any other way of closing, leaves
    /// the result null.
    /// </summary>
    private string? ShowInputDialog(string title, string prompt, string defaultValue)
    {
        var inputWindow = new Window
        {
            Title = title,
            Width = 350,
            Height = 160,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this
        };

        var mainBorder = new Border
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#161b22")),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#30363d")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(20)
        };

        var stack = new StackPanel();

        var promptText = new TextBlock
        {
            Text = prompt,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#e6edf3")),
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 10)
        };

        var textBox = new TextBox
        {
            Text = defaultValue,
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0d1117")),
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#e6edf3")),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#30363d")),
            Padding = new Thickness(10, 8, 10, 8),
            FontSize = 13
        };

        var btnStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };

        // Captured by the OK handler and set before Close, so it is already filled in when
        // ShowDialog returns.
        string? result = null;

        var cancelBtn = new Button
        {
            Content = "Cancel",
            Width = 80,
            Height = 32,
            Margin = new Thickness(0, 0, 8, 0),
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#21262d")),
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#c9d1d9")),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#30363d"))
        };
        cancelBtn.Click += (s, e) => inputWindow.Close();

        var okBtn = new Button
        {
            Content = "OK",
            Width = 80,
            Height = 32,
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#238636")),
            Foreground = System.Windows.Media.Brushes.White,
            BorderThickness = new Thickness(0)
        };
        okBtn.Click += (s, e) => {
            result = textBox.Text;
            inputWindow.Close();
        };

        btnStack.Children.Add(cancelBtn);
        btnStack.Children.Add(okBtn);

        stack.Children.Add(promptText);
        stack.Children.Add(textBox);
        stack.Children.Add(btnStack);

        mainBorder.Child = stack;
        inputWindow.Content = mainBorder;

        // Selection and focus are set before ShowDialog, because ShowDialog blocks until the
        // window closes.
        textBox.SelectAll();
        textBox.Focus();
        inputWindow.ShowDialog();

        return result;
    }
    
    /// <summary>
    /// Two confirmations guard a recursive delete of the whole .pwmanager folder in the user
    /// profile, which also holds settings.json. On success the application shuts down. If any
    /// exception occurs, an error is shown and the application keeps running.
    /// </summary>
    private void DeleteVault_Click(object sender, RoutedEventArgs e)
    {
        if (CustomDialog.Confirm("Are you sure you want to delete the vault?\n\nThis action is IRREVERSIBLE. All passwords will be permanently deleted."))
        {
            if (CustomDialog.Confirm("This is your last chance!\n\nType 'DELETE' to confirm... Just kidding, click Yes to delete."))
            {
                try
                {
                    var vaultDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pwmanager");
                    if (Directory.Exists(vaultDir))
                    {
                        Directory.Delete(vaultDir, true);
                    }
                    CustomDialog.ShowSuccess("Vault deleted. Application will now close.", "Success");
                    Application.Current.Shutdown();
                }
                catch (Exception ex)
                {
                    CustomDialog.ShowError($"Failed to delete vault: {ex.Message}", "Error");
                }
            }
        }
    }

    /// <summary>
    /// Row model for the category list. It raises no change notifications, so property edits appear
    /// only after the ItemsSource reset used by the rename and color paths. Each path that creates
    /// or recolors an item sets Color and ColorHex together.
    /// </summary>
    public class CategoryItem
    {
        public string Name { get; set; } = "";
        public SolidColorBrush Color { get; set; } = System.Windows.Media.Brushes.Gray;
        public string ColorHex { get; set; } = "#8b949e";
        /// <summary>
        /// Defaults to true, but each item built in this window overrides it from
        /// DefaultCategoryNames.
        /// </summary>
        public bool CanDelete { get; set; } = true;
    }
}

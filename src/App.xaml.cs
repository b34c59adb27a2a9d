/*
 * Runs the app's start and end: Application_Startup builds a VaultService on
 * ~/.pwmanager/vault.json and loops on a master-password prompt until the vault is created or
 * unlocked, shutting down if the user cancels. Only then does it read the category colour map and
 * open SettingsWindow, passing OnCategoriesChanged as a callback. That callback rereads
 * settings.json, compares it with the map kept in _categoryColors and rewrites the vault entries
 * of any vanished category. OnExit disposes the vault service on every shutdown path.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PasswordManager.Services;
using PasswordManager.Views;

namespace PasswordManager;

/// <summary>
/// The start: asks for the master password, then shows the settings window on the unlocked vault.
/// ShutdownMode is OnExplicitShutdown, so closing the password window does not end the app; closing
/// the settings window does.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Resolved once when the class is initialised, so a later change to the profile path is not
    /// picked up here.
    /// </summary>
    private static readonly string DataDirectory =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pwmanager");
    private static readonly string SettingsPath = Path.Combine(DataDirectory, "settings.json");

    /// <summary>
    /// Assigned at the start of Application_Startup; OnCategoriesChanged relies on it with !
    /// because that callback is handed out only after this is set.
    /// </summary>
    private VaultService? _vaultService;
    /// <summary>
    /// The category map as last read, so a change can tell which categories were removed.
    /// </summary>
    private Dictionary<string, string> _categoryColors = new();

    private void Application_Startup(object sender, StartupEventArgs e)
    {
        var vaultPath = Path.Combine(DataDirectory, "vault.json");
        _vaultService = new VaultService(vaultPath);
        // Returning right after Shutdown keeps the settings window from being built over a vault
        // that was never opened.
        if (!OpenVault(_vaultService))
        {
            Shutdown();
            return;
        }

        // Must be loaded before the window exists, because OnCategoriesChanged diffs the next read
        // against this map.
        _categoryColors = LoadCategoryColors();
        var settingsWindow = new SettingsWindow(vaultPath, _vaultService.EntryCount, _categoryColors, OnCategoriesChanged);
        settingsWindow.Closed += (s, args) => Shutdown();
        settingsWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Also reached after a cancelled password prompt, so the vault service is disposed on that
        // path too.
        _vaultService?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Asks until the vault is created or unlocked. False when the user cancels.
    /// </summary>
    private static bool OpenVault(VaultService vaultService)
    {
        // There is no attempt limit: the loop ends only on a created or unlocked vault, or on
        // Cancel.
        while (true)
        {
            // Re-read on every pass, so the prompt text and the create-or-unlock branch follow the
            // file's current state.
            var creating = !vaultService.VaultExists;
            var password = AskMasterPassword(creating
                ? "Choose a master password (at least 8 characters):"
                : "Enter your master password:");
            // Only Cancel, Escape or closing the window give null; OK on an empty box gives "" and
            // goes on to create or unlock.
            if (password == null)
                return false;

            if (creating)
            {
                try
                {
                    var recoveryKey = vaultService.CreateVault(password);
                    CustomDialog.ShowSuccess($"Vault created. Save this recovery key somewhere safe; it opens the vault without the master password:\n\n{recoveryKey}", "Recovery key");
                    return true;
                }
                catch (ArgumentException ex)
                {
                    // The rejection message, for example for a password under 8 characters, is
                    // shown and the prompt repeats.
                    CustomDialog.ShowWarning(ex.Message, "Warning");
                }
            }
            else if (vaultService.Unlock(password))
            {
                return true;
            }
            else
            {
                CustomDialog.ShowError("Wrong master password", "Error");
            }
        }
    }

    /// <summary>
    /// The name -> colour map SettingsWindow writes, or the default categories with the first
    /// palette colours when there is none yet.
    /// </summary>
    private static Dictionary<string, string> LoadCategoryColors()
    {
        if (File.Exists(SettingsPath))
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SettingsPath)) ?? new();

        // Zip stops at the shorter list, so default names beyond the number of palette colours get
        // no entry; e.g. 5 names and 3 colours give a 3-entry map.
        return SettingsWindow.DefaultCategoryNames
            .Zip(SettingsWindow.AvailableColors)
            .ToDictionary(pair => pair.First, pair => pair.Second);
    }

    /// <summary>
    /// Entries of a category that is gone from settings.json move to "General", as the delete
    /// confirmation promises.
    /// </summary>
    private void OnCategoriesChanged()
    {
        // Keeps the old map, because the reload below replaces the field.
        var previous = _categoryColors;
        _categoryColors = LoadCategoryColors();
        // The comparison is by exact key, so a renamed category counts as removed. For example,
        // old {Work, Finance} and new {Finance} give {Work}.
        var removed = previous.Keys.Where(name => !_categoryColors.ContainsKey(name)).ToHashSet();

        // The matches are copied with ToList before any UpdateEntry call, so no entry is changed
        // while the query over GetAllEntries is still being enumerated.
        foreach (var entry in _vaultService!.GetAllEntries().Where(entry => removed.Contains(entry.Category)).ToList())
            _vaultService.UpdateEntry(entry.Id, moved => moved.Category = "General");
    }

    /// <summary>
    /// A small modal prompt built like SettingsWindow.ShowInputDialog, with a PasswordBox. Returns
    /// null on Cancel.
    /// </summary>
    private static string? AskMasterPassword(string prompt)
    {
        // WPF accepts AllowsTransparency only together with WindowStyle.None, so the two must
        // change together.
        var passwordWindow = new Window
        {
            Title = "Master password",
            Width = 350,
            Height = 160,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };

        var mainBorder = new Border
        {
            Background = BrushFrom("#161b22"),
            BorderBrush = BrushFrom("#30363d"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(20)
        };

        var promptText = new TextBlock
        {
            Text = prompt,
            Foreground = BrushFrom("#e6edf3"),
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 10)
        };

        var passwordBox = new PasswordBox
        {
            Background = BrushFrom("#0d1117"),
            Foreground = BrushFrom("#e6edf3"),
            BorderBrush = BrushFrom("#30363d"),
            Padding = new Thickness(10, 8, 10, 8),
            FontSize = 13
        };

        // Stays null unless OK runs, which is how a cancelled prompt is told apart from an empty
        // password.
        string? result = null;

        // IsCancel lets Escape click this button, so Escape also leaves result null.
        var cancelBtn = new Button
        {
            Content = "Cancel",
            Width = 80,
            Height = 32,
            Margin = new Thickness(0, 0, 8, 0),
            Background = BrushFrom("#21262d"),
            Foreground = BrushFrom("#c9d1d9"),
            BorderBrush = BrushFrom("#30363d"),
            IsCancel = true
        };
        cancelBtn.Click += (s, e) => passwordWindow.Close();

        // IsDefault lets Enter in the PasswordBox submit the password.
        var okBtn = new Button
        {
            Content = "OK",
            Width = 80,
            Height = 32,
            Background = BrushFrom("#238636"),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            IsDefault = true
        };
        okBtn.Click += (s, e) => {
            // Read before Close, because the password is gone once the window's content is torn
            // down.
            result = passwordBox.Password;
            passwordWindow.Close();
        };

        var btnStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        btnStack.Children.Add(cancelBtn);
        btnStack.Children.Add(okBtn);

        var stack = new StackPanel();
        stack.Children.Add(promptText);
        stack.Children.Add(passwordBox);
        stack.Children.Add(btnStack);

        mainBorder.Child = stack;
        passwordWindow.Content = mainBorder;

        // Focus is set on Loaded so the user can type at once without clicking the box.
        passwordWindow.Loaded += (s, e) => passwordBox.Focus();
        // Blocks until one of the buttons closes the window, so result is final when it is
        // returned.
        passwordWindow.ShowDialog();

        return result;
    }

    /// <summary>
    /// Parses "#rrggbb" strings through WPF's ColorConverter into a new brush on each call.
    /// </summary>
    private static SolidColorBrush BrushFrom(string hex) => new((Color)ColorConverter.ConvertFromString(hex));
}

/*
 * Drives the launcher window from start to game. On load it reads the settings, gives them a
 * client token if they have none, and tries a self-update. It then opens the play view straight
 * away when the stored access token still validates, or else shows a login form filled from the
 * settings. Login stores the returned tokens and profile, plus the password in protected form if
 * asked to. Play saves the edited folder and memory, fetches the chosen server's config, installs
 * the runtime and files, and starts the game minimized. All of this shares one settings object,
 * which is saved through the store after each change, and one progress reporter.
 */
using System.Windows;
using PriraFen.Services;

namespace PriraFen;

public partial class MainWindow : Window
{
    private readonly SettingsStore _store = new();
    private readonly ApiClient _api = new();
    private readonly GameLauncher _game = new();
    private readonly FileSynchronizer _files;
    private readonly LauncherUpdater _updater;
    private readonly Progress<ProgressInfo> _progress;
    private LauncherSettings _settings = new();

    public MainWindow()
    {
        InitializeComponent();
        _files = new FileSynchronizer(_api);
        _updater = new LauncherUpdater(_api);
        // Progress<T> runs this callback on the context it was created on, here the UI thread, so
        // every service can report progress without touching the controls from another thread.
        _progress = new Progress<ProgressInfo>(info =>
        {
            StatusText.Text = info.Message;
            ProgressBar.Value = info.Percent;
        });
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _settings = await _store.LoadAsync();
        if (string.IsNullOrEmpty(_settings.ClientToken))
        {
            _settings.ClientToken = Guid.NewGuid().ToString("N");
            await _store.SaveAsync(_settings);
        }
        try
        {
            // When the updater reports that it applied an update, the window closes and neither
            // login nor play is shown. An exception from the update only shows its message, and
            // start-up goes on.
            if (await _updater.ApplyIfAvailableAsync(_progress))
            {
                Close();
                return;
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
        if (await _api.ValidateAsync(_settings.AccessToken))
        {
            await ShowPlayAsync();
            return;
        }
        LoginBox.Text = _settings.Username;
        PasswordBox.Password = PasswordProtector.Unprotect(_settings.SavedPassword);
        // The Remember box is checked exactly when a saved password was restored.
        RememberBox.IsChecked = PasswordBox.Password.Length > 0;
        LoginView.Visibility = Visibility.Visible;
    }

    private async void OnLogin(object sender, RoutedEventArgs e)
    {
        LoginButton.IsEnabled = false;
        try
        {
            // The stored client token is sent along, and the one the server returns replaces it
            // below.
            var auth = await _api.LoginAsync(LoginBox.Text.Trim(), PasswordBox.Password, _settings.ClientToken);
            _settings.AccessToken = auth.AccessToken;
            _settings.ClientToken = auth.ClientToken;
            _settings.UserId = auth.SelectedProfile.Id;
            _settings.Username = auth.SelectedProfile.Name;
            // When Remember is unchecked, this writes an empty string, which drops any password
            // saved earlier.
            _settings.SavedPassword = RememberBox.IsChecked == true ? PasswordProtector.Protect(PasswordBox.Password) : "";
            await _store.SaveAsync(_settings);
            LoginView.Visibility = Visibility.Collapsed;
            await ShowPlayAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
        finally
        {
            // The button is enabled again on failure as well, so the user can retry.
            LoginButton.IsEnabled = true;
        }
    }

    private async Task ShowPlayAsync()
    {
        PlayerName.Text = _settings.Username;
        InstallDirectoryBox.Text = _settings.InstallDirectory;
        RamBox.Text = _settings.RamMb.ToString();
        PlayView.Visibility = Visibility.Visible;
        try
        {
            // The play view is already visible, so if fetching the skin or the server list fails,
            // it stays open with the error shown in the status text.
            SkinHead.Source = await _api.GetSkinHeadAsync(_settings.UserId);
            ServerList.ItemsSource = await _api.GetServersAsync(_settings.AccessToken);
            // Preselects the first server so that Play has a selection. Play does nothing while
            // nothing is selected.
            ServerList.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private async void OnPlay(object sender, RoutedEventArgs e)
    {
        if (ServerList.SelectedItem is not ServerCatalogEntry server) return;
        PlayButton.IsEnabled = false;
        try
        {
            _settings.InstallDirectory = InstallDirectoryBox.Text.Trim();
            // A memory value that is not a number throws FormatException here. It is shown in the
            // status text, and nothing is saved to disk, although InstallDirectory has already
            // changed in memory.
            _settings.RamMb = int.Parse(RamBox.Text);
            await _store.SaveAsync(_settings);
            var config = await _api.GetConfigAsync(_settings.AccessToken, server.Id);
            // The runtime is ensured before the game files. The verify checkbox decides whether
            // the sync does a full check.
            await _files.EnsureRuntimeAsync(config, _settings, _progress, CancellationToken.None);
            await _files.SynchronizeAsync(config, _settings, VerifyBox.IsChecked == true, _progress, CancellationToken.None);
            var metadata = await _api.GetYggdrasilMetadataAsync(config);
            var process = _game.Start(config, _settings, metadata, _api.BaseUri);
            WindowState = WindowState.Minimized;
            // Play stays disabled while the game runs, because the handler waits for the process
            // to exit.
            await process.WaitForExitAsync();
            // A zero exit code leaves the window minimized. Any other code restores it and points
            // to the log that GameLauncher wrote.
            if (process.ExitCode != 0)
            {
                WindowState = WindowState.Normal;
                StatusText.Text = $"Игра завершилась с ошибкой (код {process.ExitCode}). Журнал: {_game.LastLogPath}";
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
        finally
        {
            PlayButton.IsEnabled = true;
        }
    }
}

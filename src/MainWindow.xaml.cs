/*
 * Runs the launcher window for every registered game. On load it first tries to update the
 * launcher itself and shuts the application down if that update starts. Otherwise it checks every
 * title, starts a periodic recheck timer and a gallery timer, applies each title's feed, and
 * auto-updates installed titles. Each per-title operation goes through Run, which uses that
 * controller's Busy flag as its guard, while _launcherBusy makes background checks and
 * auto-updates stand aside during the launcher's own check. The Play path checks, installs or
 * launches with an account launch token, and a three-step sign-in overlay can resume a launch that
 * was waiting on sign-in.
 */
using System;
using System.Net.Http;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace Virtue.Launcher;

// MainWindow — the VIRTUE Launcher window.
//
// One launcher, every game. It signs in to one VIRTUE account, lists every
// registered game, installs / updates / launches any of them, and points at
// that game's site, news and support.
public partial class MainWindow : Window
{
    // Between actions every title is rechecked for updates at this interval.
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Shorter recheck interval that OnRecheckTick uses while any title reports WorldUpdating: 10 s
    /// between ticks instead of 60 s.
    /// </summary>
    private static readonly TimeSpan UpdatingRecheckInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The gallery advances every 7 seconds, and AdvanceGallery skips the tick while the pointer is
    /// over it or there is nothing to rotate.
    /// </summary>
    private static readonly TimeSpan GalleryInterval = TimeSpan.FromSeconds(7);

    /// <summary>
    /// Settings are replaced with a new value on each change and then saved. The field is still
    /// null while InitializeComponent runs, which is why OnAutoUpdateToggled checks for null.
    /// </summary>
    private LauncherSettingsData _settings;
    private readonly AccountService _account = new(null, null, null);
    private readonly LauncherUpdateService _launcherUpdates;
    /// <summary>
    /// Cached display name. RefreshAccount clears it when signed out, and a null value while signed
    /// in means the name has not been fetched yet.
    /// </summary>
    private string? _signedInAs;
    /// <summary>
    /// One controller per registered title, in GameTitles.All order. It is also Library's
    /// ItemsSource, so the selected item is always a TitleController.
    /// </summary>
    private readonly List<TitleController> _titles;
    /// <summary>
    /// OnRecheckTick switches this timer between RecheckInterval and UpdatingRecheckInterval after
    /// each round of checks.
    /// </summary>
    private readonly DispatcherTimer _recheck = new() { Interval = RecheckInterval };
    private readonly DispatcherTimer _galleryTimer = new() { Interval = GalleryInterval };

    /// <summary>
    /// Sign-in overlay steps: Email, then CreateUsername only when creating an account, then Code.
    /// </summary>
    private enum SignInStep { Email, CreateUsername, Code }

    private SignInStep _signInStep = SignInStep.Email;
    /// <summary>
    /// Challenge returned by RequestCodeAsync or RequestSignUpCodeAsync. The Code step needs it and
    /// does nothing while it is null.
    /// </summary>
    private string? _signInChallenge;
    private string? _signInEmail;
    /// <summary>
    /// Set when the player chose to create an account. The Email step then moves to the username
    /// step instead of requesting a code, and the code step's button reads "Create account".
    /// </summary>
    private bool _creatingAccount;
    /// <summary>
    /// Title to launch after sign-in succeeds. LaunchAsync sets it only when a required-account
    /// title's token request comes back SignedOut, and every other way into or out of the overlay
    /// clears it.
    /// </summary>
    private TitleController? _pendingLaunch;
    /// <summary>
    /// Set once the first check of every title in OnLoaded has finished. Until then, activation,
    /// selection and the auto-update toggle start no background work.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// True only while TryUpdateLauncherAsync runs. Rechecks, activation checks and auto-updates
    /// return early while it is set.
    /// </summary>
    private bool _launcherBusy;
    /// <summary>
    /// Title the caller asked to bring up to date when the window opens. OnLoaded hands it to
    /// UpdateAndPlayAsync.
    /// </summary>
    private readonly GameTitle? _updateAndPlay;

    /// <summary>
    /// Normal start, with no title singled out for an update.
    /// </summary>
    public MainWindow() : this(null) { }

    public MainWindow(GameTitle? updateAndPlay)
    {
        // InitializeComponent can raise checkbox events before _settings is assigned below.
        InitializeComponent();
        _updateAndPlay = updateAndPlay;
        _settings = LauncherSettings.Load();
        // Now that _settings is loaded, a toggle raised by this assignment finds the same value.
        // Because _loaded is still false, it saves nothing and starts no updates.
        AutoUpdateCheck.IsChecked = _settings.AutoUpdate;
        _launcherUpdates = new LauncherUpdateService(LauncherConfig.LauncherManifestUrl);
        LauncherText.Text = "Launcher " + _launcherUpdates.CurrentDisplayVersion;
        // Each controller gets the install root the settings resolve for its own title.
        _titles = GameTitles.All
            .Select(title => new TitleController(
                title,
                LauncherSettings.ResolveInstallRoot(_settings, title)))
            .ToList();

        foreach (TitleController c in _titles)
        {
            // The lambda reads _account each time it is called, so later sign-ins and sign-outs
            // apply without rebuilding controllers. An account-free title never needs sign-in.
            c.NeedsSignIn = () => c.Title.Account == AccountMode.Required && !_account.IsSignedIn;
        }

        Library.ItemsSource = _titles;
        // Selection priority: the title passed in for update, then the last saved selection, then
        // the first title. This assumes at least one registered title.
        Library.SelectedItem = _titles.FirstOrDefault(c => c.Title.Id == updateAndPlay?.Id)
            ?? _titles.FirstOrDefault(c => c.Title.Id == _settings.SelectedTitle)
            ?? _titles[0];

        // Sets every primary button and the account text before the window loads.
        RefreshAccount();
        Loaded += OnLoaded;
        Activated += OnActivated;
        _recheck.Tick += OnRecheckTick;
        // Both timers stop on close so no tick runs against a closed window.
        _galleryTimer.Tick += (_, _) => AdvanceGallery();
        Closed += (_, _) => { _recheck.Stop(); _galleryTimer.Stop(); };
    }

    /// <summary>
    /// The cast assumes an item is selected, which the constructor ensures.
    /// </summary>
    private TitleController Selected => (TitleController)Library.SelectedItem;

    /// <summary>
    /// First throws if the title is not registered. It is used here to map _updateAndPlay to its
    /// controller.
    /// </summary>
    private TitleController For(GameTitle title) => _titles.First(c => c.Title.Id == title.Id);

    // ---------------------------------------------------------------------
    // Startup and background work
    // ---------------------------------------------------------------------

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The launcher's own update runs before any title check or install. If it starts, the
        // window does nothing further.
        if (await TryUpdateLauncherAsync())
        {
            return;
        }

        // Every feed download starts now and is awaited only after the checks, so feeds load while
        // the titles are checked.
        Dictionary<TitleController, Task<LauncherFeed>> feeds = _titles.ToDictionary(
            c => c, c => LauncherContentService.LoadAsync(c.Title, CancellationToken.None));
        // Every title is checked against the live host, whether or not it has
        // been installed yet, so each one knows its state independently.
        await Task.WhenAll(_titles.Select(c => Run(c, c.CheckAsync)));

        // Set only after all initial checks, so the other handlers never auto-update from an
        // unchecked state.
        _loaded = true;
        _recheck.Start();
        _galleryTimer.Start();

        // A requested title's update runs alongside the general auto-update. Both go through Run,
        // so whichever reaches that controller first holds its Busy flag and the other skips it.
        Task autoUpdate = _updateAndPlay is null
            ? AutoUpdatePendingTitlesAsync()
            : Task.WhenAll(UpdateAndPlayAsync(For(_updateAndPlay)), AutoUpdatePendingTitlesAsync());

        // Feeds are applied one at a time in dictionary order. A slow feed holds back the later
        // ones, but all of them were started earlier.
        foreach ((TitleController c, Task<LauncherFeed> feed) in feeds)
        {
            c.ApplyFeed(await feed);
        }

        // Awaited last, so feeds appear without waiting for installs to finish.
        await autoUpdate;
    }

    /// <summary>
    /// Updates this executable in place before any title updater can run.
    /// </summary>
    private async Task<bool> TryUpdateLauncherAsync()
    {
        // Set before the first await, so a timer tick or activation during the check returns
        // early.
        _launcherBusy = true;
        string version = "Launcher " + _launcherUpdates.CurrentDisplayVersion;
        LauncherText.Text = version + " · checking…";
        try
        {
            // Progress reports go to whichever title was selected when the check began.
            // ConfigureAwait(true) resumes on the UI thread, which the LauncherText updates need.
            if (await _launcherUpdates
                    .CheckAndStartAsync(new Progress<LauncherUpdateProgress>(Selected.Report), CancellationToken.None)
                .ConfigureAwait(true))
            {
                // True means the launcher update has started. The application shuts down and
                // callers stop.
                Application.Current.Shutdown();
                return true;
            }

            LauncherText.Text = version + " · up to date";
            // The tooltip records the check time in short time format.
            LauncherText.ToolTip = "Checked for a launcher update at " + DateTime.Now.ToString("t");
        }
        catch (Exception error) when (IsExpectedLauncherUpdateError(error))
        {
            // A failed launcher update check must never prevent the installed
            // games from being launched.
            LauncherText.Text = version + " · couldn't check";
            LauncherText.ToolTip = DateTime.Now.ToString("t") + ": " + error.Message;
            // The same failure also shows on the selected title, where the player is looking.
            Selected.StatusText = "Launcher update check unavailable: " + error.Message;
        }
        finally
        {
            // Cleared in finally, so an unexpected exception does not leave background work
            // blocked.
            _launcherBusy = false;
        }

        // False means no launcher update started and the launcher carries on normally.
        return false;
    }

    /// <summary>
    /// Runs one title's operation behind its busy flag, so a long check or
    /// install for one game never denies another its controls.
    /// </summary>
    private static async Task Run(TitleController controller, Func<Task> work)
    {
        // A second request for a busy title returns at once instead of queueing behind the running
        // operation.
        if (controller.Busy)
        {
            return;
        }

        controller.Busy = true;
        try
        {
            await work();
        }
        finally
        {
            // The flag resets even if the work throws, and the exception still reaches the caller.
            controller.Busy = false;
        }
    }

    private async void OnRecheckTick(object? sender, EventArgs e)
    {
        // The whole tick is skipped during the launcher's own update check.
        if (_launcherBusy)
        {
            return;
        }

        // The fast cadence is only for actual world work.
        await Task.WhenAll(_titles.Where(c => !c.Busy).Select(c => Run(c, c.CheckAsync)));
        // The interval is chosen after this round of checks. If any title reports WorldUpdating,
        // the next tick comes in 10 s, otherwise in 60 s.
        _recheck.Interval = _titles.Any(c => c.WorldUpdating)
            ? UpdatingRecheckInterval
            : RecheckInterval;
        // Any update the checks just found is installed in the same tick when auto-update is on.
        await AutoUpdatePendingTitlesAsync();
    }

    // ---------------------------------------------------------------------
    // Automatic updates
    // ---------------------------------------------------------------------
    // In automatic mode every installed game is brought up to date without
    // waiting for a click. Manual mode never changes files behind the user's back.
    private async Task AutoUpdatePendingTitlesAsync()
    {
        // Nothing runs in manual mode or during the launcher's own check.
        if (!_settings.AutoUpdate || _launcherBusy)
        {
            return;
        }

        // First pass: installed titles with no manifest yet get a check, so the second pass has
        // something to decide with.
        await Task.WhenAll(_titles
            .Where(c => !c.Busy && c.Updates.HasInstall && c.Manifest is null)
            .Select(c => Run(c, c.CheckAsync)));

        // Second pass: Busy is read again after the first pass. Only installed titles with a
        // manifest that need an update and whose game is not running are installed.
        await Task.WhenAll(_titles
            .Where(c => !c.Busy
                && c.Updates.HasInstall
                && c.UpdateRequired
                && c.Manifest is not null
                && !c.Updates.GameIsRunning())
            .Select(c => Run(c, c.InstallAsync)));
    }

    private async void OnAutoUpdateToggled(object sender, RoutedEventArgs e)
    {
        // InitializeComponent can set the checkbox before Settings is loaded.
        if (_settings is null)
        {
            return;
        }

        // IsChecked is nullable, and only true counts as enabled.
        bool enabled = AutoUpdateCheck.IsChecked == true;
        // The setting is saved only when it changed, so the constructor's own assignment writes
        // nothing.
        if (_settings.AutoUpdate != enabled)
        {
            _settings = _settings with { AutoUpdate = enabled };
            LauncherSettings.TrySave(_settings);
        }

        // Turning auto-update on after load starts pending updates at once. Turning it off does
        // not stop work already running.
        if (enabled && _loaded)
        {
            await AutoUpdatePendingTitlesAsync();
        }
    }

    private async void OnActivated(object? sender, EventArgs e)
    {
        // Checking for a new version is free and never mutates the install, so
        // it can run any time the window regains focus, for every title at once.
        // Rapid alt-tabbing does not re-ask the host for information this fresh.
        if (!_loaded || _launcherBusy)
        {
            return;
        }

        // Titles checked less than 30 s ago are skipped. For example, a title checked 20 s ago is
        // left alone, and one checked 45 s ago is checked again.
        await Task.WhenAll(_titles
            .Where(c => !c.Busy && c.SinceLastCheck >= TimeSpan.FromSeconds(30))
            .Select(c => Run(c, c.CheckAsync)));
        await AutoUpdatePendingTitlesAsync();
    }

    private async void OnTitleSelected(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire when nothing is selected.
        if (Library.SelectedItem is not TitleController controller)
        {
            return;
        }

        // The choice is saved only when it differs, so the next start reopens the same title.
        if (_settings.SelectedTitle != controller.Title.Id)
        {
            _settings = _settings with { SelectedTitle = controller.Title.Id };
            LauncherSettings.TrySave(_settings);
        }

        // The window caption follows the selected title.
        Title = "VIRTUE · " + controller.Title.Name;

        // Changing selection gives the auto-update pass another chance once loading is done.
        if (_loaded && !_launcherBusy)
        {
            await AutoUpdatePendingTitlesAsync();
        }
    }

    private void AdvanceGallery()
    {
        // Captured so the fade's completion advances the same controller even if the selection
        // changes during the 350 ms fade.
        TitleController selected = Selected;
        // Do not rotate the gallery while a player is hovering it, or when it
        // has nothing to rotate.
        if (!selected.CanRotateGallery || GalleryItems.IsMouseOver)
        {
            return;
        }

        // Without client-area animation the image changes without a fade.
        if (!SystemParameters.ClientAreaAnimation)
        {
            selected.AdvanceGallery();
            return;
        }

        // The gallery fades out over 350 ms, advances, then fades in over 450 ms, about 0.8 s in
        // all.
        var fade = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(350));
        fade.Completed += (_, _) =>
        {
            selected.AdvanceGallery();
            GalleryItems.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(450)));
        };
        GalleryItems.BeginAnimation(OpacityProperty, fade);
    }

    private async Task UpdateAndPlayAsync(TitleController controller)
    {
        // Nothing is installed without a manifest from the host.
        if (controller.Manifest is null)
        {
            // The launcher's own check will surface the host's answer once it
            // has one.
            return;
        }

        controller.StatusText = "Waiting for " + controller.Title.Name + " to close…";
        // Polls every 500 ms for up to 120 tries, about 60 seconds, for the running game to exit.
        for (int waited = 0;
             controller.Updates.GameIsRunning() && waited < 120;
             waited++)
        {
            await Task.Delay(500);
        }

        // If the game is still running after the wait, no files are touched and the player is told
        // what to do.
        if (controller.Updates.GameIsRunning())
        {
            controller.StatusText = controller.Title.Name + " is still running. Close it, then press Update.";
            return;
        }

        // Installs only. This method never launches the game.
        if (controller.UpdateRequired)
        {
            await Run(controller, controller.InstallAsync);
        }
    }

    // ---------------------------------------------------------------------
    // The primary action
    // ---------------------------------------------------------------------

    private async void OnPrimaryClicked(object sender, RoutedEventArgs e)
    {
        TitleController controller = Selected;
        // Clicks on a busy title are ignored rather than queued.
        if (controller.Busy)
        {
            return;
        }

        // Sign-in opens with no pending launch, so the player presses Play again after signing in.
        if (controller.PrimaryIsSignIn)
        {
            _pendingLaunch = null;
            ShowSignIn("Sign in to play " + controller.Title.Name);
            return;
        }

        // Install, Update or Play all start from a fresh decision.
        if (controller.Manifest is null)
        {
            // The first check only sets up the next decision. The player clicks again to install
            // or play.
            await Run(controller, controller.CheckAsync);
            return;
        }

        // A known pending update installs instead of launching.
        if (controller.UpdateRequired)
        {
            await Run(controller, controller.InstallAsync);
            return;
        }

        // A fresh check runs before every launch, so a release published since the last check is
        // not missed.
        await Run(controller, controller.CheckAsync);

        if (controller.UpdateRequired)
        {
            // The check itself discovered a new release. Automatic mode
            // finishes the deployment before using a manual Play button.
            if (_settings.AutoUpdate)
            {
                await Run(controller, controller.InstallAsync);
            }

            return;
        }

        // State is read again after the check, and a world update in progress blocks the launch.
        if (controller.Manifest is not null
            && !controller.UpdateRequired
            && !controller.WorldUpdating)
        {
            await LaunchAsync(controller);
        }
    }

    private async Task LaunchAsync(TitleController controller)
    {
        ClientManifest? manifest = controller.Manifest;
        // The guard is repeated because the sign-in flow also calls this method with a pending
        // controller whose state may have changed since.
        if (manifest is null || controller.UpdateRequired || controller.WorldUpdating)
        {
            return;
        }

        // A second copy is never started while the game is already running.
        if (controller.Updates.GameIsRunning())
        {
            controller.StatusText = controller.Title.Name + " is already running.";
            return;
        }

        // The button is disabled while starting. Each handled path below restores Play.
        controller.SetPrimary("Starting…", false);
        string? launchToken = null;
        // A token is always requested for required-account titles, and for account-free titles
        // only when already signed in.
        if (controller.Title.Account == AccountMode.Required || _account.IsSignedIn)
        {
            // A fresh account session is optional for an account-free game:
            // the client runs without one rather than being turned away.
            try
            {
                LaunchTokenResult launchTokenResult =
                    await _account.RequestLaunchTokenAsync(controller.Title);
                // Account text and every primary button are refreshed to reflect the state after
                // the request.
                RefreshAccount();

                // SignedOut stops only a required-account title. An account-free title falls
                // through and takes the result's Token.
                if (launchTokenResult.Status == LaunchTokenStatus.SignedOut
                    && controller.Title.Account == AccountMode.Required)
                {
                    _pendingLaunch = controller;
                    ShowSignIn("Sign in to play " + controller.Title.Name);
                    controller.SetPrimary("Play", true);
                    return;
                }

                // The token may still be null, and Launch receives it either way.
                launchToken = launchTokenResult.Token;
            }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException or AccountException)
            {
                // A required-account game cannot be played without its
                // account's entitlement, so it stops here with a useful
                // message. An account-free game continues without a token.
                if (controller.Title.Account == AccountMode.Required)
                {
                    // Account errors show their own message. Network failures and timeouts get a
                    // connection hint.
                    controller.StatusText = error is AccountException
                        ? error.Message
                        : "Couldn't reach VIRTUE to sign " + controller.Title.Name
                            + " in. Check your connection and try again.";
                    controller.SetPrimary("Play", true);
                    return;
                }
            }
        }

        try
        {
            // Runs with the current manifest and whatever token was obtained, possibly null.
            controller.Updates.Launch(manifest, launchToken);
            controller.StatusText = controller.Title.Name + " is running. You can leave this window open.";
        }
        catch (Exception error) when (error is FileNotFoundException or IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Launch failures show the exception message instead of closing the window.
            controller.StatusText = error.Message;
        }

        controller.SetPrimary("Play", true);
    }

    // ---------------------------------------------------------------------
    // Account
    // ---------------------------------------------------------------------

    private string SignedOutText
        => _account.SessionEnded
            ? "Your sign-in ended. Please sign in again."
            : "Not signed in";

    /// <summary>
    /// Async void: the first part updates the UI synchronously, then the display name may be
    /// fetched. IsSignedIn is read again after the await because sign-out can happen meanwhile.
    /// </summary>
    private async void RefreshAccount()
    {
        if (!_account.IsSignedIn)
        {
            // A cached name is dropped on sign-out, so the next sign-in fetches it again.
            _signedInAs = null;
        }

        foreach (TitleController c in _titles)
        {
            // Every title is refreshed because NeedsSignIn depends on the account state.
            c.RefreshPrimary();
        }

        AccountText.Text = !_account.IsSignedIn ? SignedOutText
            : _signedInAs is null ? "Signed in" : "Signed in as " + _signedInAs;
        AccountButton.Content = _account.IsSignedIn ? "Sign out" : "Sign in";
        // The name is fetched once per sign-in and kept in _signedInAs afterwards.
        if (_account.IsSignedIn && _signedInAs is null)
        {
            string? displayName = await _account.GetDisplayNameAsync();
            if (displayName is not null && _account.IsSignedIn)
            {
                _signedInAs = displayName;
                AccountText.Text = "Signed in as " + displayName;
            }
            else if (!_account.IsSignedIn)
            {
                AccountText.Text = SignedOutText;
                AccountButton.Content = "Sign in";
            }
        }
    }

    private void OnAccountClicked(object sender, RoutedEventArgs e)
    {
        if (_account.IsSignedIn)
        {
            // Signing out refreshes every title's primary button through RefreshAccount.
            _account.SignOut();
            RefreshAccount();
            return;
        }

        // Opening sign-in from the account button drops any waiting launch.
        _pendingLaunch = null;
        ShowSignIn("Sign in to VIRTUE");
    }

    private void ShowSignIn(string heading)
    {
        // Resets all step state. It does not touch _pendingLaunch, which each caller sets or
        // clears itself.
        _signInStep = SignInStep.Email;
        _signInChallenge = null;
        _signInEmail = null;
        _creatingAccount = false;
        SignInTitle.Text = heading;
        SignInFieldLabel.Text = "Email";
        SignInHint.Text = "One account for every VIRTUE game. Enter your email and we'll send you a one-time code.";
        SignInInput.Text = string.Empty;
        SignInButton.Content = "Send code";
        SignInError.Visibility = Visibility.Collapsed;
        SignInOverlay.Visibility = Visibility.Visible;
        SignInInput.Focus();
    }

    private void ShowCreateUsername(string email)
    {
        // The email is kept for the sign-up request, and any earlier challenge is discarded.
        _signInStep = SignInStep.CreateUsername;
        _signInChallenge = null;
        _signInEmail = email;
        _creatingAccount = true;
        SignInTitle.Text = "Create your VIRTUE account";
        SignInFieldLabel.Text = "Username";
        SignInHint.Text = email + " doesn't have a VIRTUE account yet. Choose the username to associate with it.";
        SignInInput.Text = string.Empty;
        SignInButton.Content = "Create account";
        SignInError.Visibility = Visibility.Collapsed;
        SignInOverlay.Visibility = Visibility.Visible;
        SignInInput.Focus();
    }

    private void ShowCodeStep()
    {
        // _signInEmail and _creatingAccount carry over from the previous step, and only the input
        // fields change.
        _signInStep = SignInStep.Code;
        SignInHint.Text = "We sent a 6-digit code to " + _signInEmail + ". It expires in 10 minutes.";
        SignInFieldLabel.Text = "Code";
        SignInInput.Text = string.Empty;
        SignInButton.Content = _creatingAccount ? "Create account" : "Sign in";
        SignInError.Visibility = Visibility.Collapsed;
        SignInInput.Focus();
    }

    private async void OnSignInClicked(object sender, RoutedEventArgs e)
    {
        // Empty input after trimming is ignored without showing an error.
        string value = SignInInput.Text.Trim();
        if (value.Length == 0)
        {
            return;
        }

        // The button stays disabled during the request. OnSignInKeyDown checks IsEnabled, so Enter
        // cannot resend meanwhile.
        SignInButton.IsEnabled = false;
        SignInError.Visibility = Visibility.Collapsed;
        try
        {
            switch (_signInStep)
            {
                case SignInStep.Email:
                    {
                        // When creating an account, the email only moves the flow to the username
                        // step and no request is sent.
                        if (_creatingAccount)
                        {
                            ShowCreateUsername(value);
                            break;
                        }

                        // The email is stored before the request so the code step's hint can show
                        // it. An unknown email is caught below and switched to account creation.
                        _signInEmail = value;
                        _signInChallenge = await _account.RequestCodeAsync(value);
                        ShowCodeStep();
                        break;
                    }

                case SignInStep.CreateUsername:
                    {
                        // The username step cannot proceed without the email from the step before.
                        if (_signInEmail is null)
                        {
                            return;
                        }

                        // The typed value here is the chosen username, sent together with the
                        // stored email.
                        _signInChallenge = await _account.RequestSignUpCodeAsync(_signInEmail, value);
                        ShowCodeStep();
                        break;
                    }

                case SignInStep.Code:
                    {
                        if (_signInChallenge is null)
                        {
                            return;
                        }

                        // If verification throws, none of the resets below run, so the overlay
                        // stays on the code step with the error shown for another try.
                        await _account.VerifyAsync(_signInChallenge, value);
                        _signInStep = SignInStep.Email;
                        _signInChallenge = null;
                        _signInEmail = null;
                        _creatingAccount = false;
                        SignInOverlay.Visibility = Visibility.Collapsed;
                        RefreshAccount();

                        // The pending launch is taken and cleared before awaiting, so it runs at
                        // most once.
                        TitleController? pending = _pendingLaunch;
                        if (pending is not null)
                        {
                            _pendingLaunch = null;
                            await LaunchAsync(pending);
                        }

                        break;
                    }
            }
        }
        catch (AccountException error) when (error.Code == AccountService.AccountNotFoundCode
            && _signInStep == SignInStep.Email && !_creatingAccount)
        {
            // Logging in stays the clear default for an unknown email, but
            // the player is offered to create an account with it.
            ShowCreateUsername(value);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or AccountException)
        {
            // Account errors show their own message. Network failures and timeouts get a generic
            // retry message.
            SignInError.Text = error is AccountException
                ? error.Message
                : "Couldn't reach VIRTUE. Try again in a moment.";
            SignInError.Visibility = Visibility.Visible;
        }
        finally
        {
            // Re-enabled on every path, including errors, so the player can try again.
            SignInButton.IsEnabled = true;
        }
    }

    private void OnSignInKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter acts as the button only while the button is enabled.
        if (e.Key == System.Windows.Input.Key.Return && SignInButton.IsEnabled)
        {
            OnSignInClicked(sender, e);
        }
    }

    private void OnSignInCancelled(object sender, RoutedEventArgs e)
    {
        // Cancelling drops the waiting launch and resets every step, so the next open starts at
        // the email step.
        _pendingLaunch = null;
        _signInStep = SignInStep.Email;
        _signInChallenge = null;
        _signInEmail = null;
        _creatingAccount = false;
        SignInOverlay.Visibility = Visibility.Collapsed;
    }

    private void OnCreateAccountClicked(object sender, RoutedEventArgs e)
    {
        // Account creation can start only from the email step.
        if (_signInStep != SignInStep.Email)
        {
            return;
        }

        // The input text is left as it is, so an email already typed carries into the create flow.
        _creatingAccount = true;
        _signInChallenge = null;
        _signInEmail = null;
        SignInTitle.Text = "Create your VIRTUE account";
        SignInFieldLabel.Text = "Email";
        SignInHint.Text = "Enter your email, then choose the username for your new VIRTUE account.";
        SignInButton.Content = "Continue";
        SignInError.Visibility = Visibility.Collapsed;
        SignInInput.Focus();
    }

    // ---------------------------------------------------------------------
    // Install location, verification/repair/uninstall, and links
    // ---------------------------------------------------------------------

    private async void OnChangeLocationClicked(object sender, RoutedEventArgs e)
    {
        TitleController controller = Selected;
        if (controller.Busy)
        {
            return;
        }

        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose where to install " + controller.Title.Name,
            Multiselect = false,
        };
        // The current root comes from settings, and the dialog opens there only if that folder
        // exists.
        string current = LauncherSettings.ResolveInstallRoot(_settings, controller.Title);
        if (Directory.Exists(current))
        {
            dialog.InitialDirectory = current;
        }

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // The chosen folder is turned into this title's install root before validation.
        string root = LauncherSettings.ResolveInstallRootFromSelection(dialog.FolderName, controller.Title);
        // Validation sees the title and the whole settings, and its problem text is shown as the
        // title's status.
        if (!LauncherSettings.TryValidateInstallRoot(
                root, controller.Title, _settings, out string? problem))
        {
            controller.StatusText = problem!;
            return;
        }

        // Paths are compared case-insensitively after GetFullPath, so "c:\games\x" matches
        // "C:\Games\X" and nothing changes.
        if (string.Equals(Path.GetFullPath(root), Path.GetFullPath(current),
            StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The new root is used in memory and by the controller even if saving fails.
        _settings = _settings.WithInstallRoot(controller.Title.Id, root);
        bool saved = LauncherSettings.TrySave(_settings);
        controller.Rebase(root);
        // Verify the new folder right away; nothing old is copied or changed.
        await Run(controller, controller.CheckAsync);
        // A failed save is reported after the check, so the check's own status does not replace
        // this message.
        if (!saved)
        {
            controller.StatusText = "Using the new folder for now, but the choice could not be saved.";
        }

        // A new empty folder can then be filled by auto-update when it is on.
        await AutoUpdatePendingTitlesAsync();
    }

    private async void OnCheckForUpdatesClicked(object sender, RoutedEventArgs e)
    {
        // A manual check does nothing during the launcher's own check.
        if (_launcherBusy)
        {
            return;
        }

        // The launcher is checked first, and a started update ends the application before any
        // title check.
        if (await TryUpdateLauncherAsync())
        {
            return;
        }

        // Titles that are busy are skipped instead of waiting for them.
        await Task.WhenAll(_titles.Where(c => !c.Busy).Select(c => Run(c, c.CheckAsync)));
        await AutoUpdatePendingTitlesAsync();
    }

    private async void OnRepairClicked(object sender, RoutedEventArgs e)
    {
        TitleController controller = Selected;
        // Run ignores the click if this title is already busy.
        await Run(controller, controller.RepairAsync);
    }

    private async void OnUninstallClicked(object sender, RoutedEventArgs e)
    {
        // Uninstall is refused while the title is busy.
        TitleController controller = Selected;
        if (controller.Busy)
        {
            return;
        }

        // Confirm by path, never just "delete the game": a misplaced install
        // location must not be one click away from the wrong directory being gone.
        if (MessageBox.Show(this,
            "Remove " + controller.Title.Name + " from\n" + controller.InstallPath + "\n\n"
                + "Your VIRTUE account and anything saved on our servers are not affected. "
                + "The launcher and your other games stay installed.",
            "Uninstall " + controller.Title.Name, MessageBoxButton.OKCancel, MessageBoxImage.Warning)
            != MessageBoxResult.OK)
        {
            return;
        }

        // Only the OK button proceeds. Cancel or closing the box leaves the install untouched.
        await Run(controller, controller.UninstallAsync);
    }

    // Links open in the default browser, and only as secure web addresses.
    private void OnNavigateRequested(object sender, RequestNavigateEventArgs e)
    {
        // Marking the event handled keeps the hyperlink from navigating on its own. OpenUrl
        // applies the https rule instead.
        e.Handled = true;
        OpenUrl(e.Uri.AbsoluteUri);
    }

    /// <summary>
    /// The site link always exists. News and support links are optional and do nothing when absent.
    /// </summary>
    private void OnSiteClicked(object sender, RoutedEventArgs e)
        => OpenUrl(Selected.Title.SiteUrl);

    private void OnNewsClicked(object sender, RoutedEventArgs e)
    {
        if (Selected.Title.NewsUrl is { } newsUrl)
        {
            OpenUrl(newsUrl);
        }
    }

    private void OnSupportClicked(object sender, RoutedEventArgs e)
    {
        if (Selected.Title.SupportUrl is { } supportUrl)
        {
            OpenUrl(supportUrl);
        }
    }

    private void OnGalleryClicked(object sender, RoutedEventArgs e)
    {
        // Each gallery item's DataContext carries the image's link.
        if (sender is FrameworkElement { DataContext: LauncherGalleryImage image })
        {
            OpenUrl(image.Url);
        }
    }

    private void OpenUrl(string value)
    {
        // Only absolute https addresses are opened. Relative links, http and other schemes show a
        // status message instead.
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            Selected.StatusText = "That link is not a valid secure web address.";
            return;
        }

        try
        {
            // Shell execute hands the address to the system's default browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true,
            });
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception)
        {
            // Failures are reported on the selected title instead of being thrown.
            Selected.StatusText = "Couldn't open the link: " + error.Message;
        }
    }

    /// <summary>
    /// Launcher self-update failure is an expected operational condition (offline,
    /// retired update host, or a partly published update) rather than a programming
    /// error, so the outer launcher remains usable and reports it.
    /// Anything not named here is a defect and propagates normally.
    /// </summary>
    private static bool IsExpectedLauncherUpdateError(Exception error)
        => error is HttpRequestException or IOException or
        System.Text.Json.JsonException or InvalidOperationException or
        UnauthorizedAccessException or System.ComponentModel.Win32Exception or
        TaskCanceledException;
}

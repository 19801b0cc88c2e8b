using System;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace Virtue.Launcher;

/// <summary>The observable face of one title's screen in the launcher.</summary>
public sealed partial class TitleController : INotifyPropertyChanged
{
    /// <summary>How many gallery images the home page shows at a time.</summary>
    private const int GalleryShown = 2;

    public bool Released { get; private set; } = true;

    /// <summary>How many forum threads the home page shows; the rest live on
    /// the forum itself, where there is room for them.</summary>
    private const int MaxForumPosts = 3;

    /// <summary>When we last asked about updates.</summary>
    /// <remarks>
    /// Ticks from <see cref="Stopwatch"/>, not <see cref="DateTimeOffset"/>: the
    /// check cadence only needs a monotonic clock, and a wall clock put back never
    /// strands the launcher on a stale client.
    /// </remarks>
    private long _lastCheck;

    public TitleController(GameTitle title, string installRoot)
    {
        Title = title;
        Updates = new UpdateService(title, installRoot);

        // ConvertFromString returns an object; the cast assumes the accent string names a colour,
        // since a null or unparsable value throws here and the screen never builds.
        var accent = (Color)ColorConverter.ConvertFromString(title.Accent)!;
        // Brushes are frozen so they can be shared across threads and bindings without change
        // tracking; frozen brushes cannot be changed later.
        AccentBrush = Frozen(new SolidColorBrush(accent));
        // Runs from a colour lightened by a quarter to one darkened by a quarter, at 90 degrees so
        // the gradient runs top to bottom.
        AccentGradient = Frozen(new LinearGradientBrush(Lighten(accent, 0.25), Darken(accent, 0.25), 90));
        // Ink is always the same pair so text on any accent reads.
        AccentInk = Frozen(new SolidColorBrush(Luminance(accent) > 0.4 ? Color.FromRgb(26, 20, 12) : Color.FromRgb(0xFF, 0xF4, 0xEC)));

        // Starts from the empty feed so the gallery falls back to the title's bundled images
        // before any feed has arrived.
        ApplyFeed(LauncherContentService.Empty);
        RefreshInstallFacts();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public GameTitle Title { get; }

    /// <summary>Point the game at another install folder. Does not check or fetch.</summary>
    public void Rebase(string installRoot)
    {
        // A new service for the new root; the old manifest described the old folder, so it is
        // dropped and the next check has to fetch again.
        Updates = new UpdateService(Title, installRoot);
        Manifest = null;
        RefreshInstallFacts();
    }

    /// <summary>The service behind this launcher&apos;s game update.</summary>
    public UpdateService Updates { get; private set; }

    /// <summary>
    /// The newest client the launcher knows about, if a check has run.
    /// </summary>
    public ClientManifest? Manifest { get; private set; }

    /// <summary>Whether the installed client needs an update before it can be played.</summary>
    public bool UpdateRequired { get; private set; }

    public bool WorldUpdating { get; private set; }

    public string Name => Title.Name;
    public string Tagline => Title.Tagline;
    public string Banner => Title.Banner;
    public bool HasNewsPage => Title.NewsUrl is not null;
    public bool HasSupportPage => Title.SupportUrl is not null;

    public Brush AccentBrush { get; }
    public Brush AccentGradient { get; }
    public Brush AccentInk { get; }

    private string _statusText = "Checking for updates";
    public string StatusText { get => _statusText; set => Set(ref _statusText, value); }

    private double _progress;
    public double Progress { get => _progress; private set => Set(ref _progress, value); }

    private bool _indeterminate = true;
    public bool Indeterminate { get => _indeterminate; private set => Set(ref _indeterminate, value); }

    private string _primaryLabel = "Checking…";
    public string PrimaryLabel { get => _primaryLabel; private set => Set(ref _primaryLabel, value); }

    private bool _primaryEnabled;
    public bool PrimaryEnabled { get => _primaryEnabled; private set => Set(ref _primaryEnabled, value); }

    private bool _busy;
    /// <summary>
    /// ActionsEnabled is derived from _busy, so it is only announced when Busy actually changes.
    /// </summary>
    public bool Busy { get => _busy; set { if (Set(ref _busy, value)) OnPropertyChanged(nameof(ActionsEnabled)); } }
    public bool ActionsEnabled => !_busy;

    private string _versionText = "Not installed";
    public string VersionText { get => _versionText; private set => Set(ref _versionText, value); }

    private string _installPath = "";
    public string InstallPath { get => _installPath; private set => Set(ref _installPath, value); }

    private string _badge = "Checking…";
    public string Badge { get => _badge; private set => Set(ref _badge, value); }

    /// <summary>How long it has been since this title last went to look for an update.</summary>
    /// <remarks><see cref="TimeSpan.MaxValue"/> when it has not been asked at all, so a freshly
    /// shown title is always due.</remarks>
    public TimeSpan SinceLastCheck => _lastCheck != 0
        ? Stopwatch.GetElapsedTime(_lastCheck)
        : TimeSpan.MaxValue;

    private IReadOnlyList<LauncherNewsItem> _news = Array.Empty<LauncherNewsItem>();
    public IReadOnlyList<LauncherNewsItem> News { get => _news; private set => Set(ref _news, value); }

    private IReadOnlyList<LauncherForumPost> _forumPosts = Array.Empty<LauncherForumPost>();
    public IReadOnlyList<LauncherForumPost> ForumPosts { get => _forumPosts; private set => Set(ref _forumPosts, value); }

    public bool HasNews => _news.Count > 0;
    public bool HasForumPosts => _forumPosts.Count > 0;

    private IReadOnlyList<LauncherGalleryImage> _gallery = Array.Empty<LauncherGalleryImage>();
    private IReadOnlyList<LauncherGalleryImage> _galleryPage = Array.Empty<LauncherGalleryImage>();
    public IReadOnlyList<LauncherGalleryImage> GalleryPage { get => _galleryPage; private set => Set(ref _galleryPage, value); }

    /// <summary>
    /// Whether the primary button, which would say Play, asks the player to sign in first.
    /// </summary>
    public bool PrimaryIsSignIn => _primaryWanted == "Play" && NeedsSignIn();

    /// <summary>Says whether playing needs a sign-in first. A default avoids every caller having
    /// to wire it.</summary>
    public Func<bool> NeedsSignIn { get; set; } = () => false;

    /// <summary>
    /// Keeps the label the code asked for, so RefreshPrimary can swap between "Play" and "Sign in"
    /// when the sign-in state changes without losing the intent.
    /// </summary>
    private string _primaryWanted = "Checking…";

    public void SetPrimary(string label, bool enabled)
    {
        _primaryWanted = label;
        // Only "Play" is rewritten; every other label is shown as given, even when sign-in is
        // needed.
        PrimaryLabel = label == "Play" && NeedsSignIn() ? "Sign in" : label;
        PrimaryEnabled = enabled;
    }

    public void RefreshPrimary() => SetPrimary(_primaryWanted, PrimaryEnabled);

    // --- checking --------------------------------------------------------

    /// <summary>Ask the host for the newest release and the world's status, and set the button from the answer.
    /// A routine failure leaves no manifest, a status line and an enabled button, so a click checks again.</summary>
    public async Task CheckAsync()
    {
        _lastCheck = Stopwatch.GetTimestamp();
        Report(new UpdateProgress(UpdateStage.Checking, "Checking for updates", double.NaN));
        try
        {
            var manifest = await Updates.FetchManifestAsync();
            WorldUpdating = await Updates.FetchWorldUpdatingAsync();
            Manifest = manifest;
            Released = manifest.Version.Length > 0;
            if (!Released)
            {
                UpdateRequired = false;
                Report(new UpdateProgress(UpdateStage.UpToDate, $"{Title.Name} is coming soon.", 0));
                SetPrimary("Coming soon", false);
                return;
            }

            UpdateRequired = Updates.UpdateIncomplete || Updates.InstalledVersion != manifest.Version;
            Report(UpdateRequired
                ? new UpdateProgress(UpdateStage.Ready, $"{Title.Name} {manifest.Version} is ready to {(Updates.HasInstall ? "update" : "install")}.", 0)
                : new UpdateProgress(UpdateStage.UpToDate, $"{Title.Name} {manifest.Version} is up to date.", 1));
            if (WorldUpdating) StatusText = "The world is being updated. Play opens again once it is done.";
            SetPrimary(ClientUpdateActionLabel.For(UpdateRequired, Updates.HasInstall), enabled: UpdateRequired || !WorldUpdating);
        }
        catch (Exception e) when (IsExpectedUpdateError(e))
        {
            Manifest = null;
            StatusText = $"Couldn't check for updates: {e.Message}";
            Indeterminate = false;
            SetPrimary("Check again", true);
        }
        finally
        {
            RefreshInstallFacts();
        }
    }

    /// <summary>Install or update. Returns <b>false</b> when there is nothing
    /// to install or the install failed.</summary>
    public async Task<bool> InstallAsync()
    {
        // Without a manifest there is nothing to download, so the button is left as it was and the
        // caller gets false.
        if (Manifest is null) return false;

        // Read before installing, because HasInstall changes as the install proceeds and the
        // failure message must still say Install or Update correctly.
        var firstInstall = !Updates.HasInstall;
        SetPrimary(firstInstall ? "Installing…" : "Updating…", false);

        try
        {
            await Updates.InstallAsync(Manifest, new Progress<UpdateProgress>(Report));
            UpdateRequired = false;
            SetPrimary("Play", true);
            return true;
        }
        catch (Exception e) when (IsExpectedUpdateError(e))
        {
            // Only routine errors are caught here; anything else propagates, while the finally
            // block still refreshes the install facts.
            StatusText = $"{(firstInstall ? "Install" : "Update")} failed: {e.Message}";
            Indeterminate = false;
            SetPrimary(ClientUpdateActionLabel.For(true, Updates.HasInstall), enabled: true);
            return false;
        }
        finally
        {
            RefreshInstallFacts();
        }
    }

    public async Task RepairAsync()
    {
        SetPrimary("Repairing…", false);
        try
        {
            await Updates.RepairAsync(new Progress<UpdateProgress>(Report));
            UpdateRequired = false;
            // A fresh check after a repair decides the button, rather than assuming Play.
            await CheckAsync();
        }
        catch (Exception e) when (IsExpectedUpdateError(e))
        {
            StatusText = $"Repair failed: {e.Message}";
            Indeterminate = false;
            SetPrimary(ClientUpdateActionLabel.For(true, Updates.HasInstall), enabled: true);
        }
        finally { RefreshInstallFacts(); }
    }

    /// <summary>
    /// Remove the game so the next Install starts clean.
    /// </summary>
    public async Task UninstallAsync()
    {
        SetPrimary("Uninstalling…", false);
        Indeterminate = true;

        try
        {
            // Copies are taken so the background task works on the service and manifest of this
            // moment, even if Rebase swaps them meanwhile.
            var manifest = Manifest;
            var updates = Updates;
            await Task.Run(() => updates.Uninstall(manifest));

            StatusText = $"{Title.Name} has been removed. Press Install to put it back.";
            // Nothing is installed now, so the primary offers the install.
            UpdateRequired = true;
            // Install is only offered when a manifest says what to fetch.
            SetPrimary(ClientUpdateActionLabel.For(true, false), enabled: Manifest is not null);
        }
        catch (Exception e) when (IsExpectedUpdateError(e))
        {
            StatusText = $"Uninstall failed: {e.Message}";
            // A failed uninstall may leave part of the client, so the label is recomputed from
            // what is still on disk.
            SetPrimary(ClientUpdateActionLabel.For(UpdateRequired, Updates.HasInstall), enabled: true);
        }
        finally
        {
            Indeterminate = false;
            Progress = 0;
            RefreshInstallFacts();
        }
    }

    public void Report(UpdateProgress update)
    {
        StatusText = update.Message;
        var hasDeterminateFraction = double.IsFinite(update.Fraction);
        Progress = hasDeterminateFraction
            ? Math.Clamp(update.Fraction, 0, update.Stage is UpdateStage.UpToDate or UpdateStage.Ready ? 1 : 0.999)
            : 0;
        // NaN or infinite fractions mean there is no measurable amount, so the bar spins instead
        // of showing 0.
        Indeterminate = update.Stage == UpdateStage.Checking || !hasDeterminateFraction;
        RefreshInstallFacts();
    }

    public void Report(LauncherUpdateProgress update)
    {
        StatusText = update.Message;
        var hasDeterminateFraction = double.IsFinite(update.Fraction);
        Progress = hasDeterminateFraction ? Math.Clamp(update.Fraction, 0, 0.999) : 0;
        Indeterminate = update.Stage == LauncherUpdateStage.Checking || !hasDeterminateFraction;
    }

    public void ApplyFeed(LauncherFeed feed)
    {
        News = feed.News;
        ForumPosts = feed.ForumPosts.Take(MaxForumPosts).ToList();
        OnPropertyChanged(nameof(HasNews));
        OnPropertyChanged(nameof(HasForumPosts));
        // A feed with no gallery, or a null one, falls back to the bundled images so the page is
        // never blank.
        _gallery = feed.Gallery is { Count: > 0 } ? feed.Gallery : Title.BundledGallery;
        _galleryStart = 0;
        ShowGalleryPage();
    }

    private int _galleryStart;

    /// <summary>Two images at a time, advancing by the same amount; the rotation wraps.</summary>
    public bool CanRotateGallery => _gallery.Count > GalleryShown;

    public void AdvanceGallery()
    {
        if (!CanRotateGallery) return;

        // Wraps with modulo: with 5 images, pages start at 0, 2, 4, then 1 (6 % 5), so every image
        // comes round again.
        _galleryStart = (_galleryStart + GalleryShown) % _gallery.Count;
        ShowGalleryPage();
    }

    private void ShowGalleryPage() => GalleryPage = Enumerable
        .Range(0, Math.Min(GalleryShown, _gallery.Count))
        .Select(offset => _gallery[(_galleryStart + offset) % _gallery.Count])
        .ToList();

    private void RefreshInstallFacts()
    {
        InstallPath = Updates.InstallRoot;

        var installed = Updates.InstalledVersion;
        VersionText = installed is not null ? $"Installed {installed}"
            : Updates.UpdateIncomplete ? "Update incomplete"
            : "Not installed";
        // Precedence matters: an unreleased title says Coming soon whatever is on disk, and an
        // incomplete update outranks any version number.
        Badge = !Released ? "Coming soon"
            : Updates.UpdateIncomplete ? "Update incomplete"
            : installed is null ? (Updates.HasInstall ? "Installed" : "Not installed")
            : UpdateRequired && Manifest is not null ? "Update ready"
            : $"Installed {installed}";
    }

    /// <summary>
    /// An update going wrong is routine — the server may be down, the disk full,
    /// a file the player left open — and none of it is a bug to report. Anything
    /// else is.
    /// </summary>
    public static bool IsExpectedUpdateError(Exception error) => error is
        HttpRequestException or IOException or JsonException or
        TaskCanceledException or InvalidOperationException or UnauthorizedAccessException;

    // --- change notification --------------------------------------------

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Unchanged values raise no event, which keeps bindings from redrawing and lets Busy tell
        // whether anything changed.
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    // --- colour ----------------------------------------------------------

    private static T Frozen<T>(T brush) where T : Freezable
    {
        brush.Freeze();
        return brush;
    }

    internal static double Luminance(Color c)
    {
        static double Channel(byte v)
        {
            var x = v / 255.0;
            // The sRGB linearisation with the WCAG constants; 0.4 relative luminance picks dark
            // ink, e.g. pure yellow at about 0.93.
            return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
    }

    private static Color Lighten(Color c, double by) => Color.FromRgb(
        (byte)(c.R + (255 - c.R) * by),
        (byte)(c.G + (255 - c.G) * by),
        (byte)(c.B + (255 - c.B) * by));

    private static Color Darken(Color c, double by) => Color.FromRgb(
        (byte)(c.R * (1 - by)),
        (byte)(c.G * (1 - by)),
        (byte)(c.B * (1 - by)));
}

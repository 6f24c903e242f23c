/*
 * Keeps one temporary access code alive on the UI thread. A one-second dispatcher timer calls
 * Tick, which updates the countdown properties and issues a new code through Renew once the
 * current one expires. Settings changes are applied on the dispatcher and either revoke the code
 * or issue a new one. Start must be called to begin ticking and issue the first code, and Dispose
 * stops the timer and detaches from the settings store.
 */
using CyvaRex.Core.Access;
using CyvaRex.Core.Audit;
using CyvaRex.Infrastructure.Audit;
using CyvaRex.Infrastructure.Configuration;
using CyvaRex.Security.Access;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Globalization;
using Microsoft.Extensions.Logging;
using System.Windows.Threading;

namespace CyvaRex.Client.Services;

/// <summary>
/// Maintains the client's temporary access code.
/// Lifetime and enabled state are configured through <see cref="AppSettings"/>.
/// </summary>
public sealed partial class AccessCodeService : ObservableObject, IDisposable
{
    private readonly ISettingsStore _settings;
    private readonly AuditRecorder _audit;
    private readonly TimeProvider _time;
    private readonly ILogger<AccessCodeService> _logger;
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Holds the settings last applied; OnSettingsChanged compares it with incoming settings to
    /// decide between revoking and renewing, and replaces it only on the dispatcher thread.
    /// </summary>
    private AppSettings _applied;

    [ObservableProperty]
    private AccessCode? _current;

    [ObservableProperty]
    private TimeSpan _remaining;

    [ObservableProperty]
    private double _remainingFraction;

    public AccessCodeService(
        ISettingsStore settings,
        AuditRecorder audit,
        TimeProvider time,
        ILogger<AccessCodeService> logger)
    {
        _settings = settings;
        _audit = audit;
        _time = time;
        _logger = logger;
        // Captures the dispatcher of the constructing thread, so the service must be created on
        // the UI thread for the timer and the settings marshalling to reach it.
        _dispatcher = Dispatcher.CurrentDispatcher;
        _applied = settings.Current;
        _timer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        _timer.Tick += (_, _) => Tick();
        _settings.Changed += OnSettingsChanged;
    }

    public bool IsEnabled => _applied.AccessCodeEnabled;

    /// <summary>
    /// Formats the minutes and seconds components, e.g. 90 seconds shows as 01:30.
    /// </summary>
    public string RemainingText => Remaining.ToString(@"mm\:ss", CultureInfo.InvariantCulture);

    partial void OnRemainingChanged(TimeSpan value) => OnPropertyChanged(nameof(RemainingText));

    public void Start()
    {
        if (IsEnabled)
        {
            Renew("startup");
        }
        // The timer runs even while the code is disabled; Tick then holds the countdown at zero
        // until a settings change issues a code.
        _timer.Start();
    }

    public void Renew(string reason)
    {
        if (!IsEnabled)
        {
            return;
        }

        // Copies the default policy and replaces only the lifetime, e.g. a setting of 10 gives
        // codes valid for ten minutes.
        var policy = AccessCodePolicy.Default with
        {
            Lifetime = TimeSpan.FromMinutes(_applied.AccessCodeLifetimeMinutes),
        };
        Current = new AccessCodeGenerator(policy, _time).Generate();
        // Refreshes the countdown at once instead of waiting up to a second for the next timer
        // tick.
        Tick();
        _logger.LogInformation("Código temporário renovado ({Reason}); expira em {ExpiresAt:O}", reason, Current!.ExpiresAt);
        _ = _audit.RecordAsync(AuditEventType.AccessCodeIssued, null, null, new Dictionary<string, string?>
        {
            ["reason"] = reason,
            ["expiresAt"] = Current.ExpiresAt.ToString("O", CultureInfo.InvariantCulture),
            ["registeredWithServer"] = "false",
        });
    }

    public void Dispose()
    {
        _timer.Stop();
        _settings.Changed -= OnSettingsChanged;
    }

    private void Tick()
    {
        if (Current is null)
        {
            Remaining = TimeSpan.Zero;
            RemainingFraction = 0;
            return;
        }

        var now = _time.GetUtcNow();
        if (Current.IsExpired(now))
        {
            // Renew runs Tick again for the new code, so this call returns without updating the
            // countdown itself.
            Renew("expired");
            return;
        }

        Remaining = Current.Remaining(now);
        var total = (Current.ExpiresAt - Current.IssuedAt).TotalSeconds;
        // If Remaining reports 120 s left on a code issued 300 s before expiry, the fraction is
        // 0.4; a zero-length lifetime gives 0 instead of dividing by zero.
        RemainingFraction = total > 0 ? Remaining.TotalSeconds / total : 0;
    }

    private void OnSettingsChanged(object? _, AppSettings settings)
    {
        // Settings may change on another thread; observable state is owned
        // by the UI thread, so all follow-up work is marshalled there.
        _ = _dispatcher.InvokeAsync(() =>
        {
            var previous = _applied;
            _applied = settings;
            OnPropertyChanged(nameof(IsEnabled));

            // Switching the code off clears it, zeroes the countdown through Tick and records the
            // revocation.
            if (!settings.AccessCodeEnabled && previous.AccessCodeEnabled)
            {
                Current = null;
                Tick();
                _ = _audit.RecordAsync(AuditEventType.AccessCodeRevoked, null, null,
                    new Dictionary<string, string?> { ["reason"] = "disabled-in-settings" });
                return;
            }

            // A new code is issued when the feature is switched on, or when the lifetime changes
            // while on (e.g. 5 to 10 minutes); other settings changes keep the current code.
            if (settings.AccessCodeEnabled
                && (!previous.AccessCodeEnabled
                    || previous.AccessCodeLifetimeMinutes != settings.AccessCodeLifetimeMinutes))
            {
                Renew("settings-changed");
            }
        });
    }
}

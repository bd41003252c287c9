/*
 * Holds the signed-in user's licence and credit state, shared across views, and the per-file state
 * of a batch job. Login replies and each encode or decode reply pass through Apply, which
 * overwrites only the fields the reply carries. Apply then raises change notices for every derived
 * credit property. Each file item reads its size once when created and derives its done, failed
 * and uploading flags from its work phase.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BeldaTo;
using SteganographyOnlineCodec.Client.Services;

namespace SteganographyOnlineCodec.Client.ViewModels;

/// <summary>Лицензия и кредиты: общие для вкладки «Ключ доступа» и нижнего колонтитула.</summary>
public partial class SessionState : ObservableObject
{
    [ObservableProperty]
    private bool _isRegistered;

    [ObservableProperty]
    private string? _userName;

    [ObservableProperty]
    private int? _licenseType;

    [ObservableProperty]
    private int? _usagesTotal;

    [ObservableProperty]
    private int? _usagesCount;

    [ObservableProperty]
    private LimitsInfo? _limits;

    /// <summary>
    /// The credits bar shows only for a registered licence that reports a count and a total above
    /// zero.
    /// </summary>
    public bool ShowCreditBar => IsRegistered && UsagesCount is not null && UsagesTotal is > 0;

    public string CreditsCaption
    {
        get
        {
            if (!ShowCreditBar)
                return IsRegistered && UsagesCount is int plain ? $"{plain}" : string.Empty;
            return $"{UsagesCount} / {UsagesTotal}";
        }
    }

    public bool CreditsLow
    {
        get
        {
            if (!ShowCreditBar)
                return false;
            // Low means under a tenth left: 9 of 100 gives 0.09 and is low, while 10 of 100 gives
            // exactly 0.1 and is not.
            return UsagesTotal is > 0 && UsagesCount!.Value / (double)UsagesTotal!.Value < 0.1;
        }
    }

    /// <summary>
    /// A missing or zero total falls back to 1, so the bar's range never collapses to zero.
    /// </summary>
    public double CreditMaximum => UsagesTotal is > 0 ? UsagesTotal.Value : 1;

    public double CreditValue => UsagesCount ?? 0;

    /// <summary>
    /// Returns a key name, not display text; type 1 maps to the company key and every other value,
    /// including null, maps to the personal one.
    /// </summary>
    public string LicenseTypeKey => LicenseType == 1 ? "LicenseCompany" : "LicensePersonal";

    public void ApplyLogin(LicenseInfo? license, LimitsInfo? limits)
    {
        Apply(license, limits, replaceCredits: true);
    }

    /// <summary>Кодирование/декодирование: тариф тот же, счётчик кредитов не увеличивается.</summary>
    public void ApplyUsage(LicenseInfo? license, LimitsInfo? limits)
    {
        Apply(license, limits, replaceCredits: false);
    }

    /// <summary>
    /// A null license or limits leaves current values untouched, and a null or blank field inside a
    /// license keeps the old value, so a partial reply never clears state.
    /// </summary>
    private void Apply(LicenseInfo? license, LimitsInfo? limits, bool replaceCredits)
    {
        if (license is not null)
        {
            IsRegistered = license.ActivationStatus;
            if (!string.IsNullOrWhiteSpace(license.UserName))
                UserName = license.UserName;
            if (license.Type is not null)
                LicenseType = license.Type;
            if (license.UsagesTotal is not null)
                UsagesTotal = license.UsagesTotal;
            // After login the server count replaces the local one; after a usage the smaller value
            // is kept, so local 40 and reply 45 stays 40.
            if (license.UsagesCount is { } count)
                UsagesCount = replaceCredits
                    ? count
                    : UsagesCount is { } current
                        ? Math.Min(current, count)
                        : count;
        }

        if (limits is not null)
            Limits = limits;

        // Derived properties have no backing field, and an unchanged value raises no event of its
        // own, so notices are raised here explicitly.
        NotifyCredits();
    }

    private void NotifyCredits()
    {
        OnPropertyChanged(nameof(ShowCreditBar));
        OnPropertyChanged(nameof(CreditsCaption));
        OnPropertyChanged(nameof(CreditsLow));
        OnPropertyChanged(nameof(CreditMaximum));
        OnPropertyChanged(nameof(CreditValue));
        OnPropertyChanged(nameof(LicenseTypeKey));
    }

    /// <summary>
    /// Direct setter changes outside Apply also refresh the derived credit properties.
    /// </summary>
    partial void OnIsRegisteredChanged(bool value) => NotifyCredits();

    partial void OnUsagesTotalChanged(int? value) => NotifyCredits();

    partial void OnUsagesCountChanged(int? value) => NotifyCredits();
}

/// <summary>Чем занят пункт списка во время пакетной работы.</summary>
public partial class MediaFileItem : ObservableObject
{
    public MediaFileItem(string path)
    {
        Id = Guid.NewGuid();
        Path = path;
        Name = System.IO.Path.GetFileName(path);
        var fi = new FileInfo(path);
        // A missing file gets size 0 instead of throwing.
        SizeBytes = fi.Exists ? fi.Length : 0;
        SizeText = Services.SizeText.Format(SizeBytes);
    }

    public Guid Id { get; }
    public string Path { get; }
    public string Name { get; }
    public long SizeBytes { get; }
    public string SizeText { get; }

    public BeldaTo.SteganographyApiException? LastError { get; set; }

    [ObservableProperty]
    private WorkPhase _phase;

    [ObservableProperty]
    private string? _detail;

    [ObservableProperty]
    private string? _outputPath;

    [ObservableProperty]
    private string? _message;

    [ObservableProperty]
    private bool _isFailed;

    [ObservableProperty]
    private bool _isDone;

    /// <summary>
    /// Reading, uploading and saving all count as one busy state.
    /// </summary>
    public bool IsUploading => Phase is WorkPhase.Reading or WorkPhase.Uploading or WorkPhase.Saving;

    partial void OnPhaseChanged(WorkPhase value)
    {
        // Done and failed follow the phase here, so changing Phase keeps all three flags
        // consistent.
        IsDone = value == WorkPhase.Done;
        IsFailed = value == WorkPhase.Failed;
        OnPropertyChanged(nameof(IsUploading));
    }
}

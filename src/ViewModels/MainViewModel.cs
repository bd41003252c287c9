/*
 * Drives the main window: two file queues, one for hiding a message in images and one for reading
 * it back, each with its own password, busy flag, progress and cancellation source. Queued paths
 * become MediaFileItem rows. A command checks the password, message, size and credit limits
 * locally, then hands the eligible rows to BatchJobService as FileJob records. Progress reports
 * come back through ApplyUpdate, which finds rows by Id and also feeds usage data into the shared
 * SessionState. Session limits cap what the text boxes accept, and they are re-applied whenever
 * those limits change. The status line and per-file details store keys or errors instead of final
 * text, so a language switch can render them again.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BeldaTo;
using SteganographyOnlineCodec.Client.Services;

namespace SteganographyOnlineCodec.Client.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Folder is where results are written. File is set only when the user chose one exact file in
    /// the save dialog, and Folder is then that file's directory.
    /// </summary>
    private sealed record EncodeDestination(string? Folder, string? File);

    public const string AesVideoUrl =
        "https://www.youtube.com/watch?v=O4xNJsjtN6E";

    public const string PbkdfArticleUrl =
        "https://en.wikipedia.org/wiki/PBKDF2";

    private readonly LocalizationService _loc;
    private readonly SettingsStore _settings;
    private readonly ICodecGateway _codec;
    private readonly BatchJobService _jobs;
    private readonly IUserDialogs _dialogs;

    /// <summary>
    /// Non-null only while a batch runs: it is created just before the batch service is awaited and
    /// disposed in the finally block, so the cancel commands do nothing when idle.
    /// </summary>
    private CancellationTokenSource? _encodeCts;
    private CancellationTokenSource? _decodeCts;

    // The status line is derived rather than set as raw text, so that switching
    // the interface language updates it immediately. Whatever changed it last is
    // remembered and re-rendered in the current culture on demand.
    private string _statusKey = "StatusReady";
    /// <summary>
    /// The arguments formatted into _statusKey. A key with arguments, such as the finish message
    /// with its done and failed counts, is formatted again in the new language.
    /// </summary>
    private object[] _statusArgs = Array.Empty<object>();
    /// <summary>
    /// When set, this pre-rendered text wins over the key. It does not change with the interface
    /// language.
    /// </summary>
    private string? _statusRaw;
    /// <summary>
    /// When set, this error wins over both the raw text and the key, and is described again on
    /// every read of StatusText.
    /// </summary>
    private SteganographyApiException? _statusError;
    private bool _statusCreditsExhausted;

    public MainViewModel(LocalizationService loc, SettingsStore settings,
        ICodecGateway codec, SessionState session, BatchJobService jobs,
        IUserDialogs dialogs)
    {
        _loc = loc;
        _settings = settings;
        _codec = codec;
        Session = session;
        _jobs = jobs;
        _dialogs = dialogs;

        // Assigning the property rather than the field runs OnOutputFolderChanged, so a missing
        // stored folder is replaced by the default and written back to the settings.
        OutputFolder = settings.Current.OutputFolder ?? DefaultFolder();
        UseOutputFolder = settings.Current.UseOutputFolder;

        // Any property change of the localization service counts as a language switch and
        // refreshes every piece of translated text.
        _loc.PropertyChanged += (_, _) => RefreshLocalized();
        Session.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(SessionState.Limits)
                               or nameof(SessionState.IsRegistered))
            {
                // Limits or registration changes move the length caps and the credit display, so
                // all dependent text is raised and the boxes are clamped again.
                RefreshLimitText();
            }
        };

        // Run once so the strength ticks match the initial empty passwords before any typing.
        UpdateEncodeChecklist();
        UpdateDecodeChecklist();
    }

    public SessionState Session { get; }

    public ObservableCollection<MediaFileItem> EncodeFiles { get; } = new();

    public ObservableCollection<MediaFileItem> DecodeFiles { get; } = new();

    [ObservableProperty]
    private string _outputFolder;

    [ObservableProperty]
    private bool _useOutputFolder;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EncodeCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelEncodeCommand))]
    private bool _isEncodeBusy;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DecodeCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelDecodeCommand))]
    private bool _isDecodeBusy;

    [ObservableProperty]
    private double _encodeProgress;

    [ObservableProperty]
    private double _decodeProgress;

    /// <summary>
    /// Starts at 2. Nothing in this class changes it after construction.
    /// </summary>
    [ObservableProperty]
    private int _columnCount = 2;

    [ObservableProperty]
    private bool _encodeDropHot;

    [ObservableProperty]
    private bool _decodeDropHot;

    [ObservableProperty]
    private bool _encodeLengthOk;

    [ObservableProperty]
    private bool _encodeLowerOk;

    [ObservableProperty]
    private bool _encodeUpperOk;

    [ObservableProperty]
    private bool _encodeDigitOk;

    [ObservableProperty]
    private bool _encodeSpecialOk;

    [ObservableProperty]
    private bool _decodeLengthOk;

    [ObservableProperty]
    private bool _decodeLowerOk;

    [ObservableProperty]
    private bool _decodeUpperOk;

    [ObservableProperty]
    private bool _decodeDigitOk;

    [ObservableProperty]
    private bool _decodeSpecialOk;

    // These fields back the password and message boxes directly, rather than going
    // through an [ObservableProperty] wrapper: the setter truncates the value to the
    // current limit before storing it.

    private string _encodePassword = string.Empty;

    /// <summary>
    /// Assignments go through SetLimited, so a value longer than PasswordMaxLength is cut before it
    /// is stored. Each real change re-evaluates EncodeCommand and re-scores the strength checklist.
    /// </summary>
    public string EncodePassword
    {
        get => _encodePassword;
        set => SetLimited(ref _encodePassword, value, PasswordMaxLength,
            nameof(EncodePassword), EncodeCommand, UpdateEncodeChecklist);
    }

    private string _encodeMessage = string.Empty;

    public string EncodeMessage
    {
        get => _encodeMessage;
        // Besides truncation, a change refreshes the remaining-characters counter.
        set => SetLimited(ref _encodeMessage, value, MessageMaxLength,
            nameof(EncodeMessage), EncodeCommand,
            () => OnPropertyChanged(nameof(EncodeCounter)));
    }

    private string _decodePassword = string.Empty;

    public string DecodePassword
    {
        get => _decodePassword;
        set => SetLimited(ref _decodePassword, value, PasswordMaxLength,
            nameof(DecodePassword), DecodeCommand, UpdateDecodeChecklist);
    }

    public bool IsBusy => IsEncodeBusy || IsDecodeBusy;

    /// <summary>
    /// True while the batch is busy and under 0.01 percent done, that is before any file has
    /// finished, so an indeterminate bar is shown instead of an empty one.
    /// </summary>
    public bool EncodeIndeterminate => IsEncodeBusy && EncodeProgress <= 0.01;

    public bool DecodeIndeterminate => IsDecodeBusy && DecodeProgress <= 0.01;

    /// <summary>
    /// Priority is error, then raw text, then the key formatted with its arguments.
    /// </summary>
    public string StatusText =>
        _statusError is not null
            ? ErrorText.Describe(_statusError, _loc, _statusCreditsExhausted)
            : _statusRaw ?? _loc.Format(_statusKey, _statusArgs);

    public string EncodeCounter => FormatCounter(EncodeMessage);

    /// <summary>
    /// The decode side has no message box, so the counter is always computed for empty text.
    /// </summary>
    public string DecodeCounter => FormatCounter(string.Empty);

    public string EncodePasswordLimitText => FormatPasswordRemaining(EncodePassword);

    public string DecodePasswordLimitText => FormatPasswordRemaining(DecodePassword);

    public string MessageLimitText
    {
        get
        {
            if (Session.Limits is null)
            {
                // Shown until a login has supplied limits.
                return "—";
            }

            // A negative message limit means no limit.
            return Session.Limits.MaxMessageLen < 0
                ? _loc["Unlimited"]
                : Session.Limits.MaxMessageLen.ToString();
        }
    }

    // 0 disables client-side truncation on an input.
    public int PasswordMaxLength =>
        Session.Limits is { MaxPasswordLen: > 0 } ? Session.Limits.MaxPasswordLen : 0;

    /// <summary>
    /// A negative message limit maps to 0 and so to no truncation. A limit of exactly 0 also yields
    /// 0, so it truncates nothing either.
    /// </summary>
    public int MessageMaxLength =>
        Session.Limits is { MaxMessageLen: >= 0 } ? Session.Limits.MaxMessageLen : 0;

    public string FileLimitText =>
        Session.Limits is null ? "—" : SizeText.Format(Session.Limits.MaxFileSize);

    public string LicenseTypeText => _loc[Session.LicenseTypeKey];

    public string PurchasedCreditsText =>
        Session.UsagesTotal?.ToString() ?? "—";

    /// <summary>
    /// Asks the gateway to log in, then stores the returned license and limits in the session. A
    /// SteganographyApiException is shown on the status line instead of propagating. Any other
    /// exception still propagates.
    /// </summary>
    public async Task RefreshLicenseAsync()
    {
        try
        {
            var result = await _codec.LoginAsync();
            // ApplyLogin may already trigger RefreshLimitText through the session's property
            // change. The explicit call below also covers fields that are not Limits or
            // IsRegistered.
            Session.ApplyLogin(result.License, result.Limits);
            RefreshLimitText();
        }
        catch (SteganographyApiException ex)
        {
            SetError(ex);
        }
    }

    public void AddEncodeFiles(IEnumerable<string> paths)
    {
        // Files that are not a usable image format are counted and skipped rather than queued.
        var unsupported = 0;

        // Blank entries are dropped first. Missing paths and directories are then skipped
        // silently, and only an unsupported format is counted for the status message.
        foreach (var path in paths.Where(p => !string.IsNullOrWhiteSpace(p)))
        {
            if (!File.Exists(path) || Directory.Exists(path))
            {
                continue;
            }

            if (!LimitGuard.IsEncodeExtension(path))
            {
                unsupported++;
                continue;
            }

            // Duplicates are detected by case-insensitive path comparison and skipped without a
            // message.
            if (EncodeFiles.Any(file => string.Equals(file.Path, path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            EncodeFiles.Add(new MediaFileItem(path));
        }

        // The status line changes only when something was refused. A fully successful add leaves
        // the previous status in place.
        if (unsupported > 0)
        {
            SetStatus("ErrorInvalidImageFormat");
        }

        // Changes to the collection do not re-evaluate CanEncode by themselves, so it is nudged
        // after every add, remove or clear.
        EncodeCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Same filtering as AddEncodeFiles, except that no extension check is made here.
    /// </summary>
    public void AddDecodeFiles(IEnumerable<string> paths)
    {
        foreach (var path in paths.Where(p => !string.IsNullOrWhiteSpace(p)))
        {
            if (!File.Exists(path) || Directory.Exists(path))
            {
                continue;
            }

            if (DecodeFiles.Any(file => string.Equals(file.Path, path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            DecodeFiles.Add(new MediaFileItem(path));
        }

        DecodeCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private async Task PickEncodeFilesAsync()
    {
        AddEncodeFiles(await _dialogs.PickEncodeFilesAsync());
    }

    [RelayCommand]
    private async Task PickDecodeFilesAsync()
    {
        AddDecodeFiles(await _dialogs.PickDecodeFilesAsync());
    }

    [RelayCommand]
    private async Task PickOutputFolderAsync()
    {
        var folder = await _dialogs.PickFolderAsync();
        // A cancelled dialog leaves both the folder and the settings untouched.
        if (string.IsNullOrWhiteSpace(folder))
        {
            return;
        }

        OutputFolder = folder;
        _settings.Current.OutputFolder = folder;
        _settings.Save();
    }

    [RelayCommand]
    private void RemoveEncodeFile(MediaFileItem? item)
    {
        // Rows cannot be removed while their batch runs, since progress updates look rows up by Id
        // in this collection.
        if (item is null || IsEncodeBusy)
        {
            return;
        }

        EncodeFiles.Remove(item);
        EncodeCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void RemoveDecodeFile(MediaFileItem? item)
    {
        if (item is null || IsDecodeBusy)
        {
            return;
        }

        DecodeFiles.Remove(item);
        DecodeCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void ClearEncodeFiles()
    {
        if (IsEncodeBusy)
        {
            return;
        }

        EncodeFiles.Clear();
        EncodeCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private async Task OpenEncodeMessageAsync()
    {
        var path = await _dialogs.PickTextFileAsync();
        if (path is null)
        {
            return;
        }

        // The file's text goes through the EncodeMessage setter, so anything beyond the message
        // limit is cut off.
        EncodeMessage = await File.ReadAllTextAsync(path);
    }

    [RelayCommand]
    private async Task CopyEncodeMessageAsync()
    {
        await _dialogs.SetClipboardTextAsync(EncodeMessage);
    }

    [RelayCommand]
    private async Task PasteEncodeMessageAsync()
    {
        var text = await _dialogs.GetClipboardTextAsync();
        // An empty or missing clipboard leaves the current message unchanged instead of clearing
        // it.
        if (!string.IsNullOrEmpty(text))
        {
            EncodeMessage = text;
        }
    }

    [RelayCommand]
    private void ClearEncodeMessage()
    {
        EncodeMessage = string.Empty;
    }

    [RelayCommand]
    private async Task CopyEncodePasswordAsync()
    {
        await _dialogs.SetClipboardTextAsync(EncodePassword);
    }

    [RelayCommand]
    private async Task PasteEncodePasswordAsync()
    {
        var text = await _dialogs.GetClipboardTextAsync();
        if (!string.IsNullOrEmpty(text))
        {
            EncodePassword = text;
        }
    }

    [RelayCommand]
    private async Task CopyDecodePasswordAsync()
    {
        await _dialogs.SetClipboardTextAsync(DecodePassword);
    }

    [RelayCommand]
    private async Task PasteDecodePasswordAsync()
    {
        var text = await _dialogs.GetClipboardTextAsync();
        if (!string.IsNullOrEmpty(text))
        {
            DecodePassword = text;
        }
    }

    [RelayCommand]
    private async Task CopyDecodeMessageAsync(MediaFileItem? item)
    {
        if (!string.IsNullOrEmpty(item?.Message))
        {
            await _dialogs.SetClipboardTextAsync(item.Message);
        }
    }

    [RelayCommand]
    private async Task SaveDecodeMessageAsync(MediaFileItem? item)
    {
        if (string.IsNullOrEmpty(item?.Message))
        {
            return;
        }

        // For example, a row named "photo.png" suggests "photo.txt".
        var defaultName = Path.GetFileNameWithoutExtension(item.Name) + ".txt";
        var target = await _dialogs.SaveTextFileAsync(defaultName);
        if (target is null)
        {
            return;
        }

        await File.WriteAllTextAsync(target, item.Message);
    }

    [RelayCommand(CanExecute = nameof(CanEncode))]
    private async Task EncodeAsync()
    {
        // The checks run in this order: password, message, credits, then each file. The first
        // failure sets the status and stops the command before any file row is touched.
        var passwordError = LimitGuard.CheckPassword(EncodePassword, Session.Limits, _loc);
        if (passwordError is not null)
        {
            SetRaw(passwordError);
            return;
        }

        var messageError = LimitGuard.CheckMessage(EncodeMessage, Session.Limits, _loc);
        if (messageError is not null)
        {
            SetRaw(messageError);
            return;
        }

        if (BlockedForCredits())
        {
            return;
        }

        // Files with an unsupported format or over the size limit are refused locally,
        // without an upload.
        var eligible = new List<MediaFileItem>();

        foreach (var item in EncodeFiles)
        {
            // A previous run's error is cleared so that a language refresh does not re-describe a
            // stale failure.
            item.LastError = null;

            if (!LimitGuard.IsEncodeExtension(item.Path))
            {
                item.Phase = WorkPhase.Failed;
                item.Detail = _loc["ErrorInvalidImageFormat"];
                continue;
            }

            var sizeError = LimitGuard.CheckFileSize(item.SizeBytes, Session.Limits, _loc);
            if (sizeError is not null)
            {
                item.Phase = WorkPhase.Failed;
                item.Detail = sizeError;
                continue;
            }

            eligible.Add(item);
        }

        // When every row was refused, the first refusal's text is reused as the status. The
        // generic format error is the fallback if that text is blank.
        if (eligible.Count == 0)
        {
            var reason = EncodeFiles.FirstOrDefault(file => file.Phase == WorkPhase.Failed)?.Detail;
            if (string.IsNullOrWhiteSpace(reason))
            {
                SetStatus("ErrorInvalidImageFormat");
            }
            else
            {
                SetRaw(reason);
            }

            return;
        }

        // A null destination means the user cancelled a dialog or the picked folder was not
        // writable. Rows stay as marked above and no batch starts.
        var destination = await ResolveEncodeDestinationAsync();
        if (destination is null)
        {
            return;
        }

        var jobs = new List<FileJob>();

        if (destination.File is not null)
        {
            // The user chose the exact destination in the save dialog, so it is used verbatim.
            eligible[0].OutputPath = destination.File;
        }
        else
        {
            // Resolve every output name up front and keep the set, so two sources that share
            // a name cannot both be handed the same destination.
            var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in eligible)
            {
                // Folder is never null here: both non-file outcomes of
                // ResolveEncodeDestinationAsync carry a folder.
                item.OutputPath = OutputPaths.NextPngPath(item.Path, destination.Folder!, reserved);
            }
        }

        foreach (var item in eligible)
        {
            item.Phase = WorkPhase.Queued;
            item.Detail = _loc["PhaseQueued"];
            // The job carries the row's Id so that progress reports can find the row again.
            jobs.Add(new FileJob(item.Id, item.Path, item.OutputPath!));
        }

        // Setting busy before the await disables the encode command and enables cancel at once,
        // through the NotifyCanExecuteChangedFor attributes.
        IsEncodeBusy = true;
        EncodeProgress = 0;
        _encodeCts = new CancellationTokenSource();

        // Progress is created on the UI thread and posts its callbacks there. ApplyUpdate also
        // checks the thread itself. Each report updates one row, then recomputes the overall
        // percentage.
        var progress = new Progress<WorkUpdate>(update => ApplyUpdate(
            EncodeFiles, update, encode: true,
            () =>
            {
                EncodeProgress = Percent(EncodeFiles);
                OnPropertyChanged(nameof(EncodeIndeterminate));
            }));

        try
        {
            // The service reports whether credits ran out. FinishBatch also inspects the rows, so
            // a mid-batch credit failure is caught either way.
            var creditsExhausted = await _jobs.EncodeAsync(
                jobs, EncodeMessage, EncodePassword, progress, _encodeCts.Token);

            FinishBatch(EncodeFiles, _encodeCts, "StatusEncodeFinished", creditsExhausted);

            // Only offer the folder once something was actually written.
            if (!string.IsNullOrWhiteSpace(destination.Folder)
                && EncodeFiles.Any(file => file.Phase == WorkPhase.Done))
            {
                _dialogs.OpenFolder(destination.Folder);
            }
        }
        finally
        {
            // Runs however the await ends, so the busy flag, cancel source and spinner state are
            // always reset, even if the service throws.
            IsEncodeBusy = false;
            _encodeCts.Dispose();
            _encodeCts = null;
            OnPropertyChanged(nameof(EncodeIndeterminate));
        }
    }

    [RelayCommand(CanExecute = nameof(CanCancelEncode))]
    private void CancelEncode()
    {
        _encodeCts?.Cancel();
    }

    [RelayCommand(CanExecute = nameof(CanDecode))]
    private async Task DecodeAsync()
    {
        var passwordError = LimitGuard.CheckPassword(DecodePassword, Session.Limits, _loc);
        if (passwordError is not null)
        {
            SetRaw(passwordError);
            return;
        }

        if (BlockedForCredits())
        {
            return;
        }

        var jobs = new List<FileJob>();

        foreach (var item in DecodeFiles)
        {
            item.LastError = null;
            // A message decoded by an earlier run is cleared so that an old result cannot show
            // next to a new failure.
            item.Message = null;

            var sizeError = LimitGuard.CheckFileSize(item.SizeBytes, Session.Limits, _loc);
            if (sizeError is not null)
            {
                item.Phase = WorkPhase.Failed;
                item.Detail = sizeError;
                continue;
            }

            item.Phase = WorkPhase.Queued;
            item.Detail = _loc["PhaseQueued"];
            // Decoding writes no output file, so the source path is passed in both positions.
            // Unlike encoding, no extension check is made.
            jobs.Add(new FileJob(item.Id, item.Path, item.Path));
        }

        if (jobs.Count == 0)
        {
            var reason = DecodeFiles.FirstOrDefault(file => file.Phase == WorkPhase.Failed)?.Detail;
            if (string.IsNullOrWhiteSpace(reason))
            {
                // Reached only when the queue had rows but none passed the size check without
                // leaving a reason.
                SetStatus("ErrorInvalidInput", string.Empty);
            }
            else
            {
                SetRaw(reason);
            }

            return;
        }

        IsDecodeBusy = true;
        DecodeProgress = 0;
        _decodeCts = new CancellationTokenSource();

        var progress = new Progress<WorkUpdate>(update => ApplyUpdate(
            DecodeFiles, update, encode: false,
            () =>
            {
                DecodeProgress = Percent(DecodeFiles);
                OnPropertyChanged(nameof(DecodeIndeterminate));
            }));

        try
        {
            var creditsExhausted = await _jobs.DecodeAsync(
                jobs, DecodePassword, progress, _decodeCts.Token);

            FinishBatch(DecodeFiles, _decodeCts, "StatusDecodeFinished", creditsExhausted);
        }
        finally
        {
            IsDecodeBusy = false;
            _decodeCts.Dispose();
            _decodeCts = null;
            OnPropertyChanged(nameof(DecodeIndeterminate));
        }
    }

    [RelayCommand(CanExecute = nameof(CanCancelDecode))]
    private void CancelDecode()
    {
        _decodeCts?.Cancel();
    }

    [RelayCommand]
    private Task OpenSettingsAsync() => _dialogs.ShowSettingsAsync();

    [RelayCommand]
    private Task OpenAboutAsync() => _dialogs.ShowAboutAsync();

    [RelayCommand]
    private void OpenAes()
    {
        _dialogs.OpenUrl(AesVideoUrl);
    }

    [RelayCommand]
    private void OpenPbkdf()
    {
        _dialogs.OpenUrl(PbkdfArticleUrl);
    }

    [RelayCommand]
    private void OpenProductPage()
    {
        _dialogs.OpenUrl("https://www.beldato.com/products/steganography-online-codec");
    }

    [RelayCommand]
    private void OpenBuyCredits()
    {
        _dialogs.OpenUrl("https://www.beldato.com/products/steganography-online-codec/buy");
    }

    /// <summary>
    /// The message is required only for encoding. Both commands require at least one queued file
    /// and a non-empty password.
    /// </summary>
    private bool CanEncode() =>
        !IsEncodeBusy && EncodeFiles.Count > 0
                      && !string.IsNullOrEmpty(EncodePassword)
                      && !string.IsNullOrEmpty(EncodeMessage);

    private bool CanDecode() =>
        !IsDecodeBusy && DecodeFiles.Count > 0
                      && !string.IsNullOrEmpty(DecodePassword);

    private bool CanCancelEncode() => IsEncodeBusy;

    private bool CanCancelDecode() => IsDecodeBusy;

    /// <summary>
    /// Blank values are not persisted, so clearing the box keeps the last stored folder in the
    /// settings.
    /// </summary>
    partial void OnOutputFolderChanged(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        _settings.Current.OutputFolder = value;
        _settings.Save();
    }

    partial void OnUseOutputFolderChanged(bool value)
    {
        _settings.Current.UseOutputFolder = value;
        _settings.Save();
    }

    /// <summary>
    /// IsBusy and the spinner flag are computed from the busy flags, so they must be raised by
    /// hand.
    /// </summary>
    partial void OnIsEncodeBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(EncodeIndeterminate));
    }

    partial void OnIsDecodeBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(DecodeIndeterminate));
    }

    /// <summary>
    /// Resolves where an encode batch writes its results. A single source without the
    /// output folder option is saved where the user picks in a save dialog; otherwise
    /// the configured output folder is used when it is writable, or a folder is picked.
    /// </summary>
    private async Task<EncodeDestination?> ResolveEncodeDestinationAsync()
    {
        // Output is always PNG regardless of what the source was: the encoder hides the
        // message in the pixels of a lossless image.
        if (!UseOutputFolder && EncodeFiles.Count == 1)
        {
            var suggested = Path.GetFileNameWithoutExtension(EncodeFiles[0].Path) + "_encoded.png";
            var target = await _dialogs.SavePngFileAsync(suggested);
            if (string.IsNullOrWhiteSpace(target))
            {
                return null;
            }

            return new EncodeDestination(Path.GetDirectoryName(target), target);
        }

        // The configured folder is used without a dialog only when the option is on and a probe
        // write succeeds. Otherwise the user is asked for a folder.
        if (UseOutputFolder && CanWriteToFolder(OutputFolder))
        {
            return new EncodeDestination(OutputFolder, null);
        }

        var folder = await _dialogs.PickFolderAsync();
        if (string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }

        if (!CanWriteToFolder(folder))
        {
            SetRaw(_loc.Format("ErrorOutputFile", folder));
            return null;
        }

        // With the option on, the picked folder replaces the configured one, and
        // OnOutputFolderChanged persists it.
        if (UseOutputFolder)
        {
            OutputFolder = folder;
        }

        return new EncodeDestination(folder, null);
    }

    private static bool CanWriteToFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return false;
        }

        // A random name keeps the probe from colliding with existing files. CreateNew fails rather
        // than overwrite, and DeleteOnClose removes the file when the stream is disposed.
        var probe = Path.Combine(folder, ".stego-write-" + Guid.NewGuid().ToString("N"));

        try
        {
            using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 1, FileOptions.DeleteOnClose))
            {
                return true;
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void UpdateEncodeChecklist()
    {
        // The current password cap is passed along, and may be null before any login. The five
        // results drive the tick marks beside the encode password box.
        var checks = PasswordChecklist.Evaluate(EncodePassword, Session.Limits?.MaxPasswordLen);
        EncodeLengthOk = checks.Length;
        EncodeLowerOk = checks.Lower;
        EncodeUpperOk = checks.Upper;
        EncodeDigitOk = checks.Digit;
        EncodeSpecialOk = checks.Special;
        // The remaining-characters text depends on the same password, so it is raised together
        // with the checklist.
        OnPropertyChanged(nameof(EncodePasswordLimitText));
    }

    private void UpdateDecodeChecklist()
    {
        var checks = PasswordChecklist.Evaluate(DecodePassword, Session.Limits?.MaxPasswordLen);
        DecodeLengthOk = checks.Length;
        DecodeLowerOk = checks.Lower;
        DecodeUpperOk = checks.Upper;
        DecodeDigitOk = checks.Digit;
        DecodeSpecialOk = checks.Special;
        OnPropertyChanged(nameof(DecodePasswordLimitText));
    }

    private void ApplyUpdate(ObservableCollection<MediaFileItem> files, WorkUpdate update,
        bool encode, Action after)
    {
        // Re-posts itself to the UI thread when called from elsewhere, because it changes bound
        // rows and collections.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => ApplyUpdate(files, update, encode, after));
            return;
        }

        var item = files.FirstOrDefault(file => file.Id == update.Id);
        // Reports for rows that are no longer in the queue are dropped.
        if (item is null)
        {
            return;
        }

        item.Phase = update.Phase;

        // An empty output path in a report does not overwrite the path assigned before the batch.
        if (!string.IsNullOrEmpty(update.OutputPath))
        {
            item.OutputPath = update.OutputPath;
        }

        if (update.Message is not null)
        {
            item.Message = update.Message;
        }

        // Detail has three sources in priority order: an error, then the written output path of a
        // finished encode, then the phase label. RefreshFile uses the same order, so the two must
        // stay in step.
        if (update.Error is not null)
        {
            item.LastError = update.Error;
            var credits = IsCreditFailure(update.Error);
            item.Detail = ErrorText.Describe(update.Error, _loc, credits);
            // Each failing file also replaces the status line, so the last error reported is the
            // one shown.
            SetError(update.Error, credits);
        }
        else if (encode && update.Phase == WorkPhase.Done && item.OutputPath is not null)
        {
            item.Detail = item.OutputPath;
        }
        else
        {
            item.Detail = _loc[PhaseKey(update.Phase)];
        }

        if (update.License is not null || update.Limits is not null)
        {
            // Reports may carry updated license or limit data, which is pushed into the session so
            // that credits and caps stay current during the batch.
            Session.ApplyUsage(update.License, update.Limits);
            RefreshLimitText();
        }

        after();
    }

    /// <summary>
    /// Re-renders every translatable value after a language switch: row details, checklists, status
    /// and limit text.
    /// </summary>
    private void RefreshLocalized()
    {
        foreach (var item in EncodeFiles)
        {
            RefreshFile(item, encode: true);
        }

        foreach (var item in DecodeFiles)
        {
            RefreshFile(item, encode: false);
        }

        UpdateEncodeChecklist();
        UpdateDecodeChecklist();

        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(EncodeCounter));
        RefreshLimitText();
    }

    private void RefreshFile(MediaFileItem file, bool encode)
    {
        // Errors are stored as exceptions and described again here in the new language.
        if (file.LastError is not null)
        {
            file.Detail = ErrorText.Describe(file.LastError, _loc, IsCreditFailure(file.LastError));
            return;
        }

        if (encode && file.Phase == WorkPhase.Done && file.OutputPath is not null)
        {
            file.Detail = file.OutputPath;
            return;
        }

        file.Detail = _loc[PhaseKey(file.Phase)];
    }

    /// <summary>
    /// Raises every limit-dependent property, then clamps the text boxes and re-scores both
    /// passwords against the new caps.
    /// </summary>
    private void RefreshLimitText()
    {
        OnPropertyChanged(nameof(EncodePasswordLimitText));
        OnPropertyChanged(nameof(DecodePasswordLimitText));
        OnPropertyChanged(nameof(MessageLimitText));
        OnPropertyChanged(nameof(FileLimitText));
        OnPropertyChanged(nameof(LicenseTypeText));
        OnPropertyChanged(nameof(PurchasedCreditsText));
        OnPropertyChanged(nameof(EncodeCounter));
        // The truncation bounds may have changed, so notify them separately.
        OnPropertyChanged(nameof(PasswordMaxLength));
        OnPropertyChanged(nameof(MessageMaxLength));

        // Truncation is enforced in the setters when the text is typed. The limits can
        // change afterwards and lower the cap below text already in the box, so re-clamp here.
        ClampLimitedFields();

        UpdateEncodeChecklist();
        UpdateDecodeChecklist();
    }

    /// <summary>
    /// Applies the current caps to the text already in the boxes. A field that
    /// fits under the cap is left holding the same instance, so this is a no-op
    /// unless the cap shrank or the limits changed underneath already-typed text.
    /// </summary>
    private void ClampLimitedFields()
    {
        // Each self-assignment runs SetLimited. For example, if the password cap drops from 32 to
        // 16, a 20-character password is cut to its first 16 characters. Text that already fits
        // compares equal and raises nothing.
        EncodePassword = EncodePassword;
        DecodePassword = DecodePassword;
        EncodeMessage = EncodeMessage;
    }

    private void SetLimited(ref string field, string? value, int max,
        string propertyName, IRelayCommand command, Action afterChange)
    {
        // For example, with a max of 8, "abcdefghij" becomes "abcdefgh". A null value becomes
        // empty.
        value = ClampToLimit(value, max);

        // String equality compares contents, so re-assigning identical text neither raises
        // notifications nor re-runs the follow-up action.
        if (field == value)
        {
            return;
        }

        field = value;
        // Notification order: the property first, then the command's CanExecute, then the
        // field-specific follow-up.
        OnPropertyChanged(propertyName);
        command.NotifyCanExecuteChanged();
        afterChange();
    }

    /// <summary>
    /// Cuts <paramref name="value"/> down to <paramref name="max"/> characters.
    /// A <paramref name="max"/> of zero or less leaves the value whole.
    /// </summary>
    private static string ClampToLimit(string? value, int max)
    {
        value ??= string.Empty;
        return max > 0 && value.Length > max ? value[..max] : value;
    }

    private string FormatPasswordRemaining(string text)
    {
        if (Session.Limits is null)
        {
            return "—";
        }

        // A password cap of zero or below is shown as unlimited. Otherwise the characters left are
        // shown, never below zero.
        return Session.Limits.MaxPasswordLen <= 0
            ? _loc["Unlimited"]
            : Remaining(text, Session.Limits.MaxPasswordLen).ToString();
    }

    private string FormatCounter(string? text)
    {
        var length = text?.Length ?? 0;

        // Missing limits or a negative message cap give the plain length counter. Otherwise, for a
        // cap of 500 and 120 typed characters, the counter gets 380 and 500.
        return Session.Limits is null || Session.Limits.MaxMessageLen < 0
            ? _loc.Format("MessageCounterUnlimited", length)
            : _loc.Format("MessageCounter",
                Remaining(text, Session.Limits.MaxMessageLen), Session.Limits.MaxMessageLen);
    }

    private static int Remaining(string? text, int max)
    {
        // For example, a max of 10 with 12 characters gives -2, which is clamped to 0.
        var left = max - (text?.Length ?? 0);
        return left < 0 ? 0 : left;
    }

    /// <summary>
    /// Clears any error and raw text, so the keyed message becomes the visible one and is
    /// translated on later language switches.
    /// </summary>
    private void SetStatus(string key, params object[] args)
    {
        _statusError = null;
        _statusCreditsExhausted = false;
        _statusRaw = null;
        _statusKey = key;
        _statusArgs = args;
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>
    /// Clears only the error, leaving the stored key behind the raw text.
    /// </summary>
    private void SetRaw(string text)
    {
        _statusError = null;
        _statusRaw = text;
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>
    /// Stores the error rather than its rendered text, so switching the interface
    /// language re-describes it, together with whether it was a credits failure.
    /// </summary>
    private void SetError(SteganographyApiException exception, bool creditsExhausted = false)
    {
        _statusError = exception;
        _statusCreditsExhausted = creditsExhausted;
        _statusRaw = null;
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>
    /// Blocks an action up front once the account is registered and out of credits,
    /// instead of letting it attempt a batch that is certain to fail for every file.
    /// </summary>
    private bool BlockedForCredits()
    {
        // Only a registered account whose count is exactly zero is blocked. Any other count lets
        // the batch start.
        if (Session.IsRegistered && Session.UsagesCount == 0)
        {
            SetStatus("ErrorNoCredits");
            return true;
        }

        return false;
    }

    private void FinishBatch(IReadOnlyCollection<MediaFileItem> files, CancellationTokenSource cts,
        string successKey, bool creditsExhausted)
    {
        // The per-file outcomes are consulted too: a batch that runs out of credits part-way
        // through would otherwise be reported as finished.
        if (creditsExhausted || RanOutOfCredits(files))
        {
            SetStatus("ErrorNoCredits");
            return;
        }

        if (cts.IsCancellationRequested)
        {
            SetStatus("StatusCancelled");
            return;
        }

        // Counts cover every row in the queue, including rows refused locally before the batch.
        // For example, 3 done and 2 failed give the finish message with 3 and 2.
        SetStatus(successKey,
            files.Count(file => file.Phase == WorkPhase.Done),
            files.Count(file => file.Phase == WorkPhase.Failed));
    }

    /// <summary>
    /// Whether a batch stopped because there were no credits left to pay for the work:
    /// either a file failed with a credits error, or a registered account has no credits
    /// left and some file was not finished.
    /// </summary>
    private bool RanOutOfCredits(IEnumerable<MediaFileItem> files)
    {
        if (files.Any(file => file.LastError is not null && IsCreditFailure(file.LastError)))
        {
            return true;
        }

        // For a registered account with zero credits left, any unfinished row counts, including
        // one that failed for another reason.
        return Session.IsRegistered
               && Session.UsagesCount == 0
               && files.Any(file => file.Phase != WorkPhase.Done);
    }

    private bool IsCreditFailure(SteganographyApiException exception) =>
        exception.Error == 100
        && (Session.IsRegistered || Session.UsagesCount == 0);

    private static double Percent(IReadOnlyCollection<MediaFileItem> files)
    {
        if (files.Count == 0)
        {
            return 0;
        }

        // Done, failed and cancelled rows all count as complete, including rows refused locally.
        // For example, 1 done and 1 failed out of 4 gives 50.0.
        var completed = files.Count(file => file.Phase is WorkPhase.Done or WorkPhase.Failed or WorkPhase.Cancelled);
        return completed * 100.0 / files.Count;
    }

    /// <summary>
    /// Queued, and any phase not listed, falls back to the queued label.
    /// </summary>
    private static string PhaseKey(WorkPhase phase) => phase switch
    {
        WorkPhase.Reading => "PhaseReading",
        WorkPhase.Uploading => "PhaseUploading",
        WorkPhase.Saving => "PhaseSaving",
        WorkPhase.Done => "PhaseDone",
        WorkPhase.Failed => "PhaseFailed",
        WorkPhase.Cancelled => "PhaseCancelled",
        _ => "PhaseQueued"
    };

    private static string DefaultFolder()
    {
        // Used only when the settings hold no output folder: a subfolder of the user's Documents
        // folder.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Steganography Online Codec");
    }
}

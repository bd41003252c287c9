/*
 * The rules the jobs rest on, grouped by the class that holds them; each case takes its own branch.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using BeldaTo;
using SteganographyOnlineCodec.Client.Services;
using SteganographyOnlineCodec.Client.ViewModels;
using Xunit;

namespace SteganographyOnlineCodec.Client.Tests;

public class RuleTests
{
    /// <summary>
    /// Sets the language to "en" so the literal English messages in the assertions below match what
    /// the service returns.
    /// </summary>
    private static LocalizationService English()
    {
        var loc = new LocalizationService();
        loc.SetLanguage("en");
        return loc;
    }

    [Fact]
    public void OutputPaths_step_aside_from_the_source_and_from_names_already_handed_out()
    {
        using var box = new Sandbox();
        var folder = box.Dir("out");
        // The same case-insensitive set goes into every call below, so a name returned by an
        // earlier call counts as taken in later ones.
        var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // cat.png already sits in the output folder, so the plain name would point back at the
        // source; the expected name adds "-encoded".
        Assert.Equal(Path.Combine(folder, "cat-encoded.png"), OutputPaths.NextPngPath(Path.Combine(folder, "cat.png"), folder, reserved));
        // dog.jpg lies outside the output folder, so it keeps its stem and only the extension
        // turns into .png.
        Assert.Equal(Path.Combine(folder, "dog.png"), OutputPaths.NextPngPath(Path.Combine(box.Root, "dog.jpg"), folder, reserved));
        // Another "dog" from a different folder expects "dog (2).png", because the previous call
        // already handed out "dog.png".
        Assert.Equal(Path.Combine(folder, "dog (2).png"), OutputPaths.NextPngPath(Path.Combine(box.Root, "b", "dog.bmp"), folder, reserved));
    }

    [Fact]
    public void PasswordChecklist_length_bounds_follow_the_limit_and_classes_are_independent()
    {
        // With a limit of 8, exactly 8 characters meet the length rule and 9 do not.
        Assert.True(PasswordChecklist.Evaluate("12345678", 8).Length);
        Assert.False(PasswordChecklist.Evaluate("123456789", 8).Length);
        // A null limit and a limit of 0 behave differently: 11 characters fail with null, while 40
        // pass with 0.
        Assert.False(PasswordChecklist.Evaluate(new string('a', 11), null).Length);
        Assert.True(PasswordChecklist.Evaluate(new string('a', 40), 0).Length);
        // "aZ5 " is 4 characters, so Length is false, while each of the other four flags is set by
        // a single character of its own.
        Assert.Equal(new PasswordChecklist(false, true, true, true, true), PasswordChecklist.Evaluate("aZ5 ", null));
        // A null password yields the default value, with every flag false.
        Assert.Equal(default, PasswordChecklist.Evaluate(null, 16));
    }

    [Fact]
    public void LimitGuard_applies_each_limit_only_when_it_is_set()
    {
        var loc = English();
        // In this set a message limit of 0 is enforced (see the message check below), while the
        // password and file limits are real bounds.
        var limits = new LimitsInfo { MaxPasswordLen = 16, MaxMessageLen = 0, MaxFileSize = 2 * 1024 * 1024 };
        // A password limit of 0, a message limit of -1 and a file limit of 0 each switch their
        // check off, as the Null assertions below show.
        var none = new LimitsInfo { MaxPasswordLen = 0, MaxMessageLen = -1, MaxFileSize = 0 };

        Assert.Equal("Enter a password.", LimitGuard.CheckPassword("", limits, loc));
        Assert.Equal("The password is too long. The limit is 16 characters.", LimitGuard.CheckPassword(new string('p', 17), limits, loc));
        Assert.Null(LimitGuard.CheckPassword(new string('p', 17), none, loc));
        Assert.Equal("The message is too long. The limit is 0 characters.", LimitGuard.CheckMessage("x", limits, loc));
        Assert.Null(LimitGuard.CheckMessage("x", none, loc));
        // With no limits object at all, the message check passes.
        Assert.Null(LimitGuard.CheckMessage("x", null, loc));
        // One byte over 2097152 fails, and the limit is reported as "2 MB".
        Assert.Equal("The file is too big. The limit is 2 MB.", LimitGuard.CheckFileSize(limits.MaxFileSize + 1, limits, loc));
        Assert.Null(LimitGuard.CheckFileSize(long.MaxValue, none, loc));
        // The extension check ignores case, and .tiff is not an accepted input.
        Assert.True(LimitGuard.IsEncodeExtension("A.PNG"));
        Assert.False(LimitGuard.IsEncodeExtension("a.tiff"));
    }

    [Fact]
    public void ErrorText_picks_the_text_by_code_and_reads_limits_from_the_error_body()
    {
        var loc = English();
        // Builds an exception with the given code; when a body is passed, its parsed JSON root
        // becomes Raw, which Describe reads limits from.
        SteganographyApiException Error(int code, string? body = null, string message = "") =>
            new(code, message) { Raw = body is null ? null : JsonDocument.Parse(body).RootElement };

        Assert.Equal("The image is too big. The limit is 2 MB.", ErrorText.Describe(Error(3, """{"limits":{"maxFileSize":2097152}}"""), loc));
        // A limit of -1 in the body is shown as "Unlimited".
        Assert.Equal("The message is over the limit of Unlimited characters.", ErrorText.Describe(Error(9, """{"limits":{"maxMessageLen":-1}}"""), loc));
        // A fractional limit of 2.5 is shown as 3.
        Assert.Equal("The password is over the limit of 3 characters.", ErrorText.Describe(Error(10, """{"limits":{"maxPasswordLen":2.5}}"""), loc));
        // A body without a limits object produces "unknown".
        Assert.Equal("The password is over the limit of unknown characters.", ErrorText.Describe(Error(10, """{"error":10}"""), loc));
        // Code 100 gives two different texts, depending on the creditsExhausted flag.
        Assert.Equal("No credits left.", ErrorText.Describe(Error(100), loc, creditsExhausted: true));
        Assert.Equal("The activation key is invalid or expired.", ErrorText.Describe(Error(100), loc));
        Assert.Equal("Unknown error: 42", ErrorText.Describe(Error(42), loc));
        // For code -1 the exception's own message is appended to the text.
        Assert.Equal("Connection error: offline", ErrorText.Describe(Error(-1, message: "offline"), loc));
    }

    [Fact]
    public void LocalizationService_resolves_the_culture_and_falls_back_to_english_then_the_key()
    {
        // An explicit supported code wins over the culture.
        Assert.Equal("de", LocalizationService.ResolveEffective("de", new CultureInfo("fr-FR")));
        // An explicit "zh-TW" is not used as is; the result comes from the ja-JP culture instead.
        Assert.Equal("ja", LocalizationService.ResolveEffective("zh-TW", new CultureInfo("ja-JP")));
        // Under "auto", zh-TW maps to "en" while zh-CN maps to "zh-Hans"; pt-PT maps to "pt-BR",
        // fr-CA to "fr", and sv-SE to "en".
        Assert.Equal("en", LocalizationService.ResolveEffective("auto", new CultureInfo("zh-TW")));
        Assert.Equal("zh-Hans", LocalizationService.ResolveEffective("auto", new CultureInfo("zh-CN")));
        Assert.Equal("pt-BR", LocalizationService.ResolveEffective("auto", new CultureInfo("pt-PT")));
        Assert.Equal("fr", LocalizationService.ResolveEffective("auto", new CultureInfo("fr-CA")));
        Assert.Equal("en", LocalizationService.ResolveEffective("auto", new CultureInfo("sv-SE")));

        using var box = new Sandbox();
        File.WriteAllText(Path.Combine(box.Root, "en.json"), """{"A":"a-en","B":"b-en"}""");
        File.WriteAllText(Path.Combine(box.Root, "pl.json"), """{"A":"a-pl"}""");
        var loc = new LocalizationService(box.Root);
        loc.SetLanguage("pl");
        // "A" comes from pl.json, "B" falls back to en.json, and "C", absent from both files,
        // comes back as the key itself.
        Assert.Equal(["a-pl", "b-en", "C"], new[] { loc["A"], loc["B"], loc["C"] });
    }

    [Fact]
    public void Every_catalogue_holds_every_english_key_with_the_same_placeholders()
    {
        // Catalogues are read from the build output, so they must be copied there with the tests.
        var folder = Path.Combine(AppContext.BaseDirectory, "Assets", "i18n");
        Dictionary<string, string> Read(string code) =>
            JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(folder, code + ".json")))!;
        // Collects the single-digit {n} placeholders, sorted and joined, so two texts match when
        // they hold the same placeholders in any order.
        string Marks(string text) => string.Concat(Regex.Matches(text, @"\{\d\}").Select(match => match.Value).Order());
        var english = Read("en");

        foreach (var code in LocalizationService.Languages)
        {
            var catalogue = Read(code);
            // Comparing the sorted key lists catches keys that are missing as well as keys that
            // are extra.
            Assert.Equal(english.Keys.Order(), catalogue.Keys.Order());
            Assert.All(english, pair => Assert.Equal(Marks(pair.Value), Marks(catalogue[pair.Key])));
        }
    }

    [Fact]
    public void SettingsStore_survives_a_corrupt_file_and_keeps_the_key_trimmed_owner_only_or_deleted()
    {
        using var box = new Sandbox();
        // The unreadable JSON must not stop construction; the language then falls back to "auto".
        File.WriteAllText(Path.Combine(box.Root, "settings.json"), "{ not json");
        var store = new SettingsStore(box.Root);
        Assert.Equal("auto", store.Current.Language);

        // Surrounding spaces are stripped before the key is stored.
        store.SaveKey("  KEY-1  ");
        var keyFile = Path.Combine(box.Root, "activation.key");
        Assert.Equal("KEY-1", store.LoadKey());
        // Expects mode 0600. File.GetUnixFileMode is not supported on Windows, so this line needs
        // a Unix-like system.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(keyFile));
        // A whitespace-only key deletes the key file instead of saving an empty one.
        store.SaveKey("   ");
        Assert.False(File.Exists(keyFile));
        Assert.Null(store.LoadKey());
    }

    [Fact]
    public void SessionState_keeps_what_a_partial_reply_leaves_out_and_the_smaller_count_after_usage()
    {
        var session = new SessionState();
        var limits = new LimitsInfo { MaxPasswordLen = 64 };
        session.ApplyLogin(new LicenseInfo { ActivationStatus = true, UserName = "Ann", Type = 1, UsagesTotal = 100, UsagesCount = 50 }, limits);

        // This reply has no user name and no limits, and its count of 55 is above 50, so the
        // stored name, limits and count are all kept.
        session.ApplyUsage(new LicenseInfo { ActivationStatus = true, UsagesCount = 55 }, null);
        Assert.Equal(("Ann", 50, limits), (session.UserName, session.UsagesCount, session.Limits));
        // A total of 100 shows the bar, and 50 left is not low.
        Assert.True(session.ShowCreditBar);
        Assert.False(session.CreditsLow);

        // 9 is below 50, so it replaces the count and marks credits as low.
        session.ApplyUsage(new LicenseInfo { ActivationStatus = true, UsagesCount = 9 }, null);
        Assert.True(session.CreditsLow);
        Assert.Equal("9 / 100", session.CreditsCaption);

        // Unlike ApplyUsage, a login takes a larger count as it comes: 60 replaces 9.
        session.ApplyLogin(new LicenseInfo { ActivationStatus = true, UsagesCount = 60 }, null);
        Assert.Equal(60, session.UsagesCount);

        // With no total, the bar is hidden and the caption shows just the count.
        session.UsagesTotal = 0;
        Assert.False(session.ShowCreditBar);
        Assert.Equal("60", session.CreditsCaption);

        // An inactive licence clears the low flag and empties the caption.
        session.ApplyLogin(new LicenseInfo { ActivationStatus = false }, null);
        Assert.False(session.CreditsLow);
        Assert.Equal(string.Empty, session.CreditsCaption);
    }

    /// <summary>
    /// Keeps only the latest phase for each job id; the concurrent dictionary lets Report be called
    /// from several threads without locking.
    /// </summary>
    private sealed class Recorder : IProgress<WorkUpdate>
    {
        public ConcurrentDictionary<Guid, WorkPhase> Last { get; } = new();
        public void Report(WorkUpdate value) => Last[value.Id] = value.Phase;
    }

    private static (List<FileJob> Jobs, Recorder Progress) Batch(int count)
    {
        // Every job gets a fresh Guid, which is the key the recorder stores phases under.
        var jobs = Enumerable.Range(0, count).Select(i => new FileJob(Guid.NewGuid(), $"in{i}.png", $"in{i}.png")).ToList();
        return (jobs, new Recorder());
    }

    [Fact]
    public async Task BatchJobService_stops_at_the_last_credit_and_cancels_the_jobs_that_did_not_start()
    {
        var (jobs, progress) = Batch(4);
        // One credit: the first request succeeds and the next one throws code 100.
        var stopped = await new BatchJobService(new CreditCodec(1)).DecodeAsync(jobs, "p", progress, CancellationToken.None);

        Assert.True(stopped);
        // Exactly one job ends as Done.
        Assert.Single(progress.Last.Values, phase => phase == WorkPhase.Done);
        // The third and fourth jobs never ran, so their last reported phase is Cancelled.
        Assert.Equal([WorkPhase.Cancelled, WorkPhase.Cancelled], jobs.Skip(2).Select(job => progress.Last[job.Id]));
    }

    [Fact]
    public async Task BatchJobService_stops_on_error_100_and_reports_that_file_failed()
    {
        var (jobs, progress) = Batch(3);
        // With no credits, the first request fails with 100; that job ends as Failed and the rest
        // as Cancelled.
        var stopped = await new BatchJobService(new CreditCodec(0)).DecodeAsync(jobs, "p", progress, CancellationToken.None);

        Assert.True(stopped);
        Assert.Equal(WorkPhase.Failed, progress.Last[jobs[0].Id]);
        Assert.Equal(WorkPhase.Cancelled, progress.Last[jobs[2].Id]);
    }

    [Fact]
    public async Task BatchJobService_is_not_stopped_when_the_last_job_takes_the_last_credit_or_the_list_is_empty()
    {
        var (jobs, progress) = Batch(1);
        var service = new BatchJobService(new CreditCodec(1));

        // The single job spends the last credit without being refused, so the batch reports that
        // it was not stopped.
        Assert.False(await service.DecodeAsync(jobs, "p", progress, CancellationToken.None));
        Assert.Equal(WorkPhase.Done, progress.Last[jobs[0].Id]);
        // An empty list is also reported as not stopped.
        Assert.False(await service.DecodeAsync([], "p", progress, CancellationToken.None));
    }
}

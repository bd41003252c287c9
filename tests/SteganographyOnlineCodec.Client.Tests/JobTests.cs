/*
 * One test a job, through the client's own classes joined as the program joins them; the views run
 * under Avalonia.Headless.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Avalonia.Threading;
using SteganographyOnlineCodec.Client.Services;
using SteganographyOnlineCodec.Client.ViewModels;
using SteganographyOnlineCodec.Client.Views;
using Xunit;

namespace SteganographyOnlineCodec.Client.Tests;

public class JobTests
{
    [AvaloniaFact]
    public async Task Start_shows_the_main_window_and_the_guest_login_fills_limits_counters_and_pill()
    {
        using var box = new Sandbox();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", box.Dir("config"));
        var services = AppServices.CreateDefault();
        services.Loc.SetLanguage("en");
        var window = new MainWindow { DataContext = services.Main };
        window.Show();

        await services.Main.RefreshLicenseAsync();
        Dispatcher.UIThread.RunJobs();

        Assert.True(File.Exists(Path.Combine(box.Root, "config", "BeldaTo", "Steganography Online Codec", "settings.json")));
        Assert.True(window.FindControl<Button>("DemoPill")!.IsVisible);
        Assert.False(window.FindControl<Button>("FullPill")!.IsVisible);
        Assert.Equal("Ready.", window.FindControl<TextBlock>("StatusLine")!.Text);
        Assert.Equal("256 of 256 characters left", services.Main.EncodeCounter);
        Assert.Equal("16", services.Main.EncodePasswordLimitText);
        Assert.Equal(256, window.FindControl<TextBox>("EncodeMessageBox")!.MaxLength);
        window.Close();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
    }

    [AvaloniaFact]
    public async Task Encode_queue_takes_browsed_and_dropped_images_and_skips_the_rest()
    {
        using var h = new Harness();
        var png = h.Box.Image("a.png");
        var text = Path.Combine(h.Box.Root, "notes.txt");
        File.WriteAllText(text, "not an image");
        h.Dialogs.Files.AddRange([png, text, Path.Combine(h.Box.Root, "missing.png")]);

        await h.Main.PickEncodeFilesCommand.ExecuteAsync(null);
        new MainWindow { DataContext = h.Main }.AcceptEncodeDrop([png.ToUpperInvariant(), h.Box.Image("b.jpg")]);

        Assert.Equal(["a.png", "b.jpg"], h.Main.EncodeFiles.Select(file => file.Name));
        Assert.Equal("Unsupported image format.", h.Main.StatusText);
        h.Main.RemoveEncodeFileCommand.Execute(h.Main.EncodeFiles[0]);
        Assert.Equal(["b.jpg"], h.Main.EncodeFiles.Select(file => file.Name));
    }

    [AvaloniaFact]
    public async Task Encode_into_the_output_folder_writes_pngs_under_free_names_that_decode_back()
    {
        using var h = new Harness();
        await h.Main.RefreshLicenseAsync();
        var output = h.Box.Dir("out");
        File.WriteAllText(Path.Combine(output, "a.png"), "taken");
        h.Main.AddEncodeFiles([h.Box.Image("one/a.png"), h.Box.Image("two/a.jpg")]);
        h.Main.UseOutputFolder = true;
        h.Main.OutputFolder = output;
        h.Main.EncodePassword = "Secret-123";
        h.Main.EncodeMessage = "Meet at noon";

        await h.Main.EncodeCommand.ExecuteAsync(null);

        Assert.Equal([Path.Combine(output, "a (2).png"), Path.Combine(output, "a (3).png")], h.Main.EncodeFiles.Select(file => file.OutputPath));
        Assert.All(h.Main.EncodeFiles, file => Assert.Equal(WorkPhase.Done, file.Phase));
        Assert.Equal("Encoding finished: 2 done, 0 failed.", h.Main.StatusText);
        Assert.Contains("folder " + output, h.Dialogs.Calls);
        var decoded = await h.Codec.DecodeAsync(Path.Combine(output, "a (3).png"), "Secret-123");
        Assert.Equal("Meet at noon", decoded.Message);
    }

    [Fact]
    public async Task Encode_output_folder_with_spaces_reaches_the_opener_as_one_argument()
    {
        if (!OperatingSystem.IsLinux()) return;
        using var box = new Sandbox();
        var bin = box.Dir("bin");
        var record = Path.Combine(box.Root, "args");
        var opener = Path.Combine(bin, "xdg-open");
        File.WriteAllText(opener, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{record}.tmp' && mv '{record}.tmp' '{record}'\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var folder = box.Dir("my output folder");
            new DesktopDialogs(() => null!).OpenFolder(folder);
            for (var i = 0; i < 100 && !File.Exists(record); i++) await Task.Delay(50);
            Assert.Equal(folder + "\n", File.ReadAllText(record));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [AvaloniaFact]
    public async Task Encode_of_one_image_without_the_folder_option_saves_where_the_user_picks()
    {
        using var h = new Harness();
        await h.Main.RefreshLicenseAsync();
        h.Main.AddEncodeFiles([h.Box.Image("photo.png")]);
        var target = Path.Combine(h.Box.Dir("picked"), "chosen.png");
        h.Dialogs.PngTarget = target;
        h.Main.EncodePassword = "Secret-123";
        h.Main.EncodeMessage = "hello";

        await h.Main.EncodeCommand.ExecuteAsync(null);

        Assert.Contains("png photo_encoded.png", h.Dialogs.Calls);
        Assert.Equal(WorkPhase.Done, h.Main.EncodeFiles[0].Phase);
        Assert.Equal(target, h.Main.EncodeFiles[0].Detail);
        Assert.Equal("hello", (await h.Codec.DecodeAsync(target, "Secret-123")).Message);
    }

    [AvaloniaFact]
    public async Task Local_checks_refuse_before_any_request_and_cut_the_text_boxes_to_the_limits()
    {
        using var h = new Harness();
        await h.Main.RefreshLicenseAsync();
        var big = Path.Combine(h.Box.Root, "big.png");
        File.WriteAllBytes(big, new byte[3 * 1024 * 1024]);
        h.Main.AddEncodeFiles([big]);

        await h.Main.EncodeCommand.ExecuteAsync(null);
        Assert.Equal("Enter a password.", h.Main.StatusText);
        h.Main.EncodePassword = new string('p', 20);
        await h.Main.EncodeCommand.ExecuteAsync(null);
        Assert.Equal("Enter a message.", h.Main.StatusText);
        h.Main.EncodeMessage = new string('m', 300);
        await h.Main.EncodeCommand.ExecuteAsync(null);

        Assert.Equal(16, h.Main.EncodePassword.Length);
        Assert.Equal(256, h.Main.EncodeMessage.Length);
        Assert.Equal(WorkPhase.Failed, h.Main.EncodeFiles[0].Phase);
        Assert.Equal("The file is too big. The limit is 2 MB.", h.Main.StatusText);
        Assert.Empty(h.Dialogs.Calls);

        h.Session.ApplyLogin(null, new BeldaTo.LimitsInfo { MaxPasswordLen = 8, MaxMessageLen = 10, MaxFileSize = 1 });
        Assert.Equal(8, h.Main.EncodePassword.Length);
        Assert.Equal(10, h.Main.EncodeMessage.Length);
    }

    [AvaloniaFact]
    public async Task Cancel_ends_running_and_waiting_rows_cancelled()
    {
        var codec = new CreditCodec(10, token => Task.Delay(Timeout.Infinite, token));
        using var h = new Harness(codec);
        await h.Main.RefreshLicenseAsync();
        h.Main.AddEncodeFiles([h.Box.Image("a.png"), h.Box.Image("b.png"), h.Box.Image("c.png")]);
        h.Main.UseOutputFolder = true;
        h.Main.OutputFolder = h.Box.Dir("out");
        h.Main.EncodePassword = "Secret-123";
        h.Main.EncodeMessage = "hello";

        var run = h.Main.EncodeCommand.ExecuteAsync(null);
        while (h.Main.EncodeFiles.Count(file => file.Phase == WorkPhase.Uploading) < 2)
            await Task.Delay(10);
        h.Main.CancelEncodeCommand.Execute(null);
        await run;

        Assert.All(h.Main.EncodeFiles, file => Assert.Equal(WorkPhase.Cancelled, file.Phase));
        Assert.Equal("Cancelled.", h.Main.StatusText);
        Assert.Equal(0, codec.Requests);
    }

    [AvaloniaFact]
    public async Task Message_and_password_tools_go_through_files_and_the_clipboard()
    {
        using var h = new Harness();
        h.Dialogs.TextFile = Path.Combine(h.Box.Root, "note.txt");
        File.WriteAllText(h.Dialogs.TextFile, "from a file");

        await h.Main.OpenEncodeMessageCommand.ExecuteAsync(null);
        await h.Main.CopyEncodeMessageCommand.ExecuteAsync(null);
        h.Main.ClearEncodeMessageCommand.Execute(null);
        Assert.Equal(string.Empty, h.Main.EncodeMessage);
        await h.Main.PasteEncodeMessageCommand.ExecuteAsync(null);
        Assert.Equal("from a file", h.Main.EncodeMessage);

        h.Main.EncodePassword = "Enc-1";
        await h.Main.CopyEncodePasswordCommand.ExecuteAsync(null);
        await h.Main.PasteDecodePasswordCommand.ExecuteAsync(null);
        Assert.Equal("Enc-1", h.Main.DecodePassword);
        h.Dialogs.Clipboard = "Other-2";
        await h.Main.PasteEncodePasswordCommand.ExecuteAsync(null);
        Assert.Equal("Other-2", h.Main.EncodePassword);
        await h.Main.CopyDecodePasswordCommand.ExecuteAsync(null);
        Assert.Equal("Enc-1", h.Dialogs.Clipboard);
        h.Dialogs.Clipboard = string.Empty;
        await h.Main.PasteEncodeMessageCommand.ExecuteAsync(null);
        Assert.Equal("from a file", h.Main.EncodeMessage);
    }

    [AvaloniaFact]
    public async Task Decode_gives_each_row_its_message_or_error_and_the_message_can_be_copied_and_saved()
    {
        using var h = new Harness();
        await h.Main.RefreshLicenseAsync();
        var good = Path.Combine(h.Box.Root, "good.png");
        var other = Path.Combine(h.Box.Root, "other.png");
        await h.Codec.EncodeAsync(h.Box.Image("src/a.png"), "hidden text", "Right-1", good);
        await h.Codec.EncodeAsync(h.Box.Image("src/b.jpg"), "not yours", "Other-2", other);
        h.Dialogs.Files.AddRange([good, other, h.Box.Image("plain.png")]);
        await h.Main.PickDecodeFilesCommand.ExecuteAsync(null);
        h.Main.DecodePassword = "Right-1";

        await h.Main.DecodeCommand.ExecuteAsync(null);

        var rows = h.Main.DecodeFiles;
        Assert.Equal("hidden text", rows[0].Message);
        Assert.Equal(["Done", "Wrong password.", "The image holds no hidden message."], rows.Select(row => row.Detail));
        Assert.Equal("Decoding finished: 1 done, 2 failed.", h.Main.StatusText);
        await h.Main.CopyDecodeMessageCommand.ExecuteAsync(rows[0]);
        Assert.Equal("hidden text", h.Dialogs.Clipboard);
        h.Dialogs.TextTarget = Path.Combine(h.Box.Root, "saved.txt");
        await h.Main.SaveDecodeMessageCommand.ExecuteAsync(rows[0]);
        Assert.Contains("txt good.txt", h.Dialogs.Calls);
        Assert.Equal("hidden text", File.ReadAllText(h.Dialogs.TextTarget));
        h.Main.RemoveDecodeFileCommand.Execute(rows[2]);
        Assert.Equal(2, rows.Count);
    }

    [AvaloniaFact]
    public async Task Password_checklist_and_remaining_characters_follow_each_password()
    {
        using var h = new Harness();
        await h.Main.RefreshLicenseAsync();

        h.Main.EncodePassword = "abcdefghijk1";
        h.Main.DecodePassword = "AB!";

        Assert.Equal([true, true, false, true, false],
            new[] { h.Main.EncodeLengthOk, h.Main.EncodeLowerOk, h.Main.EncodeUpperOk, h.Main.EncodeDigitOk, h.Main.EncodeSpecialOk });
        Assert.Equal([false, false, true, false, true],
            new[] { h.Main.DecodeLengthOk, h.Main.DecodeLowerOk, h.Main.DecodeUpperOk, h.Main.DecodeDigitOk, h.Main.DecodeSpecialOk });
        Assert.Equal("4", h.Main.EncodePasswordLimitText);
        Assert.Equal("13", h.Main.DecodePasswordLimitText);
    }

    [AvaloniaFact]
    public async Task Output_folder_option_and_picked_folder_are_kept_in_settings()
    {
        using var h = new Harness();
        var chosen = h.Box.Dir("chosen");
        h.Main.UseOutputFolder = true;
        h.Dialogs.Folder = chosen;
        await h.Main.PickOutputFolderCommand.ExecuteAsync(null);
        h.Dialogs.Folder = null;
        await h.Main.PickOutputFolderCommand.ExecuteAsync(null);

        var stored = new SettingsStore(h.Settings.DirectoryPath).Current;
        Assert.True(stored.UseOutputFolder);
        Assert.Equal(chosen, stored.OutputFolder);
        Assert.Equal(chosen, h.Main.OutputFolder);
    }

    [AvaloniaFact]
    public async Task Header_links_and_buttons_reach_the_dialogs_and_a_narrow_window_has_one_column()
    {
        using var h = new Harness();
        var window = new MainWindow { DataContext = h.Main };
        window.Show();

        foreach (var pill in new[] { "AesPill", "PbkdfPill", "FullPill", "DemoPill" })
            window.FindControl<Button>(pill)!.Command!.Execute(null);
        await h.Main.OpenSettingsCommand.ExecuteAsync(null);
        await h.Main.OpenAboutCommand.ExecuteAsync(null);
        window.Width = 900;
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(MainViewModel.AesVideoUrl, h.Dialogs.Calls[0]);
        Assert.Equal(MainViewModel.PbkdfArticleUrl, h.Dialogs.Calls[1]);
        Assert.EndsWith("/products/steganography-online-codec", h.Dialogs.Calls[2]);
        Assert.EndsWith("/products/steganography-online-codec/buy", h.Dialogs.Calls[3]);
        Assert.Equal(["settings", "about"], h.Dialogs.Calls.Skip(4));
        Assert.Equal(1, h.Main.ColumnCount);
        window.Close();
    }

    [AvaloniaFact]
    public void Language_choice_rerenders_the_status_line_rows_and_windows_at_once_and_is_kept()
    {
        using var h = new Harness();
        var window = new MainWindow { DataContext = h.Main };
        window.Show();
        File.WriteAllText(Path.Combine(h.Box.Root, "y.txt"), "");
        h.Main.AddEncodeFiles([h.Box.Image("a.png"), Path.Combine(h.Box.Root, "y.txt")]);
        var settingsVm = h.NewSettings();
        var settingsWindow = new SettingsWindow { DataContext = settingsVm };
        settingsWindow.Show();

        settingsVm.LanguageChoices.Single(choice => choice.Code == "pl").IsSelected = true;

        Assert.Equal("Nieobsługiwany format obrazu.", h.Main.StatusText);
        Assert.Equal("W kolejce", h.Main.EncodeFiles[0].Detail);
        Assert.Equal("Ukryj wiadomość", window.FindControl<TextBlock>("EncodeHeading")!.Text);
        Assert.Equal("Ustawienia", settingsWindow.Title);
        Assert.Equal("pl", new SettingsStore(h.Settings.DirectoryPath).Current.Language);

        settingsVm.LanguageChoices.Single(choice => choice.Code == "en").IsSelected = true;
        Assert.Equal("Unsupported image format.", h.Main.StatusText);
        Assert.Equal("Settings", settingsWindow.Title);
        settingsWindow.Close();
        window.Close();
    }

    [AvaloniaFact]
    public void Theme_choice_applies_at_once_and_is_kept_for_the_next_start()
    {
        using var h = new Harness();
        var settingsVm = h.NewSettings();
        var app = Application.Current!;

        settingsVm.IsDim = true;

        Assert.Equal(AppThemes.Dim, app.RequestedThemeVariant);
        Assert.Equal(AppThemes.Dim, AppThemes.For(new SettingsStore(h.Settings.DirectoryPath).Current.Theme));
        Assert.True(app.TryGetResource("CardBrush", AppThemes.Dim, out var dimCard));
        Assert.True(app.TryGetResource("CardBrush", ThemeVariant.Dark, out var darkCard));
        Assert.True(app.TryGetResource("CardBrush", ThemeVariant.Light, out var lightCard));
        Assert.Equal(3, new[] { dimCard, darkCard, lightCard }.Distinct().Count());
        settingsVm.IsLight = true;
        Assert.Equal(ThemeVariant.Light, app.RequestedThemeVariant);
    }

    [AvaloniaFact]
    public async Task Activation_key_is_saved_refused_cleared_and_kept_while_a_batch_runs()
    {
        using var h = new Harness();
        var settingsVm = h.NewSettings();
        var keyFile = Path.Combine(h.Settings.DirectoryPath, "activation.key");

        settingsVm.ActivationKey = "KEY-0001";
        await settingsVm.SaveKeyCommand.ExecuteAsync(null);
        Assert.Equal("KEY-0001", h.Settings.LoadKey());
        Assert.Equal("The activation key is invalid or expired.", settingsVm.ActivationError);
        Assert.False(h.Session.IsRegistered);

        await settingsVm.ClearKeyCommand.ExecuteAsync(null);
        Assert.False(File.Exists(keyFile));
        Assert.Null(settingsVm.ActivationError);
        Assert.Equal("16", settingsVm.PasswordLimitText);

        var busy = h.NewSettings(busy: true);
        busy.ActivationKey = "KEY-0002";
        await busy.SaveKeyCommand.ExecuteAsync(null);
        Assert.Equal("Wait until the running batch finishes.", busy.ActivationError);
        Assert.False(File.Exists(keyFile));
    }

    [AvaloniaFact]
    public async Task Running_out_of_credits_stops_the_batch_and_zero_credits_refuse_the_next_one()
    {
        var codec = new CreditCodec(1);
        using var h = new Harness(codec);
        var window = new MainWindow { DataContext = h.Main };
        window.Show();
        await h.Main.RefreshLicenseAsync();
        var meter = window.FindControl<CreditsMeter>("StatusCredits")!;
        Assert.Equal("1 / 10", ((StackPanel)meter.Content!).Children.OfType<TextBlock>().Single().Text);
        h.Main.AddEncodeFiles(Enumerable.Range(0, 4).Select(i => h.Box.Image($"{i}.png")));
        h.Main.UseOutputFolder = true;
        h.Main.OutputFolder = h.Box.Dir("out");
        h.Main.EncodePassword = "Secret-123";
        h.Main.EncodeMessage = "hello";

        await h.Main.EncodeCommand.ExecuteAsync(null);

        Assert.Single(h.Main.EncodeFiles, file => file.Phase == WorkPhase.Done);
        Assert.Equal([WorkPhase.Cancelled, WorkPhase.Cancelled], h.Main.EncodeFiles.Skip(2).Select(file => file.Phase));
        Assert.Equal("No credits left.", h.Main.StatusText);
        Assert.Equal(0, h.Session.UsagesCount);

        var requests = codec.Requests;
        h.Main.ClearEncodeFilesCommand.Execute(null);
        h.Main.AddEncodeFiles([h.Box.Image("next.png")]);
        await h.Main.EncodeCommand.ExecuteAsync(null);
        Assert.Equal(requests, codec.Requests);
        Assert.Equal(WorkPhase.Queued, h.Main.EncodeFiles[0].Phase);
        window.Close();
    }

    [AvaloniaFact]
    public void About_window_shows_the_version_and_the_product_link()
    {
        using var h = new Harness();
        var about = new AboutWindow();
        about.Show();

        Assert.Equal("About", about.Title);
        Assert.Equal(typeof(AboutWindow).Assembly.GetName().Version!.ToString(3), about.FindControl<TextBlock>("VersionText")!.Text);
        Assert.Equal(AboutWindow.ProductUrl, ((TextBlock)about.FindControl<Button>("AboutProductLink")!.Content!).Text);
        about.Close();
    }
}

/*
 * Builds the main window's whole visual tree in code: a header, a scrolling area holding an encode
 * card and a decode card, and a status bar. Every control is tied to the data context by property
 * and command path names. BuildLayout creates one NameScope and threads it through each builder so
 * that named controls are registered as they are made; it attaches and completes the scope only at
 * the end. Every visible string passes through Localize. The window's own drag-over, drag-leave
 * and drop handlers are handed to the drop zones as delegates.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using IconPacks.Avalonia.Lucide;
using SteganographyOnlineCodec.Client.Markup;

namespace SteganographyOnlineCodec.Client.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Resource URI used twice, for the window icon and for the header image; each use opens its
    /// own stream from the asset loader.
    /// </summary>
    private const string AppIconUri = "avares://SteganographyOnlineCodec.Client/Assets/app-icon.png";

    /// <summary>
    /// Entry point for the layout; it receives the window instance because the drop zones need that
    /// window's drag handlers and the window must receive the content and the name scope.
    /// </summary>
    private static void BuildLayout(IServiceProvider services, MainWindow window)
    {
        // Single scope shared by every builder below, so names such as EncodeList and
        // StatusCredits all resolve from the window.
        var names = new NameScope();

        Localize(services, window, TitleProperty, "AppTitle");
        window.Icon = new WindowIcon(AssetLoader.Open(new Uri(AppIconUri)));
        // Default size is 1120 by 920; the minimum of 760 by 760 stops the cards from being
        // squeezed below a usable width.
        window.Width = 1120;
        window.Height = 920;
        window.MinWidth = 760;
        window.MinHeight = 760;
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Rows are header (sized to content), the card area (takes all remaining height) and the
        // status bar (sized to content).
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        window.Content = root;

        root.Children.Add(BuildHeader(services, names));

        // With horizontal scrolling disabled the cards get the viewport width and never a
        // horizontal scrollbar; only vertical scrolling remains.
        var scroller = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Grid.SetRow(scroller, 1);
        root.Children.Add(scroller);
        // Column count comes from ColumnCount on the data context; with the two cards below, a
        // value of 2 puts them side by side and a value of 1 stacks them vertically.
        var cards = new UniformGrid
        {
            [!UniformGrid.ColumnsProperty] = new Binding("ColumnCount"),
            Margin = new Thickness(16, 4, 16, 16),
        };
        scroller.Content = cards;
        cards.Children.Add(BuildEncodeCard(services, names, window));
        cards.Children.Add(BuildDecodeCard(services, names, window));

        // BuildStatusBar places itself in row 2, so no row is set here.
        root.Children.Add(BuildStatusBar(names));

        // The scope is attached and completed only after every Named call has registered its
        // control, so it holds all names before it is marked complete.
        NameScope.SetNameScope(window, names);
        names.Complete();
    }

    /// <summary>
    /// Header grid has three columns: the fixed 46-pixel icon, the stretching title and subtitle
    /// column, and the tool buttons on the right.
    /// </summary>
    private static Border BuildHeader(IServiceProvider services, INameScope names)
    {
        var header = new Border { Padding = new Thickness(24, 18, 18, 8) };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        header.Child = grid;

        grid.Children.Add(new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri(AppIconUri))),
            Width = 46,
            Height = 46,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });

        var titleColumn = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        Grid.SetColumn(titleColumn, 1);
        grid.Children.Add(titleColumn);

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        titleColumn.Children.Add(titleRow);
        var title = new TextBlock { Classes = { "title" } };
        Localize(services, title, TextBlock.TextProperty, "AppTitle");
        titleRow.Children.Add(title);
        // The AES and PBKDF pills are always visible and carry an extra style class; the Full and
        // Demo pills bind visibility to Session.IsRegistered and its negation, so exactly one of
        // those two shows at a time.
        titleRow.Children.Add(Pill(services, names, "AesPill", "PillAes", "OpenAesCommand", "aes", null));
        titleRow.Children.Add(Pill(services, names, "PbkdfPill", "PillPbkdf", "OpenPbkdfCommand", "pbkdf", null));
        titleRow.Children.Add(Pill(services, names, "FullPill", "PillFull", "OpenProductPageCommand", null, "Session.IsRegistered"));
        titleRow.Children.Add(Pill(services, names, "DemoPill", "PillDemo", "OpenBuyCreditsCommand", null, "!Session.IsRegistered"));

        var subtitle = new TextBlock { Classes = { "subtitle" } };
        Localize(services, subtitle, TextBlock.TextProperty, "AppSubtitle");
        subtitle.TextWrapping = TextWrapping.Wrap;
        titleColumn.Children.Add(subtitle);

        var tools = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(tools, 2);
        grid.Children.Add(tools);
        // Settings and About are icon-only buttons; their localized names appear only as tooltips.
        tools.Children.Add(IconButton(services, "OpenSettingsCommand", "SettingsTitle", PackIconLucideKind.Settings, 18));
        tools.Children.Add(IconButton(services, "OpenAboutCommand", "AboutTitle", PackIconLucideKind.Info, 18));

        return header;
    }

    /// <summary>
    /// Creates a named, localized pill button. A null extraClass adds no class, and a null
    /// visiblePath leaves the pill always visible.
    /// </summary>
    private static Button Pill(IServiceProvider services, INameScope names, string name, string textKey, string command, string? extraClass, string? visiblePath)
    {
        var pill = Named(names, new Button { Classes = { "pill" } }, name);
        if (extraClass is not null) pill.Classes.Add(extraClass);
        Localize(services, pill, ContentControl.ContentProperty, textKey);
        // The indexer with the ! operator binds the property to the path on the inherited
        // DataContext, rather than setting a fixed value.
        pill[!Button.CommandProperty] = new Binding(command);
        if (visiblePath is not null) pill[!Visual.IsVisibleProperty] = new Binding(visiblePath);
        return pill;
    }

    /// <summary>
    /// Stacks the encode card from top to bottom: heading, drop zone, file list, optional output
    /// folder, password section, message editor, action row and progress bar.
    /// </summary>
    private static Border BuildEncodeCard(IServiceProvider services, INameScope names, MainWindow window)
    {
        var card = new Border { Classes = { "card", "encode" }, Margin = new Thickness(8) };
        var content = new StackPanel { Spacing = 12 };
        card.Child = content;

        var heading = Named(names, new TextBlock { Classes = { "section" } }, "EncodeHeading");
        Localize(services, heading, TextBlock.TextProperty, "EncodeTitle");
        content.Children.Add(heading);

        // The "EncodeDropHot" path toggles the zone's hot style while a drag hovers; the window's
        // own handlers receive the drag events.
        content.Children.Add(BuildDropZone(services, "EncodeDropHot",
            window.EncodeDragOver, window.EncodeDragLeave, window.EncodeDrop,
            PackIconLucideKind.ImagePlus, "AccentBrush", "EncodeDrop", "primary", "PickEncodeFilesCommand", "EncodeBrowse"));

        // Both template arguments are ignored, so every entry in EncodeFiles gets a fresh control
        // from BuildEncodeFileItem.
        var list = Named(names, new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("EncodeFiles"),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildEncodeFileItem(services)),
        }, "EncodeList");
        // Caps the list at 168 pixels; longer lists scroll inside the card instead of pushing the
        // controls below downward.
        content.Children.Add(new ScrollViewer
        {
            MaxHeight = 168,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = list,
        });

        var outputSection = new StackPanel { Spacing = 6 };
        // The checkbox and the folder row below bind to the same UseOutputFolder value, so ticking
        // the box reveals the path box and the folder picker.
        var useOutputFolder = new CheckBox
        {
            Classes = { "label" },
            MinHeight = 32,
            [!ToggleButton.IsCheckedProperty] = new Binding("UseOutputFolder"),
        };
        Localize(services, useOutputFolder, ContentControl.ContentProperty, "EncodeOutputFolder");
        outputSection.Children.Add(useOutputFolder);

        var outputRow = Named(names, new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            [!Visual.IsVisibleProperty] = new Binding("UseOutputFolder"),
        }, "OutputFolderRow");
        var outputBox = new TextBox { [!TextBox.TextProperty] = new Binding("OutputFolder") };
        Localize(services, outputBox, TextBox.WatermarkProperty, "EncodeOutputFolder");
        outputRow.Children.Add(outputBox);
        var pickFolder = IconButton(services, "PickOutputFolderCommand", "EncodeOutputFolder", PackIconLucideKind.FolderOpen, 16);
        Grid.SetColumn(pickFolder, 1);
        pickFolder.Margin = new Thickness(6, 0, 0, 0);
        pickFolder.VerticalAlignment = VerticalAlignment.Center;
        outputRow.Children.Add(pickFolder);
        outputSection.Children.Add(outputRow);
        content.Children.Add(outputSection);

        // Passing "Encode" makes the section bind to EncodePassword, EncodeLengthOk and related
        // names; the decode card reuses the builder with "Decode".
        content.Children.Add(BuildPasswordSection(services, names, "Encode"));

        var messageSection = new StackPanel { Spacing = 6 };
        messageSection.Children.Add(LabelRow(services, "EncodeMessage",
            IconButton(services, "OpenEncodeMessageCommand", "ActionOpenFile", PackIconLucideKind.FileUp, 15),
            IconButton(services, "CopyEncodeMessageCommand", "ActionCopy", PackIconLucideKind.Copy, 15),
            IconButton(services, "PasteEncodeMessageCommand", "ActionPaste", PackIconLucideKind.ClipboardPaste, 15),
            IconButton(services, "ClearEncodeMessageCommand", "ActionClear", PackIconLucideKind.X, 15)));
        // The message length limit comes from MessageMaxLength, so the box stops accepting input
        // at whatever limit the data context reports.
        var messageBox = Named(names, new TextBox
        {
            Classes = { "area" },
            MinHeight = 96,
            [!TextBox.TextProperty] = new Binding("EncodeMessage"),
            [!TextBox.MaxLengthProperty] = new Binding("MessageMaxLength"),
        }, "EncodeMessageBox");
        Localize(services, messageBox, TextBox.WatermarkProperty, "EncodeWatermarkMessage");
        messageSection.Children.Add(messageBox);
        // The negative top margin pulls the character counter up under the box's right edge.
        messageSection.Children.Add(new TextBlock
        {
            Classes = { "muted" },
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, -3, 0, 0),
            [!TextBlock.TextProperty] = new Binding("EncodeCounter"),
        });
        content.Children.Add(messageSection);

        content.Children.Add(ActionRow(services, names, "EncodeButton", "primary", "EncodeCommand", "EncodeAction", "CancelEncodeCommand", "IsEncodeBusy"));
        // With no brush key the encode bar keeps the theme's default foreground, while the decode
        // bar uses TealBrush.
        content.Children.Add(Progress("EncodeProgress", "EncodeIndeterminate", "IsEncodeBusy", null));

        return card;
    }

    /// <summary>
    /// Built like the encode card, except that the heading is not registered by name, the password
    /// section comes before the result list, and there is no output folder or message editor.
    /// </summary>
    private static Border BuildDecodeCard(IServiceProvider services, INameScope names, MainWindow window)
    {
        var card = new Border { Classes = { "card", "decode" }, Margin = new Thickness(8) };
        var content = new StackPanel { Spacing = 12 };
        card.Child = content;

        var heading = new TextBlock { Classes = { "section" } };
        Localize(services, heading, TextBlock.TextProperty, "DecodeTitle");
        content.Children.Add(heading);

        content.Children.Add(BuildDropZone(services, "DecodeDropHot",
            window.DecodeDragOver, window.DecodeDragLeave, window.DecodeDrop,
            PackIconLucideKind.Import, "TealBrush", "DecodeDrop", "decode", "PickDecodeFilesCommand", "DecodeBrowse"));

        content.Children.Add(BuildPasswordSection(services, names, "Decode"));

        var list = Named(names, new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("DecodeFiles"),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildDecodeFileItem(services)),
        }, "DecodeList");
        // The decode list gets a taller cap of 220 pixels than the encode list's 168.
        content.Children.Add(new ScrollViewer
        {
            MaxHeight = 220,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = list,
        });

        content.Children.Add(ActionRow(services, names, "DecodeButton", "decode", "DecodeCommand", "DecodeAction", "CancelDecodeCommand", "IsDecodeBusy"));
        content.Children.Add(Progress("DecodeProgress", "DecodeIndeterminate", "IsDecodeBusy", "TealBrush"));

        return card;
    }

    /// <summary>
    /// Creates a drop target with a dotted backdrop, an icon, a hint text and a browse button bound
    /// to a command.
    /// </summary>
    private static Border BuildDropZone(IServiceProvider services, string hotPath,
        EventHandler<DragEventArgs> dragOver, EventHandler<DragEventArgs> dragLeave, EventHandler<DragEventArgs> drop,
        PackIconLucideKind iconKind, string iconBrush, string textKey, string buttonClass, string browseCommand, string browseKey)
    {
        var zone = new Border { Classes = { "drop" } };
        // The "hot" class follows the bool at hotPath; this lets the drag handlers highlight the
        // zone through the data context instead of touching the control.
        zone.BindClass("hot", new Binding(hotPath), null);
        DragDrop.SetAllowDrop(zone, true);
        // Direct plus Bubble routing means drags over the icon, text or button inside the zone
        // still reach the same handlers.
        zone.AddHandler(DragDrop.DragOverEvent, dragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        zone.AddHandler(DragDrop.DragLeaveEvent, dragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        zone.AddHandler(DragDrop.DropEvent, drop, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var grid = new Grid();
        zone.Child = grid;
        // Added first to the same grid cell, so the dotted rectangle is drawn behind the centred
        // content.
        grid.Children.Add(new Rectangle { Classes = { "dots" } });

        var stack = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        grid.Children.Add(stack);
        // A dynamic resource keeps the icon colour in step when the named brush resource changes.
        stack.Children.Add(new PackIconLucide
        {
            Kind = iconKind,
            Width = 28,
            Height = 28,
            HorizontalAlignment = HorizontalAlignment.Center,
            [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension(iconBrush),
        });

        var text = new TextBlock();
        Localize(services, text, TextBlock.TextProperty, textKey);
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.TextAlignment = TextAlignment.Center;
        stack.Children.Add(text);

        var browse = new Button
        {
            Classes = { buttonClass },
            HorizontalAlignment = HorizontalAlignment.Center,
            [!Button.CommandProperty] = new Binding(browseCommand),
        };
        Localize(services, browse, ContentControl.ContentProperty, browseKey);
        stack.Children.Add(browse);

        return zone;
    }

    /// <summary>
    /// All names come from the side prefix. For example, side "Decode" yields DecodePassword,
    /// CopyDecodePasswordCommand, DecodePasswordBox, DecodeWatermarkPassword and DecodeUpperOk,
    /// while PasswordMaxLength is shared by both sides.
    /// </summary>
    private static StackPanel BuildPasswordSection(IServiceProvider services, INameScope names, string side)
    {
        var section = new StackPanel { Spacing = 6 };
        section.Children.Add(LabelRow(services, side + "Password",
            IconButton(services, "Copy" + side + "PasswordCommand", "ActionCopy", PackIconLucideKind.Copy, 15),
            IconButton(services, "Paste" + side + "PasswordCommand", "ActionPaste", PackIconLucideKind.ClipboardPaste, 15)));

        var passwordBox = Named(names, new TextBox
        {
            [!TextBox.TextProperty] = new Binding(side + "Password"),
            [!TextBox.MaxLengthProperty] = new Binding("PasswordMaxLength"),
        }, side + "PasswordBox");
        Localize(services, passwordBox, TextBox.WatermarkProperty, side + "WatermarkPassword");
        section.Children.Add(passwordBox);

        var hints = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 3, 0, 0),
        };
        // The checklist shows five independent flags (length, lower, upper, digit, special), each
        // read from the side-prefixed bool.
        hints.Children.Add(new PasswordChecklist
        {
            VerticalAlignment = VerticalAlignment.Center,
            [!PasswordChecklist.LengthOkProperty] = new Binding(side + "LengthOk"),
            [!PasswordChecklist.LowerOkProperty] = new Binding(side + "LowerOk"),
            [!PasswordChecklist.UpperOkProperty] = new Binding(side + "UpperOk"),
            [!PasswordChecklist.DigitOkProperty] = new Binding(side + "DigitOk"),
            [!PasswordChecklist.SpecialOkProperty] = new Binding(side + "SpecialOk"),
        });
        // Right-hand column text, for example a count against the limit, comes ready-formatted
        // from the side's PasswordLimitText.
        var limit = new TextBlock
        {
            Classes = { "muted" },
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, -3, 0, 0),
            [!TextBlock.TextProperty] = new Binding(side + "PasswordLimitText"),
        };
        Grid.SetColumn(limit, 1);
        hints.Children.Add(limit);
        section.Children.Add(hints);

        return section;
    }

    /// <summary>
    /// Localized label on the left with any number of buttons on the right; an empty buttons array
    /// leaves just the label.
    /// </summary>
    private static Grid LabelRow(IServiceProvider services, string labelKey, params Button[] buttons)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var label = new TextBlock { Classes = { "label" } };
        Localize(services, label, TextBlock.TextProperty, labelKey);
        row.Children.Add(label);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(actions, 1);
        foreach (var button in buttons) actions.Children.Add(button);
        row.Children.Add(actions);
        return row;
    }

    /// <summary>
    /// The main action button stretches across the first column; the Cancel button sits to its
    /// right and is visible only while the busy path is true.
    /// </summary>
    private static Grid ActionRow(IServiceProvider services, INameScope names, string buttonName, string buttonClass,
        string command, string actionKey, string cancelCommand, string busyPath)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var action = Named(names, new Button
        {
            Classes = { buttonClass },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            [!Button.CommandProperty] = new Binding(command),
        }, buttonName);
        Localize(services, action, ContentControl.ContentProperty, actionKey);
        row.Children.Add(action);

        var cancel = new Button
        {
            Margin = new Thickness(8, 0, 0, 0),
            [!Button.CommandProperty] = new Binding(cancelCommand),
        };
        Grid.SetColumn(cancel, 1);
        Localize(services, cancel, ContentControl.ContentProperty, "Cancel");
        cancel[!Visual.IsVisibleProperty] = new Binding(busyPath);
        row.Children.Add(cancel);

        return row;
    }

    /// <summary>
    /// The range is fixed at 0 to 100, so the bound value is read as a percentage. The
    /// indeterminate flag switches to an animated bar, and the whole bar hides when the busy path
    /// is false.
    /// </summary>
    private static ProgressBar Progress(string valuePath, string indeterminatePath, string busyPath, string? brushKey)
    {
        var bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 6 };
        if (brushKey is not null) bar[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension(brushKey);
        bar[!RangeBase.ValueProperty] = new Binding(valuePath);
        bar[!ProgressBar.IsIndeterminateProperty] = new Binding(indeterminatePath);
        bar[!Visual.IsVisibleProperty] = new Binding(busyPath);
        return bar;
    }

    /// <summary>
    /// The status text trims with an ellipsis so that long messages never push the credits meter
    /// off the row.
    /// </summary>
    private static Border BuildStatusBar(INameScope names)
    {
        var status = new Border { Classes = { "status" } };
        Grid.SetRow(status, 2);
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        status.Child = grid;

        grid.Children.Add(Named(names, new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("StatusText"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        }, "StatusLine"));

        var credits = Named(names, new CreditsMeter(), "StatusCredits");
        Grid.SetColumn(credits, 1);
        // Rebinding the meter's DataContext to Session lets it read session properties directly
        // instead of through the window's data context.
        credits[!DataContextProperty] = new Binding("Session");
        grid.Children.Add(credits);

        return status;
    }

    /// <summary>
    /// Icon-only button: the glyph is square at the given size, and the localized key supplies only
    /// the tooltip.
    /// </summary>
    private static Button IconButton(IServiceProvider services, string command, string tipKey, PackIconLucideKind kind, double size)
    {
        var button = new Button
        {
            Classes = { "icon" },
            [!Button.CommandProperty] = new Binding(command),
        };
        Localize(services, button, ToolTip.TipProperty, tipKey);
        button.Content = new PackIconLucide { Kind = kind, Width = size, Height = size };
        return button;
    }

    /// <summary>
    /// Sets the control's Name and registers it in the shared scope under that same name; each name
    /// must be unique within one scope.
    /// </summary>
    private static T Named<T>(INameScope names, T control, string name) where T : Control
    {
        control.Name = name;
        names.Register(name, control);
        return control;
    }

    /// <summary>
    /// Resolves a localization key for a specific property. LocExtension may return a binding,
    /// which is attached so the value can update later, or a plain value, which is set once.
    /// </summary>
    private static void Localize(IServiceProvider services, AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The extension is given a provider that reports the target object and property, as a
        // markup extension expects when it is used from markup.
        var value = new LocExtension(key).ProvideValue(new TargetProvider(services, target, property));
        if (value is IBinding binding) target.Bind(property, binding);
        else target.SetValue(property, value);
    }

    /// <summary>
    /// Minimal service provider: it answers IProvideValueTarget with itself and forwards every
    /// other request to the parent. A null parent makes those other requests return null.
    /// </summary>
    private sealed class TargetProvider(IServiceProvider? parent, object target, object property) : IServiceProvider, IProvideValueTarget
    {
        public object TargetObject => target;
        public object TargetProperty => property;

        public object? GetService(Type serviceType) =>
            serviceType == typeof(IProvideValueTarget) ? this : parent?.GetService(serviceType);
    }
}

/*
 * Builds, in code rather than markup, the list entry for one decoded file, whose DataContext is
 * that file's entry. The entry binds its own name, detail, upload flag and message. Its copy, save
 * and remove buttons reach up to the window's view model for their commands and pass the entry
 * itself as the parameter. Tooltips and the watermark come from localization keys resolved through
 * the given service provider.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using IconPacks.Avalonia.Lucide;
using SteganographyOnlineCodec.Client.Markup;

namespace SteganographyOnlineCodec.Client.Views;

public partial class MainWindow : Window
{
    /// <summary>Builds the list entry shown for one decoded file.</summary>
    private static Control BuildDecodeFileItem(IServiceProvider services)
    {
        // Stacks the header row above the message box, with a 12-pixel gap below each entry.
        var root = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(0, 0, 0, 12),
        };

        // The star column gives the text all the width the auto-sized button column leaves over.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
            },
        };
        root.Children.Add(header);

        var info = new StackPanel { Spacing = 2 };
        header.Children.Add(info);

        var name = new TextBlock { FontWeight = FontWeight.SemiBold };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        info.Children.Add(name);

        var detail = new TextBlock { TextWrapping = TextWrapping.Wrap };
        detail.Classes.Add("muted");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        info.Children.Add(detail);

        // Indeterminate because no upload percentage is bound; the bar only signals that an upload
        // is running.
        var progress = new ProgressBar
        {
            Height = 4,
            IsIndeterminate = true,
        };
        progress.Bind(Visual.IsVisibleProperty, new Binding("IsUploading"));
        info.Children.Add(progress);

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(actions, 1);
        header.Children.Add(actions);

        actions.Children.Add(IconButton(services, "ActionCopy", "CopyDecodeMessageCommand", PackIconLucideKind.Copy));
        actions.Children.Add(IconButton(services, "ActionSaveFile", "SaveDecodeMessageCommand", PackIconLucideKind.Save));

        var remove = IconButton(services, "ActionRemove", "RemoveDecodeFileCommand", PackIconLucideKind.Trash2);
        // Remove is disabled whenever the window's IsDecodeBusy is true, through a Not converter,
        // while copy and save stay enabled.
        var notBusy = WindowModelBinding("IsDecodeBusy");
        notBusy.Converter = BoolConverters.Not;
        remove.Bind(InputElement.IsEnabledProperty, notBusy);
        actions.Children.Add(remove);

        var message = new TextBox { IsReadOnly = true };
        message.Classes.Add("area");
        message.Bind(TextBox.TextProperty, new Binding("Message"));
        SetLocalized(message, TextBox.WatermarkProperty, new LocExtension("DecodeWatermarkMessage").ProvideValue(services));
        root.Children.Add(message);

        return root;
    }

    private static Button IconButton(IServiceProvider services, string tipKey, string commandName, PackIconLucideKind kind)
    {
        var button = new Button();
        button.Classes.Add("icon");
        SetLocalized(button, ToolTip.TipProperty, new LocExtension(tipKey).ProvideValue(services));
        button.Bind(Button.CommandProperty, WindowModelBinding(commandName));
        // An empty Binding yields the entry's own DataContext, so the window-level command learns
        // which file it acts on.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Content = new PackIconLucide
        {
            Kind = kind,
            Width = 15,
            Height = 15,
        };
        return button;
    }

    private static Binding WindowModelBinding(string path)
    {
        // Finds the nearest Window ancestor and reads its DataContext, because this control's own
        // DataContext is the file entry.
        return new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window),
            },
        };
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        // A binding is attached with Bind; any other value, including null, is set directly.
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}

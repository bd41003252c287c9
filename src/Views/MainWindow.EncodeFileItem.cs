/*
 * Builds, in code, the row for one queued file. It is a grid whose first column stacks the file's
 * name, a muted line with its size and detail, and a progress bar, and whose third column holds a
 * remove button. Text, progress visibility and the command parameter bind to the row's own data
 * context. The button's enabled state and command bind to the enclosing Window's data context.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Media;
using IconPacks.Avalonia.Lucide;
using SteganographyOnlineCodec.Client.Markup;

namespace SteganographyOnlineCodec.Client.Views
{
    public partial class MainWindow : Window
    {
        private static Control BuildEncodeFileItem(IServiceProvider serviceProvider)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                Margin = new Thickness(0, 0, 0, 8)
            };

            var info = new StackPanel { Spacing = 2 };
            grid.Children.Add(info);

            var name = new TextBlock { FontWeight = FontWeight.SemiBold };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            info.Children.Add(name);

            // Size and detail are Runs inside one wrapping TextBlock, so they flow and wrap as a
            // single line of text.
            var details = new TextBlock { TextWrapping = TextWrapping.Wrap };
            details.Classes.Add("muted");
            var size = new Run();
            size.Bind(Run.TextProperty, new Binding("SizeText"));
            details.Inlines!.Add(size);
            details.Inlines.Add(" ");
            details.Inlines.Add(new Run { Text = "  " });
            details.Inlines.Add(" ");
            var detail = new Run();
            detail.Bind(Run.TextProperty, new Binding("Detail"));
            details.Inlines.Add(detail);
            info.Children.Add(details);

            var progress = new ProgressBar
            {
                Height = 4,
                IsIndeterminate = true
            };
            // The bar has no value binding and stays indeterminate, appearing only while
            // IsUploading is true.
            progress.Bind(Visual.IsVisibleProperty, new Binding("IsUploading"));
            info.Children.Add(progress);

            var remove = new Button();
            Grid.SetColumn(remove, 2);
            remove.Classes.Add("icon");

            // The result may be a binding or a plain value. A binding is attached to the tooltip,
            // and anything else is set directly.
            var tip = new LocExtension("ActionRemove").ProvideValue(serviceProvider);
            if (tip is IBinding tipBinding)
                remove.Bind(ToolTip.TipProperty, tipBinding);
            else
                ToolTip.SetTip(remove, tip);

            // The "!" negates the value, so the button is enabled only while IsEncodeBusy is
            // false. FindAncestor reaches the Window's model, because the row's own context is the
            // file entry.
            remove.Bind(Button.IsEnabledProperty, new Binding("!DataContext.IsEncodeBusy")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            remove.Bind(Button.CommandProperty, new Binding("DataContext.RemoveEncodeFileCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            // An empty binding passes the row's own data context, the file entry, as the remove
            // command's parameter.
            remove.Bind(Button.CommandParameterProperty, new Binding());
            remove.Content = new PackIconLucide
            {
                Kind = PackIconLucideKind.X,
                Width = 15,
                Height = 15
            };
            grid.Children.Add(remove);

            return grid;
        }
    }
}

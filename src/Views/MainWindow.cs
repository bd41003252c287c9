/*
 * Code-behind that connects the window's resize and drag-and-drop events to a MainViewModel taken
 * from DataContext. Resizing sets the layout's column count. Dragging over the encode or decode
 * area lights it only when the drag carries files. Leaving the area or dropping on it clears the
 * light, and a drop turns the files into local paths for that area's add method. When DataContext
 * is not a MainViewModel, every handler leaves the view model alone.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using SteganographyOnlineCodec.Client.ViewModels;

namespace SteganographyOnlineCodec.Client.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Widths under 960 give one column and the rest give two, so 959 gives 1 and 960 gives 2.
        SizeChanged += (_, args) =>
        {
            if (DataContext is MainViewModel vm)
                vm.ColumnCount = args.NewSize.Width < 960 ? 1 : 2;
        };
    }

    /// <summary>
    /// The window has no markup: the layout is built in code. The provider answers no service, so
    /// the localized texts of the file rows become bindings to the language service.
    /// </summary>
    private void InitializeComponent() => BuildLayout(new NoServices(), this);

    private sealed class NoServices : IServiceProvider
    {
        public object? GetService(Type serviceType) => null;
    }

    /// <summary>
    /// The paths are discarded when DataContext is not a MainViewModel.
    /// </summary>
    public void AcceptEncodeDrop(IEnumerable<string> paths)
    {
        (DataContext as MainViewModel)?.AddEncodeFiles(paths);
    }

    public void AcceptDecodeDrop(IEnumerable<string> paths)
    {
        (DataContext as MainViewModel)?.AddDecodeFiles(paths);
    }

    private void EncodeDragOver(object? sender, DragEventArgs e) => SetDrop(e, true);

    private void EncodeDragLeave(object? sender, DragEventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.EncodeDropHot = false;
    }

    private void EncodeDrop(object? sender, DragEventArgs e)
    {
        // Clears the highlight that DragOver set, so the area does not stay lit after the drop.
        if (DataContext is MainViewModel vm) vm.EncodeDropHot = false;
        AcceptEncodeDrop(ReadPaths(e));
        e.Handled = true;
    }

    private void DecodeDragOver(object? sender, DragEventArgs e) => SetDrop(e, false);

    private void DecodeDragLeave(object? sender, DragEventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.DecodeDropHot = false;
    }

    private void DecodeDrop(object? sender, DragEventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.DecodeDropHot = false;
        AcceptDecodeDrop(ReadPaths(e));
        e.Handled = true;
    }

    private void SetDrop(DragEventArgs e, bool encode)
    {
        // A drag without files gets no copy effect and leaves the area unlit.
        var allow = e.DataTransfer.Contains(DataFormat.File);
        e.DragEffects = allow ? DragDropEffects.Copy : DragDropEffects.None;
        if (DataContext is MainViewModel vm)
        {
            if (encode) vm.EncodeDropHot = allow;
            else vm.DecodeDropHot = allow;
        }
        e.Handled = true;
    }

    private static IReadOnlyList<string> ReadPaths(DragEventArgs e)
    {
        // Files with no local path are skipped, and a drag with no files returns an empty array
        // instead of null.
        var files = e.DataTransfer.TryGetFiles();
        return files?
            .Select(file => file.TryGetLocalPath())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Cast<string>()
            .ToArray() ?? [];
    }
}

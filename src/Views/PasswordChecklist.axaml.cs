/*
 * Holds five pass/fail flags as styled properties set by the host; the markup binds each one by
 * name through the element named Root, showing a tick when the flag is true and a cross when it is
 * false.
 */
using Avalonia;
using Avalonia.Controls;

namespace SteganographyOnlineCodec.Client.Views;

public partial class PasswordChecklist : UserControl
{
    /// <summary>
    /// Every flag defaults to false, so all rules show a cross until the host sets them.
    /// </summary>
    public static readonly StyledProperty<bool> LengthOkProperty =
        AvaloniaProperty.Register<PasswordChecklist, bool>(nameof(LengthOk), false);
    public static readonly StyledProperty<bool> LowerOkProperty =
        AvaloniaProperty.Register<PasswordChecklist, bool>(nameof(LowerOk), false);
    public static readonly StyledProperty<bool> UpperOkProperty =
        AvaloniaProperty.Register<PasswordChecklist, bool>(nameof(UpperOk), false);
    public static readonly StyledProperty<bool> DigitOkProperty =
        AvaloniaProperty.Register<PasswordChecklist, bool>(nameof(DigitOk), false);
    public static readonly StyledProperty<bool> SpecialOkProperty =
        AvaloniaProperty.Register<PasswordChecklist, bool>(nameof(SpecialOk), false);
    public PasswordChecklist()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Wrappers must go through SetValue so the property system notifies the bindings; renaming one
    /// needs the same change in the markup's binding paths.
    /// </summary>
    public bool LengthOk { get => GetValue(LengthOkProperty); set => SetValue(LengthOkProperty, value); }
    public bool LowerOk { get => GetValue(LowerOkProperty); set => SetValue(LowerOkProperty, value); }
    public bool UpperOk { get => GetValue(UpperOkProperty); set => SetValue(UpperOkProperty, value); }
    public bool DigitOk { get => GetValue(DigitOkProperty); set => SetValue(DigitOkProperty, value); }
    public bool SpecialOk { get => GetValue(SpecialOkProperty); set => SetValue(SpecialOkProperty, value); }
}

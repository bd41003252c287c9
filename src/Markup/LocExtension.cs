/*
 * Resolves a localization key in XAML against LocalizationService.Shared at load time. With a
 * control's Avalonia property as target, it returns the current text and subscribes to the service
 * so that property is rewritten on every language change. Otherwise it returns a one-way binding
 * to the service indexer.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace SteganographyOnlineCodec.Client.Markup;

/// <summary>
/// XAML markup extension <c>{loc:Loc Key}</c> for localized strings taken from the JSON
/// catalogues of <see cref="Services.LocalizationService"/>.
/// </summary>
public sealed class LocExtension : MarkupExtension
{
    public string Key { get; set; } = string.Empty;

    public LocExtension()
    {
    }

    public LocExtension(string key)
    {
        Key = key;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var loc = Services.LocalizationService.Shared;
        if (loc == null)
        {
            // Shared is null until a LocalizationService has been constructed; the key then stays
            // as static text and is never updated.
            return Key;
        }

        if (serviceProvider.GetService(typeof(IProvideValueTarget)) is IProvideValueTarget { TargetObject: Control control, TargetProperty: AvaloniaProperty property })
        {
            // The target property is refreshed whenever the language changes,
            // until the control leaves the visual tree.
            void OnLanguageChanged(object? sender, PropertyChangedEventArgs e)
            {
                // SetLanguage raises the empty, "Item" and "Item[]" names, so each change rewrites
                // the value three times; Language and EffectiveCulture notifications are ignored.
                if (string.IsNullOrEmpty(e.PropertyName)
                    || e.PropertyName is "Item" or "Item[]")
                {
                    // SetCurrentValue changes the value without replacing a binding or local value
                    // already set on the property.
                    control.SetCurrentValue(property, loc[Key]);
                }
            }

            void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
                => loc.PropertyChanged -= OnLanguageChanged;

            loc.PropertyChanged += OnLanguageChanged;
            // The control unsubscribes when it leaves the visual tree; other targets take the
            // binding below instead.
            control.DetachedFromVisualTree += OnDetached;

            return loc[Key];
        }

        // Fallback when the target is not a control's Avalonia property, e.g. Setter.Value or an
        // inline Run, which has no visual tree to leave; the binding does not keep the target alive.
        var binding = new Binding
        {
            Source = loc,
            Path = "[" + Key + "]",
            Mode = BindingMode.OneWay,
        };
        // The "[Key]" path refreshes through the "Item[]" notification that SetLanguage raises.
        return binding;
    }
}

/*
 * Shows the credits left of a registered licence: a bar from zero to the total, marked low under a
 * tenth, and the caption beside it. Its DataContext is the shared SessionState.
 */
using Avalonia.Controls;

namespace SteganographyOnlineCodec.Client.Views;

public partial class CreditsMeter : UserControl
{
    public CreditsMeter()
    {
        InitializeComponent();
    }
}

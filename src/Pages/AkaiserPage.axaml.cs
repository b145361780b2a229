/*
 * Code-behind whose constructor only loads the page's markup.
 */
using Avalonia.Controls;

namespace JungleTools.Pages;

public partial class AkaiserPage : UserControl
{
    public AkaiserPage()
    {
        InitializeComponent();
    }
}

/*
 * User control whose tab changes publish the tab control and the chopper page as statics, which
 * stay null until the first change. Each change also copies the selected index to the main window
 * when one exists.
 */
using Avalonia.Controls;
using JungleTools.Pages;

namespace JungleTools.Views;

public partial class MainView : UserControl
{
    public static TabControl? Tabs { get; private set; }
    public static ChopperPage? Chopper { get; private set; }

    public MainView()
    {
        InitializeComponent();
    }

    private void TabControl_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        Tabs = (TabControl)sender;

        if (Tabs != null && MainWindow.Instance != null)
        {
            MainWindow.Instance.SelectedTab = Tabs!.SelectedIndex;
        }

        Chopper = pageChopper;
    }
}

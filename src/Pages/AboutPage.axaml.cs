/*
 * Fills the about page's labels once at construction: app version with a short OS tag, Avalonia
 * and BASS versions when available, and loaded plugin names.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using JungleTools.Views;
using ManagedBass;

namespace JungleTools.Pages;

public partial class AboutPage : UserControl
{
    public AboutPage()
    {
        InitializeComponent();

        // [..3] throws if the OS name is under three characters.
        string ver1Out = ((0.72).ToString("N2", CultureInfo.InvariantCulture) + " " + MainWindow.CurrentOS.ToString()[..3]);
        // Invariant "N2" formatting makes 0.72 read "0.72" in any locale, so an OS name such as
        // Linux gives "0.72 Lin".
        lblVersion.Content = ver1Out;

        if (typeof(Avalonia.Application).Assembly is { } assembly &&
            assembly.GetName() is { Version: { } ver2 })
        {
            lblAvaVersion.Content = "Avalonia " + Utility.VersionTo3TierString(ver2);
        }

        if (Bass.Version is {} ver3)
        {
            lblBassVersion.Content = "BASS Audio Library " + Utility.VersionTo3TierString(ver3);
        }

        if (MainWindow.Instance is not null)
        {
            string plugins = string.Empty;

            for (int t = 0; t < MainWindow.Instance.LoadedPlugins.Count; t++)
            {
                // Each name gets a trailing newline, so the text ends with one; no plugins leaves
                // the label empty.
                plugins += MainWindow.Instance.LoadedPlugins[t] + Environment.NewLine;
            }
            
            lblPlugins.Content = plugins;
        }
    }
}

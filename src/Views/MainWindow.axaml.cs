/*
 * Main desktop window that also owns the audio engine. Its constructor registers the window as the
 * static Instance, starts BASS, loads the format plugins for the running OS, and builds the
 * file-picker filters before the XAML controls are created. Names and versions of the loaded
 * plugins are collected in LoadedPlugins, and closing the window frees BASS.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using JungleTools.Pages;
using ManagedBass;
using ManagedBass.Fx;

namespace JungleTools.Views;

public partial class MainWindow : Window
{
    public List<string> LoadedPlugins = new List<string>();
    public static MainWindow? Instance = null;

    public static OSPlatform CurrentOS = OSPlatform.Windows;

    public static FilePickerFileType PickerTypeAudioWav = new FilePickerFileType("WAV")
    {
        Patterns = new[] { "*.wav" },
    };

    /// <summary>
    /// Stays null until a MainWindow constructor runs CreateFilePickerTypes.
    /// </summary>
    public static FilePickerFileType PickerTypeAudioAll;

    public MainWindow()
    {
        Instance = this;

        InitBass();
        CreateFilePickerTypes();
        InitializeComponent();
        Closed += MainWindow_Closed;
    }

    public int SelectedTab = 0;

    private void InitBass()
    {
        // Device -1 selects the default output device, at a 44100 Hz output rate.
        Bass.Init(-1, 44100, 0);

        var bassFxVersion = BassFx.Version;

        if (bassFxVersion != null)
        {
            LoadedPlugins.Add("bass_fx (" + bassFxVersion.ToString() + ")");
        }

        // If none of these platforms match, CurrentOS keeps its Windows default and no plugins are
        // loaded.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            CurrentOS = OSPlatform.Windows;
            LoadPlugin("bassflac.dll");
            LoadPlugin("bassalac.dll");
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            CurrentOS = OSPlatform.Linux;
            LoadPlugin("libbassflac.so");
            LoadPlugin("libbassalac.so");
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            CurrentOS = OSPlatform.OSX;
            LoadPlugin("libbassflac.dylib");
        }
    }

    private void LoadPlugin(string pluginName)
    {
        // PluginLoad returns 0 on failure, so a missing library is skipped without error and only
        // the plugins that loaded are listed, each with its version.
        int id = Bass.PluginLoad(pluginName);
        if (id != 0)
        {
            var pluginInfo = Bass.PluginGetInfo(id);

            LoadedPlugins.Add(pluginName + " (" + pluginInfo.Version?.ToString() + ")");
        }
    }

    private void CreateFilePickerTypes()
    {
        // The supported list is the BASS file types plus RX2, and each entry becomes a lower-case
        // pattern, so "RX2" yields "*.rx2".
        List<string> extList = new List<string>();
        extList.AddRange(Utility.BassFileTypes);
        extList.Add("RX2");

        Utility.AllSupportedFileTypes = extList.ToArray();

        PickerTypeAudioAll = new FilePickerFileType("All Audio");

        string[] patterns = new string[Utility.AllSupportedFileTypes.Length];
        for (int i = 0; i < patterns.Length; i++)
        {
            patterns[i] = "*." + Utility.AllSupportedFileTypes[i].ToLower();
        }

        PickerTypeAudioAll.Patterns = patterns;
    }

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        Bass.Free();
    }
}

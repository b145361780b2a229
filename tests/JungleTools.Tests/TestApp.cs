using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Headless;
using Avalonia.Platform.Storage;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using Avalonia.VisualTree;
using JungleTools;
using JungleTools.Tests;
using JungleTools.Views;
using NAudio.Wave;
using System.Reflection;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
// One app for all tests, as the program has one: a shared font cache outlives a session.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace JungleTools.Tests;

/// <summary>
/// The app as Program builds it, on the headless platform instead of the desktop's, with Picker
/// answering the file dialogs.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .WithInterFont()
        .UseReactiveUI()
        .With<IStorageProviderFactory>(new Picker());

    /// <summary>A shown main window, laid out and rendered once.</summary>
    public static MainWindow ShowMainWindow()
    {
        var window = new MainWindow();
        window.Show();
        Frame(window);
        return window;
    }

    public static T Find<T>(Control root) where T : Control => root.GetVisualDescendants().OfType<T>().First();

    /// <summary>Selects a tab of the main window and lays it out.</summary>
    public static T Tab<T>(MainWindow window, int index) where T : Control
    {
        Find<TabControl>(window).SelectedIndex = index;
        Frame(window);
        return Find<T>(window);
    }

    /// <summary>Runs the UI jobs and renders a frame, so the controls Update and Draw.</summary>
    public static void Frame(Window window)
    {
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        window.CaptureRenderedFrame();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Waits on the UI thread, running its jobs, until the condition holds or 5 s pass.</summary>
    public static bool WaitFor(Window window, Func<bool> condition, double seconds = 5)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > until) return false;
            Thread.Sleep(10);
            Frame(window);
        }
        return true;
    }

    /// <summary>Clicks an item of the page's ☰ menu, following the headers down its submenus.</summary>
    public static void Menu(UserControl page, params string[] headers)
    {
        IEnumerable<object?> items = ((MenuFlyout)page.Resources["MenuFlyout"]!).Items;
        MenuItem item = null!;
        foreach (var header in headers)
        {
            item = items.OfType<MenuItem>().First(menuItem => (string?)menuItem.Header == header);
            items = item.Items;
        }
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Clicks an item of the page's ☰ menu, the picker answering with the file.</summary>
    public static void Open(UserControl page, string file, params string[] headers)
    {
        Picker.Next = file;
        Menu(page, headers);
    }

    /// <summary>Clicks with the mouse at a point of a control, as a user does.</summary>
    public static void Click(Window window, Control control, Point? at = null, MouseButton button = MouseButton.Left)
    {
        var point = control.TranslatePoint(at ?? new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(point, button);
        window.MouseUp(point, button);
        Frame(window);
    }

    /// <summary>Writes a 16-bit WAV of a tone whose channel c has amplitude (c + 1) / 4.</summary>
    public static string WriteTone(string path, double seconds, int channels = 2, int rate = 44100)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var writer = new WaveFileWriter(path, new WaveFormat(rate, 16, channels));
        for (int i = 0; i < (int)(seconds * rate); i++)
            for (int c = 0; c < channels; c++)
                writer.WriteSample((float)((c + 1) / 4.0 * Math.Sin(2 * Math.PI * 441 * i / rate)));
        return path;
    }

    public static string TempFolder() => Directory.CreateTempSubdirectory("jungletools").FullName;
}

/// <summary>
/// Answers every open or save dialog with Picker.Next, or cancels when it is null. Avalonia's storage
/// interfaces can't be implemented at compile time, so a DispatchProxy stands for the provider
/// and for the file picked.
/// </summary>
public class Picker : DispatchProxy, IStorageProviderFactory
{
    public static string? Next;

    private string? path;

    public IStorageProvider CreateProvider(TopLevel topLevel) => Create<IStorageProvider, Picker>();

    private static IStorageFile? Picked()
    {
        if (Next == null) return null;
        var file = Create<IStorageFile, Picker>();
        ((Picker)(object)file).path = Next;
        return file;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
    {
        "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(Picked() is { } file ? [file] : []),
        "SaveFilePickerAsync" => Task.FromResult(Picked()),
        "get_Path" => new Uri(path!),
        "get_Name" => Path.GetFileName(path),
        "Dispose" => null,
        _ => throw new NotSupportedException(method.Name),
    };
}

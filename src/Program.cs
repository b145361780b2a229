/*
 * Entry point: builds the Avalonia app for the detected platform with the Inter font, trace
 * logging and ReactiveUI, then runs it under the classic desktop lifetime.
 */
using Avalonia;
using Avalonia.ReactiveUI;
using System;

namespace JungleTools
{
    class Program
    {
        public const double Version = 0.72;

        [STAThread]
        public static void Main(string[] args) => BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);

        // Avalonia configuration, don't remove; also used by visual designer.
        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .LogToTrace()
                .UseReactiveUI();
    }
}

/*
 * Entry point that either prints the program's version and exits when the first argument is
 * --version, or builds the Avalonia app with platform detection, the Inter font and trace logging
 * and runs it under a desktop lifetime.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace BrareVel.Watch;

internal sealed class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--version")
        {
            var version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
            // The informational version is cut at its first '+', so "1.4.0+abc123" prints "1.4.0";
            // a version with no '+' prints whole.
            Console.WriteLine(version.Split('+')[0]);
            return;
        }
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}

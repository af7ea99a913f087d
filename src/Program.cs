/*
 * Starts the desktop app: it registers process-wide exception handlers, logs startup details and
 * may end other instances. It then runs the Avalonia UI on the classic desktop lifetime until the
 * UI closes.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Win32;
using Avalonia.Controls.ApplicationLifetimes;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia
{
    internal static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Registered first so that failures in the rest of startup, including the instance
            // check, reach the handlers.
            GlobalExceptionHandler.RegisterProcessHandlers();
            LogHelper.Log(
                $"[Startup] Program started. " +
                $"version={Const.VERSION}, " +
                $"argsCount={args.Length}, " +
                $"os={RuntimeInformation.OSDescription}, " +
                $"processArch={RuntimeInformation.ProcessArchitecture}, " +
                $"baseDir={AppContext.BaseDirectory}");
            SingleInstanceStartupService.KillOtherInstancesIfEnabled();
            // Blocks until the desktop lifetime shuts down, so the exit log below is written after
            // the UI has closed.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            LogHelper.Log("[Shutdown] Program exited");
        }

        // Avalonia configuration; also used by Visual Studio Designer.
        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .With(new Win32PlatformOptions
                {
                    OverlayPopups = true
                })
                .WithInterFont()
                .LogToTrace();
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using BrineRia.App.Themes;
using BrineRia.Core;

namespace BrineRia.App;

/// <summary>
/// The start. "--audit-snapshots &lt;folder&gt;" renders the audit screenshots and exits, with no
/// player watching, no network and no usage events. Otherwise the saved settings, the theme,
/// crash reporting and usage events are set up and the main window is shown.
/// </summary>
public partial class App : Application
{
    private static readonly string PendingCrashPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrineRia", "pending-crash.json");

    private AppSettings? settings;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var audit = Array.IndexOf(e.Args, "--audit-snapshots");
        if (audit >= 0 && audit + 1 < e.Args.Length)
        {
            ThemeManager.ApplyAppTheme(AppThemeMode.Light, null);
            try
            {
                await AuditSnapshotRunner.RunAsync(e.Args[audit + 1]);
            }
            finally
            {
                Shutdown();
            }
            return;
        }

        settings = AppSettings.Load();
        ThemeManager.ApplyAppTheme(settings.ThemeMode, settings);
        DispatcherUnhandledException += (_, args) => RecordCrash(args.Exception, "dispatcher");
        AppDomain.CurrentDomain.UnhandledException += (_, args) => RecordCrash(args.ExceptionObject as Exception, "app_domain");
        TaskScheduler.UnobservedTaskException += (_, args) => RecordCrash(args.Exception, "unobserved_task");
        _ = CrashReporter.FlushPendingAsync(PendingCrashPath, settings.AnonymousAnalyticsEnabled, isTestOrAuditMode: false);

        var analytics = new AppAnalytics(UpdateService.CurrentVersion, AnonymousId, settings.AnonymousAnalyticsEnabled);
        _ = analytics.CaptureAsync("app_launched", new Dictionary<string, object?> { ["is_first_launch"] = !settings.HasLaunched });
        if (!settings.HasLaunched)
        {
            settings.HasLaunched = true;
            settings.Save();
        }

        var main = new MainWindow(settings: settings, analytics: analytics);
        MainWindow = main;
        main.Show();
    }

    /// <summary>The anonymous installation id, made and saved on first use.</summary>
    private Guid AnonymousId()
    {
        if (settings!.AnonymousAnalyticsId is not { } id)
        {
            id = Guid.NewGuid();
            settings.AnonymousAnalyticsId = id;
            settings.Save();
        }
        return id;
    }

    /// <summary>
    /// Writes the crash as a pending record. It carries the saved anonymous id only while usage
    /// events are on; no id is made for it, and without one the record has none.
    /// </summary>
    private void RecordCrash(Exception? exception, string kind)
    {
        if (exception is null)
        {
            return;
        }

        var id = settings!.AnonymousAnalyticsEnabled && settings.AnonymousAnalyticsId is { } saved ? "win_" + saved : "";
        CrashReporter.WritePendingCrash(PendingCrashPath, CrashReporter.BuildPayload(exception, kind, UpdateService.CurrentVersion,
            Environment.OSVersion.VersionString, RuntimeInformation.ProcessArchitecture.ToString(), id));
    }
}

/*
 * Builds the app-wide service container, starts the WinUI shell as the single primary instance,
 * and hands long-running work to background tasks. The constructor sets up logging and crash
 * handlers, then builds the container. If building fails, it records the failure and substitutes
 * an empty provider. OnLaunched then runs a fixed sequence: claim the primary instance, create the
 * window, prepare the local store under a timeout, apply the theme, start background jobs and open
 * the first page. Failures in the guarded steps are collected in a list instead of ending startup,
 * and they are shown in one dialog at the end. Notification and push events are marshalled onto
 * the window's dispatcher before they touch the UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using DalroLia.App.Navigation;
using DalroLia.App.Services;
using DalroLia.Core.Ai;
using DalroLia.Core.Books;
using DalroLia.Core.Bulk;
using DalroLia.Core.Calendar;
using DalroLia.Core.Modules;
using DalroLia.Core.Automation;
using DalroLia.Core.Data;
using DalroLia.Core.Email;
using DalroLia.Core.Email.Push;
using DalroLia.Core.Teams;
using DalroLia.Core.Vault;
using DalroLia.Infrastructure.Ai;
using DalroLia.Infrastructure.Calendar;
using DalroLia.Infrastructure.Email;
using DalroLia.Infrastructure.Secrets;
using DalroLia.Infrastructure.Teams;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Controls;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Markup;

// To learn more about WinUI, the WinUI project structure,
// and more about our project templates, see: http://aka.ms/winui-project-info.

namespace DalroLia.App
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : Application, IXamlMetadataProvider
    {
        /// <summary>The app-wide service container, built once in the constructor.</summary>
        public static IServiceProvider Services { get; private set; } = null!;

        /// <summary>The main window.</summary>
        public static Window? MainWindowInstance { get; private set; }

        /// <summary>
        /// The background host; set once it has started.
        /// </summary>
        public static BackgroundHost? Background { get; private set; }
        /// <summary>
        /// Holds either the real MainWindow or the fallback error window. OnLaunched branches on
        /// which one it is, and the error dialog reads its Content to find a XamlRoot.
        /// </summary>
        private Window _window = null!;

        /// <summary>
        /// Upper bound for local-store preparation during launch. When it elapses, startup records
        /// a timeout error and continues with the shell.
        /// </summary>
        private static readonly TimeSpan LocalStoreTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Initializes the singleton application object. This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            // The log file is attached before anything else runs, so the handlers and steps below
            // can write to it from the start.
            Core.Data.StartupLog.UseFile(Core.Data.StartupLog.LogPath);
            Core.Data.StartupLog.Info($"App starting (pid {Environment.ProcessId}, {typeof(App).Assembly.GetName().Version}).");
            // Logs failures from any thread that end the process. IsTerminating shows whether the
            // process is going down.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                Core.Data.StartupLog.Error($"AppDomain unhandled (terminating={e.IsTerminating})",
                    e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString()));
            };
            // Logs exceptions from faulted tasks that nobody awaited, then marks each one observed
            // once it is logged.
            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                Core.Data.StartupLog.Error("Unobserved task exception", e.Exception);
                e.SetObserved();
            };
            // Loads the XAML markup for App. It runs before the UI exception handler is attached
            // and before services are built.
            InitializeComponent();
            // UI-thread exceptions are routed to a handler that logs them, marks them handled and
            // shows at most one dialog.
            UnhandledException += App_UnhandledException;
            try
            {
                // Field initializers run before the constructor body, so _startupErrors already
                // exists if this throws.
                Services = ConfigureServices();
            }
            catch (Exception ex)
            {
                Core.Data.StartupLog.Error("ConfigureServices", ex);
                _startupErrors.Add(("Dienste konfigurieren", ex));
                // An empty provider keeps Services non-null. OnLaunched skips everything that
                // resolves services whenever _startupErrors is non-empty, because any
                // GetRequiredService call on this provider would throw.
                Services = new ServiceCollection().BuildServiceProvider();
            }
        }

        /// <summary>
        /// Collects each failed startup step with its exception. A non-empty list suppresses the
        /// service-dependent part of OnLaunched and produces the summary dialog at the end.
        /// </summary>
        private readonly List<(string Step, Exception Error)> _startupErrors = [];
        /// <summary>
        /// Binary gate so that only one ContentDialog is open at a time. The UI exception handler
        /// checks its count to drop errors while a dialog is already pending.
        /// </summary>
        private readonly SemaphoreSlim _dialogGate = new(1, 1);

        /// <summary>
        /// Invoked when the application is launched normally by the end user.  Other entry points
        /// will be used such as when the application is launched to open a specific file.
        /// </summary>
        /// <param name="args">Details about the launch request and process.</param>
        protected override async void OnLaunched(LaunchActivatedEventArgs args)
        {
            // A second start hands over to the running instance and exits.
            var firstInstance = BackgroundHost.TryBecomePrimaryInstance(out var pipeOwner);
            // pipeOwner is a status text from the instance check, and it is logged whether or not
            // this instance wins.
            Core.Data.StartupLog.Info(pipeOwner);
            // The losing instance exits with code 0 before it creates any window or touches
            // services.
            if (!firstInstance)
            {
                Environment.Exit(0);
                return;
            }

            // If MainWindow construction throws, a plain fallback window shows the exception text
            // instead. Its type also prevents every MainWindow-only step below from running.
            try
            {
                _window = new MainWindow(startedInBackground: false);
                Core.Data.StartupLog.Info("MainWindow created.");
            }
            catch (Exception ex)
            {
                Core.Data.StartupLog.Error("MainWindow construction", ex);
                _startupErrors.Add(("Hauptfenster", ex));
                _window = CreateFallbackWindow(ex);
            }
            // Published statically before activation so other code can reach the window as soon as
            // it is shown.
            MainWindowInstance = _window;
            _window.Closed += (_, _) => Core.Data.StartupLog.Info("Main window closed.");
            _window.Activate();
            Core.Data.StartupLog.Info("Window activated.");

            // Background host: a start in the background hides the window to the tray right away.
            if (_window is MainWindow growWindow)
            {
                // The background host is created only for a real MainWindow, and it is stored in
                // Background only when Start returns true. ShowMain falls back to plain activation
                // when Background is null.
                var background = new BackgroundHost(growWindow);
                // When Start fails, Background stays null and the window simply stays visible.
                if (background.Start())
                {
                    Background = background;
                    // A launch flagged as background hides the window to the tray immediately and
                    // fades the splash while the rest of startup continues.
                    if (BackgroundHost.StartedInBackground)
                    {
                        background.HideToTray();
                        _ = growWindow.HideSplashAsync(animate: true);
                    }
                }
            }

            // Skipped entirely when ConfigureServices or window construction failed, because the
            // steps below need both a working container and a MainWindow.
            if (_window is MainWindow main && _startupErrors.Count == 0)
            {
                try
                {
                    // The local store is prepared off the UI thread, bounded by a timeout.
                    var prepare = Task.Run(() => LocalStoreStartup.PrepareAsync(Services));
                    // WhenAny races preparation against the 30-second delay. If the delay finishes
                    // first, done is the delay task and a TimeoutException is thrown. Its message
                    // formats TotalSeconds with "0", so 30 renders as "30".
                    var done = await Task.WhenAny(prepare, Task.Delay(LocalStoreTimeout)).ConfigureAwait(true);
                    // The comparison is by reference: only the prepare task itself counts as
                    // completion.
                    if (done != prepare)
                    {
                        throw new TimeoutException(
                            $"Lokale Datenbank nicht innerhalb von {LocalStoreTimeout.TotalSeconds:0} s bereit " +
                            "(gesperrt durch eine andere Instanz?).");
                    }
                    // Awaiting the already-finished task again rethrows any exception from
                    // preparation, so a failed store lands in the catch below instead of being
                    // lost.
                    await prepare.ConfigureAwait(true);
                    Core.Data.StartupLog.Info("Local store ready.");

                    // The theme is applied as soon as the store is ready.
                    try
                    {
                        var settings = Services.GetRequiredService<SettingsService>();
                        // The theme is read from the "ui.theme" setting, which needs the store
                        // prepared above. A failure here is only a warning and does not count as a
                        // startup error.
                        AppThemeApplier.Apply(main, await settings.GetPlainAsync("ui.theme").ConfigureAwait(true));
                    }
                    catch (Exception ex)
                    {
                        Core.Diagnostics.AppLog.Warning("E-Mail", "Darstellung beim Start nicht gesetzt: " + ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    Core.Data.StartupLog.Error("Local store startup", ex);
                    _startupErrors.Add(("Lokale Datenbank", ex));
                }

                // Model lists are refreshed in the background; startup does not wait for them.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Runs on the thread pool and is never awaited. RefreshIfStaleAsync yields
                        // one outcome per source, and only failed outcomes are logged, each with
                        // its own source name.
                        var catalog = Services.GetRequiredService<ModelCatalogService>();
                        foreach (var outcome in await catalog.RefreshIfStaleAsync())
                        {
                            if (!outcome.Success)
                            {
                                Core.Diagnostics.AppLog.Warning("E-Mail", $"Modellliste {outcome.Source} nicht aktualisiert: {outcome.Error}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Core.Diagnostics.AppLog.Warning("E-Mail", "Modelllisten nicht aktualisiert: " + ex.Message);
                    }
                });

                // Background host settings are loaded before the shell is used.
                await BackgroundHost.LoadSettingsAsync(Services.GetRequiredService<SettingsService>()).ConfigureAwait(true);

                // Bulk mail: recover interrupted sends, then keep the queue running.
                _ = Task.Run(async () =>
                {
                    // Any exception from recovery or from the queue loop ends this background task
                    // after one error log entry. Nothing restarts it.
                    try
                    {
                        // The bulk service is resolved inside the task, so a registration error
                        // surfaces here as a log entry instead of breaking launch.
                        var bulk = Services.GetRequiredService<IBulkMailService>();
                        // Recovery must finish before the queue starts, so that sends interrupted
                        // in an earlier run are dealt with before new work begins.
                        await bulk.RecoverAsync();
                        // CancellationToken.None means the queue loop is not cancelled from this
                        // method and runs as long as the loop keeps going.
                        await bulk.RunAsync(CancellationToken.None);
                    }
                    catch (Exception exception)
                    {
                        Core.Diagnostics.AppLog.Error("E-Mail", "Serienmail-Versand konnte nicht gestartet werden.", exception);
                    }
                });

                // Awaited before the first navigation, outside any try block.
                await main.StartModuleTrackingAsync();

                // Both the opening of the start page and the briefing check are guarded as one
                // step. A failure in either is recorded as a single startup error.
                try
                {
                    // Navigates synchronously to the start page before the briefing check, which
                    // may open something on top of it.
                    main.OpenHeuteOnColdStart();
                    Core.Data.StartupLog.Info("Initial navigation done.");
                    // ConfigureAwait(true) keeps the continuation on the UI thread, which the
                    // remaining window calls need.
                    await main.OpenMorningBriefingIfDueAsync().ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    Core.Data.StartupLog.Error("Initial navigation", ex);
                    _startupErrors.Add(("Heute öffnen", ex));
                }

                // Push and notifications run in exactly ONE instance — the primary one.
                if (BackgroundHost.OwnsPrimaryInstance)
                {
                    // Runs only in the instance that holds the primary lock, so push connections
                    // and notifications are not duplicated across processes.
                    StartMailPushAndNotifications(main);
                    // The sync service is started here beside push, under the same
                    // primary-instance condition.
                    Services.GetRequiredService<DalroLia.App.Services.SellenoSyncService>().StartBackground();
                }
                else
                {
                    Core.Data.StartupLog.Info("Push und Automatisierung bleiben bei der Instanz, die die Sperre hält.");
                }
            }
            // The startup screen leaves once the shell is up.
            if (_window is MainWindow splashWindow)
            {
                // Runs even when the store or services failed, so the splash never stays up over a
                // MainWindow.
                await splashWindow.HideSplashAsync().ConfigureAwait(true);
            }

            // The summary is shown only after the splash has gone, so the dialog appears over the
            // real shell.
            if (_startupErrors.Count > 0)
            {
                // Each entry becomes "Step: ExceptionType — Message", and entries are separated by
                // a blank line. A timed-out store therefore reads "Lokale Datenbank:
                // TimeoutException — Lokale Datenbank nicht innerhalb von 30 s bereit …".
                var summary = string.Join("\n\n", _startupErrors.Select(e => $"{e.Step}: {e.Error.GetType().Name} — {e.Error.Message}"));
                await ShowErrorDialogAsync("Fehler beim Start", summary).ConfigureAwait(true);
            }

            // The book library syncs once the shell is up, only in the primary instance.
            if (BackgroundHost.OwnsPrimaryInstance)
            {
                // Not awaited: the sync runs after launch finishes, and its errors go only to the
                // startup log.
                _ = StartBooksSyncOnLaunchAsync();
            }
        }

        /// <summary>
        /// Shows a modal message over the current window once its content has loaded. The call is
        /// serialized by _dialogGate and gives up quietly when no XamlRoot can be obtained.
        /// </summary>
        private async Task ShowErrorDialogAsync(string title, string message)
        {
            // Waits instead of skipping, so errors queued while another dialog is open are shown
            // one after another.
            await _dialogGate.WaitAsync().ConfigureAwait(true);
            try
            {
                // The fallback window's content is a ScrollViewer, which is also a
                // FrameworkElement, so this path works for both window types.
                var content = _window?.Content as FrameworkElement;
                // A dialog needs a XamlRoot from loaded content. Until the content is loaded, the
                // method waits for its Loaded event below.
                if (content?.XamlRoot is null || !content.IsLoaded)
                {
                    // TrySetResult is used because the Loaded handler and the IsLoaded check below
                    // may both try to complete it.
                    var loaded = new TaskCompletionSource();
                    if (content is not null)
                    {
                        // The handler is kept in a variable so it can be unsubscribed once waiting
                        // ends.
                        RoutedEventHandler onLoaded = (_, _) => loaded.TrySetResult();
                        content.Loaded += onLoaded;
                        // Checked again after subscribing, because Loaded may have fired between
                        // the first IsLoaded check and the subscription, and would then never fire
                        // again.
                        if (content.IsLoaded)
                        {
                            loaded.TrySetResult();
                        }

                        // Waits at most 10 seconds. A timeout simply falls through to the XamlRoot
                        // check.
                        await Task.WhenAny(loaded.Task, Task.Delay(TimeSpan.FromSeconds(10))).ConfigureAwait(true);
                        content.Loaded -= onLoaded;
                    }
                }

                // With no content, or content that never got a XamlRoot, the message is dropped;
                // it was already written to the log by the caller.
                if (content?.XamlRoot is null)
                {
                    return;
                }

                // The text is selectable and ends with the startup log path, so details can be
                // copied or looked up.
                var dialog = new ContentDialog
                {
                    Title = title,
                    Content = new TextBlock { Text = message + "\n\nDetails: " + StartupLog.LogPath, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
                    CloseButtonText = "OK",
                    XamlRoot = content.XamlRoot,
                };
                // Held under the gate until the user closes the dialog, because only one
                // ContentDialog can be open at a time.
                await dialog.ShowAsync();
            }
            catch (Exception ex)
            {
                StartupLog.Error("Error dialog", ex);
            }
            finally
            {
                // Released in finally so that a failed or skipped dialog does not block later
                // dialogs.
                _dialogGate.Release();
            }
        }

        /// <summary>
        /// Handles exceptions raised on the UI thread. Marking them handled keeps the app running
        /// after they are logged.
        /// </summary>
        private void App_UnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
        {
            StartupLog.Error("UI unhandled exception", e.Exception);
            // Set before the gate check, so the exception is handled even when no dialog is shown
            // for it.
            e.Handled = true;
            // Only one error dialog at a time.
            if (_dialogGate.CurrentCount == 0)
            {
                return;
            }

            // A count of zero means a dialog is open or pending, and this error has then already
            // been logged only. Otherwise the dialog runs without being awaited, because the
            // handler is synchronous.
            _ = ShowErrorDialogAsync("Unerwarteter Fehler", e.Exception.GetType().Name + " — " + e.Exception.Message);
        }

        /// <summary>
        /// A minimal window built without services or XAML resources. It shows the full exception
        /// text, including the stack trace, together with the log path.
        /// </summary>
        private static Window CreateFallbackWindow(Exception ex) => new Window
        {
            Title = "Ralvodex — Startfehler",
            Content = new ScrollViewer
            {
                Content = new TextBlock
                {
                    Margin = new Microsoft.UI.Xaml.Thickness(24),
                    TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true,
                    Text = $"Das Hauptfenster konnte nicht geladen werden.\n\n{ex}\n\nLog: {StartupLog.LogPath}",
                },
            },
        };

        /// <summary>
        /// Wires notifications, chat polling, the automation runner and mail push together. Any
        /// exception during wiring is logged once and stops the rest of this setup, so later
        /// services may not be started.
        /// </summary>
        private static void StartMailPushAndNotifications(MainWindow main)
        {
            try
            {
                // Register runs before the handlers are attached and before the pending launch
                // target is taken.
                var notifications = Services.GetRequiredService<MailNotificationService>();
                notifications.Register();
                // Notification activations may arrive off the UI thread, so each open request is
                // queued onto the window's dispatcher.
                notifications.OpenRequested += (_, target) => main.DispatcherQueue.TryEnqueue(() => OpenMailFromNotification(main, target));
                notifications.WhatsAppOpenRequested += (_, _) => main.DispatcherQueue.TryEnqueue(() => OpenWhatsAppFromNotification(main));
                // Handles an app start caused by clicking a notification. A mail target takes
                // precedence, and the WhatsApp target is checked only when no mail target is
                // pending.
                if (notifications.TakeLaunchTarget() is { } launchTarget)
                {
                    OpenMailFromNotification(main, launchTarget);
                }
                else if (notifications.TakeLaunchWhatsApp())
                {
                    OpenWhatsAppFromNotification(main);
                }

                // This handler is attached after the launch-target check, and it only covers chat
                // requests that arrive later.
                notifications.OpenTeamsChatRequested += (_, chatId) => main.DispatcherQueue.TryEnqueue(() => OpenTeamsFromNotification(main, chatId));
                // Started here, so chat polling also runs only in the primary instance.
                Services.GetRequiredService<DalroLia.App.Services.TeamsPollingService>().Start();

                // Resolved once and captured by the push handler, so every arrival reuses the same
                // automation service.
                var automation = Services.GetRequiredService<IAutomationService>();
                var runner = Services.GetRequiredService<AutomationRunner>();
                // A snoozed mail that wakes both refreshes the mailbox views on the UI thread and
                // raises a new-mail notification for the items it carries.
                runner.SnoozeWoke += (_, woke) =>
                {
                    main.DispatcherQueue.TryEnqueue(InboxShellState.NotifyMailboxesChanged);
                    _ = notifications.ShowNewMailAsync(woke);
                };
                runner.FollowUpDue += (_, due) =>
                {
                    main.DispatcherQueue.TryEnqueue(InboxShellState.NotifyMailboxesChanged);
                    _ = notifications.ShowNewMailAsync(due);
                };
                // Started after both handlers are attached, so early SnoozeWoke or FollowUpDue
                // events are not missed.
                runner.Start();
                // Push is resolved only after the runner has started.
                var push = Services.GetRequiredService<MailPushService>();
                // For each push arrival, the mailbox views are refreshed, an optional notification
                // is shown, and automation runs on the unread list. The notification and the
                // automation are fire-and-forget.
                push.MailArrived += (_, e) =>
                {
                    main.DispatcherQueue.TryEnqueue(InboxShellState.NotifyMailboxesChanged);
                    // ShouldNotify lets the push service suppress the popup, while views and
                    // automation still update.
                    if (e.ShouldNotify)
                    {
                        _ = notifications.ShowNewMailAsync(e.Result.Unread);
                    }

                    // Not awaited; its failures are caught and logged inside ApplyAutomationAsync.
                    _ = ApplyAutomationAsync(automation, e.Result.Unread, main);
                };
                // Any change to mailboxes also refreshes the push accounts. Automation that
                // changes mail therefore reconnects push through this same path.
                InboxShellState.MailboxesChanged += (_, _) => RefreshMailPushAsync(push);
                // Initial call so that push connects to the current accounts right away, without
                // waiting for a first change event.
                RefreshMailPushAsync(push);
            }
            catch (Exception ex)
            {
                Core.Diagnostics.AppLog.Error("E-Mail", "Push und Benachrichtigungen konnten nicht gestartet werden.", ex);
            }
        }

        /// <summary>
        /// Runs the automation rules on newly arrived unread mail and refreshes mailbox views only
        /// when at least one message was acted on. Errors become warnings.
        /// </summary>
        private static async Task ApplyAutomationAsync(IAutomationService automation, IReadOnlyList<NewMailInfo> unread, MainWindow main)
        {
            try
            {
                // An empty list skips the call entirely. Otherwise the returned count decides the
                // refresh: 0 leaves the views alone, and 3 triggers one refresh.
                if (unread.Count > 0 && await automation.ProcessNewMailAsync(unread).ConfigureAwait(false) > 0)
                {
                    main.DispatcherQueue.TryEnqueue(InboxShellState.NotifyMailboxesChanged);
                }
            }
            catch (Exception ex)
            {
                Core.Diagnostics.AppLog.Warning("E-Mail", "Automatisierung konnte nicht ausgeführt werden: " + ex.Message);
            }
        }

        /// <summary>
        /// Moves the account refresh onto the thread pool so event handlers on the UI thread are
        /// not held up by network work. Failures are downgraded to warnings.
        /// </summary>
        private static async Task RefreshMailPushAsync(MailPushService push)
        {
            try
            {
                // ConfigureAwait(false) because nothing after the await needs the UI thread.
                await Task.Run(() => push.RefreshAccountsAsync()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Core.Diagnostics.AppLog.Warning("E-Mail", "Push-Konten konnten nicht aktualisiert werden: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows the window through the background host when it is alive, otherwise activates it.
        /// </summary>
        private static void ShowMain(MainWindow main)
        {
            // When the background host is alive, it handles showing the window, for example from
            // the tray. Without it, the window is activated directly.
            if (Background is { } background)
            {
                background.ShowWindow();
            }
            else
            {
                main.Activate();
            }
        }

        /// <summary>
        /// Brings the window forward and opens the chat page for a notification. Guid.Empty means
        /// no specific chat and is stored as null before navigating.
        /// </summary>
        private static void OpenTeamsFromNotification(MainWindow main, Guid chatId)
        {
            try
            {
                // A minimized window is restored before it is shown, so the chat page becomes
                // visible.
                if (main.AppWindow.Presenter is OverlappedPresenter presenter && presenter.State == OverlappedPresenterState.Minimized)
                {
                    presenter.Restore();
                }
                ShowMain(main);
                // The requested chat is passed through a static before navigation, so the chat
                // page can read it when it loads. For example, Guid.Empty becomes null and the
                // page opens with no chat preselected.
                TeamsChatNavigation.RequestedChatId = chatId == Guid.Empty ? null : chatId;
                main.NavigateTo("teams");
            }
            catch (Exception ex)
            {
                Core.Diagnostics.AppLog.Error("Teams", "Teams-Chat aus der Benachrichtigung konnte nicht geöffnet werden.", ex);
            }
        }

        /// <summary>
        /// Same restore-and-show sequence as the other notification handlers, then navigates to the
        /// "whatsapp" route.
        /// </summary>
        private static void OpenWhatsAppFromNotification(MainWindow main)
        {
            try
            {
                if (main.AppWindow.Presenter is OverlappedPresenter presenter && presenter.State == OverlappedPresenterState.Minimized)
                {
                    presenter.Restore();
                }
                ShowMain(main);
                main.NavigateTo("whatsapp");
            }
            catch (Exception ex)
            {
                Core.Diagnostics.AppLog.Error("WhatsApp", "WhatsApp aus der Benachrichtigung konnte nicht geöffnet werden.", ex);
            }
        }

        /// <summary>
        /// Restores and shows the window, then opens the inbox folder of the notified account at
        /// the notified thread.
        /// </summary>
        private static void OpenMailFromNotification(MainWindow main, MailNotificationTarget target)
        {
            try
            {
                if (main.AppWindow.Presenter is OverlappedPresenter presenter && presenter.State == OverlappedPresenterState.Minimized)
                {
                    presenter.Restore();
                }
                ShowMain(main);
                // The folder is fixed to "inbox", while account and thread come from the
                // notification target.
                main.OpenMailbox(target.AccountId, "inbox", target.ThreadId);
            }
            catch (Exception ex)
            {
                Core.Diagnostics.AppLog.Error("E-Mail", "Mail aus der Benachrichtigung konnte nicht geöffnet werden.", ex);
            }
        }

        /// <summary>
        /// Fire-and-forget library sync at launch. Exceptions end in the startup log instead of
        /// going unobserved.
        /// </summary>
        private static async Task StartBooksSyncOnLaunchAsync()
        {
            try
            {
                await Services.GetRequiredService<IHtmlLibraryService>().SyncAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Core.Data.StartupLog.Error("Books first-launch sync", ex);
            }
        }

        /// <summary>
        /// Registers every service as a singleton, except the transient database context at the
        /// end. Factories run on first resolution, so registration order between different service
        /// types does not affect the result.
        /// </summary>
        private static IServiceProvider ConfigureServices()
        {
            // If building this collection throws, the constructor falls back to an empty provider
            // and records the error.
            var services = new ServiceCollection();

            // Erst Secrets, dann alles andere, das Credentials rueckschluesselt.
            services.AddSingleton<ISecretVault, DpapiSecretVault>();

            // App-Einstellungen (Theme).
            services.AddSingleton<SettingsService>();

            // E-Mail: Credentials, OAuth, Transport hinter Interfaces registrieren.
            services.AddSingleton<IEmailCredentialStore, EmailCredentialStore>();
            // One shared Lazy wraps the token provider, so it is created only on first use of
            // Value, and mail and Graph tokens then use the same instance.
            services.AddSingleton(sp =>
            {
                var vault = sp.GetRequiredService<ISecretVault>();
                return new Lazy<MsalEmailOAuthTokenProvider>(() => new MsalEmailOAuthTokenProvider(vault));
            });
            // Mail token consumers get a wrapper that reads msal.Value only when called, which
            // keeps provider creation off the container-build path.
            services.AddSingleton<IEmailOAuthTokenProvider>(sp =>
            {
                var msal = sp.GetRequiredService<Lazy<MsalEmailOAuthTokenProvider>>();
                return new LazyEmailOAuthTokenProvider(() => msal.Value);
            });

            // Graph-Token teilt dieselbe MSAL-Identitaet wie Mail.
            services.AddSingleton<IGraphTokenProvider>(sp =>
            {
                var msal = sp.GetRequiredService<Lazy<MsalEmailOAuthTokenProvider>>();
                return new LazyGraphTokenProvider(() => msal.Value);
            });
            // One transport instance is registered by concrete type, and each interface
            // registration below forwards to it, so they all share one object.
            services.AddSingleton<MailKitEmailTransport>(sp => new MailKitEmailTransport(
                sp.GetRequiredService<IEmailOAuthTokenProvider>()));
            // Forwarding via GetRequiredService means these interfaces return that same singleton,
            // not a new transport each.
            services.AddSingleton<IEmailTransport>(sp => sp.GetRequiredService<MailKitEmailTransport>());
            services.AddSingleton<IEmailSyncTransport>(sp => sp.GetRequiredService<MailKitEmailTransport>());
            services.AddSingleton<IEmailDraftTransport>(sp => sp.GetRequiredService<MailKitEmailTransport>());
            services.AddSingleton<IEmailConnectionTester>(sp => new MailKitEmailConnectionTester(
                sp.GetRequiredService<IEmailOAuthTokenProvider>()));
            services.AddSingleton<IMailDomainProbe>(_ => new MailDomainProbe());

            // Frische DbContext-Instanz pro Service-Aufruf: schliesst die Lebenszeit ueber den gesamten
            // App-Lauf aus und haelt SQLite-Kurzverbindungen bei jeder Operation.
            services.AddSingleton<Func<VelrorixDbContext>>(_ => () => DatabaseBootstrap.Create());
            // Registered by concrete type as well, because both the module-refreshing wrapper and
            // the account source below consume the unwrapped service.
            services.AddSingleton(sp => new EmailAccountService(
                sp.GetRequiredService<Func<VelrorixDbContext>>(),
                sp.GetRequiredService<IEmailCredentialStore>()));
            // The activation service is passed as a function and resolved only when the wrapper
            // calls it, not when the wrapper is constructed.
            services.AddSingleton<IEmailAccountService>(sp => new ModuleRefreshingEmailAccountService(
                sp.GetRequiredService<EmailAccountService>(),
                () => sp.GetRequiredService<IModuleActivationService>()));
            services.AddSingleton(sp => new Microsoft365AccountSource(
                sp.GetRequiredService<EmailAccountService>(),
                sp.GetRequiredService<IEmailCredentialStore>()));
            services.AddSingleton<IMicrosoft365AccountSource>(sp => sp.GetRequiredService<Microsoft365AccountSource>());
            services.AddSingleton<IMicrosoft365CredentialSource>(sp => sp.GetRequiredService<Microsoft365AccountSource>());
            // Each data service takes the context factory rather than a context, so it creates
            // short-lived contexts per operation.
            services.AddSingleton<IEmailInboxService>(sp => new EmailInboxService(
                sp.GetRequiredService<Func<VelrorixDbContext>>(),
                sp.GetRequiredService<IEmailCredentialStore>(),
                sp.GetRequiredService<IEmailSyncTransport>()));
            services.AddSingleton<IEmailDraftService>(sp => new EmailDraftService(
                sp.GetRequiredService<Func<VelrorixDbContext>>(),
                sp.GetRequiredService<IEmailCredentialStore>(),
                sp.GetRequiredService<IEmailDraftTransport>()));
            services.AddSingleton<INetworkStatus, SystemNetworkStatus>();
            // The push service receives a connector factory that builds one push connector per
            // credentials set. All connectors share the single token provider captured here.
            services.AddSingleton(sp =>
            {
                var dbFactory = sp.GetRequiredService<Func<VelrorixDbContext>>();
                var credentialsStore = sp.GetRequiredService<IEmailCredentialStore>();
                var inbox = sp.GetRequiredService<IEmailInboxService>();
                var tokens = sp.GetRequiredService<IEmailOAuthTokenProvider>();
                return new MailPushService(
                    dbFactory,
                    credentialsStore,
                    inbox,
                    credentials => new MailKitPushConnector(credentials, tokens),
                    MailKitEmailTransport.ImapPoolKey,
                    sp.GetRequiredService<INetworkStatus>());
            });
            // Notifications depend on the gate, which in turn reads from the database through the
            // context factory.
            services.AddSingleton<INotificationGate>(sp => new NotificationGate(sp.GetRequiredService<Func<VelrorixDbContext>>()));
            services.AddSingleton(sp => new MailNotificationService(
                sp.GetRequiredService<SettingsService>(),
                sp.GetRequiredService<INotificationGate>()));

            // WinUI-Shell bleibt ueber Services/Routen vom Mailbox-Domaenenmodell getrennt.
            services.AddSingleton<IEmailMailboxTransport>(sp => sp.GetRequiredService<MailKitEmailTransport>());
            services.AddSingleton<IEmailMailActionService>(sp => new EmailMailActionService(
                sp.GetRequiredService<Func<VelrorixDbContext>>(),
                sp.GetRequiredService<IEmailCredentialStore>(),
                sp.GetRequiredService<IEmailMailboxTransport>()));
            // This client owns its own HttpClient with default settings, separate from the clients
            // created for bulk mail and chat.
            services.AddSingleton<IGraphMailFolderClient>(sp => new GraphMailFolderClient(
                new HttpClient(),
                sp.GetRequiredService<IGraphTokenProvider>()));
            services.AddSingleton<IMailboxFolderService>(sp => new MailboxFolderService(
                sp.GetRequiredService<Func<VelrorixDbContext>>(),
                sp.GetRequiredService<IEmailCredentialStore>(),
                sp.GetRequiredService<IEmailMailboxTransport>(),
                sp.GetRequiredService<IGraphMailFolderClient>()));
            services.AddSingleton<IEmailSearchService>(sp => new EmailSearchService(
                sp.GetRequiredService<Func<VelrorixDbContext>>(),
                sp.GetRequiredService<IEmailCredentialStore>(),
                sp.GetRequiredService<IEmailMailboxTransport>()));
            services.AddSingleton<IEmailSignatureService>(sp => new EmailSignatureService(
                sp.GetRequiredService<Func<VelrorixDbContext>>()));
            services.AddSingleton<IRemoteContentTrustService>(sp => new RemoteContentTrustService(
                sp.GetRequiredService<Func<VelrorixDbContext>>()));
            services.AddSingleton<IContactService>(sp => new ContactService(
                sp.GetRequiredService<Func<VelrorixDbContext>>()));
            // The fourth constructor argument is passed as null; the remaining dependencies are
            // resolved from the container.
            services.AddSingleton<IEmailSendService>(sp => new EmailSendService(
                sp.GetRequiredService<Func<VelrorixDbContext>>(),
                sp.GetRequiredService<IEmailCredentialStore>(),
                sp.GetRequiredService<IEmailTransport>(),
                null,
                sp.GetRequiredService<IEmailSignatureService>()));
            // The bulk sender combines a transport-based sender and a Graph-based sender, both
            // built here with their dependencies. The Graph sender uses its own HttpClient with a
            // 60-second timeout.
            services.AddSingleton<IBulkMailSender>(sp => new BulkMailSender(
                new TransportBulkMailSender(
                    sp.GetRequiredService<IEmailCredentialStore>(),
                    sp.GetRequiredService<IEmailTransport>(),
                    sp.GetRequiredService<IEmailSignatureService>()),
                new GraphBulkMailSender(
                    sp.GetRequiredService<IEmailCredentialStore>(),
                    sp.GetRequiredService<IGraphTokenProvider>(),
                    new HttpClient { Timeout = TimeSpan.FromSeconds(60) },
                    sp.GetRequiredService<IEmailSignatureService>()),
                sp.GetRequiredService<IEmailCredentialStore>()));
            // The same singleton is resolved in OnLaunched for recovery and for the queue loop.
            services.AddSingleton<IBulkMailService>(sp => new BulkMailService(
                sp.GetRequiredService<Func<VelrorixDbContext>>(),
                sp.GetRequiredService<IBulkMailSender>()));
            // Depends on services registered further down. This works because resolution happens
            // only when the singleton is first requested.
            services.AddSingleton<IAutomationAiDrafts>(sp => new AutomationAiDrafts(
                sp.GetRequiredService<IAiProviderResolver>(),
                sp.GetRequiredService<IReplySuggestionService>()));
            services.AddSingleton<IAutomationService>(sp => new AutomationService(
                sp.GetRequiredService<Func<VelrorixDbContext>>(),
                sp.GetRequiredService<IEmailSendService>(),
                sp.GetRequiredService<IEmailMailActionService>(),
                sp.GetRequiredService<IEmailInboxService>(),
                sp.GetRequiredService<IEmailDraftService>(),
                aiDrafts: sp.GetRequiredService<IAutomationAiDrafts>()));
            services.AddSingleton<ISnoozeService>(sp => new SnoozeService(
                sp.GetRequiredService<Func<VelrorixDbContext>>()));
            services.AddSingleton<IFollowUpService>(sp => new FollowUpService(
                sp.GetRequiredService<Func<VelrorixDbContext>>()));
            services.AddSingleton<IBlockedSenderService>(sp => new BlockedSenderService(
                sp.GetRequiredService<Func<VelrorixDbContext>>()));
            services.AddSingleton<ITextSnippetService>(sp => new TextSnippetService(
                sp.GetRequiredService<Func<VelrorixDbContext>>()));

            // Kalender: Microsoft Graph und Google.
            services.AddSingleton<IGraphCalendarClient>(sp => new GraphCalendarClient(
                sp.GetRequiredService<IGraphTokenProvider>()));
            services.AddSingleton<VaultRemoteProvider>();
            services.AddSingleton<IVaultRemoteProvider>(sp => sp.GetRequiredService<VaultRemoteProvider>());
            services.AddSingleton<IVaultService>(sp => new VaultService(
                sp.GetRequiredService<Func<VelrorixDbContext>>(),
                sp.GetRequiredService<IVaultRemoteProvider>(),
                sp.GetRequiredService<IAiProviderResolver>()));
            services.AddSingleton<UndoSendController>();
            services.AddSingleton<AutomationRunner>();
            services.AddSingleton<ITeamCollaborationService>(sp => new TeamCollaborationService(
                sp.GetRequiredService<Func<VelrorixDbContext>>(),
                sp.GetRequiredService<IEmailSendService>(),
                sp.GetRequiredService<IEmailInboxService>()));
            services.AddSingleton<IUnsubscribeHttpClient, UnsubscribeHttpClient>();
            services.AddSingleton<IEmailUnsubscribeService>(sp => new EmailUnsubscribeService(
                sp.GetRequiredService<Func<VelrorixDbContext>>(),
                sp.GetRequiredService<IUnsubscribeHttpClient>()));
            services.AddSingleton<ILearningStore>(sp => new LearningStore(
                sp.GetRequiredService<Func<VelrorixDbContext>>()));
            // Resolved by several services registered above it, such as the vault and automation
            // drafts. That is valid because the factory runs on first request, not at
            // registration.
            services.AddSingleton<IAiProviderResolver>(sp => new AiProviderResolver(
                sp.GetRequiredService<ISecretVault>(),
                sp.GetRequiredService<Func<VelrorixDbContext>>()));
            services.AddSingleton<ModelCatalogService>(sp => new ModelCatalogService(
                sp.GetRequiredService<ISecretVault>(),
                sp.GetRequiredService<Func<VelrorixDbContext>>()));
            // Rechtschreibkorrektur ueber Groq.
            services.AddSingleton<Core.Spelling.ISpellCorrectionClient>(sp =>
            {
                var settings = sp.GetRequiredService<SettingsService>();
                // The model name is looked up through the setting on every call instead of being
                // captured once here.
                return new GroqSpellCorrectionClient(
                    sp.GetRequiredService<ISecretVault>(),
                    // This is the user's model choice: read through to the setting on every call.
                    modelLookup: ct => settings.GetPlainAsync("ai.groq.model", ct));
            });
            // The body loader wraps the inbox service so reply suggestions can fetch message
            // bodies.
            services.AddSingleton<IReplySuggestionService>(sp => new ReplySuggestionService(
                sp.GetRequiredService<Func<VelrorixDbContext>>(),
                sp.GetRequiredService<IAiProviderResolver>(),
                sp.GetRequiredService<ILearningStore>(),
                new InboxMessageBodyLoader(sp.GetRequiredService<IEmailInboxService>())));
            services.AddSingleton<IConversationBriefService>(sp => new ConversationBriefService(
                sp.GetRequiredService<Func<VelrorixDbContext>>(),
                sp.GetRequiredService<IAiProviderResolver>()));
            services.AddSingleton<IMailTranslationService>(sp => new MailTranslationService(
                sp.GetRequiredService<IAiProviderResolver>()));
            services.AddSingleton<IPersonTimelineService>(sp => new PersonTimelineService(
                sp.GetRequiredService<Func<VelrorixDbContext>>()));
            services.AddSingleton<IBriefingService>(sp => new BriefingService(
                sp.GetRequiredService<Func<VelrorixDbContext>>()));
            services.AddSingleton<DalroLia.App.Services.SellenoSyncService>();

            services.AddSingleton<ICommandPaletteService>(sp => new CommandPaletteService(
                sp.GetRequiredService<Func<VelrorixDbContext>>()));
            services.AddSingleton<IGoogleCalendarClient>(sp => new GoogleCalendarClient(
                sp.GetRequiredService<Func<VelrorixDbContext>>(),
                sp.GetRequiredService<ISecretVault>()));
            services.AddSingleton<ICalendarService>(sp => new CalendarService(
                sp.GetRequiredService<Func<VelrorixDbContext>>(),
                sp.GetRequiredService<IGoogleCalendarClient>()));
            // The probe reads settings, the database and the account source to decide which
            // modules are configured. The activation service below combines it with the stored
            // enabled flags.
            services.AddSingleton<IModuleConfigurationProbe>(sp => new ModuleConfigurationProbe(
                sp.GetRequiredService<SettingsService>(),
                sp.GetRequiredService<Func<VelrorixDbContext>>(),
                sp.GetRequiredService<IMicrosoft365AccountSource>()));
            services.AddSingleton<IModuleEnabledStore>(sp => new DbModuleEnabledStore(
                sp.GetRequiredService<Func<VelrorixDbContext>>()));
            // This is the activation service that the email-account wrapper resolves on demand.
            services.AddSingleton<IModuleActivationService>(sp => new ModuleActivationService(
                sp.GetRequiredService<IModuleConfigurationProbe>(),
                sp.GetRequiredService<IModuleEnabledStore>()));

            // Chat calls use a dedicated HttpClient with a five-minute timeout.
            services.AddSingleton<IMicrosoftGraphChatClient>(sp => new MicrosoftGraphChatClient(
                new GraphChatApi(new HttpClient { Timeout = TimeSpan.FromMinutes(5) }),
                sp.GetRequiredService<IGraphTokenProvider>(),
                sp.GetRequiredService<IMicrosoft365CredentialSource>()));
            services.AddSingleton<ITeamsChatService>(sp => new TeamsChatService(
                sp.GetRequiredService<Func<VelrorixDbContext>>(),
                sp.GetRequiredService<IMicrosoftGraphChatClient>(),
                sp.GetRequiredService<IMicrosoft365AccountSource>()));
            services.AddSingleton<TeamsPollingService>();
            // Created with no dependencies; OnLaunched resolves it for the launch sync.
            services.AddSingleton<IHtmlLibraryService>(_ => new HtmlLibraryService());

            // A transient registration: each direct resolution of the context gets a fresh
            // instance, separate from the singleton factory registered earlier.
            services.AddTransient(_ => DatabaseBootstrap.Create());
            // Builds the provider once. Singletons inside it are created lazily on first
            // resolution, not here.
            return services.BuildServiceProvider();
        }
    }
}

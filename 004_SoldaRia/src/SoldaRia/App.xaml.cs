/*
 * Starts the WPF application and picks one of four paths from the command-line arguments: shut
 * down when none are given, show help and exit, run the gRPC server headless in this process, or
 * create the main window. Configuration is loaded first. The UI culture is then set from the raw
 * arguments. After that the arguments are parsed and selected values are written into environment
 * variables and the in-memory AppConfig. The headless path hands control to a background task that
 * keeps the server alive until Ctrl+C or process exit, then stops it and shuts down the
 * dispatcher.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging;
using SoldaRia.Configuration;
using SoldaRia.Localization;
using SoldaRia.Models;
using SoldaRia.Services;

namespace SoldaRia
{
    /// <summary>
    /// Interaktionslogik für "App.xaml"
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Starts as a default instance, so the property is not null even when startup returns
        /// early on an empty argument list, before any parsing.
        /// </summary>
        public CommandLineArgs CommandLineArgs { get; private set; } = new CommandLineArgs();

        /// <summary>
        /// Process id that attaches to the console of the parent process (the shell that started the application).
        /// </summary>
        private const int AttachParentProcess = -1;

        /// <summary>
        /// Attaches the process to a console, so that help and headless output reach the starting shell.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int processId);

        /// <summary>
        /// Called when the application is starting up.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Runs before the empty-argument check, so configuration is loaded on every path.
            // ApplyCommandLineConfigOverrides later writes over values in this loaded config.
            SoldaRia.Configuration.AppConfig.Load(null);
            
            // Without command line arguments the application shuts down immediately
            if (e.Args == null || e.Args.Length == 0)
            {
                base.Shutdown();
                return;
            }
            
            // Parse and set language before any resources are loaded
            SetLanguageFromCommandLineArgs(e.Args);
            
            // Parse command line args
            CommandLineArgs = CommandLineParser.Parse(e.Args);

            // Apply CLI overrides to env variables and the in-memory config
            ApplyCommandLineConfigOverrides(e.Args, CommandLineArgs);

            // If help requested, print usage and exit
            var helpFlags = new[] { "-help", "--help", "-h" };
            // Each argument is lowercased before the lookup, so "-HELP" or "--Help" also match.
            // Help is checked before -NoUserInterface, so it wins when both are present.
            if (e.Args != null && e.Args.Any(a => helpFlags.Contains(a.ToLowerInvariant())))
            {
                // Do not run the main window; print help and shutdown
                base.OnStartup(e);
                var help = CommandLineParser.GetHelpText();
                // The result of AttachConsole is ignored. If no parent console exists, the help
                // text still reaches the user through the message box. Each output sits in its own
                // try/catch so that one failing cannot prevent the other or the shutdown.
                AttachConsole(AttachParentProcess);
                try { Console.WriteLine(help); } catch { }
                try { System.Windows.MessageBox.Show(help, UiText.Get("AppHelpTitle", "SoldaRia - Command Line Help"), MessageBoxButton.OK, MessageBoxImage.Information); } catch { }
                base.Shutdown();
                return;
            }
            
            // If -NoUserInterface, run headless: start gRPC server in this process
            if (CommandLineArgs.NoUserInterface)
            {
                // No window is created on this path. OnStartup returns right after scheduling the
                // server task, and the process keeps running until that task calls
                // Dispatcher.InvokeShutdown.
                base.OnStartup(e);

                AttachConsole(AttachParentProcess);
                RunGrpcServerHeadless();
                return;
            }

            // Only call base.OnStartup after we've verified we should show MainWindow
            base.OnStartup(e);

            var mainWindow = new MainWindow(CommandLineArgs);

            // StartMinimized: niemals sichtbar in die Taskleiste.
            if (CommandLineArgs.StartMinimized)
            {
                // On this branch the window is only configured. Show is never called and the
                // taskbar entry is suppressed.
                mainWindow.WindowState = WindowState.Minimized;
                mainWindow.ShowInTaskbar = false;
            }
            else
            {
                mainWindow.Show();
            }
        }

        /// <summary>
        /// Apply command-line configuration to environment variables and the loaded AppConfig.
        /// </summary>
        private static void ApplyCommandLineConfigOverrides(string[] args, SoldaRia.Models.CommandLineArgs commandLineArgs)
        {
            // Scans the raw arguments, not the parsed ones, with a case-insensitive match. If a
            // flag repeats, the last valid occurrence wins. For example, "-port 5000" sets both
            // environment variables to "5000" and Grpc.ServerPort to 5000, while "-port abc"
            // changes nothing.
            for (int i = 0; i < args.Length; i++)
            {
                var lower = args[i].ToLowerInvariant();
                if (lower == "-server-port" || lower == "-port")
                {
                    if (i + 1 < args.Length && int.TryParse(args[i + 1], out var port))
                    {
                        Environment.SetEnvironmentVariable("SOLDARIA_GRPC_SERVER_PORT", port.ToString());
                        Environment.SetEnvironmentVariable("LORDEDOR_GRPC_SERVER_PORT", port.ToString()); // legacy
                        SoldaRia.Configuration.AppConfig.Grpc.ServerPort = port;
                    }
                }
                // Whatever argument follows the flag is taken as-is as the voice id, with no
                // validation.
                if (lower == "-tts-default-voice" && i + 1 < args.Length)
                {
                    Environment.SetEnvironmentVariable("SOLDARIA_TTS_DEFAULT_VOICE", args[i + 1]);
                    Environment.SetEnvironmentVariable("LORDEDOR_TTS_DEFAULT_VOICE", args[i + 1]); // legacy
                    SoldaRia.Configuration.AppConfig.TTS.DefaultVoiceId = args[i + 1];
                }
            }
            // Unlike port and voice, the acceleration mode comes from the parsed CommandLineArgs.
            // It is only written when it is non-blank.
            if (!string.IsNullOrWhiteSpace(commandLineArgs.WhisperAccelerationMode))
            {
                Environment.SetEnvironmentVariable("SOLDARIA_STT_WHISPER_ACCELERATION_MODE", commandLineArgs.WhisperAccelerationMode);
                SoldaRia.Configuration.AppConfig.STT.WhisperAccelerationMode = commandLineArgs.WhisperAccelerationMode;
            }
        }

        /// <summary>
        /// Runs the gRPC server in headless mode until the process is
        /// terminated (Ctrl+C or process exit).
        /// </summary>
        private void RunGrpcServerHeadless()
        {
            Console.WriteLine("Starting SoldaRia gRPC-Server (headless mode)...");

            // The factory and the manager are created here and disposed in the task's finally
            // block, after the server has stopped.
            var loggerFactory = LoggerFactory.Create(builder => builder.AddSimpleConsole(o => { o.SingleLine = true; }));
            var logger = loggerFactory.CreateLogger<GrpcServerManager>();
            var grpcManager = new GrpcServerManager(logger);

            var cts = new CancellationTokenSource();
            // Both handlers cancel the same token, so either event ends the wait below.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => cts.Cancel();
            Console.CancelKeyPress += (s, e) =>
            {
                cts.Cancel();
                // Setting e.Cancel keeps Ctrl+C from terminating the process, so the finally block
                // can stop and dispose the server.
                e.Cancel = true; // allow orderly shutdown instead of hard-kill
            };

            // Fire-and-forget: RunGrpcServerHeadless returns at once, and this task alone decides
            // when the application ends.
            _ = Task.Run(async () =>
            {
                try
                {
                    await grpcManager.StartServerAsync();
                    Console.WriteLine($"GRPC-server is running on {grpcManager.ServerAddress}. Press Ctrl+C to finish.");
                }
                catch (Exception ex)
                {
                    // A failed start writes the error and shuts down the dispatcher directly. The
                    // wait and the stop/dispose block below are skipped.
                    Console.WriteLine($"Failed to start gRPC server: {ex}");
                    logger.LogError(ex, "Failed to start gRPC server");
                    Dispatcher.InvokeShutdown();
                    return;
                }

                try
                {
                    // Waits only for the token. Cancellation throws OperationCanceledException,
                    // which is caught and logged.
                    try { await Task.Delay(Timeout.Infinite, cts.Token); }
                    catch (OperationCanceledException ex) { Console.WriteLine($"gRPC server stopped: {ex}"); logger.LogInformation("gRPC server stopping due to cancellation"); }
                }
                finally
                {
                    Console.WriteLine("Stopping gRPC server...");
                    // Errors while stopping are logged and not rethrown, so disposal and
                    // dispatcher shutdown still run.
                    try { await grpcManager.StopServerAsync(); }
                    catch (Exception ex) { logger.LogError(ex, "Error stopping gRPC server"); }
                    grpcManager.Dispose();
                    loggerFactory.Dispose();
                    Console.WriteLine("Finished.");
                    Dispatcher.InvokeShutdown();
                }
            });
        }

        /// <summary>
        /// Sets the application language based on the language parameter from command line args.
        /// </summary>
        private void SetLanguageFromCommandLineArgs(string[] args)
        {
            if (args == null || args.Length == 0)
                return;

            string? languageArg = null;
            // The first argument with a "--lang=" or "/lang:" prefix wins, matched
            // case-insensitively and with its value trimmed. For example, "--LANG= de-DE " yields
            // "de-DE".
            foreach (var arg in args)
            {
                if (arg.StartsWith("--lang=", StringComparison.OrdinalIgnoreCase))
                {
                    languageArg = arg.Substring("--lang=".Length).Trim();
                    break;
                }
                else if (arg.StartsWith("/lang:", StringComparison.OrdinalIgnoreCase))
                {
                    languageArg = arg.Substring("/lang:".Length).Trim();
                    break;
                }
            }

            // Fallback to -ui for compatibility
            if (string.IsNullOrWhiteSpace(languageArg))
            {
                // The bound Length - 1 guarantees a value after "-ui", so a trailing "-ui" is
                // ignored. This fallback also runs when "--lang=" was given with an empty value.
                // Any two-letter code that is not listed maps to en-US; for example, "-ui it"
                // gives en-US.
                for (int i = 0; i < args.Length - 1; i++)
                {
                    if (string.Equals(args[i], "-ui", StringComparison.OrdinalIgnoreCase))
                    {
                        var lang = args[i + 1].ToLowerInvariant();
                        languageArg = lang switch
                        {
                            "de" => "de-DE",
                            "fr" => "fr-FR",
                            "es" => "es-ES",
                            "ja" => "ja-JP",
                            "zh" => "zh-CN",
                            "ko" => "ko-KR",
                            "pt" => "pt-BR",
                            _ => "en-US"
                        };
                        break;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(languageArg))
            {
                try
                {
                    // GetCultureInfo throws CultureNotFoundException for names the runtime does
                    // not know. That moves control to the prefix-based fallback below.
                    var culture = System.Globalization.CultureInfo.GetCultureInfo(languageArg);
                    LocalizationManager.SetCulture(culture);
                }
                catch (System.Globalization.CultureNotFoundException)
                {
                    try
                    {
                        // Uses the text before the first hyphen. A rejected name starting with
                        // "fr" becomes fr-FR, and any prefix that is not listed becomes en-US.
                        var prefix = languageArg.Split('-')[0].ToLowerInvariant();
                        var defaultCulture = prefix switch
                        {
                            "de" => new System.Globalization.CultureInfo("de-DE"),
                            "fr" => new System.Globalization.CultureInfo("fr-FR"),
                            "es" => new System.Globalization.CultureInfo("es-ES"),
                            "ja" => new System.Globalization.CultureInfo("ja-JP"),
                            "zh" => new System.Globalization.CultureInfo("zh-CN"),
                            "ko" => new System.Globalization.CultureInfo("ko-KR"),
                            "pt" => new System.Globalization.CultureInfo("pt-BR"),
                            _ => new System.Globalization.CultureInfo("en-US")
                        };
                        LocalizationManager.SetCulture(defaultCulture);
                    }
                    catch
                    {
                        // Last resort when building the mapped culture fails, so some culture is
                        // always set once a language argument was found.
                        LocalizationManager.SetCulture(new System.Globalization.CultureInfo("en-US"));
                    }
                }
            }
        }
    }
}

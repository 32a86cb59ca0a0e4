/*
 * Drives the whole command-line run. It parses the arguments and serves help and hardware-ID
 * output before anything else. On Windows it then passes the license gate, runs the update check,
 * loads the config and attaches a session to the game. The attached session is disposed on every
 * exit from the using block. Exactly one mode runs: diagnostics, a single verified write, a lock
 * loop that keeps re-applying the value, or an interactive menu. Every write takes a ScanResult,
 * so each mode scans first. Expected failures arrive as ReflectException and become an error plus
 * hint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace ShieldwallReflect
{
    /// <summary>Top-level CLI orchestration.</summary>
    internal static class Program
    {
        /// <summary>
        /// Assembly version cut to three parts, for example 1.4.2, or "0.0.0" when the assembly has
        /// none; it feeds the banner, the update comparison and the update request's User-Agent.
        /// </summary>
        private static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

        /// <summary>
        /// Set by the Ctrl+C handler and by the keypress check, read by the lock loop; volatile so
        /// the loop sees a write made from the handler's thread.
        /// </summary>
        private static volatile bool _cancelRequested;

        /// <summary>
        /// Exit codes: 0 for success or a user quit, 2 for a command-line parse error, 1 for every
        /// other failure.
        /// </summary>
        private static int Main(string[] args)
        {
            // Set the console encoding as early as possible so Unicode UI bits
            // (box drawing, ✓/✗) render correctly.
            try { Console.OutputEncoding = Encoding.UTF8; } catch { /* non-interactive host — fine */ }

            Cli.CommandLine cli;
            try
            {
                cli = Cli.CommandLine.Parse(args);
            }
            catch (ReflectException ex)
            {
                Cli.Ui.Error(ex.Message, ex.Hint);
                return 2;
            }

            // Help and HWID return before the banner, the Windows check and the license gate, so
            // both work without a license or a running game.
            if (cli.ShowHelp) { PrintUsage(); return 0; }
            if (cli.ShowHwid) { PrintHwid(); return 0; }

            Cli.Ui.Banner(Version);
            Cli.Ui.SingleplayerNotice();

            if (!OperatingSystem.IsWindows())
            {
                Cli.Ui.Error("This tool only runs on Windows (it reads the game process memory via kernel32).", null);
                return 1;
            }

            // license.json is always looked up next to the executable, regardless of --config.
            var settingsPath = Path.Combine(AppContext.BaseDirectory, "license.json");
            var licenseSettings = License.LicenseSettings.Load(settingsPath);

            // The license must pass before the update check and before anything touches the game.
            if (!RunLicenseGate(cli, licenseSettings)) return 1;

            Update.UpdateCheck.Run(licenseSettings.UpdateUrl, Version);

            Config.ReflectConfig config;
            try
            {
                config = Config.ReflectConfig.Load(cli.ConfigPath);
            }
            catch (Config.ConfigException ex)
            {
                Cli.Ui.Error(ex.Message, "Config file: " + cli.ConfigPath);
                return 1;
            }

            Unreal.ReflectSession session;
            try
            {
                session = Unreal.ReflectSession.Attach(config);
            }
            catch (ReflectException ex)
            {
                Cli.Ui.Error(ex.Message, ex.Hint);
                return 1;
            }

            // The session is disposed on every path below, including the early returns and both
            // catch blocks.
            using (session)
            {
                PrintConnection(session, config);
                try
                {
                    if (cli.Diagnose)
                    {
                        new Diagnostics.DiagnosticsReport(session, config).Run();
                        return 0;
                    }
                    // --set alone does one write with no prompts; when --lock is also given, the
                    // lock path runs and reads only LockValue, so the --set number is not used.
                    if (cli.SetValue is int oneShot && !cli.Lock)
                        return RunOneShot(session, config, oneShot);

                    if (cli.Lock)
                        return RunLockFromCli(session, config, cli);

                    return RunInteractive(session, config, cli);
                }
                catch (ReflectException ex)
                {
                    Cli.Ui.Error(ex.Message, ex.Hint);
                    return 1;
                }
                catch (Exception ex)
                {
                    Cli.Ui.Error("Unexpected error: " + ex.Message, null);
                    return 1;
                }
            }
        }

        // --- License gate ---------------------------------------------------

        private static bool RunLicenseGate(Cli.CommandLine cli, License.LicenseSettings settings)
        {
            // Returning true lets the tool start unlicensed; FileFound only picks which message is
            // shown.
            if (!settings.Enabled)
            {
                Cli.Ui.Info(settings.FileFound
                    ? "License check disabled (license.json: enabled=false)."
                    : "No license.json found - license check skipped.");
                Cli.Ui.Line("");
                return true;
            }

            if (settings.EnabledButUnconfigured)
            {
                Cli.Ui.Error("The license system is enabled but not configured.",
                    "Fill in apiUrl and signingSecret in license.json before shipping. See the comments inside that file.");
                return false;
            }

            // Must run before ResolveKeyOrEmpty and Validate, which use the configured API URL and
            // secret.
            License.WaveLicense.Configure(settings.ApiUrl, settings.SigningSecret);

            Cli.Ui.Section("License");

            // Yields an empty string when no source has a key; the warning lists the sources as
            // --key, WAVELICENSE_KEY and license.key.
            var key = License.WaveLicense.ResolveKeyOrEmpty(cli.Key);
            if (key.Length == 0)
            {
                Cli.Ui.Warn("No license key found (checked --key, WAVELICENSE_KEY, license.key).");
                var entered = Cli.Ui.PromptText("Enter your license key");
                if (entered.Length == 0)
                {
                    Cli.Ui.Error("No license key provided.", "The tool cannot start without a valid license.");
                    return false;
                }
                if (Cli.Ui.PromptYesNo("Save this key to license.key for next time?", defaultYes: true))
                {
                    License.WaveLicense.SaveKey(entered);
                    Cli.Ui.Success("Saved to license.key.");
                }
                // The raw input is what gets saved, but validation below uses the normalized form.
                key = License.WaveLicense.NormalizeKey(entered);
            }

            // Only the first 12 characters of the HWID are shown here (see Short); --hwid prints
            // the full value.
            Cli.Ui.Info("Checking license for HWID " + Short(License.Hwid.Get()) + " …");

            try
            {
                var info = License.WaveLicense.Validate(key);
                // The "activated" reason adds one extra line before the common success message.
                if (info.Reason == "activated") Cli.Ui.Success("License activated on this computer.");
                Cli.Ui.Success("License valid" + (info.Product.Length > 0 ? "  ·  " + info.Product : "") + ".");
                Cli.Ui.KeyValue("Expires", info.IsLifetime ? "lifetime" : info.ExpiresAt, 16);
                Cli.Ui.Line("");
                return true;
            }
            catch (License.LicenseException ex)
            {
                // Only a network_error can be bypassed, and only when AllowOffline is set; any
                // other reason fails the gate with exit code 1.
                if (ex.Reason == "network_error" && settings.AllowOffline)
                {
                    Cli.Ui.Warn("License server unreachable - offline mode allowed by config.");
                    Cli.Ui.Line("");
                    return true;
                }
                Cli.Ui.Error(ex.Message, "Reason: " + ex.Reason);
                return false;
            }
        }

        // --- Connection -----------------------------------------------------

        private static void PrintConnection(Unreal.ReflectSession session, Config.ReflectConfig config)
        {
            var info = session.Memory.Info;
            Cli.Ui.Section("Connected");
            Cli.Ui.KeyValue("Process", $"{info.ProcessName}  (PID {info.Pid})", 16);
            // Cast to ulong so the base prints as plain unsigned hex.
            Cli.Ui.KeyValue("Module base", $"0x{(ulong)info.ModuleBase:X}", 16);
            Cli.Ui.KeyValue("Module size", $"0x{info.ModuleSize:X}", 16);
            // The game version is only reported, never compared against the expected one.
            string version = info.GameVersion;
            if (config.ExpectedGameVersion.Length > 0) version += "   (expected " + config.ExpectedGameVersion + ")";
            Cli.Ui.KeyValue("Game version", version, 16);
            Cli.Ui.Line("");
        }

        // --- Modes ----------------------------------------------------------

        private static int RunOneShot(Unreal.ReflectSession session, Config.ReflectConfig config, int value)
        {
            // No table and no prompts; a scan failure throws ReflectException, which Main turns
            // into exit code 1.
            var scan = session.Scan();
            var outcome = session.SetValue(scan, value);
            PrintOutcome(scan, outcome);
            return outcome.Success ? 0 : 1;
        }

        private static int RunLockFromCli(Unreal.ReflectSession session, Config.ReflectConfig config, Cli.CommandLine cli)
        {
            var scan = session.Scan();
            DisplayScan(scan, config);
            int value;
            if (cli.LockValue is int cliValue)
            {
                value = cliValue;
            }
            else
            {
                // PromptInt limits input to ValueMin..ValueMax and returns null on cancel; a value
                // given on the command line skips this prompt and is not range-checked here.
                var entered = Cli.Ui.PromptInt($"Lock {config.ValueProperty} to", config.ValueMin, config.ValueMax);
                if (entered is null) { Cli.Ui.Info("Cancelled."); return 0; }
                value = entered.Value;
            }
            LockLoop(session, config, scan, value, cli.IntervalMs);
            return 0;
        }

        /// <summary>
        /// A null scan means the last scan failed, so the loop offers a re-scan, but only while the
        /// process is still alive. The loop ends only on quit, a declined re-scan or a dead
        /// process.
        /// </summary>
        private static int RunInteractive(Unreal.ReflectSession session, Config.ReflectConfig config, Cli.CommandLine cli)
        {
            var scan = TryScan(session, config);
            while (true)
            {
                if (scan is null)
                {
                    if (!session.IsProcessAlive())
                    {
                        Cli.Ui.Error($"The game process (PID {session.Memory.Info.Pid}) is no longer running.",
                            "Restart the tool once the game is running again.");
                        return 1;
                    }
                    if (!Cli.Ui.PromptYesNo("Re-scan (for the next round)?", defaultYes: true)) return 0;
                    scan = TryScan(session, config);
                    continue;
                }

                DisplayScan(scan, config);
                Cli.Ui.Line("");
                Cli.Ui.Info("Actions:  [S] set   [L] lock   [R] re-scan   [Q] quit    (or just type a number)");
                var input = Cli.Ui.PromptChoice(">").ToLowerInvariant();

                switch (input)
                {
                    case "q":
                    case "quit":
                    case "exit":
                        Cli.Ui.Info("Done. Nothing else was written.");
                        return 0;
                    case "r":
                    case "rescan":
                    // Pressing Enter with no input also re-scans.
                    case "":
                        scan = TryScan(session, config);
                        break;
                    case "s":
                    case "set":
                        {
                            var value = Cli.Ui.PromptInt($"Set {config.ValueProperty} to", config.ValueMin, config.ValueMax);
                            if (value is int v) ApplyAndShow(session, scan, v);
                            // Re-scans even when the prompt was cancelled, so the next table shows
                            // the value actually in memory.
                            scan = TryScan(session, config);
                            break;
                        }
                    case "l":
                    case "lock":
                        {
                            var value = Cli.Ui.PromptInt($"Lock {config.ValueProperty} to", config.ValueMin, config.ValueMax);
                            if (value is int v) LockLoop(session, config, scan, v, cli.IntervalMs);
                            // Re-scan on return: the instances may have been rebuilt meanwhile.
                            scan = TryScan(session, config);
                            break;
                        }
                    default:
                        // A bare number skips the prompt, so the range is checked here; with
                        // limits 1..500, typing 600 warns and writes nothing.
                        if (int.TryParse(input, out var direct))
                        {
                            if (direct < config.ValueMin || direct > config.ValueMax)
                                Cli.Ui.Warn($"Value must be between {config.ValueMin} and {config.ValueMax}.");
                            else
                            {
                                ApplyAndShow(session, scan, direct);
                                scan = TryScan(session, config);
                            }
                        }
                        else
                        {
                            Cli.Ui.Warn("Unknown choice. Use S, L, R, Q or a number.");
                        }
                        break;
                }
            }
        }

        /// <summary>Scans, turning failures into an interactive "try again" prompt.</summary>
        private static Unreal.ScanResult? TryScan(Unreal.ReflectSession session, Config.ReflectConfig config)
        {
            Cli.Ui.Section("Scan");
            Cli.Ui.Info("Locating instances and identifying the player team …");
            try
            {
                var scan = session.Scan();
                Cli.Ui.Success($"Found {scan.Instances.Count} team(s); player team identified.");
                return scan;
            }
            catch (ReflectException ex)
            {
                Cli.Ui.Error(ex.Message, ex.Hint);
                return null;
            }
        }

        /// <summary>Displays the teams of the scan and the player team's current value.</summary>
        private static void DisplayScan(Unreal.ScanResult scan, Config.ReflectConfig config)
        {
            Cli.Ui.Section($"Teams ({scan.Instances.Count})");

            var player = scan.PlayerReadout;
            // Headers come from the player's readout, so every team readout is assumed to have the
            // same columns in the same order.
            var columns = new List<string> { "Team" };
            columns.AddRange(player.Columns.Select(c => c.Name));

            var rows = new List<string[]>();
            foreach (var readout in scan.Teams)
            {
                var row = new List<string> { readout.IsPlayer ? readout.Name + "  (you)" : readout.Name };
                row.AddRange(readout.Columns.Select(c => c.Value));
                rows.Add(row.ToArray());
            }

            // Index of the first player row, or -1 when none is marked, in which case no row is
            // highlighted.
            int playerIndex = -1;
            for (int i = 0; i < scan.Teams.Count; i++) if (scan.Teams[i].IsPlayer) { playerIndex = i; break; }
            Cli.Ui.Table(columns, rows, highlightRow: playerIndex);

            Cli.Ui.Line("");
            Cli.Ui.KeyValue("Player team", player.Name, 16);
            Cli.Ui.KeyValue(config.ValueProperty, $"{player.CurrentValue}   (allowed {config.ValueMin}..{config.ValueMax})", 16);
        }

        private static void ApplyAndShow(Unreal.ReflectSession session, Unreal.ScanResult scan, int value)
        {
            var outcome = session.SetValue(scan, value);
            PrintOutcome(scan, outcome);
        }

        private static void PrintOutcome(Unreal.ScanResult scan, Unreal.WriteOutcome outcome)
        {
            // Previous and ReadBack show the value before the write and what was read back after
            // it.
            if (outcome.Success)
                Cli.Ui.Success($"{scan.ValueProperty.Name}: {outcome.Previous} → {outcome.ReadBack}  (verified).");
            else
                Cli.Ui.Error(outcome.Message, outcome.Hint);
        }

        // --- Lock loop ------------------------------------------------------

        private static void LockLoop(Unreal.ReflectSession session, Config.ReflectConfig config, Unreal.ScanResult scan, int value, int intervalMs)
        {
            Cli.Ui.Section("Lock mode");
            Cli.Ui.Info($"Re-applying {config.ValueProperty} = {value} every {intervalMs} ms.");
            Cli.Ui.Info(Console.IsInputRedirected ? "Press Ctrl+C to stop." : "Press any key to stop.");
            Cli.Ui.Line("");

            // Must be reset because the flag persists from an earlier lock in the same interactive
            // session.
            _cancelRequested = false;
            // Setting e.Cancel keeps the process alive, so the loop ends normally and the finally
            // block unregisters the handler.
            ConsoleCancelEventHandler? handler = (_, e) => { e.Cancel = true; _cancelRequested = true; };
            Console.CancelKeyPress += handler;

            long applications = 0;
            try
            {
                while (!_cancelRequested)
                {
                    var outcome = session.ReapplyValue(scan, value);
                    applications++;

                    // Fatal outcomes end the loop rather than spinning forever.
                    if (!outcome.Success && !outcome.Retryable)
                    {
                        Cli.Ui.ClearStatusLine();
                        Cli.Ui.Warn(outcome.Message);
                        if (outcome.Hint is string h) Cli.Ui.Hint(h);
                        break;
                    }

                    var stateText = outcome.Success
                        ? $"OK ({outcome.ReadBack})"
                        : $"re-applying ({outcome.ReadBack})";
                    Cli.Ui.StatusLine($"  [locked] {config.ValueProperty}={value}   state={stateText}   applied={applications}");

                    // Sleep in small slices so Ctrl+C / keypress is responsive.
                    var waited = 0;
                    // Waits in slices of at most 50 ms: an interval of 500 gives ten slices, and
                    // 120 gives 50, 50, 20. An interval of 0 or less skips the wait.
                    while (waited < intervalMs && !_cancelRequested)
                    {
                        // KeyAvailable is only queried when input is not redirected; the key is
                        // consumed so it does not leak into the next prompt.
                        if (!Console.IsInputRedirected && Console.KeyAvailable)
                        {
                            Console.ReadKey(true);
                            _cancelRequested = true;
                            break;
                        }
                        var slice = Math.Min(50, intervalMs - waited);
                        Thread.Sleep(slice);
                        waited += slice;
                    }
                }
            }
            finally
            {
                // Unsubscribing restores normal Ctrl+C termination once lock mode ends.
                Console.CancelKeyPress -= handler;
                Cli.Ui.ClearStatusLine();
            }

            Cli.Ui.Info($"Lock stopped after {applications} application(s).");
        }

        // --- Misc -----------------------------------------------------------

        private static void PrintHwid()
        {
            // The same hash that the license check sends, shown with the OS, architecture and
            // machine ID it comes from.
            var (os, arch, machineId, hwid) = License.Hwid.Debug();
            Cli.Ui.Section("Hardware ID");
            Cli.Ui.KeyValue("OS", os, 16);
            Cli.Ui.KeyValue("Arch", arch, 16);
            Cli.Ui.KeyValue("Machine ID", machineId, 16);
            Cli.Ui.KeyValue("HWID", hwid, 16);
            Cli.Ui.Line("");
            Cli.Ui.Hint("Send the HWID line to support if you need a HWID reset. Only the hash leaves this machine.");
        }

        private static void PrintUsage()
        {
            Cli.Ui.Banner(Version);
            Cli.Ui.Line("  Unit limit for Shieldwall via the UE reflection system.", ConsoleColor.Gray);
            Cli.Ui.SingleplayerNotice();
            Cli.Ui.Line("  Usage: ShieldwallReflect.exe [options]", ConsoleColor.White);
            Cli.Ui.Line("");
            Cli.Ui.KeyValue("--diagnose", "Print everything found and exit. Writes nothing.", 20);
            Cli.Ui.KeyValue("--set <n>", "Set the value once, no prompts. For scripts.", 20);
            Cli.Ui.KeyValue("--lock [n]", "Set and keep re-applying (defeats per-tick resets).", 20);
            Cli.Ui.KeyValue("--interval <ms>", "Lock re-apply interval (default 500).", 20);
            Cli.Ui.KeyValue("--config <path>", "Use a different config file (default: config.json next to the exe).", 20);
            Cli.Ui.KeyValue("--key <key>", "Provide the license key on the command line.", 20);
            Cli.Ui.KeyValue("--hwid", "Print this machine's hardware ID and exit.", 20);
            Cli.Ui.KeyValue("--help", "This overview.", 20);
            Cli.Ui.Line("");
            Cli.Ui.Hint("Without options the tool runs interactively: it scans, shows the teams, and lets you set or lock the player team's value, re-scanning between rounds.");
        }

        /// <summary>
        /// Example: a 40-character hash becomes its first 12 characters followed by "…"; values of
        /// 12 characters or fewer are returned unchanged.
        /// </summary>
        private static string Short(string value) => value.Length <= 12 ? value : value[..12] + "…";
    }

    /// <summary>Expected, user-facing failure. Message is shown as-is; Hint as a tip.</summary>
    public sealed class ReflectException : Exception
    {
        /// <summary>
        /// Optional second line shown under the message; null shows none.
        /// </summary>
        public string? Hint { get; }
        public ReflectException(string message, string? hint = null) : base(message) { Hint = hint; }
    }
}

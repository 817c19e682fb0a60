/*
 * Runs as a console program that either registers this app's manifest with SteamVR and turns on
 * auto-launch, removes that manifest, or runs it as an overlay. In run mode, startup requires the
 * trial check and the remote code check to pass. It then initializes OpenVR and the chaperone,
 * loads the first numbered configuration from the Config folder, starts the shared Fly instance
 * and reads keys to switch configurations. Two fire-and-forget loops repeat the checks every
 * minute and exit the process after stopping Fly on failure. Finish waits for Enter, then stops
 * Fly without waiting for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Threading.Tasks;
using Valve.VR;

namespace OpenVrFly
{
    public class Program
    {
        /// <summary>
        /// Passed as the application key to SetApplicationAutoLaunch and as the dashboard overlay
        /// key in InitializeOverlay.
        /// </summary>
        private const string AppKey = "openVrFly";
        private const string AppName = "OpenVR Fly";

        private const string ConfigFolderName = "Config";

        /// <summary>
        /// While this is false, CheckTrial returns true whatever the clock says.
        /// </summary>
        private const bool IsTrial = false;

        /// <summary>
        /// Read as UTC and converted to local time by TrialEnd, so CheckTrial compares two local
        /// times.
        /// </summary>
        private const long TrialEndTicks = 636356196000000000;

        private const string Code = "YOUR_ACCESS_CODE";

        private static DateTime TrialEnd { get { return new DateTime(TrialEndTicks, DateTimeKind.Utc).ToLocalTime(); } }

        public static void Main(string[] args)
        {
            // Any first argument other than -install or -uninstall, compared after ToLower, leaves
            // run mode; later arguments are ignored.
            var startupMode = StartupMode.Run;
            if (args.Length != 0)
            {
                if (args[0].ToLower() == "-install")
                {
                    startupMode = StartupMode.Install;
                }
                else if (args[0].ToLower() == "-uninstall")
                {
                    startupMode = StartupMode.Uninstall;
                }
            }

            Console.Write(AppName);
            Console.WriteLine();
            Console.WriteLine();

            // Only run mode checks trial and code; install and uninstall skip both.
            if (startupMode == StartupMode.Run)
            {
                if (!CheckTrial())
                {
                    Console.WriteLine("Your trial has ended... sorry :(");
                    Finish();
                    return;
                }
                if (!CheckCode())
                {
                    Console.WriteLine("Could not reach server.");
                    Finish();
                    return;
                }
            }

            if (startupMode == StartupMode.Install)
            {
                VerifyInstall();
            }

            Console.Write("Initializing OpenVR...");

            var error = EVRInitError.None;
            // Run mode opens as an overlay application, while install and uninstall open as a
            // utility that only needs the Applications interface.
            OpenVR.Init(ref error, startupMode == StartupMode.Run ? EVRApplicationType.VRApplication_Overlay : EVRApplicationType.VRApplication_Utility);
            if (error != EVRInitError.None)
            {
                Console.WriteLine();
                Console.Error.WriteLine(string.Format("Failed to initialize OpenVR: {0}", error));
                Finish();
                return;
            }

            Console.WriteLine("Done.");

            // Install and Uninstall return before the chaperone, configuration and Fly are
            // touched; each ends through Finish.
            if (startupMode == StartupMode.Install) { Install(); return; }
            if (startupMode == StartupMode.Uninstall) { Uninstall(); return; }

            Console.Write("Initializing chaperone...");
            InitializeChaperone();
            Console.WriteLine("Done.");

            // Loaded before Fly starts, so the first numbered file, if any, is in effect from the
            // start.
            LoadDefaultConfiguration();
            Console.WriteLine("See README.txt for help using this program.");

            // Each async void loop returns at its first await, so Main carries on; later
            // iterations run as thread-pool continuations because a console app has no
            // synchronization context.
            RunTrialCheckLoop();
            RunCodeCheckLoop();

            _fly.Start();
            RunInputLoop();
        }

        private static async void RunTrialCheckLoop()
        {
            // Polls once a minute like RunCodeCheckLoop; Fly is stopped and awaited before the
            // process exits.
            while (true)
            {
                await Task.Delay(TimeSpan.FromMinutes(1));
                if (!CheckTrial())
                {
                    Console.WriteLine("Your trial has ended... sorry :(");
                    await _fly.Finish();
                    Environment.Exit(0);
                }
            }
        }
        
        /// <summary>
        /// Takes local midnight today, adds one day and two hours, and returns that moment as UTC
        /// ticks, e.g. 02:00 local tomorrow.
        /// </summary>
        private static long GetTodayTrialEndTicks()
        {
            var utc = DateTime.Today;
            utc = utc.AddDays(1);
            utc = utc.AddHours(2);
            utc = utc.ToUniversalTime();
            return utc.Ticks;
        }

        private static bool CheckTrial()
        {
            // The trial has ended once a trial build runs past TrialEnd.
            return !(IsTrial && DateTime.Now > TrialEnd);
        }

        private static async void RunCodeCheckLoop()
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromMinutes(1));
                if (!CheckCode())
                {
                    await _fly.Finish();
                    // Unlike the trial loop, this exits without printing a message, one second
                    // after Fly has stopped.
                    await Task.Delay(TimeSpan.FromSeconds(1));
                    Environment.Exit(0);
                }
            }
        }

        /// <summary>
        /// Starting at MinValue means the ten-minute grace window is already over before the first
        /// successful check.
        /// </summary>
        private static DateTime LastValidCodeTime = DateTime.MinValue;

        /// <summary>
        /// A matching reply refreshes LastValidCodeTime; a failing one still passes while under ten
        /// minutes have gone by since the last match. E.g. a match at minute 0 lets failing polls
        /// pass at minutes 1 to 9, and the first poll at or after minute 10 fails.
        /// </summary>
        private static bool CheckCode()
        {
            var code = GetCode();
            if (code == Code)
            {
                LastValidCodeTime = DateTime.Now;
                return true;
            }
            return DateTime.Now < LastValidCodeTime + TimeSpan.FromMinutes(10);
        }

        /// <summary>
        /// Any exception during the download yields null, which never equals Code, so CheckCode
        /// falls back to the grace window. The whole response body is compared, so any extra
        /// characters fail the match.
        /// </summary>
        private static string GetCode()
        {
            try
            {
                using (var wc = new WebClient())
                {
                    return wc.DownloadString("https://license-server.example/");
                }
            }
            catch
            {
                return null;
            }
        }

        private enum StartupMode
        {
            Install,
            Uninstall,
            Run
        }

        /// <summary>
        /// Blocks until Enter is pressed; it runs before OpenVR is initialized.
        /// </summary>
        private static void VerifyInstall()
        {
            Console.WriteLine(string.Format("Installing {0} will make it start automatically when SteamVR starts.", AppName));
            Console.WriteLine(string.Format("If you only want to run {0}, run OpenVrFly.exe instead.", AppName));
            Console.Write(string.Format("Press Enter to install {0} in the current folder...", AppName));
            Console.ReadLine();
            Console.WriteLine();
        }

        private static void Install()
        {
            Console.Write(string.Format("Installing {0}...", AppName));

            // The manifest path is resolved against the current working directory, so Uninstall
            // removes the same manifest only when run from the same folder.
            var error = OpenVR.Applications.AddApplicationManifest(Path.GetFullPath(".vrmanifest"), false);
            if (error != EVRApplicationError.None)
            {
                Console.WriteLine();
                Console.Error.WriteLine(string.Format("Failed to add application manifest: {0}", error));
                Finish();
                return;
            }

            // Reached only after the manifest was added; if this call fails, the manifest stays
            // registered without auto-launch.
            error = OpenVR.Applications.SetApplicationAutoLaunch(AppKey, true);
            if (error != EVRApplicationError.None)
            {
                Console.WriteLine();
                Console.Error.WriteLine(string.Format("Failed to set autolaunch: {0}", error));
                Finish();
                return;
            }

            Console.WriteLine("Done.");
            Finish();
        }

        private static void Uninstall()
        {
            Console.Write(string.Format("Uninstalling {0}...", AppName));

            var error = OpenVR.Applications.RemoveApplicationManifest(Path.GetFullPath(".vrmanifest"));
            if (error != EVRApplicationError.None)
            {
                Console.WriteLine();
                Console.Error.WriteLine(string.Format("Failed to remove application manifest: {0}", error));
                Finish();
                return;
            }

            Console.WriteLine("Done.");
            Finish();
        }

        private static void InitializeOverlay()
        {
            var overlayHandle = default(ulong);
            var thumbnailHandle = default(ulong);
            OpenVR.Overlay.CreateDashboardOverlay(AppKey, "Fly", ref overlayHandle, ref thumbnailHandle);
        }

        /// <summary>
        /// Reverts the working copy and commits it to the temporary config, waiting 20 ms before
        /// each attempt and retrying until the commit succeeds. There is no retry limit.
        /// </summary>
        private static void InitializeChaperone()
        {
            do
            {
                Task.Delay(TimeSpan.FromMilliseconds(20)).Wait();
                OpenVR.ChaperoneSetup.RevertWorkingCopy();
            }
            while (!OpenVR.ChaperoneSetup.CommitWorkingCopy(EChaperoneConfigFile.Temp)); //Not sure why this sometimes returns false.
        }

        private static void Finish()
        {
            Console.WriteLine();
            Console.Write("Press Enter to exit...");
            Console.ReadLine();
            // The returned task is not waited on; AndPropagateExceptions only rethrows a failure
            // when the task completes.
            _fly.Finish().AndPropagateExceptions();
        }

        /// <summary>
        /// Shared by Main, both check loops, the input loop and Finish; it is created during type
        /// initialization of Program.
        /// </summary>
        private static readonly Fly _fly = new Fly();

        private static void LoadDefaultConfiguration()
        {
            // Numbers are tried from 1 to 9, and the lowest number that has a matching file wins.
            var fileName = EnumerateAvailableConfigurationFilePaths().FirstOrDefault();
            if (fileName != null) { LoadConfiguration(fileName); }
            else { Console.WriteLine("No custom configurations defined. Using default configuration."); }
        }

        private static void RunInputLoop()
        {
            while (true)
            {
                Console.WriteLine();
                Console.WriteLine("1-9: Select custom configuration.");
                Console.WriteLine("x: Exit.");
                Console.Write(">> ");
                // ReadKey echoes the key, and the WriteLine then moves to a fresh line. Only
                // lowercase x exits.
                var input = Console.ReadKey().KeyChar;
                Console.WriteLine();

                // Subtracting '0' gives the digit, e.g. '3' (51) minus '0' (48) is 3.
                if (input >= '1' && input <= '9') { LoadConfiguration(input - '0'); }
                else if (input == 'x') { _fly.Finish().Wait(); return; }
                else { Console.Error.WriteLine(string.Format("Invalid input: {0}", input)); }
            }
        }

        private static IEnumerable<string> EnumerateAvailableConfigurationFilePaths()
        {
            var paths = GetConfigurationFilePaths();
            // The folder is listed once, and the query is lazy, so FirstOrDefault in the caller
            // stops at the first number with a file.
            return Util.FromTo(1, 9).Select(n => GetConfigurationFilePath(n, paths)).Where(f => f != null);
        }

        private static string GetConfigurationFilePath(int number, List<string> paths)
        {
            try
            {
                // This is a prefix match on the file name without its extension: number 1 matches
                // both 1-fast and 10x. When several files match, the first in directory listing
                // order wins.
                return paths.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).StartsWith(number.ToString()));
            }
            catch (SystemException)
            {
                return null;
            }
        }

        private static List<string> GetConfigurationFilePaths()
        {
            // Lists the Config folder under the current working directory; without that folder
            // there are no files.
            var folder = Path.Combine(Directory.GetCurrentDirectory(), ConfigFolderName);
            return Directory.Exists(folder) ? Directory.GetFiles(folder).ToList() : new List<string>();
        }

        private static void LoadConfiguration(int number)
        {
            // The folder is listed again on each selection, so files added while the program runs
            // are picked up.
            var fileName = GetConfigurationFilePath(number, GetConfigurationFilePaths());
            if (fileName == null) { Console.Error.WriteLine(string.Format("{0} does not correspond to a custom configuration. To create it, create a file that begins with {0} in the {1} folder.", number, ConfigFolderName)); }
            else { LoadConfiguration(fileName); }
        }

        /// <summary>
        /// On an InvalidConfigurationException or SystemException, it prints the error and returns,
        /// leaving Fly's current configuration unchanged. Other exceptions propagate to the caller.
        /// </summary>
        private static void LoadConfiguration(string configFilePath)
        {
            var configName = Path.GetFileNameWithoutExtension(configFilePath);
            Configuration configuration;
            try
            {
                configuration = Configuration.LoadConfiguration(configFilePath);
            }
            catch (InvalidConfigurationException ex) { Console.Error.WriteLine(string.Format("Invalid configuration {0}: {1}", configName, ex.Message)); return; }
            catch (SystemException ex) { Console.Error.WriteLine(string.Format("Could not load {0}: {1}", configName, ex.Message)); return; }
            _fly.SetConfiguration(configuration);
            Console.WriteLine(string.Format("Loaded configuration: {0}", configName));
        }
    }
}

/*
 * Runs Program.Main and Program's private static methods with the console redirected. It covers
 * run mode, -install and -uninstall against the manifest registrations, and choosing numbered
 * configuration files from a Config folder. Parallel runs are disabled because the tests share
 * static state, the console and the current directory.
 */
using System;
using System.IO;
using System.Reflection;
using Valve.VR;
using Xunit;

// Program's fly, the OpenVR stand-in, the console and the working folder are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpenVrFly.Tests
{
    public class ProgramTests
    {
        private static string Capture(string input, Action action)
        {
            // Standard output and error go to one writer so that assertions see both; the input
            // string answers any prompts.
            var output = new StringWriter();
            Console.SetOut(output);
            Console.SetError(output);
            Console.SetIn(new StringReader(input));
            action();
            return output.ToString();
        }

        private static void InvokeProgram(string method, params object[] arguments)
        {
            // Looks the method up by argument types so the right overload is chosen, such as
            // LoadConfiguration with an int.
            typeof(Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static, null, Type.GetTypeArray(arguments), null).Invoke(null, arguments);
        }

        [Fact]
        public void RunModeStopsAtTheLicenceServer()
        {
            // One empty input line answers the program's prompt.
            var output = Capture("\n", () => Program.Main(new string[0]));

            Assert.StartsWith("OpenVR Fly", output);
            Assert.DoesNotContain("trial has ended", output);
            Assert.Contains("Could not reach server.", output);
            Assert.DoesNotContain("Initializing OpenVR", output);
        }

        [Fact]
        public void InstallRegistersTheShippedManifestAndUninstallRemovesIt()
        {
            // The base directory holds the shipped manifest, which install finds relative to the
            // current directory.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            Assert.Contains("Installing OpenVR Fly...Done.", Capture("\n\n", () => Program.Main(new[] { "-install" })));
            // Install also turned on auto launch for the manifest's app key.
            Assert.True(OpenVR.Applications.GetApplicationAutoLaunch("openVrFly"));
            Assert.Contains("Uninstalling OpenVR Fly...Done.", Capture("\n", () => Program.Main(new[] { "-uninstall" })));
            Assert.False(OpenVR.Applications.GetApplicationAutoLaunch("openVrFly"));

            // An empty random folder has no manifest, so install must report NoManifest.
            Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName);
            Assert.Contains("Failed to add application manifest: NoManifest", Capture("\n\n", () => Program.Main(new[] { "-install" })));
        }

        [Fact]
        public void SelectingAConfigurationLoadsItsFileOrKeepsThePreviousOne()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            Directory.SetCurrentDirectory(folder.FullName);
            // No Config folder yet, so there is nothing to choose.
            Assert.Contains("No custom configurations defined.", Capture("", () => InvokeProgram("LoadDefaultConfiguration")));
            Assert.Contains("2 does not correspond to a custom configuration", Capture("", () => InvokeProgram("LoadConfiguration", 2)));

            var config = folder.CreateSubdirectory("Config").FullName;
            // The leading number in a file name is what selects it.
            File.WriteAllText(Path.Combine(config, "2 fast.txt"), "MaxSpeed: 50");
            File.WriteAllText(Path.Combine(config, "1 broken.txt"), "HoldToFly: True");

            Assert.Contains("Loaded configuration: 2 fast", Capture("", () => InvokeProgram("LoadConfiguration", 2)));
            Assert.Contains("3 does not correspond to a custom configuration", Capture("", () => InvokeProgram("LoadConfiguration", 3)));
            // The default load picks configuration 1 and reports the exception message.
            Assert.Contains("Invalid configuration 1 broken: Invalid value for property HoldToFly: True", Capture("", () => InvokeProgram("LoadDefaultConfiguration")));

            // Private fields read by reflection show that the broken file left the earlier
            // configuration with speed 50 in place.
            var fly = typeof(Program).GetField("_fly", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var configuration = (Configuration)typeof(Fly).GetField("_configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(fly);
            Assert.Equal(50, configuration.MaxSpeed);
        }
    }
}

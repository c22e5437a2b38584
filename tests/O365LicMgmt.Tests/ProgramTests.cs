using GraphHelper;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace O365LicMgmt.Tests
{
    // Runs the program as it is joined, against the Azure AD stand-in (stubs/AzureAd), started afresh for each test on a free loopback port.
    public class ProgramTests : IDisposable
    {
        private const string Secret = "stand-in-secret";
        /// <summary>
        /// Every test of the class shares this folder, and each Run overwrites input.txt and
        /// App.config in it, so Runs must not overlap.
        /// </summary>
        private static readonly string folder = Directory.CreateTempSubdirectory().FullName;
        private readonly int port;
        private readonly Process standIn;

        public ProgramTests()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            standIn = Process.Start(new ProcessStartInfo("dotnet", "AzureAd.dll --urls http://127.0.0.1:" + port) { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true });
            for (int i = 0; ; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Dispose();
                    break;
                }
                catch (SocketException) when (i < 200)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            standIn.Kill();
            standIn.Dispose();
        }

        // Runs Program.Main with the shipped App.config pointed at the stand-in and an input file of these lines; returns what it printed.
        private string Run(string secret, params string[] lines)
        {
            string input = Path.Combine(folder, "input.txt");
            File.WriteAllLines(input, lines);
            string config = Path.Combine(folder, "App.config");
            // Swaps the port 5187, the secret and the quoted input file name found in the built
            // config for this test's port, the given secret and the full input path; passing
            // Secret leaves the secret as it is.
            File.WriteAllText(config, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "O365LicMgmt.dll.config"))
                .Replace(":5187", ":" + port).Replace(Secret, secret).Replace("\"input.txt\"", "\"" + input + "\""));
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", config);
            // RefreshSection makes the next read of appSettings come from the file instead of
            // values cached by an earlier Run.
            ConfigurationManager.RefreshSection("appSettings");

            return Capture(() =>
            {
                try
                {
                    // Reflection wraps whatever Main throws in TargetInvocationException; only the
                    // InvalidOperationException case is swallowed, so any other failure of the
                    // program fails the test.
                    typeof(LicenseManagement).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
                }
                catch (TargetInvocationException e) when (e.InnerException is InvalidOperationException)
                {
                    // Console.ReadKey, with no console to read
                }
            });
        }

        private static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                // Restored in finally, so an action that throws does not leave later output going
                // into the StringWriter.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void WrongSecretIsRefusedWithTheServiceReason()
        {
            Assert.Contains("Acquiring a token failed with the following error: Invalid client secret is provided.", Run("wrong-secret"));
        }

        [Fact]
        public void SubscribedSkusArePrintedByMainAndByLicenseManagement()
        {
            Constants.TenantName = "contoso.onmicrosoft.com";
            Constants.ClientId = "5c1a7f3e-2b4d-4e8a-9f61-0d3b8c2e7a14";
            Constants.ClientSecret = Secret;
            Constants.AuthorityUrl = Constants.ResourceUrl = "http://127.0.0.1:" + port;
            string listing = Capture(() => new LicenseManagement().PrintSubscribedSkus());

            Assert.Contains(" SkuPartNumber: ENTERPRISEPACK\n ConsumedUnits: 2\n", listing);
            Assert.Contains(" SkuPartNumber: EMS\n ConsumedUnits: 1\n CapabilityStatus: Enabled\n PrepaidUnits.Enabled: 10\n PrepaidUnits.Suspended: 0\n PrepaidUnits.Warning: 2\n"
                + "  ServicePlan: c1ec4a95-1f05-45b3-a911-aa3fa01094f5 INTUNE_A\n", listing);
            // Expected comes first: Main's output, run with an empty input file, must begin with
            // the same listing.
            Assert.StartsWith(listing, Run(Secret));
        }

        [Fact]
        public void InputFileIsWorkedThroughOnSeveralThreadsAndFailedLinesAreSummed()
        {
            string[] failing =
            {
                "nobody@contoso.onmicrosoft.com;location;FR",
                "nobody@contoso.onmicrosoft.com;ENTERPRISEPACK;exchange_s_enterprise",
                "lee@contoso.onmicrosoft.com;NOSUCHSKU;exchange_s_enterprise",
                "megan@contoso.onmicrosoft.com;ENTERPRISEPACK;exchange_s_enterprise"
            };
            // Of these nine lines, the one starting with # and the empty one are not counted,
            // which leaves 7 requests: the three lines for known users succeed and the four in
            // failing give errors.
            string output = Run(Secret, "# adele@contoso.onmicrosoft.com", "adele@contoso.onmicrosoft.com;location", "", "alex@contoso.onmicrosoft.com;location",
                "lee@contoso.onmicrosoft.com", failing[0], failing[1], failing[2], failing[3]);

            Assert.Contains("Total requests: 7\nTotal successes: 3\nTotal errors: 4\n", output);
            // The commented line names the same user as the next line, yet that user is printed
            // once, so the # line is skipped, not run.
            Assert.Single(Regex.Matches(output, "User: adele"));
            Assert.Single(Regex.Matches(output, "User: alex"));
            Assert.Single(Regex.Matches(output, "User: lee"));
            Assert.Contains("Errors received when updating these 4 lines", output);
            foreach (string line in failing)
            {
                Assert.Contains(" " + line + "\n", output);
            }
        }

        [Fact]
        public void UsageLocationIsSetThenPrinted()
        {
            Assert.Contains("User: nobody@contoso.onmicrosoft.com could not be found", Run(Secret, "lee@contoso.onmicrosoft.com;location;FR", "nobody@contoso.onmicrosoft.com;location"));
            Assert.Contains("User: lee@contoso.onmicrosoft.com\n UsageLocation: FR\n", Run(Secret, "lee@contoso.onmicrosoft.com;location"));
        }

        [Fact]
        public void SkuIsAssignedWithOnlyTheListedPlansOnThenPrinted()
        {
            // Zero errors means all three assignments were accepted before they are read back
            // below.
            Assert.Contains("Total errors: 0", Run(Secret, "lee@contoso.onmicrosoft.com;ENTERPRISEPACK;exchange_s_enterprise,mcostandard",
                "adele@contoso.onmicrosoft.com;ENTERPRISEPACK;exchange_s_enterprise,officesubscription", "alex@contoso.onmicrosoft.com;EMS;"));

            // Only the two plans named on the input line appear, by their service names, before
            // the blank line that ends the user.
            Assert.Contains("User: lee@contoso.onmicrosoft.com\n AssignedLicense: 6fd2c87f-b296-42f0-b197-1e91e994b900 ENTERPRISEPACK\n"
                + " AssignedPlan: efb87545-963c-4e0d-99df-69c6916d9eb0 exchange\n AssignedPlan: 0feaeb32-d00e-4d66-bd5a-43b5b83db82c MicrosoftCommunicationsOnline\n\n",
                Run(Secret, "lee@contoso.onmicrosoft.com"));

            // adele held it with SharePoint and Office off: only SharePoint was off already, so only it stays off
            string adele = Run(Secret, "adele@contoso.onmicrosoft.com");
            Assert.Contains(" AssignedPlan: 43de0ff5-c92c-492b-9116-175376d08c38 MicrosoftOffice\n AssignedPlan: 0feaeb32-d00e-4d66-bd5a-43b5b83db82c MicrosoftCommunicationsOnline\n", adele);
            Assert.DoesNotContain("SharePoint", adele);

            // an empty plan field leaves every plan on
            Assert.Contains(" AssignedPlan: c1ec4a95-1f05-45b3-a911-aa3fa01094f5 SCO\n AssignedPlan: 41781fb2-bc02-4b7c-bd55-b576c07bb09d AADPremiumService\n",
                Run(Secret, "alex@contoso.onmicrosoft.com"));
        }
    }
}

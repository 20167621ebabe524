// Stand-in for Microsoft.Web.WebView2 (Core and WinForms) off Windows: only the members that the
// window calls, handing the work to Debian's Chromium through chromedriver (Selenium.WebDriver).
// The page shows in Chromium's own window, or in none with --headless in the setting
// WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2EnvironmentOptions { }

    public sealed class CoreWebView2Environment
    {
        internal string BrowserFolder, UserDataFolder;

        /// <summary>Throws when Chromium or chromedriver is missing, as the real one does without a runtime.</summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions options)
        {
            string folder = browserExecutableFolder ?? "/usr/bin";
            if (!File.Exists(Path.Combine(folder, "chromedriver"))) throw new FileNotFoundException("chromedriver not found in " + folder);
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(folder, "chromium"), "--version") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info)) return process.StandardOutput.ReadToEnd().Trim();
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment { BrowserFolder = browserExecutableFolder ?? "/usr/bin", UserDataFolder = userDataFolder });
        }
    }

    public sealed class CoreWebView2
    {
        internal readonly ChromeDriver Driver;

        internal CoreWebView2(ChromeDriver driver) { Driver = driver; }

        /// <summary>Returns at once (the driver waits for no page load); a page that fails to load does not throw.</summary>
        public void Navigate(string uri)
        {
            try { Driver.Navigate().GoToUrl(uri); } catch (WebDriverException) { }
        }

        /// <summary>Evaluates the script in the page and returns its value as JSON text, "null" when there is none.</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            return Task.Run(() => (string)Driver.ExecuteScript("const value=(0,eval)(arguments[0]);return value===undefined?null:JSON.stringify(value)", javaScript) ?? "null");
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : System.Windows.Forms.Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source => CoreWebView2 == null ? null : new Uri(CoreWebView2.Driver.Url);

        /// <summary>Starts Chromium with the environment's user data folder and the arguments of
        /// WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS, split as a command line.</summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            ChromeOptions options = new ChromeOptions { BinaryLocation = Path.Combine(environment.BrowserFolder, "chromium"), PageLoadStrategy = PageLoadStrategy.None };
            options.AddArgument("--user-data-dir=" + environment.UserDataFolder);
            options.AddArguments(SplitCommandLine(Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") ?? ""));
            ChromeDriverService service = ChromeDriverService.CreateDefaultService(environment.BrowserFolder, "chromedriver");
            service.SuppressInitialDiagnosticInformation = true;
            CoreWebView2 = new CoreWebView2(await Task.Run(() => new ChromeDriver(service, options)));
        }

        /// <summary>Splits at white space outside double quotes; the quotes themselves are dropped.</summary>
        private static List<string> SplitCommandLine(string line)
        {
            List<string> arguments = new List<string>();
            StringBuilder current = null;
            bool quoted = false;
            foreach (char c in line)
            {
                if (c == '"') { quoted = !quoted; current = current ?? new StringBuilder(); }
                else if (char.IsWhiteSpace(c) && !quoted) { if (current != null) arguments.Add(current.ToString()); current = null; }
                else (current = current ?? new StringBuilder()).Append(c);
            }
            if (current != null) arguments.Add(current.ToString());
            return arguments;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) { CoreWebView2.Driver.Quit(); CoreWebView2 = null; }
            base.Dispose(disposing);
        }
    }
}

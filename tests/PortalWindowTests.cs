// The two jobs through the program's own window, on an STA thread under an X display: the
// order-agent stand-in beside it, and the portal stand-in serving the history page to headless Chromium.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

/// <summary>
/// Each test gets its own data folder, its own portal server process on a free port and its own
/// window. Dispose closes the window, kills the server and deletes the folder.
/// </summary>
public sealed class PortalWindowTests : IDisposable
{
    /// <summary>
    /// Saved is only the start of the status after a successful collect, so the asserts check it
    /// with StartsWith and then read the counts that follow it.
    /// </summary>
    private const string ShopId = "14620001", StoreName = "모아분식 강남점", Saved = "현재 페이지 주문을 저장했습니다.";
    private static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// The first source's store_name equals the StoreName that WritePage puts on the served page,
    /// and the second differs from it, so only index 0 matches the page.
    /// </summary>
    private static readonly string TwoCandidates = Json.Serialize(new { collector_store_id = "store-1", sources = new[] {
        new { source_id = "baemin-1", store_name = StoreName }, new { source_id = "baemin-2", store_name = "모아분식 역삼점" } } });
    /// <summary>
    /// Ui is made once, in static initialisation, and every test's window is created on its thread.
    /// </summary>
    private static readonly Control Ui = StartUi();
    /// <summary>
    /// The folder name contains a space, so the command lines below wrap every path inside it in
    /// double quotes.
    /// </summary>
    private readonly string dataDir = Path.Combine(Path.GetTempPath(), "baemin portal " + Guid.NewGuid().ToString("N"));
    private readonly string pageFile;
    private readonly Process portal;
    private BaeminPortalWindow window;

    public PortalWindowTests()
    {
        Directory.CreateDirectory(dataDir);
        pageFile = Path.Combine(dataDir, "page.json");
        // B2MK002 is the last order on the page, and WaitForPage looks for it as the sign that the
        // whole list is loaded.
        WritePage(new { order_no = "B2MK001", status = "배달완료", ordered_at = "2026-12-12 18:40", amount = 23000 },
            new { order_no = "B2MK002", status = "주문취소", ordered_at = "2026-12-12 19:12", amount = 8900 });
        // Binding to port 0 lets the system pick a free port, which is read and then released for
        // the server to take.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        portal = Process.Start(new ProcessStartInfo("node", "server.mjs \"" + pageFile + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDir });
        // Reading one output line blocks until the server writes its first line, so no test begins
        // before that.
        portal.StandardOutput.ReadLine();
        // Chromium resolves self.baemin.com:443 to the local server and ignores certificate
        // errors. The stub's command-line splitter keeps the quoted rule as one argument and drops
        // the quotes.
        Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS",
            "--headless --no-sandbox --disable-gpu --host-resolver-rules=\"MAP self.baemin.com:443 127.0.0.1:" + port + "\" --ignore-certificate-errors");
    }

    public void Dispose()
    {
        // The window was created on the Ui thread, so it has to be closed through Invoke.
        if (window != null) window.Invoke(new Action(window.Close));
        portal.Kill();
        Directory.Delete(dataDir, true);
    }

    [Fact]
    public void OpenWindowListsCandidatesAndOpensHistoryPage()
    {
        Open(TwoCandidates);
        Until(() => OnUi(() => Field<Button>("collect").Enabled));
        Assert.Equal(new[] { StoreName, "모아분식 역삼점" }, OnUi(() => Field<ComboBox>("sources").Items.Cast<object>().Select(item => item.ToString()).ToArray()));
        // The window is expected to preselect the first candidate, which is the store shown on the
        // page.
        Assert.Equal(0, OnUi(() => Field<ComboBox>("sources").SelectedIndex));
        WaitForPage("B2MK002");
        Assert.Equal("https://self.baemin.com/orders/history", OnUi(() => Field<WebView2>("browser").Source.AbsoluteUri));
    }

    /// <summary>
    /// A null candidates value writes no candidates file, so the helper's candidates command fails.
    /// </summary>
    [Theory]
    [InlineData(null, "수집기 매장 권한 확인 실패")]
    [InlineData("{\"collector_store_id\":\"store-1\",\"sources\":[]}", "이 계정의 선택 매장에 허가된 배민 연결이 없습니다")]
    public void OpenWindowRefusesWithoutPermittedSource(string candidates, string message)
    {
        Open(candidates);
        Assert.Equal(message, OnUi(() => Field<Label>("status").Text));
        Assert.False(OnUi(() => Field<Button>("collect").Enabled));
    }

    [Fact]
    public void CollectStoresEveryOrderOfThePageOnce()
    {
        OpenOnHistoryPage();
        Assert.StartsWith(Saved + " 새 주문 2건", Collect());
        // The second collect stores the same events again. The helper's upsert by order_no then
        // finds identical entries and counts no new or changed orders.
        Assert.StartsWith(Saved + " 새 주문 0건, 변경 0건", Collect());
        Assert.Equal(new[] { "baemin-1 14620001 B2MK001 배달완료 2026-12-12 18:40 23000", "baemin-1 14620001 B2MK002 주문취소 2026-12-12 19:12 8900" },
            Json.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(Path.Combine(dataDir, "portal-orders.json")))
                .Select(o => string.Join(" ", o["source_id"], o["portal_shop_id"], o["order_no"], o["status"], o["ordered_at"], o["amount"])));
    }

    [Fact]
    public void CollectRefusesAnotherStoreAndUnreadableDetails()
    {
        OpenOnHistoryPage();
        // Index 1 is the store whose name differs from the page's store_name.
        OnUi(() => Field<ComboBox>("sources").SelectedIndex = 1);
        Assert.Equal("화면에서 모아 매장과 같은 가게를 선택해 주세요", Collect());
        OnUi(() => Field<ComboBox>("sources").SelectedIndex = 0);
        // This order has no amount, so its details can't be read, and no orders file may be
        // written.
        WritePage(new { order_no = "B2MK003", status = "배달완료", ordered_at = "2026-12-12 20:01" });
        // Navigate returns at once without waiting for the page, so WaitForPage polls for the new
        // order instead.
        OnUi(() => { Field<WebView2>("browser").CoreWebView2.Navigate("https://self.baemin.com/orders/history"); return 0; });
        WaitForPage("B2MK003");
        Assert.StartsWith("주문 상세를 읽지 못했습니다", Collect());
        Assert.False(File.Exists(Path.Combine(dataDir, "portal-orders.json")));
    }

    private void WritePage(params object[] orders)
    {
        File.WriteAllText(pageFile, Json.Serialize(new { shop_id = ShopId, store_name = StoreName, orders }));
    }

    private void Open(string candidates)
    {
        if (candidates != null) File.WriteAllText(Path.Combine(dataDir, "owner-portal-candidates.json"), candidates);
        ManualResetEventSlim shown = new ManualResetEventSlim();
        Ui.Invoke(new Action(() =>
        {
            window = new BaeminPortalWindow(AppDir, dataDir);
            window.Shown += (_, __) => shown.Set();
            window.Show();
        }));
        // Waits up to 30 seconds for the window's Shown event.
        Assert.True(shown.Wait(30000));
    }

    /// <summary>One UI thread for every test: WinForms under Mono posts await continuations to the
    /// first thread that made a control, so windows of later tests are made on that thread too.</summary>
    private static Control StartUi()
    {
        Control host = null;
        ManualResetEventSlim ready = new ManualResetEventSlim();
        // The control's handle exists before ready is set, so Invoke on it works as soon as
        // StartUi returns. IsBackground keeps the loop from holding the process open.
        Thread thread = new Thread(() => { host = new Control(); host.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return host;
    }

    /// <summary>Opens the window on the served history page, with its shop bound through the
    /// helper's own bind command so that no confirmation dialog is left open.</summary>
    private void OpenOnHistoryPage()
    {
        Open(TwoCandidates);
        Until(() => OnUi(() => Field<Button>("collect").Enabled));
        WaitForPage("B2MK002");
        // The binding file written here is what the helper's ingest command needs. Without it,
        // collecting fails with no portal shop bound.
        using (Process bind = Process.Start(new ProcessStartInfo(Path.Combine(AppDir, "order-agent.exe"),
            "owner-portal-bind \"" + dataDir + "\" " + ShopId + " \"" + StoreName + "\" baemin-1") { UseShellExecute = false }))
        {
            bind.WaitForExit();
            Assert.Equal(0, bind.ExitCode);
        }
    }

    private void WaitForPage(string lastOrderNo)
    {
        // Both the load state and the order number must match, so a page still loading or an older
        // list doesn't count.
        string ready = "document.readyState==='complete'&&document.body.innerHTML.includes('" + lastOrderNo + "')";
        // ExecuteScriptAsync gives JSON text, so a true result arrives as "true". Only fetching
        // the control runs on the UI thread, and .Result blocks the test thread instead.
        Until(() => OnUi(() => Field<WebView2>("browser").CoreWebView2).ExecuteScriptAsync(ready).Result == "true");
    }

    /// <summary>Presses the collect button and returns the status once the button is enabled again.</summary>
    private string Collect()
    {
        // OnUi needs a return value, so the click lambda returns 0.
        OnUi(() => { Field<Button>("collect").PerformClick(); return 0; });
        Until(() => OnUi(() => Field<Button>("collect").Enabled));
        return OnUi(() => Field<Label>("status").Text);
    }

    private T Field<T>(string name)
    {
        // Reads a private instance field by name. A renamed field makes GetField return null, and
        // the call then throws.
        return (T)typeof(BaeminPortalWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
    }

    private T OnUi<T>(Func<T> read)
    {
        return (T)window.Invoke(read);
    }

    private void Until(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            // Polls every 200 ms for up to 60 seconds. A timeout message carries the window's
            // status text.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "timed out: " + OnUi(() => Field<Label>("status").Text));
            Thread.Sleep(200);
        }
    }
}

/*
 * Tests that the main window's web refresh downloads data from a local HTTP server, saves it in
 * the test's folder and reports it, and that a refresh from an address nobody serves reports
 * failure while the window keeps its earlier recipe count. DataSite answers a single request in
 * the background and records its User-Agent; each test drives the window on the Ui thread and
 * checks its labels.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Sylerix.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Serves the data site's stand-in file on 127.0.0.1 and notes the User-Agent it is asked
        /// with.
        /// </summary>
        private sealed class DataSite : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();

            public DataSite()
            {
                // Port 0 makes the system pick a free port; the probe is stopped so HttpListener
                // can bind that port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Url = "http://127.0.0.1:" + port + "/production.json";
                _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                _listener.Start();
                Task.Run(() =>
                {
                    var body = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/gear/production.json"));
                    // GetContext is called once, so only the first request is answered.
                    var context = _listener.GetContext();
                    UserAgent = context.Request.Headers["User-Agent"];
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });
            }

            public string Url { get; private set; }
            public string UserAgent { get; private set; }

            public void Dispose()
            {
                _listener.Close();
            }
        }

        private static void Refresh(MainForm form)
        {
            Ui.Call(form, "RefreshDataFromWeb");
            // The button's text coming back marks the end of the refresh; WaitFor gives up after
            // ten seconds and the assert then fails.
            Assert.True(Ui.WaitFor(() => Ui.Text(form, "_updateButton") == "更新料理数据"));
        }

        [Fact]
        public void UpdateDownloadsKeepsAndShowsTheNewData()
        {
            var folder = Ui.TempFolder();
            using (var site = new DataSite())
            {
                Ui.Run(() => Ui.WithMain(folder, form =>
                {
                    Refresh(form);
                    Assert.Equal("料理数据已更新，共 12 道。", Ui.Text(form, "_statusLabel"));
                    Assert.Equal("数据：2026-12-01\n12 道料理 · 查看来源", Ui.Text(form, "_dataLabel"));
                }, site.Url));
                // Checked after Ui.Run returns, by which time the background task has recorded the
                // header.
                Assert.Equal(BuildEdition.UserAgent, site.UserAgent);
            }
            // A new DataService on the same folder without a URL reads back what the refresh
            // saved.
            Assert.Equal(12, new DataService(folder, null).LoadData().recipes.Count);
        }

        [Fact]
        public void FailedUpdateSaysWhyAndKeepsTheOldData()
        {
            string url;
            // Disposing the site at once leaves its URL pointing at a port with no listener, so
            // the download fails.
            using (var site = new DataSite())
            {
                url = site.Url;
            }
            Ui.Run(() => Ui.WithMain(Ui.TempFolder(), form =>
            {
                Refresh(form);
                Assert.StartsWith("更新失败：", Ui.Text(form, "_statusLabel"));
                Assert.Equal("全部料理    11", Ui.Text(form, "_allButton"));
            }, url));
        }
    }
}

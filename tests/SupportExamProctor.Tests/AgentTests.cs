/*
 * Runs the proctoring agent under mono against throwaway Xvfb displays and checks its HTTP
 * answers, CORS headers, console output and WebSocket stream. Each test gets a display from
 * Display, which starts Xvfb and reads back the display number it picked, then starts the agent
 * with that DISPLAY through Agent, which copies its console lines into a locked StringBuilder. Get
 * and Printed wait through Until, which retries every 200 ms for up to 30 seconds, because the
 * agent needs time to bind its port and print. Every process lands in started, and Dispose stops
 * them after each test so the next one finds the port free.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SupportExamProctor.Tests
{
    // One class, so that the tests run one after another on the agent's fixed port.
    public class AgentTests : IDisposable
    {
        private const string Url = "http://localhost:18890/";
        /// <summary>
        /// Xvfb screen argument for one 800x600 screen at 24-bit depth; the multi-monitor test
        /// appends a second screen to it.
        /// </summary>
        private const string OneScreen = "-screen 0 800x600x24";
        /// <summary>
        /// Ordered by start time, so Dispose can stop processes newest first.
        /// </summary>
        private readonly List<Process> started = new List<Process>();

        [Fact]
        public void StartsAndAnswersHeartbeatOverHttp()
        {
            var log = new StringBuilder();
            Agent(Display(OneScreen), log);
            var body = Get();
            Assert.Contains("\"type\":\"HEARTBEAT\",\"status\":\"SECURE\"", body);
            Assert.Contains("\"monitors\":1,", body);
            // Output arrives on another thread through OutputDataReceived, so the log is polled
            // rather than read once.
            Until(() => Printed(log, "listening on ws://localhost:18890/"));
            Assert.True(Printed(log, "SupportExam Proctoring Agent (v3.4)"));
        }

        [Fact]
        public void FailsRequestAtOnceWhenCheckFails()
        {
            var log = new StringBuilder();
            // Passing "" instead of null makes Start overwrite any DISPLAY inherited from the test
            // runner.
            Agent("", log); // no X display, so the check throws
            // Waiting for the listener line first means the request reaches the agent instead of
            // failing with a refused connection.
            Until(() => Printed(log, "listening on ws://localhost:18890/"));
            var request = WebRequest.CreateHttp(Url);
            request.Timeout = 10000;
            var error = Assert.Throws<WebException>(() => request.GetResponse());
            // ProtocolError shows that the server answered with an error status rather than timing
            // out after 10 seconds.
            Assert.Equal(WebExceptionStatus.ProtocolError, error.Status);
            Assert.Equal(HttpStatusCode.InternalServerError, ((HttpWebResponse)error.Response).StatusCode);
            Until(() => Printed(log, "Request failed"));
        }

        [Fact]
        public void AnswersCorsPreflight()
        {
            Agent(Display(OneScreen), new StringBuilder());
            // Get runs first only to wait until the agent answers, so the preflight is not sent to
            // a closed port.
            Get();
            var request = WebRequest.CreateHttp(Url);
            request.Method = "OPTIONS";
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("*", response.Headers["Access-Control-Allow-Origin"]);
                Assert.Equal("*", response.Headers["Access-Control-Allow-Headers"]);
                Assert.Equal("GET, POST, OPTIONS", response.Headers["Access-Control-Allow-Methods"]);
                Assert.Equal("", reader.ReadToEnd());
            }
        }

        [Fact]
        public void ReportsForbiddenSoftwareWhateverItsCase()
        {
            // A copy of sleep named VLC runs as a process with that name for 60 seconds; Dispose
            // kills it.
            var vlc = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VLC");
            File.Copy("/bin/sleep", vlc, true);
            Start(vlc, "60", null);
            var log = new StringBuilder();
            Agent(Display(OneScreen), log);
            var body = Get();
            Assert.Contains("\"type\":\"SECURITY_VIOLATION\",\"status\":\"THREAT_DETECTED\"", body);
            Assert.Contains("Forbidden software active: 'VLC'", body);
            Assert.Contains("\"forbidden_app\":\"VLC\"", body);
            Until(() => Printed(log, "VIOLATION DETECTED"));
        }

        [Fact]
        public void ReportsMultipleMonitors()
        {
            // Two screens joined by +xinerama make X report two monitors.
            Agent(Display(OneScreen + " -screen 1 800x600x24 +xinerama"), new StringBuilder());
            var body = Get();
            Assert.Contains("\"type\":\"SECURITY_VIOLATION\"", body);
            Assert.Contains("Multiple displays detected (2 monitors)", body);
            Assert.Contains("\"monitors\":2,", body);
        }

        [Fact]
        public void SecondAgentReportsPortTakenAndEndsOnEnter()
        {
            var display = Display(OneScreen);
            Agent(display, new StringBuilder());
            // Ensures the first agent holds port 18890 before the second one tries to bind it.
            Get();
            var log = new StringBuilder();
            var second = Agent(display, log);
            Until(() => Printed(log, "Press Enter to exit..."));
            Assert.True(Printed(log, "[ERROR] Failed to start WebSocket Listener on port 18890"));
            // Closing stdin ends the agent's wait for Enter; it must then exit within 30 seconds.
            second.StandardInput.Close();
            Assert.True(second.WaitForExit(30000));
        }

        [Fact]
        public async Task StreamsHeartbeatsOverWebSocketUntilClientLeaves()
        {
            // The handler runs inside this test process, so DISPLAY is set here instead of on a
            // child process.
            Environment.SetEnvironmentVariable("DISPLAY", Display(OneScreen));
            // Port 0 picks a free loopback port; the listener is stopped once the single
            // connection pair exists.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)tcp.LocalEndpoint).Port);
            var server = await tcp.AcceptTcpClientAsync();
            tcp.Stop();
            // This overload takes (stream, isServer, subProtocol, keepAliveInterval); the server
            // end below passes true.
            var create = typeof(WebSocket).GetMethod("CreateFromStream", new[] { typeof(Stream), typeof(bool), typeof(string), typeof(TimeSpan) });
            var handle = Type.GetType("SupportExamProctor.Program, SupportExamProctor").GetMethod("HandleWebSocketAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            var socket = (WebSocket)create.Invoke(null, new object[] { client.GetStream(), false, null, TimeSpan.FromSeconds(30) });
            var serverSocket = (WebSocket)create.Invoke(null, new object[] { server.GetStream(), true, null, TimeSpan.FromSeconds(30) });
            // The handler's Task is kept to check later that it ends when the client leaves.
            var task = (Task)handle.Invoke(null, new object[] { serverSocket });

            var buffer = new byte[4096];
            var clock = Stopwatch.StartNew();
            for (var i = 0; i < 2; i++)
            {
                var received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), new CancellationTokenSource(10000).Token);
                Assert.Contains("\"type\":\"HEARTBEAT\"", Encoding.UTF8.GetString(buffer, 0, received.Count));
            }
            // Both heartbeats must arrive between 1200 and 3000 ms after the clock starts.
            Assert.InRange(clock.ElapsedMilliseconds, 1200, 3000);
            client.Close();
            // WhenAny returns whichever task finishes first, so Same fails if the 15-second delay
            // wins.
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(15000)));
            Assert.Equal(WebSocketState.Closed, serverSocket.State);
        }

        public void Dispose()
        {
            // Newest first, so an agent is stopped before the Xvfb display it uses.
            started.Reverse();
            foreach (var p in started)
            {
                if (!p.HasExited)
                {
                    p.Kill();
                }
                // Waiting after Kill ensures the process, and the port it held, is gone before the
                // next test starts.
                p.WaitForExit();
            }
        }

        private Process Start(string file, string args, string display)
        {
            // The working directory lets the relative SupportExamProctor.exe path resolve; stdin
            // is redirected so tests can close it.
            var info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
            if (display != null)
            {
                // With null the child inherits this process's DISPLAY.
                info.EnvironmentVariables["DISPLAY"] = display;
            }
            var p = Process.Start(info);
            started.Add(p);
            return p;
        }

        private string Display(string screens)
        {
            // -displayfd 1 makes Xvfb write its chosen display number to stdout once ready, so a
            // line "5" yields ":5".
            return ":" + Start("Xvfb", "-displayfd 1 -nolisten tcp " + screens, null).StandardOutput.ReadLine();
        }

        private Process Agent(string display, StringBuilder log)
        {
            var agent = Start("mono", "SupportExamProctor.exe", display);
            // The lock matches the one in Printed, since this handler runs on a different thread.
            agent.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            agent.BeginOutputReadLine();
            return agent;
        }

        private static string Get()
        {
            string body = null;
            Until(() =>
            {
                try
                {
                    body = new WebClient().DownloadString(Url);
                    return true;
                }
                catch (WebException)
                {
                    // Covers refused connections while the agent starts and error statuses, so
                    // this only returns once a request succeeds.
                    return false;
                }
            });
            return body;
        }

        private static bool Printed(StringBuilder log, string text)
        {
            lock (log) return log.ToString().Contains(text);
        }

        private static void Until(Func<bool> done)
        {
            var deadline = DateTime.Now.AddSeconds(30);
            while (!done())
            {
                // Checked only after a failed attempt, so done always runs at least once before
                // the 30-second deadline can fail the test.
                Assert.True(DateTime.Now < deadline, "timed out");
                Thread.Sleep(200);
            }
        }
    }
}

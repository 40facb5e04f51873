/*
 * Runs a local HTTP and WebSocket agent on port 18890 that reports whether the machine has more
 * than one display or a listed recording, sharing or streaming process running. Main starts the
 * listener, and ListenAsync then accepts requests on a pool thread while the main thread idles.
 * Both plain HTTP requests and WebSocket clients get the same JSON from PerformSecurityCheck: once
 * per HTTP request, or every 1.5 seconds per open socket. The listener and the process list are
 * static state shared by all connections.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SupportExamProctor
{
    class Program
    {
        private static HttpListener listener;
        private static readonly int Port = 18890;
        private static bool isRunning = true;

        // Blacklisted screen recording, sharing, video apps & streaming tools
        private static readonly HashSet<string> BlacklistedProcesses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "obs64", "obs32", "obs", "camtasia", "snagit", "snippingtool", "SnippingTool", "ScreenClippingHost",
            "anydesk", "teamviewer", "UltraViewer", "vlc", "bandicam", "fraps", "discord", "telegram", "zoom",
            "skype", "wireshark", "fiddler", "ShareX", "CamRecorder"
        };

        static void Main(string[] args)
        {
            Console.Title = "TorvoTro LMS - SupportExam Hardware Proctor Agent v3.4";
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("====================================================================");
            Console.WriteLine("        TorvoTro LMS - SupportExam Proctoring Agent (v3.4)          ");
            Console.WriteLine("====================================================================");
            Console.ResetColor();

            StartServer();
        }

        /// <summary>
        /// Start throws if the prefixes cannot be registered, for example when the port is already
        /// taken; the catch then keeps the window open until Enter is pressed.
        /// </summary>
        private static void StartServer()
        {
            try
            {
                listener = new HttpListener();
                // Listen on both localhost and 127.0.0.1 to ensure connection from LMS browser platform
                listener.Prefixes.Add($"http://localhost:{Port}/");
                listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
                listener.Start();

                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine($"[STATUS] SupportExam Agent listening on ws://localhost:{Port}/");
                Console.WriteLine("[STATUS] Hardware & Security Monitor Active.");
                Console.ResetColor();
                Console.WriteLine("Keep this window minimized while taking exams in TorvoTro LMS.\n");

                // Accepting runs on a pool thread, so the sleep loop below is what keeps the
                // process alive while isRunning stays true.
                Task.Run(async () => await ListenAsync());

                // Keep main thread running
                while (isRunning)
                {
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine($"[ERROR] Failed to start WebSocket Listener on port {Port}: {ex.Message}");
                Console.ResetColor();
                Console.WriteLine("Press Enter to exit...");
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Only one request is awaited at a time: OPTIONS and plain HTTP requests are answered
        /// inline before the next accept, while each WebSocket gets its own task so long-lived
        /// sockets do not block the loop.
        /// </summary>
        private static async Task ListenAsync()
        {
            while (listener != null && listener.IsListening && isRunning)
            {
                HttpListenerContext context = null;
                try
                {
                    context = await listener.GetContextAsync();

                    // CORS Headers for local browser-to-localhost communication
                    context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                    context.Response.Headers.Add("Access-Control-Allow-Headers", "*");
                    context.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");

                    // The browser sends a preflight with no body, and a bare 200 plus the headers
                    // above is enough for it to proceed.
                    if (context.Request.HttpMethod == "OPTIONS")
                    {
                        context.Response.StatusCode = 200;
                        context.Response.Close();
                        continue;
                    }

                    if (context.Request.IsWebSocketRequest)
                    {
                        var wsContext = await context.AcceptWebSocketAsync(null);
                        Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] Client Connected from LMS Browser.");
                        _ = Task.Run(() => HandleWebSocketAsync(wsContext.WebSocket));
                    }
                    else
                    {
                        // For HTTP GET pings
                        string response = PerformSecurityCheck();
                        byte[] buffer = Encoding.UTF8.GetBytes(response);
                        context.Response.ContentType = "application/json";
                        context.Response.ContentLength64 = buffer.Length;
                        await context.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception ex)
                {
                    // Answer 500, or drop the connection if the answer has already begun
                    Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] Request failed: {ex.Message}");
                    if (context != null)
                    {
                        try
                        {
                            // Setting StatusCode throws once headers have been sent, which is when
                            // Abort is used instead.
                            context.Response.StatusCode = 500;
                            context.Response.Close();
                        }
                        catch
                        {
                            context.Response.Abort();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each connected client gets its own loop, so two open sockets each run a full process
        /// scan every 1.5 seconds.
        /// </summary>
        private static async Task HandleWebSocketAsync(WebSocket socket)
        {
            try
            {
                // Loop to stream real-time security heartbeats every 1.5 seconds
                while (socket.State == WebSocketState.Open)
                {
                    string stateMsg = PerformSecurityCheck();
                    byte[] msgBytes = Encoding.UTF8.GetBytes(stateMsg);
                    await socket.SendAsync(new ArraySegment<byte>(msgBytes), WebSocketMessageType.Text, true, CancellationToken.None);

                    await Task.Delay(1500); // Heartbeat interval

                    // The state is checked again after the delay so a socket closed during the
                    // wait ends the loop without attempting another send.
                    if (socket.State != WebSocketState.Open) break;
                }
            }
            catch (Exception)
            {
                // Only a failed send or receive is logged here; a loop that ends because the state
                // left Open exits silently.
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] Client disconnected.");
            }
            finally
            {
                socket.Dispose();
            }
        }

        /// <summary>
        /// A multi-display result takes precedence in the reason, but forbidden_app is still filled
        /// in. For example, with 2 monitors and a listed process running, the reason names the
        /// displays and forbidden_app names that process.
        /// </summary>
        private static string PerformSecurityCheck()
        {
            // Check monitors
            int monitorCount = Screen.AllScreens.Length;
            bool multipleMonitors = monitorCount > 1;

            // Check Forbidden Processes
            string forbiddenApp = null;
            var processes = Process.GetProcesses();
            foreach (var p in processes)
            {
                try
                {
                    // ProcessName can throw if the process exits between the snapshot and this
                    // read; the empty catch skips such entries.
                    if (BlacklistedProcesses.Contains(p.ProcessName))
                    {
                        forbiddenApp = p.ProcessName;
                        // Only the first match in enumeration order is reported.
                        break;
                    }
                }
                catch { }
            }

            bool threatDetected = multipleMonitors || (forbiddenApp != null);

            string reason = "";
            if (multipleMonitors)
            {
                reason = $"Multiple displays detected ({monitorCount} monitors). Secondary displays are prohibited.";
            }
            else if (forbiddenApp != null)
            {
                reason = $"Forbidden software active: '{forbiddenApp}'. Please close screen recording/sharing apps.";
            }

            if (threatDetected)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] VIOLATION DETECTED: {reason}");
                Console.ResetColor();

                return $"{{\"type\":\"SECURITY_VIOLATION\",\"status\":\"THREAT_DETECTED\",\"reason\":\"{EscapeJson(reason)}\",\"monitors\":{monitorCount},\"forbidden_app\":\"{EscapeJson(forbiddenApp ?? "")}\",\"agent_version\":\"3.4.0\"}}";
            }
            else
            {
                // Unlike the violation message, this one has no forbidden_app field.
                return $"{{\"type\":\"HEARTBEAT\",\"status\":\"SECURE\",\"reason\":\"All system security checks passed.\",\"monitors\":{monitorCount},\"agent_version\":\"3.4.0\"}}";
            }
        }

        private static string EscapeJson(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Backslashes are doubled first so the backslashes added for quotes are not doubled
            // again: a"b\c becomes a\"b\\c.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}

/*
 * Shared xUnit fixture for the gateway tests. Its constructor runs the start script, seeds the
 * parameters row and empties retrans. It then builds and starts the program's host while listening
 * on a datagram Unix socket named in NOTIFY_SOCKET, and finally subscribes an MQTT client to the
 * station's cmdStatus topic. Tests drive the gateway through Command and through reflection on the
 * one TimeHostedService the host holds. Static helpers read the day's log, query PostgreSQL, edit
 * appSettings and run shell commands from the repository root, and Dispose stops the host and
 * checks its stop message.
 */
using System.Collections.Concurrent;
using System.Configuration;
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using uPLibrary.Networking.M2Mqtt;
using Xunit;

namespace RpiGateway.Tests
{
    /// <summary>
    /// Every test class marked Collection("gateway") shares this one fixture, so there is a single
    /// host and those classes never run in parallel.
    /// </summary>
    [CollectionDefinition("gateway")]
    public class GatewayCollection : ICollectionFixture<GatewayFixture>
    {
    }

    // Starts the gateway through the program's own host setup, against PostgreSQL, the broker and
    // the stand-ins that stubs/start.sh starts, and gives the tests its command topic.
    public class GatewayFixture : IDisposable
    {
        public static readonly string Station = ConfigurationManager.AppSettings["stationName"];
        public static readonly string Root = FindRoot();
        public readonly IHost Host;
        public readonly TimeHostedService Service;
        public readonly string LogBeforeStart;
        public readonly string NotifyMessage;
        private readonly MqttClient _mqtt = new MqttClient(ConfigurationManager.AppSettings["brokerip"]);
        /// <summary>
        /// Filled on the MQTT handler's worker thread and drained by Command on the test thread; it
        /// has no bound.
        /// </summary>
        private readonly BlockingCollection<string> _answers = new BlockingCollection<string>();

        public GatewayFixture()
        {
            Run("bash", "stubs/start.sh");
            // Fixed values let tests predict results. For example, offset 0.25 with a register
            // level of 1.234 gives 1.484, which rounds to 1.48.
            Execute("UPDATE parameters SET enableflow = true, enablelevel = true, enablepluv = true, eqa = 2, eqb = 0.5, eqc = 1.5, offsetval = 0.25");
            Execute("DELETE FROM retrans");
            // Later checks look only at text past this length, which assumes the day's log is only
            // appended to.
            LogBeforeStart = Log();

            // The name is per process, and the file is deleted first because binding a Unix socket
            // fails when its path already exists.
            string socketPath = Path.Combine(Path.GetTempPath(), "rpigateway-notify-" + Environment.ProcessId);
            File.Delete(socketPath);
            using var notify = new Socket(AddressFamily.Unix, SocketType.Dgram, ProtocolType.Unspecified);
            notify.Bind(new UnixDomainSocketEndPoint(socketPath));
            // If no notification arrives within 10 s, Receive throws and the fixture fails instead
            // of hanging.
            notify.ReceiveTimeout = 10000;
            // Set before the host is built and started, so the readiness datagram lands on the
            // socket bound above.
            Environment.SetEnvironmentVariable("NOTIFY_SOCKET", socketPath);

            Host = Program.CreateHostBuilder(new string[0]).Build();
            // Single() requires exactly one TimeHostedService among the hosted services; this is
            // the instance the host runs, so reflective calls act on live state.
            Service = Host.Services.GetServices<IHostedService>().OfType<TimeHostedService>().Single();
            Host.StartAsync().GetAwaiter().GetResult();
            var buffer = new byte[256];
            // Keeps only the first datagram, decoded as ASCII; the tests expect it to be READY=1.
            NotifyMessage = Encoding.ASCII.GetString(buffer, 0, notify.Receive(buffer));

            // The first retransmission (5 s) and clean-up (10 s) run before the tests do.
            WaitFor(() => Log().Substring(LogBeforeStart.Length).Contains("Foram deletados"), 30);

            _mqtt.Connect("rpigateway-tests", null, null, false, 0, false, null, null, true, 60);
            _mqtt.Publish(Station + "/cmdStatus", new byte[0], 1, true); //apaga a resposta retida
            // The handler is attached after the retained answer is cleared and before subscribing,
            // so no answer delivered on subscription is lost.
            _mqtt.MqttMsgPublishReceived += (sender, e) => _answers.Add(Encoding.UTF8.GetString(e.Message));
            _mqtt.Subscribe(new[] { Station + "/cmdStatus" }, new byte[] { 1 });
        }

        // Publishes a command on <station>/listencmd and returns the answer on <station>/cmdStatus.
        public string Command(string json)
        {
            // Drops any answer already queued, so the one returned belongs to this command.
            while (_answers.TryTake(out _)) { }
            _mqtt.Publish(Station + "/listencmd", Encoding.UTF8.GetBytes(json), 1, false);
            Assert.True(_answers.TryTake(out string answer, TimeSpan.FromSeconds(15)), "sem resposta para " + json);
            return answer;
        }

        // Calls a method of the service, private ones included (the timers' callbacks).
        public object Invoke(string method, params object[] args)
        {
            // GetMethod looks up by name alone, so an overloaded name throws
            // AmbiguousMatchException; exceptions thrown by the method come wrapped in
            // TargetInvocationException.
            return typeof(TimeHostedService).GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(Service, args);
        }

        /// <summary>
        /// Each access reads the private field afresh, so it reflects whatever client the service
        /// holds at that moment.
        /// </summary>
        public ModbusClient Modbus => (ModbusClient)typeof(TimeHostedService).GetField("mb", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Service);

        // Puts level and rain into registers 400-403 of the controller's stand-in, high word first (IOMode 0).
        public void SetRegisters(float level, float rain)
        {
            // For example, level 1.5f has bits 0x3FC00000, so registers 400 and 401 get 0x3FC0 and
            // 0x0000; rain goes the same way into 402 and 403 on unit 1.
            int l = BitConverter.SingleToInt32Bits(level), r = BitConverter.SingleToInt32Bits(rain);
            ushort[] words = { (ushort)(l >> 16), (ushort)l, (ushort)(r >> 16), (ushort)r };
            for (int i = 0; i < 4; i++)
                Modbus.WriteSingleRegister(1, (ushort)(400 + i), words[i]);
        }

        public static string Log()
        {
            // The name carries today's date, so a run that crosses midnight switches files;
            // logPath is joined without a separator and must end with one.
            string path = ConfigurationManager.AppSettings["logPath"] + "station_" + DateTime.Today.ToString("dd_MM_yyyy") + ".txt";
            // A missing file reads as empty, so marks taken from it start at 0.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public static List<object[]> Query(string sql, params object[] values)
        {
            using var connection = Connect();
            using var command = new NpgsqlCommand(sql, connection);
            // Values bind to @p0, @p1 and so on by position in the SQL.
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("p" + i, values[i]);
            using var reader = command.ExecuteReader();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                // Values come back as provider types, for example real as float and boolean as
                // bool, which the tests cast directly.
                reader.GetValues(row);
                rows.Add(row);
            }
            return rows;
        }

        public static void Execute(string sql, params object[] values)
        {
            // Statements without a result set just yield no rows here.
            Query(sql, values);
        }

        private static NpgsqlConnection Connect()
        {
            // Opens a new connection on each call (port fixed at 5432); the caller's using
            // disposes it.
            var connection = new NpgsqlConnection("Server=" + ConfigurationManager.AppSettings["dbip"] + ";port=5432;Database=" + ConfigurationManager.AppSettings["dbName"] + "; User ID=" + ConfigurationManager.AppSettings["dbUser"] + ";Password=" + ConfigurationManager.AppSettings["dbPass"]);
            connection.Open();
            return connection;
        }

        // Changes one setting of the test host's .config file, as editing App.config would.
        public static void SetSetting(string key, string value)
        {
            // Opens the test host's own .config. Save writes the file and RefreshSection makes the
            // next AppSettings read in this process see the new value. A key that is absent makes
            // Settings[key] null.
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings[key].Value = value;
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
        }

        public static string Run(string file, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = Root, RedirectStandardOutput = true });
            // Reading all output before WaitForExit keeps the child from blocking on a full pipe;
            // only stdout is captured.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, file + " " + arguments + ": " + output);
            return output;
        }

        public static void WaitFor(Func<bool> condition, int seconds)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 200 ms; the condition is checked once more after the time runs out, so a
            // late success still passes.
            while (!condition() && watch.Elapsed.TotalSeconds < seconds)
                Thread.Sleep(200);
            Assert.True(condition());
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test binaries; if start.sh is never found, Parent becomes null at
            // the root and the loop throws.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "start.sh")))
                dir = dir.Parent;
            return dir.FullName;
        }

        public void Dispose()
        {
            // Taken before stopping, so the assertion looks only at text logged during the stop.
            int mark = Log().Length;
            Host.StopAsync().GetAwaiter().GetResult();
            Host.Dispose();
            Assert.Contains("Serice is stopping...", Log().Substring(mark));
        }
    }
}

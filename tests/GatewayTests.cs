/*
 * Integration tests against the fixture's live host. Each test drives one feature through MQTT
 * commands, public calls or reflective calls of timer callbacks. It then checks the result in
 * PostgreSQL, the day's log, the requests recorded by the service at anaUrl, or the mail folder.
 * The constructor turns the three send flags back on in the table and reloads them, because
 * several tests switch them off. Tests that change shared state (offset, equation, settings, the
 * Modbus device) restore it in finally blocks so later tests start from the same values.
 */
using System.Configuration;
using MimeKit;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RpiGateway.Tests
{
    [Collection("gateway")]
    public class GatewayTests
    {
        private readonly GatewayFixture _gw;

        public GatewayTests(GatewayFixture gateway)
        {
            _gw = gateway;
            GatewayFixture.Execute("UPDATE parameters SET enableflow = true, enablelevel = true, enablepluv = true");
            // Reloads the parameters from the table, so the in-memory flags match the row just
            // written.
            _gw.Service.GetParameters();
        }

        private static JArray AnaReceived()
        {
            using var http = new HttpClient();
            // Resolving "/" keeps the scheme, host and port of anaUrl but replaces its path. The
            // root answers with a JSON array of received requests, the last being the newest.
            return JArray.Parse(http.GetStringAsync(new Uri(new Uri(ConfigurationManager.AppSettings["anaUrl"]), "/")).Result);
        }

        /// <summary>
        /// count(*) comes back as a bigint (long), hence Convert.
        /// </summary>
        private static int RetransCount() => Convert.ToInt32(GatewayFixture.Query("SELECT count(*) FROM retrans")[0][0]);

        [Fact]
        public async Task StartConnectsLoadsParametersAndNotifiesSystemd()
        {
            Assert.Equal("READY=1", _gw.NotifyMessage);
            string log = GatewayFixture.Log();
            // Checks that the log was only appended to since the fixture's mark, so the substring
            // offsets below are valid.
            Assert.StartsWith(_gw.LogBeforeStart, log);
            Assert.Contains("Service is starting...", log.Substring(_gw.LogBeforeStart.Length));
            Assert.Contains("Serviço iniciado", log.Substring(_gw.LogBeforeStart.Length));

            var status = new uPLibrary.Networking.M2Mqtt.MqttClient(ConfigurationManager.AppSettings["brokerip"]);
            var retained = new TaskCompletionSource<string>();
            // TrySetResult keeps the first message and ignores any later delivery.
            status.MqttMsgPublishReceived += (sender, e) => retained.TrySetResult(System.Text.Encoding.UTF8.GetString(e.Message));
            status.Connect("rpigateway-tests-status", null, null, false, 0, false, null, null, true, 60);
            status.Subscribe(new[] { GatewayFixture.Station + "/connectionstatus" }, new byte[] { 1 });
            // This client connects after the gateway started, so receiving "gw Connected" shows
            // that the status was published retained.
            Assert.Equal("gw Connected", await retained.Task.WaitAsync(TimeSpan.FromSeconds(10)));

            // the fixture put offset 0.25 and the equation 2, 0.5, 1.5 in the parameters row before the start
            Assert.EndsWith("Offset: 0.25", _gw.Command("{\"cmdname\":\"show_parameters\"}"));
            Assert.Equal("A :2 B: 0.5 C: 1.5", _gw.Command("{\"cmdname\":\"show_equation\"}"));
        }

        [Fact]
        public void ReadingStoresLevelWithOffsetRainAndFlowAndMinusOneWhenDisabled()
        {
            _gw.SetRegisters(1.234f, 3.5f);
            // The offset and equation are read back rather than hard-coded, so the expectations
            // follow the stored values.
            float offset = _gw.Service.GetOffset();
            var eq = GatewayFixture.Query("SELECT eqa, eqb, eqc FROM parameters")[0].Select(Convert.ToSingle).ToArray();

            // DoWork is a timer callback and takes a null state argument.
            _gw.Invoke("DoWork", new object[] { null });
            var row = GatewayFixture.Query("SELECT riverlevel, pluviometer, flow, anapacket FROM station ORDER BY timestampframe DESC LIMIT 1")[0];
            // With the fixture's values, 1.234 + 0.25 = 1.484 rounds to 1.48, and flow is 2 ×
            // (1.48 + 0.5)^1.5 ≈ 5.572, compared to 3 decimal places.
            float level = (float)Math.Round(1.234f + offset, 2);
            Assert.Equal(level, (float)row[0]);
            Assert.Equal(3.5f, (float)row[1]);
            Assert.Equal(eq[0] * (float)Math.Pow(level + eq[1], eq[2]), (float)row[2], 3);
            // A freshly stored reading is expected to be marked as not yet sent.
            Assert.False((bool)row[3]);

            _gw.Service.UpdateParameter("pluv", false);
            _gw.Service.UpdateParameter("level", false);
            _gw.Invoke("DoWork", new object[] { null });
            row = GatewayFixture.Query("SELECT riverlevel, pluviometer, flow FROM station ORDER BY timestampframe DESC LIMIT 1")[0];
            // Flow is still enabled, yet it is also expected as -1 once the level is disabled.
            Assert.Equal(new object[] { -1f, -1f, -1f }, row);
        }

        [Fact]
        public void FailedReadIsLoggedAndModbusReconnectsWhenTheDeviceIsBack()
        {
            // The [s] in the pattern keeps it from matching this bash command line itself. The
            // loop waits until the process is gone, and the final true gives Run the zero exit it
            // asserts.
            GatewayFixture.Run("bash", "-c \"pkill -f '[s]tubs/modbus_device.py'; while pgrep -f '[s]tubs/modbus_device.py'; do sleep 0.1; done; true\"");
            try
            {
                int mark = GatewayFixture.Log().Length;
                _gw.Invoke("DoWork", new object[] { null });
                string log = GatewayFixture.Log().Substring(mark);
                Assert.Contains("Não foi possível efetuar a leitura dos valores", log);
                Assert.Contains("Reconexão não foi bem sucedida", log);
                Assert.Equal("Erro ao obter os dados da estação", _gw.Command("{\"cmdname\":\"sendlastdata\"}"));
            }
            finally
            {
                // Restarted in finally, so a failed assertion does not leave later tests without
                // the device.
                GatewayFixture.Run("bash", "stubs/start.sh");
            }
            int rows = GatewayFixture.Query("SELECT 1 FROM station").Count;
            int back = GatewayFixture.Log().Length;
            // The first call after the restart only reconnects; together with the next call,
            // exactly one station row is expected to be added.
            _gw.Invoke("DoWork", new object[] { null });
            Assert.Contains("Reconexão feita com sucesso", GatewayFixture.Log().Substring(back));
            _gw.Invoke("DoWork", new object[] { null });
            Assert.Equal(rows + 1, GatewayFixture.Query("SELECT 1 FROM station").Count);
        }

        [Fact]
        public void SendLastDataAnswersTheLiveReadingWithOffset()
        {
            _gw.SetRegisters(2.5f, 0.75f);
            var answer = JObject.Parse(_gw.Command("{\"cmdname\":\"sendlastdata\"}"));
            // Compared to 4 decimal places because the answer is a float parsed from JSON.
            Assert.Equal(2.5f + _gw.Service.GetOffset(), (float)answer["Nivel"], 4);
            Assert.Equal(0.75f, (float)answer["Chuva"]);
        }

        [Fact]
        public void HourlySendSendsEnabledValuesResetsRainAndKeepsRefusedReadings()
        {
            // the calls that SendAna makes at minute 59
            _gw.SetRegisters(1.5f, 2f);
            // Register 410 is 0 around the send and set to 10 afterwards; the last check reads it
            // back.
            _gw.Modbus.WriteSingleRegister(1, 410, 0);
            int retrans = RetransCount();
            _gw.Invoke("CollectData", true);
            _gw.Invoke("SendANAData");
            _gw.Modbus.WriteSingleRegister(1, 410, 10);

            var medicao = (JObject)AnaReceived().Last["estacao"][0]["medicao"][0];
            float level = (float)Math.Round(1.5f + _gw.Service.GetOffset(), 2);
            // The level is sent as an integer in hundredths: 1.5 + 0.25 = 1.75 gives 175.
            Assert.Equal((int)Math.Round(level * 100), (int)medicao["nivel"]);
            Assert.Equal(2.0, (double)medicao["chuva"]);
            Assert.NotNull(medicao["vazao"]);
            // An accepted send adds nothing to retrans.
            Assert.Equal(retrans, RetransCount());
            Assert.Equal((ushort)10, _gw.Modbus.ReadRegisters(1, 410, 1)[0]);

            _gw.Service.UpdateParameter("pluv", false);
            _gw.Invoke("SendANAData");
            // With rain disabled, the chuva value is absent from the request, so the JSON lookup
            // yields null.
            Assert.Null(AnaReceived().Last["estacao"][0]["medicao"][0]["chuva"]);
            Assert.Equal(retrans, RetransCount());

            string password = ConfigurationManager.AppSettings["stationPass"], dbPassword = ConfigurationManager.AppSettings["dbPass"];
            // A wrong station password makes the service refuse the send.
            GatewayFixture.SetSetting("stationPass", "senha-errada");
            try
            {
                _gw.Invoke("SendANAData");
                // refused with the database down too: logged, not thrown out of the timer
                GatewayFixture.SetSetting("dbPass", "senha-errada");
                _gw.Invoke("SendANAData");
            }
            finally
            {
                GatewayFixture.SetSetting("stationPass", password);
                GatewayFixture.SetSetting("dbPass", dbPassword);
            }
            // Two refused sends add only one row: the first is stored for retransmission and the
            // second cannot reach the database.
            Assert.Equal(retrans + 1, RetransCount());
        }

        [Fact]
        public void RetransmissionSendsEveryRowAndDeletesTheConfirmedOnes()
        {
            DateTime hour = DateTime.Now.AddHours(-1);
            GatewayFixture.Execute("DELETE FROM retrans");
            // One row an hour ago and one two hours ago, both absent from ANA's record before the
            // call.
            GatewayFixture.Execute("INSERT INTO retrans VALUES (@p0, 1.1, 2, 3.3), (@p1, 1.2, 0, 4.4)", hour, hour.AddHours(-1));

            _gw.Service.RetransmitData(null);

            var sent = (JArray)AnaReceived().Last["estacao"][0]["medicao"];
            // The rows are expected in the order shown, with each time truncated to the hour.
            Assert.Equal(new[] { hour.ToString("dd/MM/yyyy HH:00:00"), hour.AddHours(-1).ToString("dd/MM/yyyy HH:00:00") },
                sent.Select(m => (string)m["dataMedicao"]));
            // Every row the service confirmed is removed, leaving retrans empty.
            Assert.Equal(0, RetransCount());
        }

        [Fact]
        public void CleanUpDeletesRetransRowsOlderThanSevenDays()
        {
            GatewayFixture.Execute("DELETE FROM retrans");
            // One row is eight days old and must go; the other is six days old and must stay.
            GatewayFixture.Execute("INSERT INTO retrans VALUES (@p0, 1, 1, 1), (@p1, 1, 1, 1)", DateTime.Now.AddDays(-8), DateTime.Now.AddDays(-6));

            _gw.Service.ClearOldRetransData(null);

            var left = GatewayFixture.Query("SELECT timestampframe FROM retrans");
            Assert.Single(left);
            Assert.True((DateTime)left[0][0] > DateTime.Now.AddDays(-7));

            string password = ConfigurationManager.AppSettings["dbPass"];
            int mark = GatewayFixture.Log().Length;
            GatewayFixture.SetSetting("dbPass", "senha-errada");
            try
            {
                _gw.Service.ClearOldRetransData(null);
            }
            finally
            {
                GatewayFixture.SetSetting("dbPass", password);
            }
            // With the database unreachable, the failure is expected in the log and not as an
            // exception.
            Assert.Contains("Erro ao executar o Delete de ClearOldRetransData", GatewayFixture.Log().Substring(mark));
        }

        [Fact]
        public void RetrieveSendsTheRowsSinceTheDateAndRejectsABadDate()
        {
            // A far-future time keeps these rows apart from real readings; they are deleted before
            // and after the test.
            var since = new DateTime(2099, 1, 1, 0, 0, 0);
            GatewayFixture.Execute("DELETE FROM station WHERE timestampframe >= @p0", since);
            // The third row is marked false and is expected to be left out of the send.
            GatewayFixture.Execute("INSERT INTO station VALUES (@p0, 1.5, 2, true, 3), (@p1, 1.6, -1, true, 3.1), (@p2, 9, 9, false, 9)",
                since.AddHours(1), since.AddHours(2), since.AddHours(3));
            try
            {
                Assert.Equal("Retransmisssão executada. Número de dados inseridos:5", _gw.Command("{\"cmdname\":\"retrieve\",\"data\":\"01/01/2099 00:00:00\"}"));
                var sent = (JArray)AnaReceived().Last["estacao"][0]["medicao"];
                // Rows marked true since the date are sent newest first.
                Assert.Equal(new[] { "01/01/2099 02:00:00", "01/01/2099 01:00:00" }, sent.Select(m => (string)m["dataMedicao"]));
            }
            finally
            {
                GatewayFixture.Execute("DELETE FROM station WHERE timestampframe >= @p0", since);
            }
            // A date not in dd/MM/yyyy HH:mm:ss form gets the format error.
            Assert.Equal("O valor de data inserido não está no formato correto", _gw.Command("{\"cmdname\":\"retrieve\",\"data\":\"2099-01-01\"}"));
        }

        [Fact]
        public void ClearTableEmptiesRetransAndFailsOnAnEmptyTable()
        {
            GatewayFixture.Execute("INSERT INTO retrans VALUES (@p0, 1, 1, 1)", DateTime.Now);
            Assert.Equal("Dados da tabela de retransmissão apagados", _gw.Command("{\"cmdname\":\"cleartable\"}"));
            Assert.Equal(0, RetransCount());
            // Clearing an already empty table answers the failure text.
            Assert.Equal("Falha ao apagar dados da tabela de retransmissão", _gw.Command("{\"cmdname\":\"cleartable\"}"));
        }

        [Fact]
        public void EmailExportsTheStationTableAndMailsItAsAttachment()
        {
            // TickCount64 makes the address unique, so the mail file matched by its suffix belongs
            // to this run.
            string address = "teste" + Environment.TickCount64 + "@example.org";
            Assert.Equal("Cmd recebido com sucesso. Email:" + address, _gw.Command("{\"cmdname\":\"email\",\"email\":\"" + address + "\"}"));

            string csv = File.ReadAllText(ConfigurationManager.AppSettings["dbPath"] + ConfigurationManager.AppSettings["dbFileName"]);
            var lines = csv.TrimEnd().Split('\n');
            Assert.Equal("\"timestampframe\",\"pluviometer\",\"riverlevel\"", lines[0].TrimEnd('\r'));
            // One CSV line per station row, after the quoted header.
            Assert.Equal(GatewayFixture.Query("SELECT 1 FROM station").Count, lines.Length - 1);
            var times = lines.Skip(1).Select(l => DateTime.Parse(l.Split(',')[0].Trim('"'))).ToList();
            // Rows are exported newest first.
            Assert.Equal(times.OrderByDescending(t => t), times);

            string mail = Directory.GetFiles(Path.Combine(GatewayFixture.Root, "stubs", "run", "mail"), "*" + address + ".eml").Single();
            var attachment = (MimePart)MimeMessage.Load(mail).Attachments.Single();
            using var content = new MemoryStream();
            attachment.Content.DecodeTo(content);
            // The attachment must equal the exported file once line endings are normalised to LF.
            Assert.Equal(csv, System.Text.Encoding.UTF8.GetString(content.ToArray()).Replace("\r\n", "\n"));

            // the second export of one instance has its connection closed: the failed query is not taken for success
            var export = new DBExport(ConfigurationManager.AppSettings["dbPath"], ConfigurationManager.AppSettings["dbFileName"]);
            // The first export on this instance succeeds; the second must throw.
            export.ExportData();
            Assert.Throws<InvalidOperationException>(() => export.ExportData());
        }

        [Fact]
        public void EmailWithoutAddressAnswersTheExportError()
        {
            // Without an email field, the command answers with the export error.
            Assert.Equal("Erro ao exportar o DB. Verifique se o caminho está correto", _gw.Command("{\"cmdname\":\"email\"}"));
        }

        [Fact]
        public void SetOffsetStoresItAndTheNextReadingUsesIt()
        {
            float before = _gw.Service.GetOffset();
            try
            {
                // The old offset appears in its default float text form.
                Assert.Equal("Offset alterado com sucesso de " + before + " para 0.5", _gw.Command("{\"cmdname\":\"setoffset\",\"offset\":\"0.5\"}"));
                Assert.Equal(0.5f, _gw.Service.GetOffset());
                _gw.SetRegisters(1f, 0f);
                // Register level 1 plus the new offset 0.5 gives 1.5.
                Assert.Equal(1.5f, (float)JObject.Parse(_gw.Command("{\"cmdname\":\"sendlastdata\"}"))["Nivel"]);
                // A command without an offset answers the error and leaves the stored offset
                // unchanged.
                Assert.Equal("Erro ao alterar o offset", _gw.Command("{\"cmdname\":\"setoffset\"}"));
                Assert.Equal(0.5f, _gw.Service.GetOffset());
            }
            finally
            {
                // Restored by a direct call, so the cleanup does not depend on the command path.
                _gw.Service.SetOffset(before);
            }
        }

        [Fact]
        public void EnableCommandsStoreTheFlagsAndNeedTheirStatus()
        {
            Assert.Equal("Envio do Nível desabilitado", _gw.Command("{\"cmdname\":\"sendlevel\",\"status\":false}"));
            Assert.Equal("Envio da Pluviometria desabilitado", _gw.Command("{\"cmdname\":\"sendpluv\",\"status\":false}"));
            Assert.Equal("Envio da Vazão habilitado", _gw.Command("{\"cmdname\":\"sendflow\",\"status\":true}"));
            // The columns come back in the order flow, level, rain.
            Assert.Equal(new object[] { true, false, false }, GatewayFixture.Query("SELECT enableflow, enablelevel, enablepluv FROM parameters")[0]);
            Assert.Equal("Vazão :True Nível: False Pluv: False Offset: " + _gw.Service.GetOffset(), _gw.Command("{\"cmdname\":\"show_parameters\"}"));

            Assert.Equal("Envio do Nível habilitado", _gw.Command("{\"cmdname\":\"sendlevel\",\"status\":true}"));
            Assert.True((bool)GatewayFixture.Query("SELECT enablelevel FROM parameters")[0][0]);
            // A missing status field gives the structure error.
            Assert.Equal("A estrutura do comando digitado não está correta. Tente novamente", _gw.Command("{\"cmdname\":\"sendflow\"}"));
        }

        [Fact]
        public void EditEquationStoresTheCoefficientsAndNeedsThem()
        {
            var before = GatewayFixture.Query("SELECT eqa, eqb, eqc FROM parameters")[0].Select(Convert.ToSingle).ToArray();
            try
            {
                Assert.Equal("Parâmetros da equação atualizados com sucesso", _gw.Command("{\"cmdname\":\"edit_equation\",\"eqA\":3.5,\"eqB\":0.25,\"eqC\":1.75}"));
                Assert.Equal(new object[] { 3.5f, 0.25f, 1.75f }, GatewayFixture.Query("SELECT eqa, eqb, eqc FROM parameters")[0]);
                Assert.Equal("A :3.5 B: 0.25 C: 1.75", _gw.Command("{\"cmdname\":\"show_equation\"}"));
                // A command that gives only some of the coefficients is rejected.
                Assert.Equal("Erro ao atualizar os parâmetros da equação", _gw.Command("{\"cmdname\":\"edit_equation\",\"eqA\":1}"));
            }
            finally
            {
                _gw.Service.UpdateEquation(before[0], before[1], before[2]);
            }
        }

        [Fact]
        public void UnknownCommandAndNonJsonGetTheirErrorAnswers()
        {
            Assert.Equal("O comando informado não existe", _gw.Command("{\"cmdname\":\"reboot\"}"));
            // Text that isn't JSON gets the generic interpretation error.
            Assert.Equal("Erro não especificado na interpretação do comando", _gw.Command("isto não é json"));
        }
    }
}

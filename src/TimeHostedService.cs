/*
 * Samples a level and rain gauge over Modbus, stores each reading in PostgreSQL, and forwards
 * hourly measurements to the ANAServiceProd web service through inserirMedicao. StartAsync
 * connects Modbus and starts MQTT in the background. It then loads the offset, send flags and
 * flow-equation coefficients from the parameters table and arms the timers: CollectData every five
 * minutes, SendAna every minute but acting only in minute 59, RetransmitData every three hours and
 * ClearOldRetransData daily. Hourly sends that fail or are only partly accepted are copied into
 * the retrans table; RetransmitData resends them and UpdateRetrans deletes what the service
 * confirms. MQTT commands on listencmd change the same shared fields and database rows, and every
 * reply goes to cmdStatus. A systemd watchdog loop runs alongside until StopAsync cancels it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using NModbus.Utility;

using RpiGateway.ANAServiceProd;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;
using System.Text;
using System.Text.Json;
using Newtonsoft.Json.Linq;
using Tmds.Systemd;

namespace RpiGateway
{
    /// <summary>
    /// The host calls StartAsync once, StopAsync at shutdown and Dispose afterwards. Timer
    /// callbacks run on thread-pool threads and can overlap with the MQTT command handler. All of
    /// them read and write the same offset, flag and coefficient fields.
    /// </summary>
    public class TimeHostedService : IHostedService, IDisposable
    {
        //variaveis gerais
        private readonly ILogger _logger;
        /// <summary>
        /// _timermqtt is created inside InitializeMqtt, not in StartAsync, so it exists only once
        /// that background task has run; the other four timers are created in StartAsync.
        /// </summary>
        private Timer _timer, _timer2, _timer3, _timer4, _timermqtt;
        private readonly IServiceProvider _serviceProvider;
        private CancellationTokenSource _cts;
        private Task _watchdogTask;
        /// <summary>
        /// StartAsync and the Modbus reconnect path pass this to IPAddress.Parse, so it must be a
        /// literal IP address rather than a host name; an invalid value makes StartAsync throw.
        /// </summary>
        String slaveaddress = ConfigurationManager.AppSettings["modbusip"];
        /// <summary>
        /// Serves both as the MQTT client id and as the prefix of every topic used here: listencmd,
        /// cmdStatus and connectionstatus.
        /// </summary>
        String gwTopic = ConfigurationManager.AppSettings["stationName"];
        /// <summary>
        /// Added to every level reading before it is stored or published. Example: a raw 1.50 with
        /// an offset of -0.20 becomes 1.30. It is loaded from the parameters table in StartAsync
        /// and replaced by SetOffset.
        /// </summary>
        float offset=0;
        /// <summary>
        /// Convert.ToInt16 turns a missing setting (null) into 0. Value 0 passes register 0 as the
        /// high word to ModbusUtility.GetSingle; any other value swaps the two words of each float.
        /// </summary>
        int IOMode = Convert.ToInt16(ConfigurationManager.AppSettings["IOMode"]);
        /// <summary>
        /// Only the value 1 selects the raw-row query in RetrieveData. Any other value, including
        /// the 0 that a missing setting yields, selects the hourly aggregated query.
        /// </summary>
        int sqloption = Convert.ToInt16(ConfigurationManager.AppSettings["queryretransmode"]);

        //ANA Web Service Conections
        ANAServiceProd.DadoHidrologicoServiceClient ANASrv = new ANAServiceProd.DadoHidrologicoServiceClient(ANAServiceProd.DadoHidrologicoServiceClient.EndpointConfiguration.DadoHidrologicoServiceImplPort);
        /// <summary>
        /// Holds the most recent inserirMedicao reply. RetrieveData, RetransmitData and SendANAData
        /// each overwrite it and read it straight after the call.
        /// </summary>
        ANAServiceProd.retornoService ret = new ANAServiceProd.retornoService();
        ANAServiceProd.retornoConsulta ret2 = new ANAServiceProd.retornoConsulta();

        //MQTT Conections
        MqttClient mqttclient = new MqttClient(ConfigurationManager.AppSettings["brokerip"]); //Conection with mqtt broker
        string[] mqtt_topic = new string[2];

        //Modbus Conection
        private ModbusClient mb = new ModbusClient();

        //Variável para habilitar/desabilitar o uso de uma funçao
        private float eqA = 1.0f;
        /// <summary>
        /// eqA, eqB and eqC are the coefficients of the flow equation Q = eqA*(H+eqB)^eqC evaluated
        /// in CollectData. The 1.0 defaults apply only until GetParameters loads the stored values
        /// at startup.
        /// </summary>
        private float eqB = 1.0f;
        private float eqC = 1.0f;
        /// <summary>
        /// When a flag is false, CollectData stores -1 for that reading and the senders omit the
        /// field. Flow is computed and sent only while both enableflow and enablelevel are true.
        /// GetParameters loads the flags and UpdateParameter changes them.
        /// </summary>
        private bool enablelevel = true;
        private bool enableflow = true;
        private bool enablepluv = true; 
        //Construtor
        public TimeHostedService(ILogger<TimeHostedService> logger, IServiceProvider serviceProvider)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        //Definição da estrutura do json
         public struct RTData
        {
            /// <summary>
            /// System.Text.Json serializes this with the property names as written. Example:
            /// {"Nivel":1.3,"Chuva":0.4} is the reply of the sendlastdata command.
            /// </summary>
            public float Nivel {get; set;}
            public float Chuva {get; set;}
        }

        //Inicialização do mqtt
        private void InitializeMqtt()
        {
            mqtt_topic[0] = gwTopic + "/listencmd";

            //Atribuindo o EventHandler
            mqttclient.MqttMsgPublishReceived += MqttSubscriber;
            // The reconnection check first fires 20 seconds after this line and then every 250
            // seconds, whether or not the Connect below succeeds. The handler above is attached
            // before connecting, so messages delivered right after Subscribe reach MqttSubscriber.
            _timermqtt = new Timer(MqttReconnection, null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(250));       

            //Estabelecendo a conexão
            try {
                // Connect arguments: the broker username and password from config, and a retained
                // QoS 1 last will of "gw Disconnected" on connectionstatus, which the broker
                // publishes if the link drops. cleanSession is false, so the broker keeps this
                // client id's session, and the keep-alive is 120 seconds.
                mqttclient.Connect(gwTopic,ConfigurationManager.AppSettings["brokerUserName"],ConfigurationManager.AppSettings["brokerPass"],true,1,true,gwTopic + "/connectionstatus","gw Disconnected",false,120);
                mqttclient.Subscribe(new string[] {gwTopic + "/listencmd"}, new byte[] { MqttMsgBase.QOS_LEVEL_AT_LEAST_ONCE }); //Subscribe to topics
                // A retained publish on the same topic as the last will replaces it, so a client
                // subscribing later sees the current connection state.
                mqttclient.Publish(gwTopic + "/connectionstatus",Encoding.UTF8.GetBytes("gw Connected"),1,true);
                WriteLog("Conexão com o broker feita com sucesso",true);
            }
            catch {
                // A failed connect is only logged. The reconnection timer retries on its next
                // tick.
                WriteLog("Falha ao conectar ao broker",true);
            }
        }

        private void MqttReconnection(object? state)
        {
            // The reconnect runs on the thread pool, so the timer callback returns at once, and
            // the IsConnected test makes a tick a no-op while the link is up. The Connect,
            // Subscribe and Publish calls repeat those in InitializeMqtt, so a change to one set
            // must be copied to the other.
            Task.Run(() => {
                if(!mqttclient.IsConnected)
                {
                    try {
                        mqttclient.Connect(gwTopic,ConfigurationManager.AppSettings["brokerUserName"],ConfigurationManager.AppSettings["brokerPass"],true,1,true,gwTopic + "/connectionstatus","gw Disconnected",false,120);
                        mqttclient.Subscribe(new string[] {gwTopic + "/listencmd"}, new byte[] { MqttMsgBase.QOS_LEVEL_AT_LEAST_ONCE }); //Subscribe to topics
                        mqttclient.Publish(gwTopic + "/connectionstatus",Encoding.UTF8.GetBytes("gw Connected"),1,true);
                        WriteLog("Reconexão com o broker feita com sucesso",true);
                    }
                    catch{
                        WriteLog("Falha ao tentar reconectar ao broker",true);
                    }
                
                }
            });
        }

        //Aqui que acontece o parse das mensagens que chegam
        void MqttSubscriber(object sender, MqttMsgPublishEventArgs e)
        {
            // The payload is UTF-8 JSON, and "cmdname" picks the command, e.g.
            // {"cmdname":"sendlevel","status":true}. Every reply is published retained with QoS 1
            // to cmdStatus, so the broker keeps only the latest one. A missing cmdname gives null,
            // which falls to the default case. An exception a case does not catch itself, such as
            // invalid JSON or a database error in setoffset, sendlevel or cleartable, produces the
            // generic reply in the outer catch.
            string getStr=System.Text.Encoding.UTF8.GetString(e.Message); //Get the message content 
            try
            {
                //fill a JObject at firts
                JObject json=JObject.Parse(getStr);

                //first verify if a email command has come
                string command_name=(string)json.SelectToken("cmdname");
                switch(command_name)
                {
                    case "email":
                        string recepient=(string)json.SelectToken("email");

                        //Now lets try to export the data of database and send the email
                        try
                        {
                            //Export data from Postgres
                            DBExport data_exp = new DBExport(ConfigurationManager.AppSettings["dbPath"],ConfigurationManager.AppSettings["dbFileName"]);
                            // The export and the send share one try, so a failure in either
                            // produces the same export-error reply below.
                            data_exp.ExportData();
                            //Send data via email
                            EmailSender emailsd = new EmailSender(recepient);
                            // The attachment path is dbPath and dbFileName joined with no
                            // separator added, so dbPath must end with a path separator.
                            emailsd.SendEmail(ConfigurationManager.AppSettings["dbPath"] + ConfigurationManager.AppSettings["dbFileName"]);

                            //Publish the result
                            mqttclient.Publish(gwTopic + "/cmdStatus",Encoding.UTF8.GetBytes("Cmd recebido com sucesso. Email:" + recepient),1,true);

                        }
                        catch{
                            mqttclient.Publish(gwTopic + "/cmdStatus",Encoding.UTF8.GetBytes("Erro ao exportar o DB. Verifique se o caminho está correto"),1,true);
                        }


                    break;

                    case "sendlastdata":
                        try
                        {
                            // Reads the gauge directly and writes nothing to the database. The
                            // level gets the offset but, unlike CollectData, no rounding, no flow
                            // calculation and no send flags.
                            ushort[] inRegisters;
                            float nivel=0, chuva=0;
                            //Read the modbus registers
                            inRegisters=mb.ReadRegisters(1,400,4);
                            // Same word-order rule as CollectData: IOMode 0 uses registers 0 and 2
                            // as high words, any other value uses registers 1 and 3. ReadRegisters
                            // must return at least four words, since indexes 0 to 3 are used.
                            if(IOMode == 0)
                            {
                                nivel = ModbusUtility.GetSingle(inRegisters[0],inRegisters[1]);
                                chuva = ModbusUtility.GetSingle(inRegisters[2],inRegisters[3]);
                            }
                            else 
                            {
                                nivel = ModbusUtility.GetSingle(inRegisters[1],inRegisters[0]);
                                chuva = ModbusUtility.GetSingle(inRegisters[3],inRegisters[2]);
                            }
                              
                            //Create the json              
                            var data = new RTData {Nivel=nivel+offset,Chuva=chuva};
                            String json_lastdata = JsonSerializer.Serialize(data);
                            WriteLog("Função SendLastData: " + json_lastdata,false);

                            //Publish the last data
                            mqttclient.Publish(gwTopic + "/cmdStatus",Encoding.UTF8.GetBytes(json_lastdata),1,true);
                        }
                        catch{
                            mqttclient.Publish(gwTopic + "/cmdStatus",Encoding.UTF8.GetBytes("Erro ao obter os dados da estação"),1,true);
                        }

                    break;

                    case "retrieve":
                        try
                        {
                            //Catch the date from JSON
                            string  token= (string)json.SelectToken("data");
                            //Then convert to a valid date to a function
                            string format="dd/MM/yyyy HH:mm:ss"; 
                            CultureInfo provider= new CultureInfo("pt-BR");
                            // "data" must have a two-digit day first, then month, four-digit year
                            // and a 24-hour time, e.g. "05/03/2024 14:00:00". A missing field
                            // makes ParseExact throw and also gives the format reply. The catch
                            // also wraps RetrieveData, which publishes its own result when it
                            // completes.
                            DateTime dt = DateTime.ParseExact(token,format,provider);
                            
                            RetrieveData(dt);
                        }
                        catch{
                            mqttclient.Publish(gwTopic + "/cmdStatus",Encoding.UTF8.GetBytes("O valor de data inserido não está no formato correto"),1,true);
                        }
                    break;

                    case "setoffset":
                        string registeroffset = (string)json.SelectToken("offset");
                        // Read before the change only so the reply can quote the old value.
                        float curroffset =GetOffset();
                        // Convert.ToSingle parses the text with the current culture, and text it
                        // cannot parse throws to the outer catch. A missing offset field skips the
                        // update and leaves status 0. SetOffset returns the affected row count, so
                        // success means exactly one parameters row changed.
                        int statusoffset=registeroffset != null ? SetOffset(Convert.ToSingle(registeroffset)) : 0;
                        if(statusoffset == 1){
                            mqttclient.Publish(gwTopic + "/cmdStatus",Encoding.UTF8.GetBytes("Offset alterado com sucesso de " + curroffset.ToString() + " para " + registeroffset),1,true);
                        }
                        else{
                            mqttclient.Publish(gwTopic + "/cmdStatus",Encoding.UTF8.GetBytes("Erro ao alterar o offset"),1,true);
                        }
                    break;

                    
                    case "sendlevel":
                        // The null-conditional returns null when "status" is absent, which leads
                        // to the structure-error reply. UpdateParameter sets both the in-memory
                        // flag and the database column.
                        bool? statuslevel=json.SelectToken("status")?.Value<bool?>();

                        //Verifica se o nulo está o parâmetro status
                        if(statuslevel != null){
                            if(statuslevel == true){
                                UpdateParameter("level",true);
                                mqttclient.Publish(gwTopic + "/cmdStatus",Encoding.UTF8.GetBytes("Envio do Nível habilitado"),1,true);
                                WriteLog("Envio do nivel habilitado",true);
                            }
                            else{
                                UpdateParameter("level",false);
                                mqttclient.Publish(gwTopic + "/cmdStatus",Encoding.UTF8.GetBytes("Envio do Nível desabilitado"),1,true);
                                WriteLog("Envio do nivel desabilitado",true);
                            }
                        }
                        else {
                            mqttclient.Publish(gwTopic + "/cmdStatus",Encoding.UTF8.GetBytes("A estrutura do comando digitado não está correta. Tente novamente"),1,true);
                        }
                        
                    break; 
                    
                    case "sendpluv":
                        // Same pattern as sendlevel, for the rain flag.
                        bool? statuspluv=json.SelectToken("status")?.Value<bool?>();
                        
                        if(statuspluv != null){
                            if(statuspluv == true){
                                UpdateParameter("pluv",true);
                                mqttclient.Publish(gwTopic + "/cmdStatus",Encoding.UTF8.GetBytes("Envio da Pluviometria habilitado"),1,true);
                                WriteLog("Envio da pluviometria habilitado",true);
                            }
                            else{
                                UpdateParameter("pluv",false);
                                mqttclient.Publish(gwTopic + "/cmdStatus",Encoding.UTF8.GetBytes("Envio da Pluviometria desabilitado"),1,true);
                                WriteLog("Envio da pluviometria desabilitado",true);
                            }

                        }
                        else {
                            mqttclient.Publish(gwTopic + "/cmdStatus",Encoding.UTF8.GetBytes("A estrutura do comando digitado não está correta. Tente novamente"),1,true);
                        }

                    break;
                    
                    case "sendflow":
                        // Enabling flow alone does not make flow stored or sent. CollectData and
                        // the senders also require enablelevel to be true.
                        bool? statusflow=json.SelectToken("status")?.Value<bool?>();

                        if(statusflow != null){
                            if(statusflow == true){
                                UpdateParameter("flow",true);
                                mqttclient.Publish(gwTopic + "/cmdStatus",Encoding.UTF8.GetBytes("Envio da Vazão habilitado"),1,true);
                                WriteLog("Envio da Vazão habilitado",true);
                            }
                            else{
                                UpdateParameter("flow",false);
                                mqttclient.Publish(gwTopic + "/cmdStatus",Encoding.UTF8.GetBytes("Envio da Vazão desabilitado"),1,true);
                                WriteLog("Envio da Vazão desabilitado",true);
                            }

                        }
                        else {
                            mqttclient.Publish(gwTopic + "/cmdStatus",Encoding.UTF8.GetBytes("A estrutura do comando digitado não está correta. Tente novamente"),1,true);
                        }
                    
                    break;
                     case "show_parameters":
                        // Reports the in-memory fields, not a fresh read of the parameters table.
                        mqttclient.Publish(gwTopic + "/cmdStatus",Encoding.UTF8.GetBytes("Vazão :" + enableflow.ToString() + " Nível: " + enablelevel.ToString() + " Pluv: " + enablepluv.ToString() + " Offset: " + offset.ToString()),1,true);
                    break;

                    case "cleartable":
                        // 1 means at least one row was deleted and 0 means the table was already
                        // empty. A database exception reaches the outer catch.
                        int exitstatus=ClearRetransmitTable();
                        if(exitstatus == 1){
                             mqttclient.Publish(gwTopic + "/cmdStatus",Encoding.UTF8.GetBytes("Dados da tabela de retransmissão apagados"),1,true);
                        }
                        else{
                             mqttclient.Publish(gwTopic + "/cmdStatus",Encoding.UTF8.GetBytes("Falha ao apagar dados da tabela de retransmissão"),1,true);
                        }
                    break;

                    case "edit_equation":
                    //Ajuste dos parâmetros da equação
                    try{
                        // Casting a JToken to float throws when eqA, eqB or eqC is missing or not
                        // numeric, so all three must be present for the update to run.
                        float aval = (float)json.SelectToken("eqA");
                        float bval = (float)json.SelectToken("eqB");
                        float cval = (float)json.SelectToken("eqC");
                        UpdateEquation(aval,bval,cval);

                        mqttclient.Publish(gwTopic + "/cmdStatus",Encoding.UTF8.GetBytes("Parâmetros da equação atualizados com sucesso"),1,true);
                    }
                    catch{
                        mqttclient.Publish(gwTopic + "/cmdStatus",Encoding.UTF8.GetBytes("Erro ao atualizar os parâmetros da equação"),1,true);
                    }
                    break;

                    case "show_equation":
                        // Reports the in-memory coefficients, not a fresh read of the database.
                        mqttclient.Publish(gwTopic + "/cmdStatus",Encoding.UTF8.GetBytes("A :" + eqA.ToString() + " B: " + eqB.ToString() + " C: " + eqC.ToString()),1,true);
                    break;

                    
                    default:
                    //case not recognized
                        mqttclient.Publish(gwTopic + "/cmdStatus",Encoding.UTF8.GetBytes("O comando informado não existe"),1,true);
                    break;
                }
            }
            catch
            {
                mqttclient.Publish(gwTopic + "/cmdStatus",Encoding.UTF8.GetBytes("Erro não especificado na interpretação do comando"),1,true);
            }
        }

        /// <summary>
        /// Deletes every retrans row in one statement. The using declaration closes the connection
        /// also when ExecuteNonQuery throws; the exception then propagates to the caller.
        /// </summary>
        public int ClearRetransmitTable(){
            String sql = "Server=" + ConfigurationManager.AppSettings["dbip"]+";port=5432;Database=" + ConfigurationManager.AppSettings["dbName"] + "; User ID=" + ConfigurationManager.AppSettings["dbUser"] + ";Password=" + ConfigurationManager.AppSettings["dbPass"]; 
            using NpgsqlConnection connection = new NpgsqlConnection(sql);
            connection.Open();
            NpgsqlCommand cmd2 = connection.CreateCommand();
            int status;
            string sCommand = "DELETE from retrans";
            
            cmd2.CommandText = sCommand;
            if(cmd2.ExecuteNonQuery()>=1){
                WriteLog("Tabela de retransmissão deletada com sucesso",false);
                status=1;
            }
            else{
                WriteLog("Não existem dados a serem apagados ou houve um erro",false);
                status=0;
            }
            cmd2.Dispose();
            connection.Close();
            return status;
        }

        /// <summary>
        /// Loads the first parameters row into the send flags and flow coefficients. The table is
        /// expected to hold one row, since the UPDATE statements elsewhere have no WHERE clause.
        /// The direct casts need boolean and single-precision real columns, because unboxing a
        /// double into float throws InvalidCastException. An empty table makes Read return false
        /// and the indexer throw, and any exception propagates to StartAsync.
        /// </summary>
        public void GetParameters(){
            String sql = "Server=" + ConfigurationManager.AppSettings["dbip"]+";port=5432;Database=" + ConfigurationManager.AppSettings["dbName"] + "; User ID=" + ConfigurationManager.AppSettings["dbUser"] + ";Password=" + ConfigurationManager.AppSettings["dbPass"]; 
            NpgsqlConnection connection = new NpgsqlConnection(sql);
            connection.Open();
            NpgsqlCommand pcmd = connection.CreateCommand();
            string pCommand = "SELECT * from parameters";
            pcmd.CommandText = pCommand;
            NpgsqlDataReader pDR=pcmd.ExecuteReader();
            pDR.Read();
            enableflow = (bool) pDR["enableflow"];
            enablelevel = (bool) pDR["enablelevel"];
            enablepluv = (bool) pDR["enablepluv"];
            eqA = (float) pDR["eqa"];
            eqB = (float) pDR["eqb"];
            eqC = (float) pDR["eqc"];

            pDR.Close();
            pcmd.Dispose();
            connection.Close();
        }

        /// <summary>
        /// Writes the three coefficients to every parameters row. It copies them into eqA, eqB and
        /// eqC only when exactly one row changed, so memory and database move together; any other
        /// count is only logged. Exceptions reach the edit_equation catch.
        /// </summary>
        public void UpdateEquation(float a, float b, float c){
            String sql = "Server=" + ConfigurationManager.AppSettings["dbip"]+";port=5432;Database=" + ConfigurationManager.AppSettings["dbName"] + "; User ID=" + ConfigurationManager.AppSettings["dbUser"] + ";Password=" + ConfigurationManager.AppSettings["dbPass"]; 
            NpgsqlConnection connection = new NpgsqlConnection(sql);
            connection.Open();
            NpgsqlCommand cmd2 = connection.CreateCommand();
            string sCommand = "UPDATE parameters SET eqa = @A, eqb = @B, eqc = @C";
            cmd2.CommandText = sCommand;
            cmd2.Parameters.AddWithValue("@A",a);
            cmd2.Parameters.AddWithValue("@B",b);
            cmd2.Parameters.AddWithValue("@C",c);
            

            if(cmd2.ExecuteNonQuery()==1){
                eqA=a;
                eqB=b;
                eqC=c;
                WriteLog("Equação de vazão atualizada",false);
            }else{
                WriteLog("Falha ao atualizar os coeficientes da equação de vazão",false);
            }
            cmd2.Dispose();
            connection.Close();
        }

        //Função para atualizar os parametros do banco de dados
        public void UpdateParameter(string parameter, bool status){
            // The in-memory flag is assigned in the switch before the UPDATE runs, so the next
            // CollectData uses it even if the write fails or changes no row. The "empty" sentinel
            // marks an unknown parameter name, and then no SQL is run. The column name is spliced
            // into the SQL text only from the three names in the switch, while the value is bound
            // as a parameter.
            String sql = "Server=" + ConfigurationManager.AppSettings["dbip"]+";port=5432;Database=" + ConfigurationManager.AppSettings["dbName"] + "; User ID=" + ConfigurationManager.AppSettings["dbUser"] + ";Password=" + ConfigurationManager.AppSettings["dbPass"]; 
            NpgsqlConnection connection = new NpgsqlConnection(sql);
            connection.Open();
            NpgsqlCommand cmd2 = connection.CreateCommand();
            string column_name="empty";
            
            switch(parameter)
            {
                case "level":
                    column_name="enablelevel";
                    enablelevel = status; //Atualiza o parametro localmente
                break;

                case "flow":
                    column_name="enableflow";
                    enableflow = status;
                break;

                case "pluv":
                    column_name="enablepluv";
                    enablepluv = status;
                break;
            }

            if(column_name!="empty"){
                string sCommand = "UPDATE parameters SET " + column_name + " = @VAL";
                cmd2.CommandText = sCommand;
                cmd2.Parameters.AddWithValue("@VAL",status);

                if(cmd2.ExecuteNonQuery()==1){
                    WriteLog("Coluna " + column_name + " alterado o status para " + status.ToString(),false);
                }else{
                    WriteLog("Erro na alteração do parâmetro da coluna " + column_name,false);
                }
            }

            cmd2.Dispose();
            connection.Close();

        }

        /*Funcão de retransmissão manual*/
        public void RetrieveData(DateTime dt){
            // Sends station rows newer than dt in one inserirMedicao call and publishes the
            // inserted count. Unlike RetransmitData, it includes codigoPlu and ignores the current
            // send flags, relying only on the -1 values stored while a reading was disabled. It
            // does not read or change the retrans table.
            WriteLog("Entrou na função de retransmissão manual a partir da data: " + dt.ToString(),false);

            //Connection String
            String sql = "Server=" + ConfigurationManager.AppSettings["dbip"]+";port=5432;Database=" + ConfigurationManager.AppSettings["dbName"] + "; User ID=" + ConfigurationManager.AppSettings["dbUser"] + ";Password=" + ConfigurationManager.AppSettings["dbPass"]; 
            //Dynamic array
            List<ANAServiceProd.medicaoTO> MedList = new List<ANAServiceProd.medicaoTO>();
            List<ANAServiceProd.estacaoTO> stationTOList = new List<ANAServiceProd.estacaoTO>();
            ANAServiceProd.estacaoTO stationTO = new ANAServiceProd.estacaoTO();
            string UserCod=ConfigurationManager.AppSettings["stationUser"];
            string Password=ConfigurationManager.AppSettings["stationPass"];
            string codFlu=ConfigurationManager.AppSettings["stationcodFlu"];
            string codPlu=ConfigurationManager.AppSettings["stationcodPlu"];

             using NpgsqlConnection connection = new NpgsqlConnection(sql);
             connection.Open();
             NpgsqlCommand cmd2 = connection.CreateCommand();

            //First declare a SQL string to choose the correct one
            string normal_sql_string = "SELECT * from station WHERE timestampframe >= @DT AND anapacket=true ORDER BY timestampframe DESC";

            //Last registry with some filters
            string last_sql_string = @"WITH T AS (
	                            SELECT 
		                            timestampframe, riverlevel, pluviometer,flow,
		                            ROW_NUMBER() OVER (PARTITION BY DATE_TRUNC('hour',timestampframe) ORDER BY timestampframe DESC) AS rn
	                            FROM
		                            station
                            )
                            SELECT
	                            MAX(CASE WHEN rn=1 then timestampframe END) AS timestampframe, MAX(CASE WHEN rn=1 THEN riverlevel END) as riverlevel,
	                            MAX(pluviometer) AS pluviometer, MAX(CASE WHEN rn=1 THEN flow END) as flow
                            FROM T
                            WHERE timestampframe > @DT AND timestampframe < DATE_TRUNC('hour',NOW())
                            GROUP BY DATE_TRUNC('hour',timestampframe)
                            ORDER BY timestampframe DESC";

            // Mode 1 sends every row saved with anapacket=true (the minute-59 samples) from dt on.
            // The other query builds one row per completed clock hour after dt and excludes the
            // hour in progress: it takes the latest sample's timestamp, level and flow and the
            // hour's largest pluviometer value. Example: samples at 10:55 (level 1.20, rain 0.4)
            // and 10:59 (level 1.22, rain 0.6) give one row stamped 10:59 with level 1.22 and rain
            // 0.6.
            if(sqloption == 1){
                cmd2.CommandText = normal_sql_string;
            }else{
                cmd2.CommandText = last_sql_string;
            }

            //Write the current sql used 
            WriteLog("SQL usada na retransmissão: " + cmd2.CommandText,false);
            

            cmd2.Parameters.AddWithValue("@DT",dt);
            NpgsqlDataReader SQLdr=cmd2.ExecuteReader();

             int count = 0; //contador para quantidade de registros na tabela retrans
            //aqui eu monto o pacote a ser transmitido
             while(SQLdr.Read())
             {
                //Criar uma structure para montar o pacote a ser enviado
                ValueData values;
                // Convert.To* throws on a database null, so a row with an empty column aborts the
                // loop. The exception reaches the retrieve catch in MqttSubscriber.
                values.dt=Convert.ToDateTime(SQLdr["timestampframe"]);
                values.pluv=Convert.ToSingle(SQLdr["pluviometer"]);
                values.riverlevel=Convert.ToSingle(SQLdr["riverlevel"]);
                values.flow = Convert.ToSingle(SQLdr["flow"]);
                //a data que será enviada na API da ANA deve estár no formato "dd/MM/yyyy HH24:mm:ss" então aqui eu faço a string manualmente.
                string datestring = values.dt.ToString("dd/MM/yyyy") + " " + values.dt.Hour.ToString("00") + ":00:00";

                //Cria o objeto de medição
                ANAServiceProd.medicaoTO medTO = new ANAServiceProd.medicaoTO();
                // dataMedicao keeps only the hour: minutes and seconds become :00:00, so a reading
                // taken at 10:59:12 is sent as 10:00:00.
                medTO.dataMedicao = datestring;
                // Level goes through a format-and-parse round trip in the current culture to keep
                // two decimals, then is sent as an integer in hundredths: 1.234 becomes "1.23",
                // then 123. A stored -1 leaves nivelSpecified false, so the field is omitted.
                if(values.riverlevel != -1.0){
                    double res = Convert.ToSingle(values.riverlevel.ToString("0.00")) * 100;
                    medTO.nivel = Convert.ToInt32(res);
                    medTO.nivelSpecified = true;
                }
                //Dados sem conversão para double
                if(values.pluv != -1.0){
                    // Rain is rounded to one decimal the same way, e.g. 2.46 becomes 2.5, and is
                    // sent without scaling.
                    double pl = Convert.ToSingle(values.pluv.ToString("0.0"));
                    medTO.chuva = pl;
                    medTO.chuvaSpecified = true;
                }
                if(values.flow != -1.0)
                {
                    // Flow keeps two decimals, e.g. 5.657 becomes 5.66.
                    double flow = Convert.ToSingle( values.flow.ToString("0.00"));
                    medTO.vazao = flow;
                    medTO.vazaoSpecified = true;
                }
                                         
                MedList.Add(medTO);
                count++;
             }
             
                // With no matching rows the service call is still made, with an empty medicao
                // array.
                WriteLog("Comando reenviar dados. Dados no pacote:" + count.ToString(),false);
                stationTO.codigoFlu = codFlu;
                stationTO.codigoPlu = codPlu;
                stationTO.medicao = MedList.ToArray();
                stationTOList.Add(stationTO);
                try
                {
                    WriteLog("Tentando envio de dados para ANA...",false);
                    // Reading ret.mensagem[0] requires the reply to carry at least one message. A
                    // failure there or in the call itself lands in the catch, which publishes a
                    // generic error.
                    ret = ANASrv.inserirMedicao(UserCod,Password,stationTOList.ToArray());
                    WriteLog("Mensagem: " + ret.mensagem[0],false);
                    WriteLog("Quantidade de medições inseridas: " + ret.quantidadeMedicaoInserida.ToString(),false);
                    mqttclient.Publish(gwTopic + "/cmdStatus",Encoding.UTF8.GetBytes("Retransmisssão executada. Número de dados inseridos:" + ret.quantidadeMedicaoInserida.ToString()),1,true);
                }
                catch (Exception msg)
                {
                    WriteLog("Falha na inserção da medida. Erro:" + msg.Message,false);
                    mqttclient.Publish(gwTopic + "/cmdStatus",Encoding.UTF8.GetBytes("Houve um erro na retransmissão de dados"),1,true);
                }
            

            SQLdr.Close();
            cmd2.Dispose();
            connection.Close();

        }
        
        public Task StartAsync(CancellationToken cancellationToken)
        {
            WriteLog("Service is starting...",true);
            
            //verifica em qual minuto e retorna os segundos restantes ou decorridos
            DateTime dtime = DateTime.Now;
            // curmin is the number of seconds elapsed in the current hour (0 to 3599), and secs is
            // the wait to the next 5-minute mark. At 10:07:30, curmin is 450 and secs is 300 - 450
            // % 300 = 150, so DoWork first runs at 10:10:00. Exactly on a mark, such as 10:05:00,
            // secs is 300, a full period later, not 0.
            int curmin = dtime.Minute * 60 + dtime.Second;
            int secs = 5*60 - curmin % (5*60);
            int secs2 = 0;
            // secs2 is the wait to the next minute 59 (3540 seconds into an hour) and is written
            // to the start log. At 10:07:30 it is 3540 - 450 = 3090. At 10:59:30, curmin is 3570,
            // past 3540, so it is 3540 + 30 = 3570, which lands at 11:59:00.
            if(curmin > 3540){
                secs2 = 3540 + (3600 - curmin);
            }else
            {
                secs2 = 3540 - curmin;   
            }

            // The Modbus master must exist before the first timer callbacks, five seconds from
            // now.
            mb.CreateMaster(IPAddress.Parse(slaveaddress),502);
            // MQTT setup runs on the thread pool so a slow or unreachable broker does not hold up
            // startup. The task is discarded, and its own catch logs a failed connect.
            _=Task.Run (() => {
                InitializeMqtt();
            });
            // Offset and parameters are loaded before any timer is created, so the first reading
            // already uses the stored values. A database error in either throws out of StartAsync.
            offset=GetOffset();
            GetParameters(); //load the parameters from DB

            WriteLog("Serviço iniciado. Hora atual:" + dtime.ToString("dd/MM/yyy HH:mm:ss") + " segundos para registro:" + secs.ToString() + " segundos para envio: " + secs2.ToString(),true);

            //INICIO DA TAREFA A CADA 5 MINUTOS
            _timer = new Timer(DoWork, null, TimeSpan.FromSeconds(secs), TimeSpan.FromSeconds(5*60));

            //Envia para a ANA com base no if do datetime.now.minute
            _timer2 = new Timer(SendAna, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(1*60));

            //INICIO DA TAREFA A CADA 3 HORAS - retransmitir
            _timer3 = new Timer(RetransmitData, null, TimeSpan.FromSeconds(5), TimeSpan.FromHours(3));

            //INICIO DA TAREFA A CADA 24 horas - limpar até 7 dias da data atual
            _timer4 = new Timer(ClearOldRetransData, null, TimeSpan.FromSeconds(10), TimeSpan.FromHours(24));

            //Start the service process for systemD with a watchdog
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The token source is linked to the host's start token, so either that token or
            // StopAsync's Cancel ends the watchdog loop.
            _watchdogTask = Task.Run(() => NotifyWatchdogLoop(_cts.Token));

            // Ready is sent only after the timers and the watchdog loop are running. For a systemd
            // unit of Type=notify, startup counts as complete at this point.
            ServiceManager.Notify(ServiceState.Ready);

            return Task.CompletedTask;
        }
        /// <summary>
        /// Runs 10 seconds after startup and then daily, trimming retrans so that rows never
        /// confirmed by UpdateRetrans do not pile up.
        /// </summary>
        public void ClearOldRetransData(object? state){
            WriteLog("Entrou na função ClearOldRetransData",false);
            String sql = "Server=" + ConfigurationManager.AppSettings["dbip"]+";port=5432;Database=" + ConfigurationManager.AppSettings["dbName"] + "; User ID=" + ConfigurationManager.AppSettings["dbUser"] + ";Password=" + ConfigurationManager.AppSettings["dbPass"]; 
            NpgsqlConnection connection = new NpgsqlConnection(sql);
            NpgsqlCommand cmd2 = connection.CreateCommand();

            // The cutoff is midnight seven days before today, independent of the time of the run.
            // Example: in a run at 15:00, a row from 23:00 eight days earlier is deleted, while
            // one from 01:00 seven days earlier stays.
            DateTime cutoff = DateTime.Now.Date.AddDays(-7); //calculation of 7 days from the actual date, alterado para .Date agora ele apaga tudo antes de 7 dias

            //delete sql command
            try
            {
                // Opening inside the try means an unreachable database is only logged.
                connection.Open();
                string sCommand = "DELETE FROM retrans WHERE timestampframe < @cutoff";
                cmd2.Parameters.AddWithValue("cutoff",cutoff);
                cmd2.CommandText = sCommand;
                int registries_deleted = cmd2.ExecuteNonQuery();

                WriteLog("Foram deletados " + registries_deleted + " registros da tabela de retransmissão",false);
            }
            catch{
                WriteLog("Erro ao executar o Delete de ClearOldRetransData",false);
            }
            cmd2.Dispose();
            connection.Close();
        }
        
        //Procedimento para manter o watchdog ativo
        private async Task NotifyWatchdogLoop(CancellationToken token)
        {
            // Sends a systemd watchdog keep-alive every 60 seconds, so the unit's watchdog timeout
            // must be longer than this interval. On cancellation Task.Delay throws
            // TaskCanceledException, which ends the task as canceled.
            var interval = TimeSpan.FromSeconds(60);
            while(!token.IsCancellationRequested)
            {
                ServiceManager.Notify(ServiceState.Watchdog);
                await Task.Delay(interval,token);
            }
        }

        //Add new function to recover and sent the offset value 22-07-11
        public float GetOffset(){
            // Reads offsetval from the first parameters row, and Convert.ToSingle accepts any
            // numeric column type. Exceptions, including one from an empty table, reach the
            // caller: StartAsync or the setoffset command.
            String sql = "Server=" + ConfigurationManager.AppSettings["dbip"]+";port=5432;Database=" + ConfigurationManager.AppSettings["dbName"] + "; User ID=" + ConfigurationManager.AppSettings["dbUser"] + ";Password=" + ConfigurationManager.AppSettings["dbPass"]; 
            NpgsqlConnection connection = new NpgsqlConnection(sql);
            connection.Open();

            NpgsqlCommand cmd2 = connection.CreateCommand();
            string sCommand = "SELECT * from parameters";
            cmd2.CommandText = sCommand;
            NpgsqlDataReader SQLdr = cmd2.ExecuteReader();
            SQLdr.Read();
            float gettedoffset = Convert.ToSingle(SQLdr["offsetval"]);
            SQLdr.Close();

            cmd2.Dispose();
            connection.Close();

            return gettedoffset;
        }

        //This function write the offset value into Postgresql DB
        public int SetOffset(float offsetval){
            // Writes the offset to every parameters row and returns the affected row count, which
            // setoffset treats as success only when it is 1. The offset field is assigned after
            // the UPDATE returns, so the next CollectData applies it; an exception before that
            // leaves the field unchanged.
            String sql = "Server=" + ConfigurationManager.AppSettings["dbip"]+";port=5432;Database=" + ConfigurationManager.AppSettings["dbName"] + "; User ID=" + ConfigurationManager.AppSettings["dbUser"] + ";Password=" + ConfigurationManager.AppSettings["dbPass"]; 
            NpgsqlConnection connection = new NpgsqlConnection(sql);
            connection.Open();

            NpgsqlCommand cmd2 = connection.CreateCommand();
            string sCommand = "UPDATE parameters SET offsetval = @OV";
            cmd2.CommandText = sCommand;
            cmd2.Parameters.AddWithValue("OV",offsetval);
            int status = cmd2.ExecuteNonQuery();

            if(status==1){
                WriteLog("Offset alterado com sucesso para:" + offsetval.ToString(),false);
            }
            else{
                WriteLog("Erro na alteração do offset",false);
            }

            cmd2.Dispose();
            connection.Close();
            offset = offsetval;
            return status;
        }

        //Funcao para o envio no minuto 59 de cada hora
        public void SendAna(object? state)
        {
            // The timer ticks roughly every 60 seconds, so normally one tick falls inside minute
            // 59 each hour. CollectData(true) first stores a fresh row flagged anapacket, then
            // SendANAData sends the newest station row, which is that row unless the Modbus read
            // failed. WriteSingleRegister(1, 410, 10) comes last, and its success or failure is
            // logged separately.
            if(DateTime.Now.Minute == 59){
                WriteLog("Entrou na função de enviar dado para ANA",false);
                CollectData(true);
                SendANAData();
                try{
                mb.WriteSingleRegister(1,410,10); //zera a pluviometria
                WriteLog("Pluviometria zerada",false);
                }
                catch{
                    WriteLog("Não foi possível efetuar a escrita de zerar pluviometria",false);
                }
            }
        }

        #region Functions

        //Função de LOG
        public void WriteLog(string strLog, bool logterminal)
        {
            // Appends a timestamped line to a daily file named station_ plus the date in
            // dd_MM_yyyy plus .txt, creating the folder and file when missing. logPath is
            // concatenated directly, so it must end with a path separator. With logterminal true,
            // the same text is also sent to the ILogger at Information level.
            FileStream fileStream = null;
            DirectoryInfo logDirInfo = null;

            if(logterminal)
            {
                _logger.LogInformation(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " -> " + strLog);
            }
	    
            FileInfo logFileInfo;
            String filepath = ConfigurationManager.AppSettings["logPath"];
            filepath = filepath + "station_" + DateTime.Today.ToString("dd_MM_yyyy") + ".txt";
            logFileInfo = new FileInfo(filepath);
            logDirInfo = new DirectoryInfo(logFileInfo.DirectoryName);
            if (!logDirInfo.Exists)
            {
                logDirInfo.Create();
            }
            if (!logFileInfo.Exists)
            {
                fileStream = logFileInfo.Create();
            }
            else
            {
                fileStream = new FileStream(filepath, FileMode.Append);
            }
            StreamWriter log = new StreamWriter(fileStream);
            log.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " -> " + strLog);
            log.Close();
        }

        //Declarar esta struct fora do construtor deixa ela pública
        public struct ValueData
        {
            public DateTime dt; //typical form dd/mm/yyyy HH:mm:ss
            //Add the equipments below
            
            public float pluv;
            /// <summary>
            /// A value of -1 in any reading marks one recorded while its send flag was off. Each
            /// sender checks either this value or the current flags before filling a field.
            /// </summary>
            public float riverlevel;
            public float flow;
        }

        //Esta função serve para adicionar no banco de dados o último registro na tabela Station, ela vai ser
        //acionada somente para enviar na ANA, de hora em hora
        public void InsertSQLData(float level, float pluv, bool anapacket, float flow)
        {
            // Inserts one station row stamped with DateTime.Now at insert time, not at Modbus read
            // time. anapacket true marks the minute-59 samples that RetrieveData mode 1 selects.
            // Errors are logged and swallowed, so CollectData cannot tell whether the row was
            // stored.
            string sql = "Server=" + ConfigurationManager.AppSettings["dbip"]+";port=5432;Database=" + ConfigurationManager.AppSettings["dbName"] + "; User ID=" + ConfigurationManager.AppSettings["dbUser"] + ";Password=" + ConfigurationManager.AppSettings["dbPass"]; 
            NpgsqlConnection connection = null; 
            NpgsqlCommand cmd = null;

            try
            {
                using (connection = new NpgsqlConnection(sql))
                {
                    connection.Open();

                    cmd = connection.CreateCommand();
                    string sCommand = "INSERT INTO station (timestampframe, riverlevel, pluviometer,anapacket,flow) VALUES (@TS,@RL,@PL,@AP,@FL)";
                    cmd.CommandText = sCommand;
                    cmd.Parameters.AddWithValue("@TS", DateTime.Now);
                    //Add the equipments below
                    cmd.Parameters.AddWithValue("@RL", level);
                    cmd.Parameters.AddWithValue("@PL", pluv);
                    cmd.Parameters.AddWithValue("AP", anapacket);
                    cmd.Parameters.AddWithValue("FL",flow);
                    cmd.ExecuteNonQuery();

                   cmd.Dispose();

                    connection.Close();
                }
            }
            catch (Exception err)
            {
                WriteLog("There is a PostGreSQL error: " + err.Message, true);
                cmd?.Dispose();
                connection?.Close();
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }
            }
        }

        //Rotina de retransmissão de dados
        //Chamado a cada 3 horas(declarado no StartAsync)
        public void RetransmitData(object state)
        {
            //Connection String
            string sql = "Server=" + ConfigurationManager.AppSettings["dbip"]+";port=5432;Database=" + ConfigurationManager.AppSettings["dbName"] + "; User ID=" + ConfigurationManager.AppSettings["dbUser"] + ";Password=" + ConfigurationManager.AppSettings["dbPass"]; 
            //Dynamic array
            List<ANAServiceProd.medicaoTO> MedList = new List<ANAServiceProd.medicaoTO>();
            // Resends every retrans row, newest first, in a single inserirMedicao call under
            // codigoFlu. Rows are removed not here but by UpdateRetrans from the reply, so
            // unconfirmed rows stay for the next three-hour cycle until ClearOldRetransData drops
            // them. Unlike RetrieveData, this method applies the current send flags as well as the
            // -1 markers.
            List<ANAServiceProd.estacaoTO> stationTOList = new List<ANAServiceProd.estacaoTO>();
            ANAServiceProd.estacaoTO stationTO = new ANAServiceProd.estacaoTO();
            string UserCod=ConfigurationManager.AppSettings["stationUser"];
            string Password=ConfigurationManager.AppSettings["stationPass"];
            string codFlu=ConfigurationManager.AppSettings["stationcodFlu"];

            NpgsqlConnection connection = null;
            NpgsqlCommand cmd2 = null;
            WriteLog("Iniciando retransmissão",false);
            try
            {
                using (connection = new NpgsqlConnection(sql))
                {
                    connection.Open();

                    cmd2 = connection.CreateCommand();
                    string sCommand = "SELECT * from retrans ORDER BY TimeStampFrame DESC";
                    cmd2.CommandText = sCommand;
                    NpgsqlDataReader SQLdr=cmd2.ExecuteReader();
                    // An empty table skips the web service call and only writes a log line.
                    if(SQLdr.HasRows) //se detectar pelo menos 1 linha, faz o processo de reenvio
                    {
                        int count = 0; //contador para quantidade de registros na tabela retrans
                        //aqui eu monto o pacote a ser transmitido
                        while(SQLdr.Read())
                        {
                            //Criar uma structure para montar o pacote a ser enviado
                            ValueData values;
                            values.dt=Convert.ToDateTime(SQLdr["timestampframe"]);
                            values.pluv=Convert.ToSingle(SQLdr["pluviometer"]);
                            values.riverlevel=Convert.ToSingle(SQLdr["riverlevel"]);
                            values.flow=Convert.ToSingle(SQLdr["flow"]);
                            //a data que será enviada na API da ANA deve estár no formato "dd/MM/yyyy HH24:mm:ss" então aqui eu faço a string manualmente.
                            string datestring = values.dt.ToString("dd/MM/yyyy") + " " + values.dt.Hour.ToString("00") + ":00:00";

                            //Cria o objeto de medição
                            ANAServiceProd.medicaoTO medTO = new ANAServiceProd.medicaoTO();
                            medTO.dataMedicao = datestring;
                            //Verifica as habilitações conforme MQTT
                            if(enablelevel && values.riverlevel != -1.0){
                                double res = Convert.ToSingle(values.riverlevel.ToString("0.00")) * 100;
                                medTO.nivel = Convert.ToInt32(res);
                                medTO.nivelSpecified = true;
                            }
                            //Dados sem conversão para double
                            if(enablepluv && values.pluv != -1.0){
                                double pl = Convert.ToSingle(values.pluv.ToString("0.0"));
                                medTO.chuva = pl;
                                medTO.chuvaSpecified = true;
                            } //Somente enviar se a opção estiver habilitada
                            // Flow also needs enablelevel, matching CollectData and SendANAData.
                            if(enableflow && enablelevel && values.flow != -1.0)
                            {
                                double flow = Convert.ToSingle( values.flow.ToString("0.00"));
                                medTO.vazao = flow;
                                medTO.vazaoSpecified = true;
                            }

                            //Adiciona o objeto montado na lista temporária
                            MedList.Add(medTO);
                            count++;

                        
                        }
                        WriteLog("Medições adicionadas. Quantidade de medições na tabela: " + count.ToString(),false);
                        stationTO.codigoFlu = codFlu;
                        stationTO.medicao = MedList.ToArray();
                        stationTOList.Add(stationTO);

                        //Aqui será realizado a tentativa de envio para a ANA
                        try
                        {
                            WriteLog("Tentando envio de dados para ANA...",false);
                            ret = ANASrv.inserirMedicao(UserCod,Password,stationTOList.ToArray());
                            WriteLog("Mensagem: " + ret.mensagem[0],false);
                            WriteLog("Quantidade de medições inseridas: " + ret.quantidadeMedicaoInserida.ToString(),false);
                            // Only the first element of medicoesInseridas is used, and it must be
                            // non-null. Its medicao array decides which retrans rows UpdateRetrans
                            // deletes.
                            if(ret.medicoesInseridas != null && ret.medicoesInseridas.Length > 0 && ret.medicoesInseridas[0]!=null)
                            {
                                UpdateRetrans(ret.medicoesInseridas[0]);
                            }
                            else
                            {
                                WriteLog("Entrada na Update Retrans retornou objeto nulo",true);
                            }
                        }
                        catch (Exception msg)
                        {
                            WriteLog("Falha na inserção da medida. Erro:" + msg.Message,false);
                        }
                        SQLdr.Close();
                        cmd2.Dispose();
                        connection.Close();
                    }
                    else
                    {
                        WriteLog("Não há dados para serem retransmitidos",false);
                    }
                }

            }
            catch
            {
                // Covers connection and query failures. Errors from the web service call are
                // handled by the inner try.
                WriteLog("Falha ao executar a retransmissão de dados",false);
                cmd2?.Dispose();
                connection?.Close();
            }
        }

        //Após a transmissão, tem que atualizar o valores, e para realizar isso ordenado por data(asc), e quando encontrar uma diferente, atualize a anterior
        public void UpdateRetrans(ANAServiceProd.estacaoTO stt)
        {
            // For each measurement the service reports as inserted, deletes the retrans rows whose
            // day of month and hour equal those in its dataMedicao, which uses the dd/MM/yyyy
            // HH:mm:ss text built by the senders. Example: a returned 14:00:00 on day 5 deletes
            // rows with day 5 and hour 14. reg_deleted counts only measurements whose DELETE
            // removed exactly one row. An empty medicao array leaves the table untouched.
            string sql = "Server=" + ConfigurationManager.AppSettings["dbip"]+";port=5432;Database=" + ConfigurationManager.AppSettings["dbName"] + "; User ID=" + ConfigurationManager.AppSettings["dbUser"] + ";Password=" + ConfigurationManager.AppSettings["dbPass"]; 
            using NpgsqlConnection connection = new NpgsqlConnection(sql);
            connection.Open();

            WriteLog("Chamada a função Update Retrans",false);
            WriteLog("Quantidade de elementos no array:" + stt.medicao.Length,false);
            if(stt.medicao.Length != 0)
            {
                try
                { 
                    string format="dd/MM/yyyy HH:mm:ss"; 
                    CultureInfo provider= new CultureInfo("pt-BR");

                    //Aqui eu desmembro o array de medicoes e apago os registros correspondentes no banco de dados.
                    int day_converted=0;
                    int hour_converted=0;
                    DateTime dt= new DateTime();
                    int reg_deleted=0;
                    foreach(ANAServiceProd.medicaoTO medicoes in stt.medicao)
                    {
                        try{
                            dt = DateTime.ParseExact(medicoes.dataMedicao,format,provider);
                            day_converted = dt.Day;
                            hour_converted = dt.Hour;
                        }
                        catch{
                            WriteLog("Update Retrans: Formato de data inválido",false);
                        }

                        //Delete a partir dos dados retornados da ANA
                        try{
                            // Both EXTRACT conditions must match, so the delete matches the day
                            // and the hour together.
                            using(NpgsqlCommand cmd2 = new NpgsqlCommand("DELETE FROM retrans WHERE EXTRACT(DAY FROM timestampframe)=@DAY AND EXTRACT(HOUR FROM timestampframe)=@HR",connection))
                            {
                                cmd2.Parameters.AddWithValue("@DAY",day_converted);
                                cmd2.Parameters.AddWithValue("@HR",hour_converted);
                                if(cmd2.ExecuteNonQuery()==1){
                                    reg_deleted++;
                                }
                            }
                        }
                        catch{
                            WriteLog("Erro ao deletar o registro: " + dt.ToString(),false);
                        }
                    }
                    WriteLog("Update Retrans: Registros deletados da tabela:" + reg_deleted.ToString(),false);
                    //Fechamento da conexão
                    connection.Close();
                }
                catch 
                {
                    connection.Close();
                    WriteLog("Falha ao executar o UpdateRetrans",false);
                }
            }
        }

        /// <summary>
        /// Change(Timeout.Infinite, 0) stops further timer callbacks without disposing the timers,
        /// so callbacks already running finish; Dispose releases the timers later. Cancelling _cts
        /// ends the watchdog loop.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            WriteLog("Serice is stopping...",true);

            _timer?.Change(Timeout.Infinite, 0);
            _timer2?.Change(Timeout.Infinite, 0);
            _timer3?.Change(Timeout.Infinite, 0);
            _timer4?.Change(Timeout.Infinite, 0);
            _timermqtt?.Change(Timeout.Infinite, 0);
            _cts?.Cancel();

            return Task.CompletedTask;
        }

        //Funcao usada para pegar o ultimo registro do DB e jogar dentro da estrutura values
        public ValueData GetSQLData()
        {
            // Returns the newest station row. On any error, including an empty table, it logs and
            // returns default(ValueData), whose dt is DateTime.MinValue and whose readings are 0.
            string sql = "Server=" + ConfigurationManager.AppSettings["dbip"]+";port=5432;Database=" + ConfigurationManager.AppSettings["dbName"] + "; User ID=" + ConfigurationManager.AppSettings["dbUser"] + ";Password=" + ConfigurationManager.AppSettings["dbPass"]; 
            ValueData data = default(ValueData);
            NpgsqlConnection connection = null; 
            NpgsqlCommand cmd = null;

            try
            {
                using (connection = new NpgsqlConnection(sql))
                {
                    connection.Open();

                    cmd = connection.CreateCommand();
                    string sCommand = "SELECT * from station ORDER BY TimeStampFrame DESC limit 1";
                    cmd.CommandText = sCommand;
                    NpgsqlDataReader SQLdr= cmd.ExecuteReader();
                    SQLdr.Read();
                    data.dt=Convert.ToDateTime(SQLdr["timestampframe"]);
                    //Aqui eu adiciono os('Dispositivos' ou 'parâmetros a serem medidos') ao qual eu quero que sejam enviados
                    data.pluv=Convert.ToSingle(SQLdr["pluviometer"]);
                    data.riverlevel=Convert.ToSingle(SQLdr["riverlevel"]);
                    data.flow=Convert.ToSingle(SQLdr["flow"]);

                    SQLdr.Close();

                    cmd.Dispose();

                    connection.Close();

                    return data;
                }
            }
            catch (Exception err)
            {
                WriteLog("There is a PostGreSQL error: " + err.Message, true);
                cmd?.Dispose();
                connection?.Close();
                return data;
            }
        }

        /// <summary>
        /// Copies a reading into retrans with its original timestamp, so a later resend reports the
        /// hour it was measured. Only NpgsqlException is caught here.
        /// </summary>
        public void InsertSQLRetransData(ValueData val)
        {
            string sql = "Server=" + ConfigurationManager.AppSettings["dbip"]+";port=5432;Database=" + ConfigurationManager.AppSettings["dbName"] + "; User ID=" + ConfigurationManager.AppSettings["dbUser"] + ";Password=" + ConfigurationManager.AppSettings["dbPass"]; 
            NpgsqlConnection connection = new NpgsqlConnection(sql);

            NpgsqlCommand cmd2 = connection.CreateCommand();

            try
            {
                connection.Open();
                string sCommand = "INSERT INTO retrans (timestampframe, riverlevel, pluviometer, flow) VALUES (@TS,@RL,@PL,@FL)";
                cmd2.CommandText = sCommand;
                cmd2.Parameters.AddWithValue("@TS", val.dt);
                //Add the equipment values below
                cmd2.Parameters.AddWithValue("@RL", val.riverlevel);
                cmd2.Parameters.AddWithValue("@PL", val.pluv);
                cmd2.Parameters.AddWithValue("@FL", val.flow);
                cmd2.ExecuteNonQuery();
                cmd2.Dispose();

                connection.Close();
            }
            catch (NpgsqlException)
            {
                WriteLog("There is a PostGreSQL error in add retrans data",true);
                cmd2.Dispose();
                connection.Close();
            }
        }


        //Adição do envio de dados para ANA aqui
        private void SendANAData(){
            // Sends the newest station row as one hourly measurement under codigoFlu, filling only
            // the fields whose flags are on now, with flow also needing level. Success requires
            // the reported inserted count to equal the number of fields sent. Otherwise, or on an
            // exception, the row is copied into retrans for RetransmitData.
            ValueData stationdata = GetSQLData();
            List<ANAServiceProd.medicaoTO> MedList = new List<ANAServiceProd.medicaoTO>();

            List<ANAServiceProd.estacaoTO> stationTOList = new List<ANAServiceProd.estacaoTO>();
            ANAServiceProd.estacaoTO stationTO = new ANAServiceProd.estacaoTO();
            //Create a dynamic medicaoTO list
                                ANAServiceProd.medicaoTO medTO = new ANAServiceProd.medicaoTO();
                                string UserCod=ConfigurationManager.AppSettings["stationUser"];
                                string Password=ConfigurationManager.AppSettings["stationPass"];
                                string codFlu=ConfigurationManager.AppSettings["stationcodFlu"];

                                //a data que será enviada na API da ANA deve estár no formato "dd/MM/yyyy HH24:mm:ss" então aqui eu faço a string manualmente.
                                string datestring = stationdata.dt.ToString("dd/MM/yyyy") + " " + stationdata.dt.Hour.ToString("00") + ":00:00";

                                //Os equipamentos que serão enviados deve ser inseridos aqui
                                medTO.dataMedicao = datestring;

                                //Verifica as habilitações conforme MQTT
                                if(enablelevel){
                                    // Same rounding as the other senders: a level of 1.234 is sent
                                    // as 123 hundredths.
                                    double res = Convert.ToSingle(stationdata.riverlevel.ToString("0.00")) * 100;
                                    medTO.nivel = Convert.ToInt32(res);
                                    medTO.nivelSpecified = true;
                                }

                                if(enablepluv){
                                    double pl = Convert.ToSingle(stationdata.pluv.ToString("0.0"));
                                    medTO.chuva = pl;
                                    medTO.chuvaSpecified = true;
                                } //Somente enviar se a opção estiver habilitada

                                if(enableflow && enablelevel){
                                    double flow = Convert.ToSingle(stationdata.flow.ToString("0.00"));
                                    medTO.vazao = flow;
                                    medTO.vazaoSpecified = true;
                                }

                            //Adiciona o objeto montado na lista temporária
                            MedList.Add(medTO);
                            //Monta o objeto principal com as informações da estação e o pacote de medições
                            stationTO.codigoFlu = codFlu;
                            stationTO.medicao = MedList.ToArray();
                            stationTOList.Add(stationTO);

                            try
                            {
                                WriteLog("Tentando envio de dados para ANA...",false);
                                ret = ANASrv.inserirMedicao(UserCod,Password,stationTOList.ToArray());
                                WriteLog("Mensagem: " + ret.mensagem[0],false);
                                WriteLog("Quantidade de medições inseridas: " + ret.quantidadeMedicaoInserida.ToString(),false);
                                //Adicionado devido a modificação do pacote para adicionar mais de um elemento
                                int count_qt= Convert.ToInt16(enableflow && enablelevel) + Convert.ToInt16(enablelevel) + Convert.ToInt16(enablepluv);
                                if(ret.quantidadeMedicaoInserida == count_qt)
                                {
                                    WriteLog("Medida inserida com sucesso",false);
                                    WriteLog("DataInserida: " + datestring,false);
                                }
                                else
                                {
                                    WriteLog("Falha na inserção da medida",false);
                                    WriteLog("Erro retornado pelo sistema:" + ret.mensagem[0],false);
                                    //Se algo der errado, inserir na tabela de retransmissão
                                    InsertSQLRetransData(stationdata);
                                }
                            }
                            catch (Exception msg)
                            {
                                WriteLog("Falha na inserção da medida. Erro:" + msg.Message,false);
                                //Se algo der errado, inserir na tabela de retransmissão
                                InsertSQLRetransData(stationdata);
                            }
        }

        /* Função principal do serviço */
        private void DoWork(object state)
        {
            // Runs on the five-minute aligned timer; rows stored from here carry anapacket false.
            CollectData(false);
        }
        
        private void CollectData(bool ANAPacket)
        {
            //aqui que a info pega
            UInt16[] inRegisters; // Modbus return
            //Each two uint16 make a float value
            try
            {
                // Reads four registers and combines each pair into a float, with the word order
                // set by IOMode. It then applies the offset, rounds the level to two decimals,
                // derives flow and stores one station row. Any failure logs the client status, and
                // a reconnect is attempted only when GetClientStatus returns false; the next tick
                // reads again.
                inRegisters=mb.ReadRegisters (1,400,4);
                float nivel=0,chuva=0;
                if(IOMode == 0)
                {
                    // IOMode 0 passes the first register of each pair as the high word to
                    // ModbusUtility.GetSingle.
                    nivel= ModbusUtility.GetSingle(inRegisters[0],inRegisters[1]);
                    chuva = ModbusUtility.GetSingle(inRegisters[2],inRegisters[3]);
                }
                else
                {
                    nivel= ModbusUtility.GetSingle(inRegisters[1],inRegisters[0]);
                    chuva = ModbusUtility.GetSingle(inRegisters[3],inRegisters[2]);
                }
                
                //aqui a gente já normaliza o valor de nivel pelo offset
                nivel = nivel + offset;
                //apenas fazendo arredondamento do valor para 2 casas
                nivel = (float)Math.Round(nivel, 2);
                //cálculo Q=a(H+b)^c
                float vazao = eqA*(float)Math.Pow(nivel+eqB,eqC);

                // Flow is computed from the offset-corrected, rounded level before the flags are
                // applied. Example: eqA 2, eqB 0.5, eqC 1.5 and level 1.5 give 2*(2.0)^1.5 ≈ 5.66;
                // with all coefficients at 1, flow is level + 1. When level + eqB is negative and
                // eqC is not a whole number, Math.Pow returns NaN.
                if(!enableflow || !enablelevel){
                    vazao = -1; //aqui atualiza a vazão se as habilitações de nivel e vazão estiverem travadas.
                }
                // Level is set to -1 only after flow has used the real value, so turning level off
                // also zeroes out flow through the check above.
                if(!enablelevel){
                    nivel = -1; 
                }
                if(!enablepluv){
                    chuva = -1;
                }

                WriteLog("Chuva:" + chuva.ToString() + " Nivel:" + nivel.ToString() + " Vazão: " + vazao.ToString() + " Status: " + mb.GetClientStatus().ToString(),true);
                InsertSQLData(nivel,chuva,ANAPacket,vazao);
                
                
            }
            catch
            {
                WriteLog("Não foi possível efetuar a leitura dos valores. Status Cliente:" + mb.GetClientStatus().ToString(),true);
                //Forçar a reconexão do modbus aqui.
                if (!mb.GetClientStatus()){
                    WriteLog("Tentando Reconexão modbus...",true);
                    mb.Reconnect(IPAddress.Parse(slaveaddress),502);
                }
            }
        }

        /// <summary>
        /// Releases the five timers; the host calls this after StopAsync.
        /// </summary>
        public void Dispose()
        {
            _timer?.Dispose();
            _timer2?.Dispose();
            _timer3?.Dispose();
            _timer4?.Dispose();
            _timermqtt?.Dispose();
        }

        #endregion
    }
}

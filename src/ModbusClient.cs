using System.Net;
using System.Net.Sockets;
using NModbus;
using System.Configuration;
using Microsoft.Extensions.Logging;

namespace RpiGateway
{
    /// <summary>
    /// Wraps one NModbus TCP master. GetClientStatus and Reconnect let callers detect a dropped
    /// link and rebuild it.
    /// </summary>
    public class ModbusClient //Classe que contém todo o gerenciamento de comunicação com o cliente modbus tcp, efetuando a conexão, disconexão e como ler e escrever nos registradores ou bits do cliente
    {
        private readonly IModbusFactory _modbusFactory;
        private IModbusMaster _master;
        private TcpClient _tcpclient;
        private ushort connectionstatus;
        private readonly ILogger _logger;

        public ModbusClient()
        {
            _modbusFactory = new ModbusFactory();
            var loggerFactory = LoggerFactory.Create(options =>
            {
                options.AddConsole();
            });
            
            _logger = loggerFactory.CreateLogger<ModbusClient>();
        }

        /// <summary>
        /// A failed connection is ignored here and the master is still created on the unconnected
        /// client. Callers should check GetClientStatus before reading or writing.
        /// </summary>
        public void CreateMaster(IPAddress ip, int port) //Método que cria o mestre e tenta fazer a conexão com o cliente modbus
        {
            // The 3000 ms timeouts bound how long a read or write can block when the controller
            // stops answering.
            _tcpclient = new TcpClient
            {
                ReceiveTimeout = 3000,
                SendTimeout = 3000
            };

            try
            {
                _tcpclient.Connect(ip, port); //tenta realizar a conexão
            }
            catch
            {

            }

            _master = _modbusFactory.CreateMaster(_tcpclient); //cria o objeto mestre
        }

        public void WriteSingleCoil(byte unidId, ushort address, bool value) //Função que escreve um bit em um endereço de bit no escravo modbus
        {
            _master.WriteSingleCoil(unidId, address, value);
        }

        public void WriteSingleRegister(byte unidId, ushort address, ushort Value) //Função que escreve em um endereço do registrador do escravo modbus
        {
            _master.WriteSingleRegister(unidId, address, Value);
        }

        /// <summary>
        /// Reads qtdregisters holding registers starting at startAddress. For example, start 10 and
        /// quantity 4 returns registers 10 to 13.
        /// </summary>
        public ushort[] ReadRegisters(byte uniId, ushort startAddress, ushort qtdregisters)
        {
            return _master.ReadHoldingRegisters(uniId, startAddress, qtdregisters);
        }

        /// <summary>
        /// Appends one timestamped line to a daily file, so each day starts a new file named
        /// station_dd_MM_yyyy.txt under logPath.
        /// </summary>
        public void WriteLog(string strLog, bool logterminal)
        {
            FileStream stream = null;
            DirectoryInfo folder = null;
            //Nesta função a mesma tem toda a responsabilidade de escrever o arquivo de log localizado na pasta Log do Cliente, criando o mesmo caso não exista.

            //Caso o log no terminal estiver habilitado, mandará toda mensagem de log para o terminal
            if (logterminal)
            {
                _logger.LogInformation(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " -> " + strLog);
            }

            FileInfo file;
            string logfile = ConfigurationManager.AppSettings["logPath"]; //Pega o caminho em que os arquivos de log serão salvos
            // logPath is concatenated directly, so it needs a trailing separator.
            logfile = logfile + "station_" + DateTime.Today.ToString("dd_MM_yyyy") + ".txt"; //separa o nome como station + a data do dia

            file = new FileInfo(logfile); //Dependendo do caminho do log, gerencia os arquivos contidos nele
            folder = new DirectoryInfo(file.DirectoryName); //gerencia a pasta que será armazenado os logs

            if (!folder.Exists) //testa se existe o diretório, caso não exista o cria
            {
                folder.Create();
            }
            if (!file.Exists) //testa se o arquivo existe , caso não exista o cria
            {
                stream = file.Create();
            }
            else //se o arquivo existir o abre em modo append, ou seja, todo o conteúdo que for enviado para o arquivo será todo empilhado, uma linha dele em baixo da anterior
            {
                // Append keeps earlier entries of the same day.
                stream = new FileStream(logfile, FileMode.Append);
            }
            StreamWriter sw = new StreamWriter(stream); //permite escrever no arquivo de log

            sw.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " -> " + strLog); //escreve no final do arquivo a string que contem o comentário que será logado
            //fecha o arquivo caso tudo ocorrar de forma bem sucedida , 
            sw.Close();

        }

        /// <summary>
        /// Connected reflects the socket state as of the last operation, so a link that dropped
        /// silently may still read as true until a read or write fails.
        /// </summary>
        public bool GetClientStatus()
        {
            return _tcpclient.Connected;
        }

        public void Reconnect(IPAddress ip, int port)
        {
            try
            {
                // The old client is closed first so its socket is released before the new one
                // opens.
                _tcpclient.Close(); //Encerra a conexão que estava presente

                _tcpclient = new TcpClient
                {
                    ReceiveTimeout = 3000,
                    SendTimeout = 3000
                };

                _tcpclient.Connect(ip, port); //realiza novamente a conexão com o cliente modbus
                // The master is rebuilt only after a successful connect, so on failure the old
                // master remains, bound to the closed client.
                _master = _modbusFactory.CreateMaster(_tcpclient); //cria objeto master do cliente modbus
                WriteLog("Reconexão feita com sucesso", true);
            }
            catch
            {
                WriteLog("Reconexão não foi bem sucedida", true);
            }
        }

        public void Dispose()
        {
            _master?.Dispose();
            _master = null;
            _tcpclient?.Dispose();
            _tcpclient = null;
        }
    }
}

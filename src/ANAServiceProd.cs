/*
 * Client for the hydrological data SOAP service. The caller fills estacaoTO objects, each holding
 * station codes and an array of medicaoTO readings. inserirMedicao sends them with a user name and
 * password and returns a retornoService that holds messages, an inserted count and the inserted
 * readings. The binding and the address both come from the anaUrl app setting rather than from the
 * endpoint enum. XmlSerializer does the encoding, so each reading's Specified flags decide which
 * optional values reach the service.
 */
using System.Configuration;
using System.ServiceModel;
using System.Xml.Serialization;

namespace RpiGateway.ANAServiceProd
{
    //Cliente SOAP do serviço DadoHidrologico da ANA, com apenas os membros usados pelo gateway
    [ServiceContract(Namespace = DadoHidrologicoService.Namespace, ConfigurationName = "ANAServiceProd.DadoHidrologicoService")]
    [XmlSerializerFormat(SupportFaults = true)]
    public interface DadoHidrologicoService
    {
        const string Namespace = "http://service.ana.gov.br/";

        [OperationContract(Action = "", ReplyAction = "*")]
        [return: MessageParameter(Name = "return")]
        retornoService inserirMedicao(string usuario, string senha, estacaoTO[] estacao);
    }

    public partial class DadoHidrologicoServiceClient : ClientBase<DadoHidrologicoService>, DadoHidrologicoService
    {
        public enum EndpointConfiguration
        {
            DadoHidrologicoServiceImplPort,
        }

        //O endereço do serviço vem da configuração anaUrl
        public DadoHidrologicoServiceClient(EndpointConfiguration endpointConfiguration)
            : base(GetBinding(), new EndpointAddress(ConfigurationManager.AppSettings["anaUrl"]))
        {
        }

        private static BasicHttpBinding GetBinding()
        {
            // A URL starting with https gets transport security and anything else gets none; the
            // comparison is case-sensitive. If anaUrl is missing, the setting reads as null and
            // StartsWith throws.
            BasicHttpBinding binding = new BasicHttpBinding(ConfigurationManager.AppSettings["anaUrl"].StartsWith("https") ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
            // Lifts the 65536-byte default, so a large reply that lists many inserted readings is
            // not rejected.
            binding.MaxReceivedMessageSize = int.MaxValue;
            return binding;
        }

        public retornoService inserirMedicao(string usuario, string senha, estacaoTO[] estacao)
        {
            // Blocks until the reply arrives; with SupportFaults set, a SOAP fault from the
            // service surfaces as an exception here.
            return Channel.inserirMedicao(usuario, senha, estacao);
        }
    }

    public partial class retornoService
    {
        [XmlElement("mensagem")]
        public string[] mensagem { get; set; }

        public int quantidadeMedicaoInserida { get; set; }

        [XmlElement("medicoesInseridas")]
        public estacaoTO[] medicoesInseridas { get; set; }
    }

    public partial class retornoConsulta
    {
    }

    public partial class estacaoTO
    {
        public string codigoFlu { get; set; }

        public string codigoPlu { get; set; }

        [XmlElement("medicao")]
        public medicaoTO[] medicao { get; set; }
    }

    public partial class medicaoTO
    {
        public string dataMedicao { get; set; }

        public int nivel { get; set; }

        /// <summary>
        /// XmlSerializer writes nivel only when this is true and never writes the flag itself; the
        /// same holds for chuva and vazao below.
        /// </summary>
        [XmlIgnore]
        public bool nivelSpecified { get; set; }

        public double chuva { get; set; }

        [XmlIgnore]
        public bool chuvaSpecified { get; set; }

        public double vazao { get; set; }

        [XmlIgnore]
        public bool vazaoSpecified { get; set; }
    }
}

using Npgsql;
using System.Configuration;

namespace RpiGateway
{
    /// <summary>
    /// Dumps the station table to a CSV file. Each instance opens its connection in the constructor
    /// and ExportData closes it, so one instance serves one export.
    /// </summary>
    public class DBExport //Classe que exporta o banco de dados para o arquivo csv
    {
        private string exportpath; //Caminho a pasta onde será salvo o arquivo do banco de dados
        private string exportfile; //O nome e extensão do arquivo onde vai ser salvo o banco de dados
        private string filepath; //Variável que une a pasta e o arquivo em uma só variável
        //inicializa a string que contém os dados do banco de dados , para conectar ao mesmo
        private String connectionString = "Server=" + ConfigurationManager.AppSettings["dbip"] + ";port=5432;" + "Database=" + ConfigurationManager.AppSettings["dbName"] + "; User ID=" + ConfigurationManager.AppSettings["dbUser"] + ";Password=" + ConfigurationManager.AppSettings["dbPass"];
        private NpgsqlConnection postgreconn = new NpgsqlConnection();


        /// <summary>
        /// ExportPath is joined to ExportFile by plain concatenation, so it must end with a path
        /// separator. For example "/data/" plus "dump.csv" gives "/data/dump.csv".
        /// </summary>
        public DBExport(string ExportPath, string ExportFile)
        {
            exportpath = ExportPath;
            exportfile = ExportFile;
            filepath = exportpath + exportfile;
            postgreconn.ConnectionString = connectionString; //Atribui a string ao objeto que será responsável pela conexão com o banco de dados
            // The connection is opened here, so a constructor failure means the database could not
            // be reached.
            postgreconn.Open(); //Conecta ao banco de dados
        }

        public void ExportData() //Função que exporta os dados do banco de dados para o arquivo
        {
            System.IO.StreamWriter file_to_export = null;
            DirectoryInfo folder = null;
            FileInfo file;
            FileStream stream = null;
            try
            {//o bloco try abaixo cria o arquivo e faz o dump do banco de dados
            file = new FileInfo(filepath);//inicializa o objeto file relacionando o arquivo de acordo com o endereço preenchido em export file
            folder = new DirectoryInfo(file.DirectoryName); //Inicializa o objeto pasta identificando a pasta onde serão salvos os arquivos de dump

            if (!folder.Exists) //testa se existe o diretório, caso não exista o cria
            {
                folder.Create();
            }
            if (!file.Exists) //testa se o arquivo existe , caso não exista o cria
            {
                stream = file.Create();
            }
            else //se o arquivo existir o abre sobrescrevendo todo o conteúdo anterior
            {
                // FileMode.Create truncates an existing file, so each export replaces the previous
                // one.
                stream = new FileStream(filepath, FileMode.Create);
            }

            file_to_export = new System.IO.StreamWriter(stream); //inicializa o objeto que será responsável por escrever as linhas no arquivo

                // Rows are written newest first because of the DESC ordering.
                string strsql = "SELECT timestampframe, pluviometer, riverlevel FROM station ORDER BY timestampframe DESC"; //selecionar o que será buscado no banco de dados
                NpgsqlCommand postgrecommand = postgreconn.CreateCommand();//inicializa o objeto que será o comando que será enviado para o banco de dados
                postgrecommand.CommandText = strsql; //atribui a string que contem o texto do comando que será enviado ao banco de dados
                NpgsqlDataReader postgresqlreader = postgrecommand.ExecuteReader(); //pega o que está no banco de dados e coloca no objeto leitor
                // The header row takes the column names from the reader, so renaming a column in
                // the query renames it in the CSV.
                file_to_export.WriteLine(String.Format("\"{0}\",\"{1}\",\"{2}\"", postgresqlreader.GetName(0), postgresqlreader.GetName(1), postgresqlreader.GetName(2))); //coloca os nomes dos campos na primeira linha do arquivo, funcional para ser importado no excel innformando o inicio da leitura na primeira linha
                while (postgresqlreader.Read()) //lê o banco de dados linha a linha e escreve cada linha no arquivo
                {
                    file_to_export.WriteLine(String.Format("\"{0}\",\"{1}\",\"{2}\"", postgresqlreader[0], postgresqlreader[1], postgresqlreader[2]));
                }
                file_to_export.Close(); //quando acabar o read fecha o arquivo
            }
            finally
            {
                // Any failure reaches the caller after this block runs, so a failed export can
                // leave a partly written file.
                // After this the connection stays closed, so calling ExportData again on the same
                // instance will not reach the database.
                postgreconn.Close(); //fecha a conexão aberta com o banco de dados anteriormente no construtor
                file_to_export?.Close(); //fecha o arquivo por segurança
            }

        }
    }
}

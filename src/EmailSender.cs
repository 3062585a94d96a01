using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using System.Configuration;

namespace RpiGateway
{
    /// <summary>
    /// Sends one file as an attachment to a single receiver given at construction.
    /// </summary>
    public class EmailSender
    {
        private string strreceiver;
        public EmailSender(string Email)
        {
            strreceiver = Email;
        }

        public void SendEmail(string attachedfile)
        {
            var email = new MimeMessage();
            email.From.Add(new MailboxAddress("Station Gateway", "station.gateway@mailbox.example")); //adicionar o remetente
            email.To.Add(new MailboxAddress("Receiver", strreceiver)); //adicionar o destinatario
            email.Subject = "Backup do Banco de Dados da Estação"; //Adiciona o assunto
            BodyBuilder builder = new BodyBuilder();
            builder.HtmlBody = "<p>Segue em Anexo o Backup do banco de dados</p>"; //Adiciona o texto do e-mail
            // The attachment is read from this path while the message is built, so the file must
            // exist and be closed by its writer first.
            builder.Attachments.Add(attachedfile); //Adiciona anexo ao e-mail
            email.Body = builder.ToMessageBody(); //converte para o corpo do e-mail

            using (SmtpClient smtp = new SmtpClient()) //inicializa o smtpclient, que vai realizar a conexão e o envio do e-mail                                                                                                                                        
            {
                // Port 587 with StartTls upgrades a plain connection to TLS before authenticating.
                smtp.Connect(ConfigurationManager.AppSettings["smtpServer"], 587, SecureSocketOptions.StartTls); //Realiza a conexão com o servidor smtp escolhido, em qual porta e qual o tipo de encriptação
                smtp.Authenticate(ConfigurationManager.AppSettings["smtpUser"], ConfigurationManager.AppSettings["smtpPass"]); //realiza a autenticação junto ao smtp server
                smtp.Send(email); //Envia o e-mail
                // Passing true sends QUIT so the server ends the session cleanly before the client
                // is disposed.
                smtp.Disconnect(true); //Desconecta do smtp server
            }
        }
    }




}

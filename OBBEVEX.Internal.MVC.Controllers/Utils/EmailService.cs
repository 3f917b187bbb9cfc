/*
 * Builds and sends two HTML notification emails for a new complaint case, one to the company and
 * one to the provider, through a single SmtpClient. Server address, gateway link, testing flag and
 * CC address are read from AppSettings into fields when an instance is created, while the sender
 * address is read per call. In testing mode both recipients are replaced by the CC address, and an
 * empty recipient falls back to the sender address with a note added to that body. SendEmail
 * returns true only after both messages are handed to the server, and it returns false when an
 * SmtpException is thrown.
 */
using OBBEVEX.Internal.MVC.Common;
using System;
using System.Configuration;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Web;
using System.Web.Configuration;

namespace OBBEVEX.Internal.MVC.Controllers.Utils
{
    public class EmailService
    {
        /// <summary>
        /// Field initializers run once per new EmailService, so a changed AppSettings value is seen
        /// by the next instance; a missing key leaves the field null.
        /// </summary>
        string gMailServerAddress = System.Web.Configuration.WebConfigurationManager.AppSettings["gMailServerAddress"];
        string gGatewayhome = System.Web.Configuration.WebConfigurationManager.AppSettings["gGatewayhome"];
        /// <summary>
        /// Testing mode is on only when the value is exactly "Y"; "y" or "Yes" leave the real
        /// recipients in place.
        /// </summary>
        string strTesting = System.Web.Configuration.WebConfigurationManager.AppSettings["gTesting"];
        string strCCEmail = System.Web.Configuration.WebConfigurationManager.AppSettings["gCCEmailTo"];

        /// <summary>
        /// Sends Email
        /// </summary>
        /// <param name="CaseId"></param>
        /// <param name="strEmailToCompany"></param>
        /// <param name="strEmailToProvider"></param>
        /// <param name="strOrgName"></param>
        /// <param name="strProviderName"></param>
        /// <param name="CompletionDate"></param>
        /// <returns></returns>
        public bool SendEmail(int CaseId, string strEmailToCompany, string strEmailToProvider, string strOrgName, string strProviderName, DateTime CompletionDate)
        {
            // Two separate bodies are built because the provider mail omits the reply-deadline
            // paragraphs and gains its own closing text.
            StringBuilder sbEmail = new StringBuilder();
            StringBuilder sbEmailToProvider = new StringBuilder();
            string strEmailFrom = System.Web.Configuration.WebConfigurationManager.AppSettings["gEmailFrom"];

            string strLinkURL = System.Web.Configuration.WebConfigurationManager.AppSettings["gLinkURL"];
            string strSubject = "Provider complaint filed with The Northwind Regulatory Office";
            // The names are HTML-encoded because both bodies are sent as HTML, so a name such as
            // "A & B" is inserted as "A &amp; B".
            string strOrgNameHtml = HttpUtility.HtmlEncode(strOrgName);
            string strProviderNameHtml = HttpUtility.HtmlEncode(strProviderName);

            try
            {
                SmtpClient smtpClient = new SmtpClient(gMailServerAddress);

                
                // With IsBodyHtml set, Environment.NewLine renders only as whitespace; the <br />
                // tags are what produce visible line breaks.
                sbEmail.AppendLine(Environment.NewLine + Environment.NewLine);
                sbEmail.AppendLine(@"The Northwind Regulatory Office is forwarding a complaint to your attention on behalf of the Provider of Service.");
                sbEmail.AppendLine(@"<br /><br />");
                // ToLongDateString formats with the current culture, and the controller passes
                // DateTime.Today.
                sbEmail.Append(@"The complaint was submitted to  " + strOrgNameHtml + " on " + CompletionDate.ToLongDateString() + ", by " + strProviderNameHtml);
                sbEmail.AppendLine("<br /><br />");

                sbEmail.AppendLine(@"This complaint has been assigned CASE NUMBER:" + CaseId);
                sbEmail.AppendLine(@"<br /><br />");
                sbEmail.AppendLine(@"Please first login into Secured Logon site using following URL:");
                sbEmail.AppendLine(@"<br />");
                // The gateway address is written as plain text, not as an anchor.
                sbEmail.AppendLine(gGatewayhome);
                sbEmail.AppendLine(@"<br /><br />");

                sbEmail.AppendLine(@"PROVIDER Instructions:");
                sbEmail.AppendLine(@"<br />");
                sbEmail.AppendLine(@" 1. Select the following link: Select Provider Complaints – Provider Company Access" + Environment.NewLine + Environment.NewLine);
                sbEmail.AppendLine(@"<br />");
                sbEmail.AppendLine(@" 2. Select View Existing Complaint button." + Environment.NewLine + Environment.NewLine);
                sbEmail.AppendLine(@"<br />");
                sbEmail.AppendLine(@" 3. Enter Case Number." + Environment.NewLine + Environment.NewLine);
                sbEmail.AppendLine(@"<br /><br />");


                sbEmail.AppendLine(@"COMPANY Instructions:");
                sbEmail.AppendLine(@"<br />");
                sbEmail.AppendLine(@" 1. Select the following link: Select Provider Complaints – Insurance Company Access" + Environment.NewLine + Environment.NewLine);
                sbEmail.AppendLine(@"<br />");
                sbEmail.AppendLine(@" 2. Select Continue to Case button." + Environment.NewLine + Environment.NewLine);
                sbEmail.AppendLine(@"<br />");
                sbEmail.AppendLine(@" 3. Enter Case Number." + Environment.NewLine + Environment.NewLine);

                sbEmail.AppendLine(@"<br /><br />");


                sbEmail.AppendLine(@"Consistent with Northwind Administrative Code 3901-1-07, you are expected to reply to this inquiry from the Northwind Regulatory Office within 15 working days.");
                sbEmail.AppendLine(@"<br /><br />");
                sbEmail.AppendLine(@"Please provide your response by accessing the Resolution page of the Northwind Regulatory Office's Provider Complaint System web site located at the above link.");
                sbEmail.AppendLine(@"<br /><br />");
                sbEmail.AppendLine(@"Please do not reply to this email.");


                #region Email To Company
                // The testing override runs before the empty checks, so an empty CC setting makes
                // both mails fall back to the sender address.
                if (strTesting == "Y")
                {
                    strEmailToCompany = strCCEmail;
                    strEmailToProvider = strCCEmail;

                }

                // An empty company address adds a note naming the company to the body and
                // redirects the mail to the sender, so the case notice still reaches someone.
                if (string.IsNullOrEmpty(strEmailToCompany))
                {
                    sbEmail.Append(@"<br /><br />");
                    sbEmail.Append(string.Format("Note: Company {0} email address is empty ", strOrgNameHtml));
                    strEmailToCompany = strEmailFrom;
                }

                // A malformed address makes the MailMessage constructor throw FormatException,
                // which the SmtpException handler below does not catch.
                MailMessage mailCompany = new MailMessage(strEmailFrom, strEmailToCompany);
                // The sender is copied on the company mail, so it keeps its own copy of each
                // notice.
                mailCompany.CC.Add(strEmailFrom);
                mailCompany.Body = sbEmail.ToString();
                mailCompany.Subject = strSubject;
                mailCompany.IsBodyHtml = true;

                #endregion

                #region Email To Provider

                // The provider text repeats the case number, gateway link and both sets of
                // instructions, but the regulatory reply paragraphs are not included.
                sbEmailToProvider.AppendLine(Environment.NewLine + Environment.NewLine);
                sbEmailToProvider.Append(@"A provider complaint was submitted to  " + strOrgNameHtml + " on " + CompletionDate.ToLongDateString() + ", by " + strProviderNameHtml);
                sbEmailToProvider.AppendLine("<br /><br />");

                sbEmailToProvider.AppendLine(@"This complaint has been assigned CASE NUMBER:" + CaseId);
                sbEmailToProvider.AppendLine(@"<br /><br />");
                sbEmailToProvider.AppendLine(@"Please first login into Secured Logon site using following URL:");
                sbEmailToProvider.AppendLine(@"<br />");
                sbEmailToProvider.AppendLine(gGatewayhome);
                sbEmailToProvider.AppendLine(@"<br /><br />");

                #region Providers paths
                sbEmailToProvider.AppendLine(@"PROVIDER Instructions:");
                sbEmailToProvider.AppendLine(@"<br />");
                sbEmailToProvider.AppendLine(@" 1. Select the following link: Select Provider Complaints – Provider Company Access" + Environment.NewLine + Environment.NewLine);
                sbEmailToProvider.AppendLine(@"<br />");
                sbEmailToProvider.AppendLine(@" 2. Select View Existing Complaint button." + Environment.NewLine + Environment.NewLine);
                sbEmailToProvider.AppendLine(@"<br />");
                sbEmailToProvider.AppendLine(@" 3. Enter Case Number." + Environment.NewLine + Environment.NewLine);
                sbEmailToProvider.AppendLine(@"<br /><br />");
                #endregion

                sbEmailToProvider.AppendLine(@"COMPANY Instructions:");
                sbEmailToProvider.AppendLine(@"<br />");
                sbEmailToProvider.AppendLine(@" 1. Select the following link: Select Provider Complaints – Insurance Company Access" + Environment.NewLine + Environment.NewLine);
                sbEmailToProvider.AppendLine(@"<br />");
                sbEmailToProvider.AppendLine(@" 2. Select Continue to Case button." + Environment.NewLine + Environment.NewLine);
                sbEmailToProvider.AppendLine(@"<br />");
                sbEmailToProvider.AppendLine(@" 3. Enter Case Number." + Environment.NewLine + Environment.NewLine);

                
                sbEmailToProvider.AppendLine(@"<br /><br />");
                sbEmailToProvider.AppendLine("Please do not reply to this email.");


                // The empty-address fallback mirrors the company case; the links to the online
                // complaint pages are added only when a real provider address exists.
                if (string.IsNullOrEmpty(strEmailToProvider))
                {
                    sbEmailToProvider.Append(@"<br /><br />");
                    sbEmailToProvider.Append(string.Format("Note: Provider {0} email address is empty ", strProviderNameHtml));
                    strEmailToProvider = strEmailFrom;
                }
                else
                {
                    sbEmailToProvider.AppendLine("<br /><br />");
                    sbEmailToProvider.AppendLine("Generally, you will receive a response more quickly when you enter your complaint electronically. Please utilize the following links for future complaints:");
                    sbEmailToProvider.AppendLine("<br /><br />");
                    sbEmailToProvider.AppendLine("For Prompt Pay Complaints, please visit <a href='http://www.northwind-regulator.example/secured/Pages/OBBEVEX.aspx'>http://www.northwind-regulator.example/secured/Pages/OBBEVEX.aspx</a>.");
                    sbEmailToProvider.AppendLine("<br /><br />");
                    sbEmailToProvider.AppendLine("For Contract and Credentialing Complaints, please visit <a href='http://www.northwind-regulator.example/secured/Pages/CC.aspx'>http://www.northwind-regulator.example/secured/Pages/CC.aspx</a>.");
                }

                MailMessage mailProvider = new MailMessage(strEmailFrom, strEmailToProvider);
                if (!string.IsNullOrEmpty(strEmailToProvider))
                {
                    mailProvider.CC.Add(strEmailFrom);
                }
                mailProvider.Body = sbEmailToProvider.ToString();
                mailProvider.Subject = strSubject;
                mailProvider.IsBodyHtml = true;

                #endregion
                // The using blocks dispose the client and both messages after sending. The company
                // mail goes first, so if its Send throws, the provider mail is never sent and
                // false is returned.
                using (smtpClient)
                using (mailCompany)
                using (mailProvider)
                {
                    smtpClient.Send(mailCompany);
                    smtpClient.Send(mailProvider);
                }
                // True means both Send calls returned without an exception.
                return true;
            }
            catch (SmtpException e)
            {
                ErrorLog.Write(e.ToString(), "EmailService- SendMessage");
                return false;
            }
        }


    }


}

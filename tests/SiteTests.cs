/*
 * Tests the hosted site over real HTTP: Call sends a GET, or a form POST when a body is given,
 * with an optional raw cookie header, and returns status, body and Set-Cookie even for error
 * statuses. Mail and error checks first record a log file's length, then act, then read only what
 * was appended after that mark, so earlier runs do not interfere. The SMTP log is parsed into To,
 * Cc and decoded body, then narrowed to one case number. One fact also reads the complaints table
 * directly, and one calls the mail service in-process instead of through the site.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Npgsql;
using OBBEVEX.Internal.MVC.Controllers.Utils;
using Xunit;

namespace Security.Tests
{
    // The Provider Complaint System as hosted: nginx on 127.0.0.1:8080 in front of fastcgi-mono-server4,
    // started by `./run.sh test` (start_site), on the seed data of tests/data (provider, company and case 900).
    public class SiteTests
    {
        /// <summary>
        /// All paths are relative to the application, so "../" reaches the host root and the
        /// default route.
        /// </summary>
        const string Site = "http://127.0.0.1:8080/PCS/";
        // The cookie the SSO gateway sets; its user name is a security-store user's mail address.
        const string SsoUser = "{\"UserNameQUAVETEC\":\"john.doe@callania.test\",\"ProviderUserKeyQUAVETEC\":\"11111111-1111-1111-1111-111111111111\"}";
        /// <summary>
        /// The JSON is sent unescaped, exactly as the cookie header value.
        /// </summary>
        const string Sso = "OHIDSSOAuthCookie=" + SsoUser;
        /// <summary>
        /// The project root is two directories above the test binaries; .run and web are found from
        /// there.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../.."));
        static readonly string SmtpLog = Path.Combine(Root, ".run/smtp.log");
        /// <summary>
        /// The error directory comes from the ErrorPath key among Web.config's add elements. First
        /// throws if that key is absent.
        /// </summary>
        static readonly string ErrorLog = XDocument.Load(Path.Combine(Root, "web/Web.config")).Descendants("add")
            .First(a => (string)a.Attribute("key") == "ErrorPath").Attribute("value").Value + "/ProviderComplaintsInternalMVC.log";

        /// <summary>
        /// Arguments alternate key, value. Only values are escaped, and an odd trailing key is
        /// dropped. For example, Form("a", "x y") gives "a=x%20y".
        /// </summary>
        static string Form(params string[] kv) =>
            string.Join("&", Enumerable.Range(0, kv.Length / 2).Select(i => kv[2 * i] + "=" + Uri.EscapeDataString(kv[2 * i + 1])));

        // One request through nginx: status, body and the Set-Cookie header.
        static (int Status, string Body, string SetCookie) Call(string path, string form = null, string cookie = null)
        {
            var req = (HttpWebRequest)WebRequest.Create(Site + path);
            if (cookie != null) req.Headers[HttpRequestHeader.Cookie] = cookie;
            if (form != null)
            {
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                byte[] bytes = Encoding.UTF8.GetBytes(form);
                // The body must be written before GetResponse, which sends the request.
                using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse res;
            try { res = (HttpWebResponse)req.GetResponse(); }
            catch (WebException e) when (e.Response != null) { res = (HttpWebResponse)e.Response; }
            using (res)
            using (var r = new StreamReader(res.GetResponseStream()))
                return ((int)res.StatusCode, r.ReadToEnd(), res.Headers["Set-Cookie"]);
        }

        /// <summary>
        /// A log file that does not exist yet counts as empty, so a later read starts at its
        /// beginning.
        /// </summary>
        static long Length(string file) => File.Exists(file) ? new FileInfo(file).Length : 0;

        static string Since(string file, long mark)
        {
            // FileShare.ReadWrite allows reading while the server or the SMTP receiver still holds
            // the file open for writing.
            using (var f = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                f.Seek(mark, SeekOrigin.Begin);
                return new StreamReader(f).ReadToEnd();
            }
        }

        // The messages the SMTP receiver printed after mark, as { To, Cc, decoded body }.
        static List<string[]> Mails(long mark) =>
            Regex.Matches(Since(SmtpLog, mark), "MESSAGE FOLLOWS -+\n(.*?)\n-+ END MESSAGE", RegexOptions.Singleline).Cast<Match>().Select(m =>
            {
                // Each printed line may be wrapped as b'…', and that wrapper is stripped to get
                // the raw header or body line.
                var lines = m.Groups[1].Value.Split('\n').Select(l => Regex.Replace(l, "^b'(.*)'$", "$1")).ToList();
                // The first empty line ends the headers; everything after it is the body.
                int gap = lines.IndexOf("");
                // This returns the first header of that name before the gap, or null if the
                // message has none.
                Func<string, string> header = n => lines.Take(gap).Where(l => l.StartsWith(n + ": ")).Select(l => l.Substring(n.Length + 2)).FirstOrDefault();
                // The body lines are joined and base64-decoded as UTF-8; a body that is not base64
                // throws FormatException.
                return new[] { header("To"), header("Cc"), Encoding.UTF8.GetString(Convert.FromBase64String(string.Concat(lines.Skip(gap + 1)))) };
            }).ToList();

        /// <summary>
        /// The whitespace after the number keeps case 900 from also matching "CASE NUMBER:9001".
        /// </summary>
        static List<string[]> MailsOfCase(long mark, string id) => Mails(mark).Where(x => Regex.IsMatch(x[2], "CASE NUMBER:" + id + @"\s")).ToList();

        [Fact]
        public void PagesOpen()
        {
            foreach (var page in new[] { "Index", "PCSMenu", "ComplaintDetails", "ComplaintStatus", "CreateComplaint" })
                Assert.Equal(200, Call(page).Status);
            Assert.Contains("GetLoggedinUserName", Call("../").Body);   // the default route opens the menu
            Assert.Contains("/PCS/ProviderComplaintForm/' + c.CompanyID + '?provider=900", Call("ComplaintCompanyList/900").Body);
            // Files under bin are refused with 403 instead of being served.
            Assert.Equal(403, Call("../bin/OBBEVEX.Internal.MVC.dll").Status);
        }

        [Fact]
        public void ProviderInfoBlankAndFilled()
        {
            string blank = Call("ProviderInfo").Body;
            Assert.Contains("action=\"/PCS/CreateProvider\"", blank);
            // The state list runs from AK to WY. The filled form below marks the provider's state
            // as selected.
            Assert.Contains("<option>AK</option>", blank);
            Assert.Contains("<option>WY</option>", blank);
            string filled = Call("ProviderInfo/900").Body;
            Assert.Contains("action=\"/PCS/UpdateProvider\"", filled);
            Assert.Contains("name=\"BUSNAME\" type=\"text\" value=\"Seed Clinic\"", filled);
            Assert.Contains("<option selected=\"selected\">OH</option>", filled);
        }

        [Fact]
        public void CreateAndUpdateProvider()
        {
            string[] fields = { "TIN", "555", "FNAME", "Site", "LNAME", "Tester", "CITY", "Toledo", "STATE", "OH", "BUSNAME", "Site Test Clinic", "EMAIL_ADDR", "site@clinic.example" };
            // The form's anti-forgery token and its cookie: a save without them, or by a link (GET), is refused.
            var page = Call("ProviderInfo");
            // The token is taken from the form's hidden field; without a match the value is empty.
            string token = "&__RequestVerificationToken=" + Uri.EscapeDataString(
                Regex.Match(page.Body, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value);
            // The cookie name may carry a suffix after __RequestVerificationToken, so any name
            // with that start is taken along with its value.
            string cookie = Regex.Match(page.SetCookie ?? "", "__RequestVerificationToken[^=]*=[^;]+").Value;
            // Even with the token and cookie, a GET to CreateProvider gives 404.
            Assert.Equal(404, Call("CreateProvider?" + Form(fields) + token, cookie: cookie).Status);
            // A POST without the token gives 500.
            Assert.Equal(500, Call("CreateProvider", Form(fields)).Status);
            // A successful create answers with the new provider's id alone as its body.
            int id = int.Parse(Call("CreateProvider", Form(fields) + token, cookie).Body);
            Assert.True(id > 0);
            Assert.Contains("value=\"Site Test Clinic\"", Call("ProviderInfo/" + id).Body);
            // fields[5] is the value after "LNAME", so the last name changes from "Tester" to
            // "Renamed".
            fields[5] = "Renamed";
            Assert.Equal(500, Call("UpdateProvider", Form(fields) + "&PCI_UID=" + id).Status);
            Assert.Equal(id.ToString(), Call("UpdateProvider", Form(fields) + "&PCI_UID=" + id + token, cookie).Body);
            Assert.Contains("name=\"LNAME\" type=\"text\" value=\"Renamed\"", Call("ProviderInfo/" + id).Body);
        }

        [Fact]
        public void ListsAsJson()
        {
            // The provider name is built as "BUSNAME    -    LNAME, FNAME" with the padded dash.
            Assert.Contains(JArray.Parse(Call("GetProviderDetails").Body),
                p => (int)p["ProviderID"] == 900 && (string)p["ProviderName"] == "Seed Clinic    -    Doe, Jane");
            Assert.Contains(JArray.Parse(Call("GetComplaintCompanyList").Body),
                c => (int)c["CompanyID"] == 900 && (string)c["CompanyName"] == "Seed Insurance Co" && (string)c["email"] == "claims@seed-insurance.example");
        }

        [Fact]
        public void ComplaintFormForCompanyAndProvider()
        {
            // The path gives the company id and the query gives the provider id; both are seed row
            // 900.
            string page = Call("ProviderComplaintForm/900?provider=900").Body;
            Assert.Contains("Complaint against Seed Insurance Co", page);
            Assert.Contains("name=\"p_Org_Id\" type=\"hidden\" value=\"900\"", page);
            Assert.Contains("name=\"p_Fk_Pci_Uid\" type=\"hidden\" value=\"900\"", page);
            Assert.Contains("name=\"p_Company_Email\" type=\"hidden\" value=\"claims@seed-insurance.example\"", page);
            Assert.Contains("name=\"ObjCompany.CompanyName\" type=\"hidden\" value=\"Seed Insurance Co\"", page);
            Assert.Contains("<option value=\"1\">Claim denied</option>", page);
            Assert.Contains("<option value=\"6\">Other</option>", page);
        }

        [Fact]
        public void CreateComplaintSavesMailsAndRefusesABadDate()
        {
            long mark = Length(SmtpLog);
            string complaint = Form("p_Org_Id", "900", "p_Fk_Pci_Uid", "900", "p_Company_Email", "claims@seed-insurance.example",
                "ObjCompany.CompanyName", "Seed Insurance Co", "p_Complaint", "1", "p_Dos", "2024-06-01", "p_Bill_Submitted", "2024-06-05", "p_Billed_Amt", "75");
            // The SSO cookie makes the complaint save under the user's mail, which is checked in
            // the table below.
            string message = (string)JObject.Parse(Call("CreateComplaint", complaint, Sso).Body)["message"];
            Match m = Regex.Match(message, @"new case no: (\d+)\. An Email was also sent successfully");
            Assert.True(m.Success, message);
            string id = m.Groups[1].Value;
            // This connects to the site's own database, not the security store, to read which user
            // the complaint recorded.
            using (var conn = new NpgsqlConnection("Host=127.0.0.1;Port=5433;Database=oitshare;Username=postgres"))
            using (var cmd = new NpgsqlCommand("SELECT update_usr FROM complaints WHERE cmp_uid = @id", conn))
            {
                conn.Open();
                cmd.Parameters.AddWithValue("id", int.Parse(id));
                Assert.Equal("john.doe@callania.test", cmd.ExecuteScalar());
            }
            var mails = MailsOfCase(mark, id);
            // Two mails go out in order, first to the company and then to the provider, each with
            // pcs@localhost as Cc.
            Assert.Equal(new[] { "claims@seed-insurance.example", "jane.doe@seed-clinic.example" }, mails.Select(x => x[0]));
            Assert.All(mails, x => Assert.Equal("pcs@localhost", x[1]));
            Assert.Contains("forwarding a complaint to your attention", mails[0][2]);

            // A date the site cannot read leaves the complaint unsaved and returns the support
            // message instead of an error page.
            message = (string)JObject.Parse(Call("CreateComplaint", complaint.Replace("2024-06-01", "first%20of%20June"), Sso).Body)["message"];
            Assert.Equal("Your Complaint case is not saved, please contact Application Support Team", message);
        }

        // The gTesting rule, through the mail service itself: tests/app.config sets gTesting to Y.
        [Fact]
        public void TestingModeSendsBothMailsToTheCcAddress()
        {
            long mark = Length(SmtpLog);
            // Case 424242 is used only here, so MailsOfCase picks out just these two messages.
            Assert.True(new EmailService().SendEmail(424242, "claims@seed-insurance.example", "jane.doe@seed-clinic.example", "Seed Insurance Co", "Jane Doe", DateTime.Today));
            var mails = MailsOfCase(mark, "424242");
            // In testing mode both recipients are replaced by the testing address, while the Cc is
            // unchanged.
            Assert.Equal(new[] { "pcs-testing@localhost", "pcs-testing@localhost" }, mails.Select(x => x[0]));
            Assert.All(mails, x => Assert.Equal("pcs@localhost", x[1]));
        }

        [Fact]
        public void ResolutionDetailsUnknownAndEmpty()
        {
            var d = JObject.Parse(Call("GetComplaintResolutionDetails?value=900").Body);
            Assert.Equal("Ann Insured", (string)d["InsuredName"]);
            Assert.Equal("Seed Insurance Co", (string)d["CompanyName"]);
            Assert.Equal("$250", (string)d["BilledAmount"]);
            Assert.Equal("Processing error", (string)d["ReasonCodes"]);
            // An unknown record number sets InvalidID in the JSON.
            Assert.Equal("The Record Number entered is not valid", (string)JObject.Parse(Call("GetComplaintResolutionDetails?value=987654").Body)["InvalidID"]);
            // An empty value returns an object whose properties are all null, not an error.
            Assert.All(JObject.Parse(Call("GetComplaintResolutionDetails?value=").Body).Properties(), p => Assert.Equal(JTokenType.Null, p.Value.Type));
        }

        [Fact]
        public void RedirectUrls()
        {
            Assert.Equal("\"https://gateway.example/UI/CALLANIA.Saap.Gateway.UI/Home.mvc/ListApplications\"", Call("RedirectFunctions?redirectTo=1").Body);
            Assert.Equal("\"http://127.0.0.1:8080/CALLANIAAdmin/CALLANIAUserAdminGateway.aspx\"", Call("RedirectFunctions?redirectTo=2").Body);
            Assert.Equal("\"https://gateway.example/UI/CALLANIA.Saap.Gateway.UI/Account.mvc/LogOff\"", Call("RedirectFunctions?redirectTo=3").Body);
            // Any redirectTo other than 1, 2 or 3 gives an empty JSON string.
            Assert.Equal("\"\"", Call("RedirectFunctions?redirectTo=9").Body);
        }

        [Fact]
        public void LoggedInUserFromSsoCookieFormsIdentityOrNeither()
        {
            var sso = Call("GetLoggedinUserName", cookie: Sso);
            Assert.Equal("\"john.doe@callania.test\"", sso.Body);
            // The SSO sign-in sets a forms cookie; with only that, the name is looked up in the security store.
            string forms = Regex.Match(sso.SetCookie ?? "", @"\.ASPXAUTH=[^;]+").Value;
            // Only the forms cookie is sent, and the name comes back as the store's user name
            // jdoe, not the SSO mail.
            Assert.Equal("\"jdoe\"", Call("GetLoggedinUserName", cookie: forms).Body);
            // The error-log mark is taken before the request that carries no cookie, so only its
            // own log entries are checked.
            long mark = Length(ErrorLog);
            Assert.Equal("\"\"", Call("GetLoggedinUserName").Body);
            Assert.DoesNotContain("NullReferenceException", Since(ErrorLog, mark)); // neither: no user, and no error
        }
    }
}

/*
 * Data access for provider complaints, run against Oracle through Dapper and the
 * System.Data.OracleClient types. It reads lookup lists (providers, states, problem types and
 * companies), a single provider and one complaint's resolution details. It also inserts complaints
 * and providers and updates a provider through procedures in the complaint package. The connection
 * string comes from the "PROD" configuration entry: most methods call GetConnection to cache it in
 * the Connectionstring field when that field is null, while a few read the entry directly. Most
 * failures are logged through ErrorLog and come back as null, 0 or an empty list rather than as
 * exceptions, so callers must check for those values.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using OBBEVEX.Internal.MVC.ViewModels;
using OBBEVEX.Internal.MVC.Common;
using System.Web.Mvc;
using System.Data;
using System.Data.OracleClient;

namespace OBBEVEX.Internal.MVC.DAL
{
    public class ProviderComplaints
    {
        #region Variables

        public string ComplaintNumber;
        public string ComplaintName;
        /// <summary>
        /// Cached connection string, null until GetConnection finds the "PROD" entry; methods test
        /// it for null so the configuration lookup happens once per instance.
        /// </summary>
        protected string Connectionstring;
        /// <summary>
        /// Builds the display text "busname    -    lname, fname" in one column and orders by
        /// business name, then last name; the unquoted aliases come back upper-cased by Oracle as
        /// PROVIDERDTLS and PCI_UID.
        /// </summary>
        public String SQL_GET_ALLAPPLICATIONLIST = @"select busname ||'    '|| '-' ||'    '|| lname || ', ' || fname As ProviderDtls, pci_uid from cmp_prov_comp_internal order by busname, lname"; 
        /// <summary>
        /// The :PCI_UID bind variable is filled from the anonymous object's PCI_UID property, so
        /// the name must match.
        /// </summary>
        private readonly string SQL_GET_PROVIDER_BY_ID = @"SELECT TIN,PCI_UID,FNAME,LNAME,BUSNAME,BUS_PH_NBR,BUS_PH_EXT_NBR,CITY,STATE,EMAIL_ADDR,MNAME FROM CMP_PROV_COMP_INTERNAL WHERE PCI_UID = :PCI_UID";
        /// <summary>
        /// WEB_LOOKUP holds several code lists, told apart by FIELD_NAME; this one yields only the
        /// state codes, alphabetically.
        /// </summary>
        private readonly string SQL_GET_STATES = @"SELECT  CODE FROM WEB_LOOKUP WHERE FIELD_NAME = 'ST_CD' ORDER BY CODE";
        /// <summary>
        /// Problem types come from the same lookup table under another FIELD_NAME, sorted by their
        /// description, not by code.
        /// </summary>
        private readonly string SQL_GET_PROBLEM_TYPES = @"SELECT CODE,DESCRIPTION FROM WEB_LOOKUP WHERE FIELD_NAME = 'PRVDRCMP' ORDER BY DESCRIPTION ASC";
        /// <summary>
        /// Message placed in ComplaintDetails.InvalidID when the resolution query finds no row for
        /// the given number.
        /// </summary>
        private readonly string INVALID_ID = "The Record Number entered is not valid";
        private readonly string SQL_GET_COMPLAINTSTATUS = "OITSHARE.complaint_pkg.getcomplaintresolutiondetails";
        #endregion
        #region Create and Edit Provider Complaint

        /// <summary>
        /// Produces dropdown items whose Value is the provider's PCI_UID and whose Text is the
        /// combined business and contact name.
        /// </summary>
        public IEnumerable<SelectListItem> GetProviderList()
        {
            ErrorLog.Write("GetProviderList() ", "Enter");
            try
            {
                if (Connectionstring == null)
                {
                    GetConnection();
                }
                using (OracleConnection conn = new OracleConnection(ConfigurationManager.ConnectionStrings["PROD"].ToString()))
                {
                    // Dapper returns dynamic rows here, so the member names must match the column
                    // names exactly as Oracle returns them, upper case.
                    return conn.Query(SQL_GET_ALLAPPLICATIONLIST).Select(r => new SelectListItem
                    {
                        Value = Convert.ToString(r.PCI_UID),
                        Text = Convert.ToString(r.PROVIDERDTLS),
                    });
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Write(ex.ToString(), "DAL- GetProviderList", "None");
                return null;
            }
        }


        /// <summary>
        /// Binds Id to :PCI_UID and maps the columns onto ProviderVM by name; FirstOrDefault gives
        /// null when no provider has that id, the same value returned after a logged error.
        /// </summary>
        public ProviderVM GetProviderInfobyId(int Id)
        {
     
            try
            {
                using (OracleConnection conn = new OracleConnection(ConfigurationManager.ConnectionStrings["PROD"].ToString()))
                {

                    return conn.Query<ProviderVM>(SQL_GET_PROVIDER_BY_ID, new { PCI_UID = Id}).ToList().FirstOrDefault();
                    
                }
            }
             catch(Exception ex)
            {
                ErrorLog.Write(ex.ToString(), "DAL- GetProviderInfobyId", "None");
                return null;
            }
        }


        /// <summary>
        /// Returns the state codes as plain strings, for example for a state dropdown; null after a
        /// logged error.
        /// </summary>
        public List<string> GetStates()
        {
            try
            {
                using (OracleConnection conn = new OracleConnection(ConfigurationManager.ConnectionStrings["PROD"].ToString()))
                {
                    return conn.Query<string>(SQL_GET_STATES).ToList();
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Write(ex.ToString(), "DAL- GetStates", "None");
                return null;
            }
        }
        #endregion
        #region Fileupload && FollowupProvider complaint

        /// <summary>
        /// Calls complaint_pkg.GetProviderList, which hands its rows back through the output cursor
        /// p_ProviderList; each row is mapped onto ProviderDetails by column name.
        /// </summary>
        public List<ProviderDetails> GetProviderListJSON()
        {
            ErrorLog.Write("GetProviderListJSON() ", "Enter");
            var providerList = new List<ProviderDetails>();
              
            try
            {             
                if (Connectionstring == null)
                {
                    GetConnection();
                }
                using (OracleConnection conn = new OracleConnection(Connectionstring))
                {
                    var dyParams = new OracleDynamicParameters();
                    // The cursor parameter has no input value; it only marks where the procedure's
                    // result set comes from.
                    dyParams.Add("p_ProviderList", null, OracleType.Cursor, ParameterDirection.Output);
                    providerList = conn.Query<ProviderDetails>("complaint_pkg.GetProviderList ", dyParams, commandType: CommandType.StoredProcedure).ToList();
               }
               // An empty list means the procedure returned no rows, while null means an error was
               // logged.
               return providerList;
             }
            catch (Exception ex)
             {
                ErrorLog.Write(ex.ToString(), "DAL- GetProviderListJSON", "No parameter");
                return null;
             }
        }
        #endregion
        #region ProblemtYpeDDL create complaint
        /// <summary>
        /// Reads CODE and DESCRIPTION pairs for the problem-type dropdown, mapped onto ProblemTypes
        /// by column name.
        /// </summary>
        public IList<ProblemTypes> GetProblemTypes()
        {
            IList<ProblemTypes> problemTypes = new List<ProblemTypes>();
            try
            {
                if (Connectionstring == null)
                {
                    GetConnection();
                }
                using (OracleConnection conn = new OracleConnection(Connectionstring))
                {
                    problemTypes = conn.Query<ProblemTypes>(SQL_GET_PROBLEM_TYPES).ToList();
                }             


              return problemTypes;
            }
            catch (Exception ex)
            {
                ErrorLog.Write(ex.ToString(), "DAL- GetProblemTypes", "None");
                return null;
            }
        }
        #endregion
        #region CompanyUid Details
        /// <summary>
        /// Chooses between two procedures: a null or zero companyid returns every company via
        /// GetCompanyList, and any other value, e.g. 42, is passed as p_Company_Id to
        /// GetCompanyById. Both return rows through the p_companylist output cursor.
        /// </summary>
        public List<ComplaintCompanyList> GetComplaintCompanyListJSON(int? companyid)
        {
            var companies = new List<ComplaintCompanyList>();
            try
            {
                if (Connectionstring == null)
                {
                    GetConnection();
                }
                using (OracleConnection conn = new OracleConnection(Connectionstring))
                {
                    var dyParams = new OracleDynamicParameters();
                    dyParams.Add("p_companylist", null, OracleType.Cursor, ParameterDirection.Output);
                    // Zero is handled like a missing id, which is what GetCompalaintDetails relies
                    // on when it passes 0.
                    if (!companyid.HasValue || companyid == default(int))
                    {
                        companies = conn.Query<ComplaintCompanyList>("complaint_pkg.GetCompanyList", dyParams, commandType: CommandType.StoredProcedure).ToList();

                        return companies;
                    }
                    // The input parameter is added only on this branch, so the list-all procedure
                    // is called with the cursor parameter alone.
                    dyParams.Add("p_Company_Id", companyid, OracleType.Int32, ParameterDirection.Input);
                    companies = conn.Query<ComplaintCompanyList>("Complaint_Pkg.GetCompanyById", dyParams, commandType: CommandType.StoredProcedure).ToList();
                }
            }
            catch (Exception ex)
            {
                // Unlike the other readers, this path does not return null; it falls through and
                // returns whatever companies holds, normally the empty list created above. A null
                // companyid is logged as an empty string.
                ErrorLog.Write(ex.ToString(), "DAL- GetComplaintCompanyListJSON", companyid.ToString());
                
            }

            return companies;

        }
        #endregion

        #region uidDetailsView
        /// <summary>
        /// Fills only CompanyListObject; passing 0 takes the all-companies branch, so the result
        /// carries the full company list and nothing else.
        /// </summary>
        public ComplaintDetails GetCompalaintDetails()
        {
            int p_Org_Id = 0;
            var complaintDetails = new ComplaintDetails();

            complaintDetails.CompanyListObject = GetComplaintCompanyListJSON(p_Org_Id);

            return complaintDetails;
        }


        /// <summary>
        /// Looks up one complaint by number through an OracleCommand and flattens the first cursor
        /// row into display strings. The result has three forms: a filled ComplaintDetails when a
        /// row exists, a ComplaintDetails with only InvalidID set when none does, and null after a
        /// logged error.
        /// </summary>
        public ComplaintDetails GetComplaintResolutionDetails(string value)
        {

            // GetConnection is called on every use here, so the cached string is refreshed each
            // time.
            using (OracleConnection conn = new OracleConnection(GetConnection()))
            {
                OracleCommand oCmd = new OracleCommand();
                oCmd.Connection = conn;
                oCmd.CommandText = SQL_GET_COMPLAINTSTATUS;
                oCmd.CommandType = CommandType.StoredProcedure;
                // This conversion runs before the try block, so a non-numeric value throws to the
                // caller instead of being logged; a null string converts to 0.
                oCmd.Parameters.Add("p_Complaintuid", OracleType.Int32).Value = Convert.ToInt32(value);  

                // The procedure returns its columns through this ref cursor, which ExecuteReader
                // exposes as the reader's result set.
                oCmd.Parameters.Add("p_detail", OracleType.Cursor).Direction = ParameterDirection.Output;

                ComplaintDetails compRes = new ComplaintDetails();

                try
                {
                    conn.Open();
                    OracleDataReader reader = oCmd.ExecuteReader();
                    // Only the first row is read; any further rows for the same number are
                    // ignored.
                    if (reader.Read())
                    {

                        // Database nulls convert to empty strings, so a missing first and last
                        // name becomes a single space, and BilledAmount is the raw value with a
                        // dollar sign, e.g. 125.5 gives "$125.5".
                        return new ComplaintDetails
                        {
                            ComplaintDate = Convert.ToString(reader["CMP_DATE"]),
                            InsuredName = Convert.ToString(reader["INS_FNAME"]) + " " + Convert.ToString(reader["INS_LNAME"]),
                            PatientName = Convert.ToString(reader["PX_FNAME"]) + " " + Convert.ToString(reader["PX_LNAME"]),
                            PolicyID = Convert.ToString(reader["POLICY_ID"]),
                            GroupNumber = Convert.ToString(reader["GROUP_NUM"]),
                            InsuranceType = Convert.ToString(reader["INS_TYPE"]),
                            GroupName = Convert.ToString(reader["GROUP_NAME"]),
                            DateofService = Convert.ToString(reader["DOS"]),
                            ClaimNumber = Convert.ToString(reader["CLAIM_NUM"]),
                            BilledAmount = "$" + Convert.ToString(reader["BILLED_AMT"]),
                            SubmissionType = Convert.ToString(reader["SUBMIT_METHOD"]),
                            DateofSubmission = Convert.ToString(reader["BILL_SUBMITTED"]),
                            ProblemType = Convert.ToString(reader["COMPLAINT_DESC"]),
                            Comments = Convert.ToString(reader["COMMENTS"]),

                            ProviderName = Convert.ToString(reader["BUSNAME"]),
                            ContactPerson = Convert.ToString(reader["FNAME"]) + " " + Convert.ToString(reader["LNAME"]),
                            PhoneNumber = Convert.ToString(reader["BUS_PH_NBR"]), 
                            ProviderTIN = Convert.ToString(reader["TIN"]), 
                            EmailAddress = Convert.ToString(reader["EMAIL_ADDR"]),



                            CompanyName = Convert.ToString(reader["ORG_NAME"]),
                            Address1 = Convert.ToString(reader["LINE_ONE_ADDR"]),
                            Address2 = Convert.ToString(reader["LINE_TWO_ADDR"]),
                            City = Convert.ToString(reader["CITY_NAME"]),
                            State = Convert.ToString(reader["ST_CD"]),
                            PostalCode = Convert.ToString(reader["PSTL_CD"]), 


                            ResolutionDate = Convert.ToString(reader["RESOLUTION_DATE"]),
                            CompanyContacted = Convert.ToString(reader["CONTACT_PROVIDER"]),
                            TypeofInsurance = Convert.ToString(reader["INSTYPE"]),
                            FinalComplaintDisposition = Convert.ToString(reader["CLM_DISPOSITION_DESC"]),
                            DateClaimReceived = Convert.ToString(reader["CLAIM_RECEIVED_DATE"]),
                            ReasonCodes = Convert.ToString(reader["RESOLUTIONDESC"]),
                            InformationRequestFrom = Convert.ToString(reader["INFORMATIONDESC"]),
                            Comment = Convert.ToString(reader["COMPANY_COMMENTS"]), 
                        };

                    }

                    // Reached only when the cursor has no rows; the caller sees an otherwise empty
                    // object carrying the invalid-number message.
                    compRes.InvalidID = INVALID_ID;

                    conn.Close();

                    return compRes;

                }
                catch (Exception ex)
                {
                    ErrorLog.Write(ex.ToString(), "DAL- GetComplaintResolutionDetails", value);
                }

                return null;
            }
        }
        #endregion

        #region CreateComplaint
        /// <summary>
        /// Inserts a complaint through Complaint_Pkg.Insertcomplaint and returns the procedure's
        /// Returnvalue output, or 0 after a logged error.
        /// </summary>
        public int CreateComplaint(ComplaintFormVM complaint)
        {
            if (Connectionstring == null)
            {
                GetConnection();
            }
            try
            {
                int result;
                using (OracleConnection conn = new OracleConnection(Connectionstring))
                {

                    // Each anonymous property becomes a parameter named after it. p_Dos and
                    // p_Bill_Submitted are parsed with DateTime.Parse inside the try, so a missing
                    // or unparsable date is logged and yields 0.
                    var prmtrs = new DynamicParameters(new { p_Org_Id = complaint.p_Org_Id, p_Type_Cd = complaint.p_Type_Cd, p_Contracting = complaint.p_Contracting, p_Reviewed_Contract = complaint.p_Reviewed_Contract, p_Followed_Proc = complaint.p_Followed_Proc, p_Appeal = complaint.p_Appeal, p_Response = complaint.p_Response, p_Appeal_Responded = complaint.p_Appeal_Responded, p_Ins_Fname = complaint.p_Ins_Fname, p_Ins_Lname = complaint.p_Ins_Lname, p_Px_Fname = complaint.p_Px_Fname, p_Px_Lname = complaint.p_Px_Lname, p_Policy_Id = complaint.p_Policy_Id, p_Group_Num = complaint.p_Group_Num, p_Group_Name = complaint.p_Group_Name, p_Ins_Type = complaint.p_Ins_Type, p_Dx_Code = complaint.p_Dx_Code, p_Dos = DateTime.Parse(complaint.p_Dos), p_Claim_Num = complaint.p_Claim_Num, p_Billed_Amt = complaint.p_Billed_Amt, p_Px_Accnt_Num = complaint.p_Px_Accnt_Num, p_Bill_Submitted = DateTime.Parse(complaint.p_Bill_Submitted), p_Submit_Method = complaint.p_Submit_Method, p_Submit_Confirm_Num = complaint.p_Submit_Confirm_Num, p_Simular_Cmp = complaint.p_Simular_Cmp, p_Comments = complaint.p_Comments, p_Update_Usr = complaint.p_Update_Usr, p_Complaint = complaint.p_Complaint, p_Form_Callania_Received = complaint.p_Form_Callania_Received, p_Fk_Pci_Uid = complaint.p_Fk_Pci_Uid, p_Company_Email = complaint.p_Company_Email });
                    prmtrs.Add("Returnvalue", dbType: DbType.Int32, direction: ParameterDirection.Output);
                    conn.Execute("Complaint_Pkg.Insertcomplaint", prmtrs, commandType: CommandType.StoredProcedure);
                    // The output value can only be read after Execute has finished, which is why
                    // this follows the call.
                    result = prmtrs.Get<int>("Returnvalue");
                }
                return result;
            }
            catch (Exception ex)
            {
                ErrorLog.Write(ex.ToString(), "DAL - CreateComplaint", complaint.ToString());
                return 0;
            }

        }
        #endregion

        #region  CreateProvider
        /// <summary>
        /// Inserts a provider row through Complaint_Pkg.Insert_Cmp_Prov_Internal and returns its
        /// Returnvalue output, or 0 after a logged error.
        /// </summary>
        public int CreateProvider(ProviderVM provider)
        {
            if (Connectionstring == null)
            {
                GetConnection();
            }
            try
            {
                int result;
                using (OracleConnection conn = new OracleConnection(Connectionstring))
                {
                    // P_USER_ID is sent as the fixed number 12345 rather than coming from the view
                    // model.
                    var prmtrs = new DynamicParameters(new { p_TIN = provider.TIN, p_FNAME = provider.FNAME,  p_LNAME = provider.LNAME, p_MNAME = provider.MNAME, p_CITY = provider.CITY, p_STATE = provider.STATE, p_BUSNAME = provider.BUSNAME, p_BUS_PH_NBR = provider.BUS_PH_NBR, p_BUS_PH_EXT_NBR = provider.BUS_PH_EXT_NBR, p_EMAIL_ADDR = provider.EMAIL_ADDR, P_USER_ID = 12345 });
                    prmtrs.Add("Returnvalue", OracleType.Int32, direction: ParameterDirection.Output);
                    conn.Execute("Complaint_Pkg.Insert_Cmp_Prov_Internal", prmtrs, commandType: CommandType.StoredProcedure);
                    result = prmtrs.Get<int>("Returnvalue");
                }
                return result;
            }
            catch (Exception ex)
            {
                ErrorLog.Write(ex.ToString(), "DAL- CreateProvider", provider.ToString());
                return 0;
            }
        }
        #endregion

        #region UpdateProvider
        /// <summary>
        /// Updates an existing provider, identified by PCI_UID, through
        /// Sp_Pcint_Update_Prov_Details and returns the procedure's o_Status code, or 0 after a
        /// logged error.
        /// </summary>
        public int updateProvider(ProviderVM provider)
        {
            if (Connectionstring == null)
            {
                GetConnection();
            }
            try
            {
                int result;
                using (OracleConnection conn = new OracleConnection(Connectionstring))
                {
                    // p_USER_ID is sent as the fixed text "appuser", unlike the numeric id used
                    // when creating a provider.
                    var prmtrs = new DynamicParameters(new
                    { p_PCI_UID = provider.PCI_UID, p_TIN = provider.TIN, p_FNAME = provider.FNAME, p_LNAME = provider.LNAME, p_MNAME = provider.MNAME, p_CITY = provider.CITY, p_STATE = provider.STATE, p_BUSNAME = provider.BUSNAME, p_BUS_PH_NBR = provider.BUS_PH_NBR, p_BUS_PH_EXT_NBR = provider.BUS_PH_EXT_NBR, p_EMAIL_ADDR = provider.EMAIL_ADDR, p_USER_ID = "appuser"});
                    prmtrs.Add("o_Status", dbType: DbType.Int32, direction: ParameterDirection.Output);
                    // String output parameters need a size so the provider can allocate a buffer;
                    // the procedure's message must fit in 3000 characters.
                    prmtrs.Add("o_Status_Message", dbType: DbType.String, direction: ParameterDirection.Output, size: 3000);
                    conn.Execute("Complaint_Pkg.Sp_Pcint_Update_Prov_Details", prmtrs, commandType: CommandType.StoredProcedure);
                    result = prmtrs.Get<int>("o_Status");
                    // The status message is read into a local variable and is not part of the
                    // return value; only the status code reaches callers.
                    string resultMessage = prmtrs.Get<string>("o_Status_Message");
                }
                return result;
            }
            catch (Exception ex)
            {
                ErrorLog.Write(ex.ToString(), "DAL- updateProvider", provider.ToString());
                return 0;
            }
        }

        #endregion
        #region DroptDown List Binding

        /// <summary>
        /// Copies the "PROD" connection string into the cached field and returns it. When the entry
        /// is absent the field keeps its earlier value, which is null on a first call, so callers
        /// then open connections with a null string.
        /// </summary>
        protected string GetConnection()
        {
            try
            {
                if (ConfigurationManager.ConnectionStrings["PROD"] != null)
                {
                    Connectionstring = ConfigurationManager.ConnectionStrings["PROD"].ToString();
                }
                
                return Connectionstring;
            }
            catch(Exception ex)
            {
                ErrorLog.Write(ex.ToString(), "DAL- GetConnection", "None");
                return null;
            }
        }
        #endregion
    }
}

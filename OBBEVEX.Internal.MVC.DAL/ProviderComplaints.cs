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
        protected string Connectionstring;
        /// <summary>
        /// Each list entry shows business name, a spaced dash, then "last, first". For example,
        /// Acme Clinic, Doe and Jane give "Acme Clinic    -    Doe, Jane".
        /// </summary>
        public String SQL_GET_ALLAPPLICATIONLIST = @"select busname ||'    '|| '-' ||'    '|| lname || ', ' || fname As ProviderDtls, pci_uid from cmp_prov_comp_internal order by busname, lname"; 
        private readonly string SQL_GET_PROVIDER_BY_ID = @"SELECT TIN,PCI_UID,FNAME,LNAME,BUSNAME,BUS_PH_NBR,BUS_PH_EXT_NBR,CITY,STATE,EMAIL_ADDR,MNAME FROM CMP_PROV_COMP_INTERNAL WHERE PCI_UID = :PCI_UID";
        private readonly string SQL_GET_STATES = @"SELECT  CODE FROM WEB_LOOKUP WHERE FIELD_NAME = 'ST_CD' ORDER BY CODE";
        private readonly string SQL_GET_Problem_TYPES = @"SELECT CODE,DESCRIPTION FROM WEB_LOOKUP WHERE FIELD_NAME = 'PRVDRCMP' ORDER BY DESCRIPTION ASC";
        private readonly string INVALID_ID = "The Record Number entered is not valid";
        private readonly string SQL_GET_COMPLAINTSTAUS = "OITSHARE.complaint_pkg.getcomplaintresolutiondetails";
        #endregion
        #region Create and Edit Provider Complaint

        public IEnumerable<SelectListItem> GetProviderList()
        {
            ErrorLog.Write("GetProviderList() ", "Enter");
            List<ProviderDetails> SelectList = new List<ProviderDetails>();

            try
            {
                if (Connectionstring == null)
                {
                    GetConnection();
                }
                // This reads the PROD connection string directly, so the Connectionstring field
                // loaded just above is not used here.
                using (OracleConnection Conn = new OracleConnection(ConfigurationManager.ConnectionStrings["PROD"].ToString()))
                {
                    // Dapper's non-generic Query returns dynamic rows whose member names follow
                    // the column names. The alias ProviderDtls is reached as r.PROVIDERDTLS, so
                    // this relies on member lookup ignoring case.
                    return Conn.Query(SQL_GET_ALLAPPLICATIONLIST).Select(r => new SelectListItem
                    {
                        Value = Convert.ToString(r.PCI_UID),
                        Text = Convert.ToString(r.PROVIDERDTLS),
                    }).AsEnumerable();
                }
            }
            catch (Exception Exception)
            {
                // Any failure gives null, so callers must check for null before binding the list.
                ErrorLog.Write(Exception.ToString(), "DAL- GetProviderList", "None");
                return null;
            }
        }


        public ProviderVM GetProviderInfobyId(int Id)
        {
     
            try
            {
                using (OracleConnection Conn = new OracleConnection(ConfigurationManager.ConnectionStrings["PROD"].ToString()))
                {

                    ProviderVM provider = new ProviderVM();

                    // Returns null when no row has this PCI_UID, which is the same value returned
                    // after an exception.
                    return Conn.Query<ProviderVM>(SQL_GET_PROVIDER_BY_ID, new { PCI_UID = Id}).ToList().FirstOrDefault();
                    
                }
            }
             catch(Exception Exception)
            {
                ErrorLog.Write(Exception.ToString(), "DAL- GetProviderInfobyId", "None");
                return null;
            }
        }


        public List<string> GetStates()
        {
            try
            {
                using (OracleConnection Conn = new OracleConnection(ConfigurationManager.ConnectionStrings["PROD"].ToString()))
                {
                    // Returns the state codes in code order; null means the query failed.
                    return Conn.Query<string>(SQL_GET_STATES).ToList();
                }
            }
            catch (Exception Exception)
            {
                ErrorLog.Write(Exception.ToString(), "DAL- GetStates", "None");
                return null;
            }
        }
        #endregion
        #region Fileupload && FollowupProvider complaint

        public List<ProviderDetails> GetProviderListJSON()
        {
            ErrorLog.Write("GetProviderListJSON() ", "Enter");
            var ProviderList = new List<ProviderDetails>();
              
            try
            {             
                if (Connectionstring == null)
                {
                    GetConnection();
                }
                using (OracleConnection conn = new OracleConnection(Connectionstring))
                {
                    var dyParams = new OracleDynamicParameters();
                    // The procedure hands back its rows through this ref cursor output. Dapper
                    // reads the cursor as the query result, so the parameter name must match the
                    // procedure's argument.
                    dyParams.Add("p_ProviderList", null, OracleType.Cursor, ParameterDirection.Output);
                    ProviderList = conn.Query<ProviderDetails>("complaint_pkg.GetProviderList ", dyParams, commandType: CommandType.StoredProcedure).ToList();
               }
               return ProviderList;
             }
            catch (Exception Exception)
             {
                ErrorLog.Write(Exception.ToString(), "DAL- GetProviderListJSON", "No parameter");
                return null;
             }
        }
        #endregion
        #region ProblemtYpeDDL create complaint
        public IList<ProblemTypes> GetProblemTypes()
        {
            IList<ProblemTypes> ProblemType = new List<ProblemTypes>();
            try
            {
                if (Connectionstring == null)
                {
                    GetConnection();
                }
                using (OracleConnection conn = new OracleConnection(Connectionstring))
                {
                    // The rows are sorted by DESCRIPTION, not CODE, so the drop-down lists entries
                    // alphabetically by the text users see.
                    ProblemType = conn.Query<ProblemTypes>(SQL_GET_Problem_TYPES).ToList();
                }             


              return ProblemType;
            }
            catch (Exception Exception)
            {
                ErrorLog.Write(Exception.ToString(), "DAL- GetProblemTypes", "None");
                return null;
            }
        }
        #endregion
        #region CompanyUid Details
        public List<ComplaintCompanyList> GetComplaintCompanyListJSON(int? companyid)
        {
            var List = new List<ComplaintCompanyList>();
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
                    // A null id and an id of 0 both pick the full company list. Any other value
                    // calls GetCompanyById, which also needs the p_Company_Id input parameter.
                    if (!companyid.HasValue || companyid == default(int))
                    {
                        List = conn.Query<ComplaintCompanyList>("complaint_pkg.GetCompanyList", dyParams, commandType: CommandType.StoredProcedure).ToList();

                        return List;
                    }
                    dyParams.Add("p_Company_Id", companyid, OracleType.Int32, ParameterDirection.Input);
                    List = conn.Query<ComplaintCompanyList>("Complaint_Pkg.GetCompanyById", dyParams, commandType: CommandType.StoredProcedure).ToList();
                }
            }
            catch (Exception Exception)
            {
                ErrorLog.Write(Exception.ToString(), "DAL- GetComplaintCompanyListJSON", companyid.ToString());
                
            }

            // After an exception this returns the empty list created at the start, not null. So a
            // failed lookup looks the same to callers as a lookup with no companies.
            return List;

        }
        #endregion

        #region uidDetailsView
        public ComplaintDetails GetCompalaintDetails()
        {
            int p_Org_Id = 0;
            var Comp_det = new ComplaintDetails();

            // The id is 0, so this always takes the full-list branch of
            // GetComplaintCompanyListJSON.
            Comp_det.CompanyListObject = GetComplaintCompanyListJSON(p_Org_Id);

            return Comp_det;
        }


        public ComplaintDetails GetComplaintResolutionDetails(string value)
        {

            OracleCommand oCmd = new OracleCommand();
            OracleParameter oP = new OracleParameter();
            using (OracleConnection conn = new OracleConnection(GetConnection()))
            {
                OracleDataAdapter oda = new OracleDataAdapter();
                OracleCommand oCmd1 = new OracleCommand();
                oCmd1.Connection = conn;
                oCmd1.CommandText = SQL_GET_COMPLAINTSTAUS;
                oCmd1.CommandType = CommandType.StoredProcedure;
                // Convert.ToInt32 throws on a null, empty or non-numeric value before the try
                // block is entered, so that exception is not logged here and reaches the caller.
                oCmd1.Parameters.Add("p_Complaintuid", OracleType.Int32).Value = Convert.ToInt32(value);  

                oCmd1.Parameters.Add("p_detail", OracleType.Cursor).Direction = ParameterDirection.Output;

                ComplaintDetails compRes = new ComplaintDetails();

                try
                {
                    conn.Open();
                    OracleDataReader res_read = oCmd1.ExecuteReader();
                    if (res_read.Read())
                    {

                        // Only the first row of the p_detail cursor is read; any further rows are
                        // ignored.
                        return new ComplaintDetails
                        {
                            ComplaintDate = Convert.ToString(res_read["CMP_DATE"]),
                            InsuredName = Convert.ToString(res_read["INS_FNAME"]) + " " + Convert.ToString(res_read["INS_LNAME"]),
                            PatientName = Convert.ToString(res_read["PX_FNAME"]) + " " + Convert.ToString(res_read["PX_LNAME"]),
                            PolicyID = Convert.ToString(res_read["POLICY_ID"]),
                            GroupNumber = Convert.ToString(res_read["GROUP_NUM"]),
                            InsuranceType = Convert.ToString(res_read["INS_TYPE"]),
                            GroupName = Convert.ToString(res_read["GROUP_NAME"]),
                            DateofService = Convert.ToString(res_read["DOS"]),
                            ClaimNumber = Convert.ToString(res_read["CLAIM_NUM"]),
                            BilledAmount = "$" + Convert.ToString(res_read["BILLED_AMT"]),
                            SubmissionType = Convert.ToString(res_read["SUBMIT_METHOD"]),
                            DateofSubmission = Convert.ToString(res_read["BILL_SUBMITTED"]),
                            ProblemType = Convert.ToString(res_read["COMPLAINT_DESC"]),
                            Comments = Convert.ToString(res_read["COMMENTS"]),

                            ProviderName = Convert.ToString(res_read["BUSNAME"]),
                            ContactPerson = Convert.ToString(res_read["FNAME"]) + " " + Convert.ToString(res_read["LNAME"]),
                            PhoneNumber = Convert.ToString(res_read["BUS_PH_NBR"]), 
                            ProviderTIN = Convert.ToString(res_read["TIN"]), 
                            EmailAddress = Convert.ToString(res_read["EMAIL_ADDR"]),



                            CompanyName = Convert.ToString(res_read["ORG_NAME"]),
                            Address1 = Convert.ToString(res_read["LINE_ONE_ADDR"]),
                            Address2 = Convert.ToString(res_read["LINE_TWO_ADDR"]),
                            City = Convert.ToString(res_read["CITY_NAME"]),
                            State = Convert.ToString(res_read["ST_CD"]),
                            PostalCode = Convert.ToString(res_read["PSTL_CD"]), 


                            ResolutionDate = Convert.ToString(res_read["RESOLUTION_DATE"]),
                            CompanyContacted = Convert.ToString(res_read["CONTACT_PROVIDER"]),
                            TypeofInsurance = Convert.ToString(res_read["INSTYPE"]),
                            FinalComplaintDisposition = Convert.ToString(res_read["CLM_DISPOSITION_DESC"]),
                            DateClaimReceived = Convert.ToString(res_read["CLAIM_RECEIVED_DATE"]),
                            ReasonCodes = Convert.ToString(res_read["RESOLUTIONDESC"]),
                            InformationRequestFrom = Convert.ToString(res_read["INFORMATIONDESC"]),
                            Comment = Convert.ToString(res_read["COMPANY_COMMENTS"]), 
                        };

                    }

                    // Reached only when the cursor has no rows. The caller then gets an empty
                    // ComplaintDetails whose InvalidID holds the message, unlike the null returned
                    // when an exception is caught.
                    compRes.InvalidID = INVALID_ID;

                    conn.Close();

                    return compRes;

                }
                catch (Exception ex)
                {
                    ErrorLog.Write(ex.ToString(), "DAL- GetComplaintResolutionDetails", value);
                }

                // Reached only after an exception has been logged, so null means a failure and not
                // an unknown record number.
                return null;
            }
        }
        #endregion

        #region CreateComplaint
        public int CreateComplaint(ComplaintFormVM obj)
        {
            string connectionstring = string.Empty;
            if (Connectionstring == null)
            {
                GetConnection();
            }
            try
            {
                int result;
                using (OracleConnection conn = new OracleConnection(Connectionstring))
                {

                    // DateTime.Parse throws when p_Dos or p_Bill_Submitted is null or not a date.
                    // The exception is logged and the method returns 0, so the complaint is not
                    // inserted.
                    var prmtrs = new DynamicParameters(new { p_Org_Id = obj.p_Org_Id, p_Type_Cd = obj.p_Type_Cd, p_Contracting = obj.p_Contracting, p_Reviewed_Contract = obj.p_Reviewed_Contract, p_Followed_Proc = obj.p_Followed_Proc, p_Appeal = obj.p_Appeal, p_Response = obj.p_Response, p_Appeal_Responded = obj.p_Appeal_Responded, p_Ins_Fname = obj.p_Ins_Fname, p_Ins_Lname = obj.p_Ins_Lname, p_Px_Fname = obj.p_Px_Fname, p_Px_Lname = obj.p_Px_Lname, p_Policy_Id = obj.p_Policy_Id, p_Group_Num = obj.p_Group_Num, p_Group_Name = obj.p_Group_Name, p_Ins_Type = obj.p_Ins_Type, p_Dx_Code = obj.p_Dx_Code, p_Dos = DateTime.Parse(obj.p_Dos), p_Claim_Num = obj.p_Claim_Num, p_Billed_Amt = obj.p_Billed_Amt, p_Px_Accnt_Num = obj.p_Px_Accnt_Num, p_Bill_Submitted = DateTime.Parse(obj.p_Bill_Submitted), p_Submit_Method = obj.p_Submit_Method, p_Submit_Confirm_Num = obj.p_Submit_Confirm_Num, p_Simular_Cmp = obj.p_Simular_Cmp, p_Comments = obj.p_Comments, p_Update_Usr = obj.p_Update_Usr, p_Complaint = obj.p_Complaint, p_Form_Callania_Received = obj.p_Form_Callania_Received, p_Fk_Pci_Uid = obj.p_Fk_Pci_Uid, p_Company_Email = obj.p_Company_Email });
                    // The procedure writes its result into Returnvalue. It can be read only after
                    // Execute returns. A caught exception makes the method return 0.
                    prmtrs.Add("Returnvalue", dbType: DbType.Int32, direction: ParameterDirection.Output);
                    conn.Execute("Complaint_Pkg.Insertcomplaint", prmtrs, commandType: CommandType.StoredProcedure);
                    result = prmtrs.Get<int>("Returnvalue");
                }
                return result;
            }
            catch (Exception Exception)
            {
                ErrorLog.Write(Exception.ToString(), "DAL - CreateComplaint", obj.ToString());
                return 0;
            }

        }
        #endregion

        #region  CreateProvider
        public int CreateProvider(ProviderVM obj)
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
                    // P_USER_ID is always sent as the fixed number 12345, whatever the calling
                    // user is.
                    var prmtrs = new DynamicParameters(new { p_TIN = obj.TIN, p_FNAME = obj.FNAME,  p_LNAME = obj.LNAME, p_MNAME = obj.MNAME, p_CITY = obj.CITY, p_STATE = obj.STATE, p_BUSNAME = obj.BUSNAME, p_BUS_PH_NBR = obj.BUS_PH_NBR, p_BUS_PH_EXT_NBR = obj.BUS_PH_EXT_NBR, p_EMAIL_ADDR = obj.EMAIL_ADDR, P_USER_ID = 12345 });
                    prmtrs.Add("Returnvalue", OracleType.Int32, direction: ParameterDirection.Output);
                    conn.Execute("Complaint_Pkg.Insert_Cmp_Prov_Internal", prmtrs, commandType: CommandType.StoredProcedure);
                    result = prmtrs.Get<int>("Returnvalue");
                }
                return result;
            }
            catch (Exception Exception)
            {
                ErrorLog.Write(Exception.ToString(), "DAL- CreateProvider", obj.ToString());
                return 0;
            }
        }
        #endregion

        #region UpdateProvider
        public int updateProvider(ProviderVM obj)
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
                    // p_USER_ID is always sent as the fixed text "appuser".
                    var prmtrs = new DynamicParameters(new
                    { p_PCI_UID = obj.PCI_UID, p_TIN = obj.TIN, p_FNAME = obj.FNAME, p_LNAME = obj.LNAME, p_MNAME = obj.MNAME, p_CITY = obj.CITY, p_STATE = obj.STATE, p_BUSNAME = obj.BUSNAME, p_BUS_PH_NBR = obj.BUS_PH_NBR, p_BUS_PH_EXT_NBR = obj.BUS_PH_EXT_NBR, p_EMAIL_ADDR = obj.EMAIL_ADDR, p_USER_ID = "appuser"});
                    prmtrs.Add("o_Status", dbType: DbType.Int32, direction: ParameterDirection.Output);
                    // The size must be set for a string output parameter so the provider allots a
                    // buffer. A message longer than 3000 characters is not expected from the
                    // procedure.
                    prmtrs.Add("o_Status_Message", dbType: DbType.String, direction: ParameterDirection.Output, size: 3000);
                    conn.Execute("Complaint_Pkg.Sp_Pcint_Update_Prov_Details", prmtrs, commandType: CommandType.StoredProcedure);
                    // The method returns o_Status. o_Status_Message is read but not passed back to
                    // the caller, and 0 is also what a caught exception returns.
                    result = prmtrs.Get<int>("o_Status");
                    string resultMessage = prmtrs.Get<string>("o_Status_Message");
                }
                return result;
            }
            catch (Exception Exception)
            {
                ErrorLog.Write(Exception.ToString(), "DAL- updateProvider", obj.ToString());
                return 0;
            }
        }

        #endregion
        #region DroptDown List Binding

        /// <summary>
        /// Sets the Connectionstring field to the PROD connection string and returns it. If there
        /// is no PROD entry, the field stays as it was, which is null on first use, so callers then
        /// open a connection with a null string.
        /// </summary>
        protected string GetConnection()
        {
            try
            {
                if ((ConfigurationManager.ConnectionStrings["PROD"]) != null)
                {
                    Connectionstring = ConfigurationManager.ConnectionStrings["PROD"].ToString();
                }
                
                return Connectionstring;
            }
            catch(Exception Exception)
            {
                ErrorLog.Write(Exception.ToString(), "DAL- GetConnection", "None");
                return null;
            }
        }
        #endregion
    }
}

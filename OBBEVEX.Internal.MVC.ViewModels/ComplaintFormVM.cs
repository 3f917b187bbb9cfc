/*
 * Carries the inputs of a complaint form as settable properties, most prefixed p_, together with
 * one selected company and a list of problem types. Dates and the billed amount are nullable, so
 * empty inputs can stay unset instead of forcing a value.
 */
using System;
using System.Collections.Generic;

namespace OBBEVEX.Internal.MVC.ViewModels
{
    public class ComplaintFormVM
    {
        public int p_Org_Id { get; set; }
        public string p_Contracting { get; set; }
        public string p_Reviewed_Contract { get; set; }
        public string p_Followed_Proc { get; set; }
        public string p_Appeal { get; set; }
        public string is_company_respony_toappeal { get; set; }
        /// <summary>
        /// Null when no date is supplied; both date properties are nullable, while p_Dos below is a
        /// plain string.
        /// </summary>
        public DateTime? p_Response { get; set; }
        public DateTime? p_Appeal_Responded { get; set; }
        public string p_Ins_Fname { get; set; }
        public string p_Ins_Lname { get; set; }
        public string p_Px_Fname { get; set; }
        public string p_Px_Lname { get; set; }
        public string p_Policy_Id { get; set; }
        public string p_Group_Num { get; set; }
        public string p_Group_Name { get; set; }
        public string p_Ins_Type { get; set; }
        public string p_Dx_Code { get; set; }
        public string p_Dos { get; set; }
        public string p_Claim_Num { get; set; }
        /// <summary>
        /// Nullable int, so it holds whole amounts only and is null when no amount is given.
        /// </summary>
        public int? p_Billed_Amt { get; set; }
        public string p_Px_Accnt_Num { get; set; }
        public string p_Bill_Submitted { get; set; }
        public string p_Submit_Method { get; set; }
        public string p_Submit_Confirm_Num { get; set; }
        public string p_Simular_Cmp { get; set; }
        public string p_Comments { get; set; }
        public string p_Update_Usr { get; set; }
        public string p_Complaint { get; set; }
        /// <summary>
        /// Each new instance starts with "PC" and keeps it unless something overwrites it.
        /// </summary>
        public string p_Type_Cd { get; set; } = "PC";
        public string p_Form_Callania_Received { get; set; }
        /// <summary>
        /// Non-nullable int, so it reads 0 when never set.
        /// </summary>
        public int p_Fk_Pci_Uid { get; set; }
        public string p_Company_Email { get; set; }
        public ComplaintCompanyList ObjCompany { get; set; }
        public IList<ProblemTypes> ProblemType { get; set; }
    }
}

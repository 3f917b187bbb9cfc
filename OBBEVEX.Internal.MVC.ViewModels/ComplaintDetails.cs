/*
 * Carries the fields of a single complaint for display: the complaint and claim, the provider, a
 * company and its response, plus a list of companies. Every scalar value, including dates and the
 * billed amount, is a string, so no parsing, formatting or range checks happen in this type.
 */
using System.Collections.Generic;

namespace OBBEVEX.Internal.MVC.ViewModels
{
    public class ComplaintDetails
    {
        public string ComplaintDate { get; set; }
        public string InsuredName { get; set; }
        public string PatientName { get; set;}
        public string PolicyID { get; set; }
        public string GroupNumber { get; set;}
        public string GroupName { get; set;}
        public string InsuranceType { get; set;}
        public string DateofService { get; set;}
        public string ClaimNumber { get; set;}
        public string BilledAmount { get; set;}
        public string SubmissionType { get; set;}
        public string DateofSubmission { get; set;}
        public string ProblemType { get; set; }
        /// <summary>
        /// Comments and the later Comment are separate properties, and a value set on one does not
        /// appear on the other.
        /// </summary>
        public string Comments { get; set; }
        public string ProviderName { get; set;}        
        public string ContactPerson { get; set;}
        public string PhoneNumber { get; set;}
        public string ProviderTIN { get; set;}
        public string EmailAddress { get; set;}
        public string CompanyName  { get; set;}
        public string Address1  { get; set; }
        public string Address2  { get; set; }
        public string City  { get; set; }
        public string State  { get; set; }
        public string PostalCode { get; set; }
        public string ResolutionDate { get; set;}
        public string CompanyContacted { get; set;}
        public string TypeofInsurance { get; set;}
        public string FinalComplaintDisposition { get; set;}
        public string DateClaimReceived { get; set;}
        public string ReasonCodes { get; set;}
        public string InformationRequestFrom { get; set;}
        public string Comment { get; set;}        
        public string ProviderNumber { get; set;}
        public string ContractingCompany { get; set;}
        public string ThirdParty { get; set;}
        /// <summary>
        /// These Company-prefixed name and policy fields are separate from InsuredName, PatientName
        /// and PolicyID above.
        /// </summary>
        public string CompanyInsuredName { get;set;}           
        public string CompanyPatientName  { get; set; }        
        public string CompanyPolicyID  { get; set; }
        /// <summary>
        /// Stays null until assigned, so callers must check for null before enumerating it.
        /// </summary>
        public List<ComplaintCompanyList> CompanyListObject { get;set; }
        public string InvalidID { get; set; }
        
    }
}

/*
 * Holds one company's identifier, name, postal address and email as plain settable properties,
 * with no validation or logic.
 */
namespace OBBEVEX.Internal.MVC.ViewModels
{
    public class ComplaintCompanyList
    {
        public int CompanyID { get; set; }
        public string CompanyName { get; set; }
        public string AddressLn1 { get; set; }
        public string AddressLn2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string email { get; set; }
    }
}

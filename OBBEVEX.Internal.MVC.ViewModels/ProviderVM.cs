/*
 * Holds one provider's identity, business contact details and location, along with choice lists
 * for MVC views: SelectListItem entries for providers and plain state strings.
 */
using System.Collections.Generic;
using System.Web.Mvc;

namespace OBBEVEX.Internal.MVC.ViewModels
{
    public class ProviderVM
    {
        /// <summary>
        /// SelectListItem comes from System.Web.Mvc, so these items can feed an MVC drop-down list
        /// directly.
        /// </summary>
        public IEnumerable<SelectListItem> providerlist { get; set; }
        public int PCI_UID { get; set; }
        public string TIN { get; set; }
        public string FNAME { get; set; }
        public string LNAME { get; set; }
        public string MNAME { get; set; }
        public string CITY { get; set; }
        public string STATE { get; set; }
        public string BUSNAME { get; set; }
        public string BUS_PH_NBR { get; set; }
        public string EMAIL_ADDR { get; set; }
        public string BUS_PH_EXT_NBR { get; set; }
        public List<string> States { get; set; }
    }
}

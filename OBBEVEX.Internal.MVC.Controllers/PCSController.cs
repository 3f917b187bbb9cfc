/*
 * Serves the provider complaint screens and their JSON endpoints: provider pages are filled from
 * ProviderComplaints, and provider create and update posts return the provider id as JSON. The
 * complaint form is built from one company record plus the problem types, and the company email it
 * carries is posted back to CreateComplaint. CreateComplaint saves the case, then emails the
 * company and the provider through EmailService only when the save returns a positive case number.
 * MakeMessage turns the case number and email result into the text the client shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using OBBEVEX.Internal.MVC.Common;
using OBBEVEX.Internal.MVC.DAL;
using OBBEVEX.Internal.MVC.ViewModels;

namespace OBBEVEX.Internal.MVC.Controllers
{
    public class PCSController : Controller
    {
        // GET: PCS
        public ActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// Gets the PCS Menu Screen
        /// </summary>
        /// <returns></returns>
        public ActionResult PCSMenu()
        {
            // The lookup's exceptions are caught and logged inside GetLoggedinUserNameString, so
            // the menu view still renders if the user name cannot be read.
            GetLoggedinUserNameString();
            return View();
        }

        public ActionResult ComplaintDetails()
        {
            return View();
        }

        /// <summary>
        /// Show Provider page
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public ActionResult ProviderInfo(string id)
        {
            ProviderComplaints providerComplaints = new ProviderComplaints();
            ProviderVM providerNPIInfo = new ProviderVM();
            // The literal text "null" is treated like a missing id, leaving an empty ProviderVM
            // for a new provider; any other non-numeric id makes int.Parse throw.
            if (id != null && id != "null")
            {
                providerNPIInfo = providerComplaints.GetProviderInfobyId(int.Parse(id));
            }
            // States is set after the optional lookup so the view gets the state list both for an
            // existing provider and for a blank one.
            providerNPIInfo.States = providerComplaints.GetStates();
            return this.View(providerNPIInfo);
        }

        /// <summary>
        /// Show Comaplint Status page
        /// </summary>
        /// <returns></returns>
        public ActionResult ComplaintStatus()
        {
            return View();
        }

        /// <summary>
        /// shows Complaint company list 
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public ActionResult ComplaintCompanyList(int id)
        {
            // Hands the provider id to the view through ViewBag, since the view itself gets no
            // model.
            ViewBag.providerid = id;
            return View();
        }

        public ActionResult CreateComplaint()
        {
            return View();
        }

        /// <summary>
        /// Create new Provider
        /// </summary>
        /// <param name="newProvider"></param>
        /// <returns></returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult CreateProvider(ProviderVM newProvider)
        {
            ProviderComplaints providerComplaints = new ProviderComplaints();
            // The value returned by CreateProvider is sent back as a bare JSON number.
            int returnPciUid = providerComplaints.CreateProvider(newProvider);
            return Json(returnPciUid, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult UpdateProvider(ProviderVM updateprovider)
        {
            ProviderComplaints providerComplaints = new ProviderComplaints();
            providerComplaints.updateProvider(updateprovider);
            // Returns the PCI_UID that came in with the posted model, not a value from the update
            // call.
            return Json(updateprovider.PCI_UID, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get list of Providers
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public object GetProviderDetails()
        {
            ErrorLog.Write("Enter GetProviderDetails()");
            ProviderComplaints providerComplaints = new ProviderComplaints();
            List<ProviderDetails> providerlist = providerComplaints.GetProviderListJSON();
            return Json(providerlist, JsonRequestBehavior.AllowGet);
        }

        [HttpGet]
        public object GetComplaintCompanyList()
        {
            ProviderComplaints providerComplaints = new ProviderComplaints();
            // Passes 0 where ProviderComplaintForm passes a parsed company id.
            List<ComplaintCompanyList> complaintcompanylist = providerComplaints.GetComplaintCompanyListJSON(0);
            return Json(complaintcompanylist, JsonRequestBehavior.AllowGet);
        }

        public ActionResult ProviderComplaintForm(string id, string provider)
        {
            ComplaintFormVM objComplaintFormVM = new ComplaintFormVM();
            ProviderComplaints providerComplaints = new ProviderComplaints();
            // First throws InvalidOperationException when no company comes back for the id, and a
            // non-numeric id or provider makes int.Parse throw.
            objComplaintFormVM.ObjCompany = providerComplaints.GetComplaintCompanyListJSON(int.Parse(id)).First();
            objComplaintFormVM.ProblemType = providerComplaints.GetProblemTypes();
            // Company id and email are copied onto the form model so they post back with the
            // complaint, and CreateComplaint can address the company mail without another lookup.
            objComplaintFormVM.p_Org_Id = objComplaintFormVM.ObjCompany.CompanyID;
            objComplaintFormVM.p_Fk_Pci_Uid = int.Parse(provider);
            objComplaintFormVM.p_Company_Email = objComplaintFormVM.ObjCompany.email;
            return View(objComplaintFormVM);
        }
        /// <summary>
        /// Create provider complaint case
        /// </summary>
        /// <param name="newcomplaint"></param>
        /// <returns></returns>
        [HttpPost]
        public ActionResult CreateComplaint(ComplaintFormVM newcomplaint)
        {
            ProviderComplaints providerComplaints = new ProviderComplaints();

            bool isEmailSent = false;
            //added for updated login id
            MemberShipDetails memberShipDetails = new MemberShipDetails();
            // Stamps the current user as the updating user before the case is saved.
            newcomplaint.p_Update_Usr = memberShipDetails.GetUserName();

            int newid = providerComplaints.CreateComplaint(newcomplaint);

            // The provider lookup and both emails happen only for a positive case number; a zero
            // result skips straight to the "not saved" message.
            if (newid > 0)
            {
                ProviderVM objProviderVM = providerComplaints.GetProviderInfobyId(newcomplaint.p_Fk_Pci_Uid);

                // SendEmail returns false only for SmtpException; other exceptions from it leave
                // this action. CompanyName comes from the posted ObjCompany, so the form must post
                // that object back.
                isEmailSent = new Utils.EmailService().SendEmail(
                  newid,
                  newcomplaint.p_Company_Email,
                  objProviderVM.EMAIL_ADDR,
                  newcomplaint.ObjCompany.CompanyName,
                  objProviderVM.FNAME + objProviderVM.LNAME,
                 DateTime.Today);
            }

            // For example, newid 42 with the mail sent gives "...new case no: 42. An Email was
            // also sent successfully".
            string res = MakeMessage(newid, isEmailSent);
            var result = new { message = res };

            return Json(result, JsonRequestBehavior.AllowGet);
        }

        [HttpGet]
        public object GetComplaintResolutionDetails(string value)
        {
            // Only the empty string takes the else branch; a null value is passed on to the
            // lookup.
            if (value != string.Empty)
            {
                ComplaintDetails complaintdetails = new ProviderComplaints().GetComplaintResolutionDetails(value);
                return Json(complaintdetails, JsonRequestBehavior.AllowGet);
            }
            else
            {
                // An empty ComplaintDetails is serialized so the caller still receives an object.
                ComplaintDetails complaintdetails = new ComplaintDetails();
                return Json(complaintdetails, JsonRequestBehavior.AllowGet);
            }
        }

        [HttpGet]
        public JsonResult RedirectFunctions(int redirectTo)
        {
            ProviderComplaintsConstants objConstants = new ProviderComplaintsConstants();
            return Json(objConstants.BuildRedirectURL(Request.Url.GetLeftPart(UriPartial.Authority), redirectTo), JsonRequestBehavior.AllowGet);
        }

        [HttpGet]
        public JsonResult GetLoggedinUserName()
        {
            ErrorLog.Write("GetLoggedinUserName()");
            string name = string.Empty;
            try
            {
                name = new MemberShipDetails().GetUserName();
                ErrorLog.Write("GetLoggedinUserName() Name = ", name);
            }
            catch (Exception err)
            {
                // Errors are logged and swallowed, so the endpoint returns an empty string instead
                // of failing.
                ErrorLog.Write(err.ToString(), "Controller- GetLoggedinUserName");
            }

            return Json(name, JsonRequestBehavior.AllowGet);
        }

        private string GetLoggedinUserNameString()
        {
            ErrorLog.Write("GetLoggedinUserNameString()");
            string name = string.Empty;
            try
            {
                name = new MemberShipDetails().GetUserName();
                ErrorLog.Write("GetLoggedinUserNameString() Name = ", name);

            }
            catch (Exception err)
            {
                ErrorLog.Write(err.ToString(), "Controller- GetLoggedinUserName");
            }

            // Returns string.Empty when the membership lookup threw.
            return name;
        }

        private string MakeMessage(int newid, bool emailstatus)
        {
            // Three outcomes: 0 means not saved, a positive id with the mail sent gives the
            // success text, and every other case falls to the last message.
            string msg = null;

            if (newid == 0)
            {
                msg = "Your Complaint case is not saved, please contact Application Support Team";
            }
            else if (newid > 0 & emailstatus)
            {

                msg = "Your Complaint Case has been saved with a new case no: " + newid + ". An Email was also sent successfully";
            }
            else
            {
                msg = "Your Complaint Case has been saved with a new case no:  " + newid + ". Sorry! we are unable to send an email at this time.";
            }

            return msg;
        }
    }
}

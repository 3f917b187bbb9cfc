/*
 * Tests of ProviderComplaints against the seeded complaints store, called the way the controller
 * calls it. They cover the provider and company lists, creating a complaint and reading its
 * resolution details back, and the zero, null and exception results for bad input. NewComplaint
 * builds the one complete form that both create tests use. Each test makes its own
 * ProviderComplaints, so the only state shared between tests is the rows they leave in the store
 * and the log file the DAL appends to.
 */
using System;
using System.IO;
using System.Linq;
using OBBEVEX.Internal.MVC.DAL;
using OBBEVEX.Internal.MVC.ViewModels;
using Xunit;

namespace Security.Tests
{
    // ProviderComplaints over the complaints store (oitshare, db/complaints.sql + tests/data/complaints-seed.sql),
    // called as PCSController calls it.
    public class ComplaintsStoreTests
    {
        /// <summary>
        /// Fills every field with fixed values so that the read-back assertions can match exact
        /// text. Only the provider id is a parameter; p_Org_Id stays 900 whatever is passed.
        /// </summary>
        private static ComplaintFormVM NewComplaint(int provider)
        {
            // p_Billed_Amt 480 is what reads back as "$480". p_Dos must parse as a date;
            // BadInputAndUnknownIds overwrites it to drive the failure path.
            return new ComplaintFormVM { p_Org_Id = 900, p_Fk_Pci_Uid = provider, p_Ins_Fname = "Ivy", p_Ins_Lname = "Holder", p_Px_Fname = "Max", p_Px_Lname = "Young", p_Policy_Id = "P-77", p_Group_Num = "G-1", p_Group_Name = "Acme Staff", p_Ins_Type = "PPO", p_Dos = "2024-05-02", p_Claim_Num = "C-123", p_Billed_Amt = 480, p_Bill_Submitted = "2024-05-10", p_Submit_Method = "Electronic", p_Comments = "Paid short", p_Update_Usr = "tester", p_Complaint = "1", p_Appeal = "N", p_Response = new DateTime(2024, 6, 1), p_Company_Email = "claims@seed-insurance.example" };
        }

        // What the site's pages do not show: the select list, the company list's 0/null/-1 cases and the problem
        // types' order.
        [Fact]
        public void ListsCompaniesAndProblemTypes()
        {
            var dal = new ProviderComplaints();
            var list = dal.GetProviderList().ToList();
            // The item's Value is the provider id as a string. Its Text is the clinic name, then
            // four spaces, a dash and four spaces, then the contact as "last, first".
            Assert.Contains(list, i => i.Value == "900" && i.Text == "Seed Clinic    -    Doe, Jane");
            // An argument of 0 gives every company. The next lines show that null gives the same
            // count and -1 gives none.
            var all = dal.GetComplaintCompanyListJSON(0);
            Assert.True(all.Count >= 4);
            Assert.Equal(all.Count, dal.GetComplaintCompanyListJSON(null).Count);
            // The details view model's company list must hold the same number of companies as the
            // full list.
            Assert.Equal(all.Count, dal.GetCompalaintDetails().CompanyListObject.Count);
            Assert.Empty(dal.GetComplaintCompanyListJSON(-1));
            var types = dal.GetProblemTypes();
            Assert.True(types.Count >= 2);
            // The descriptions are compared with their own ordinal sort, so the procedure must
            // already return them in ordinal order, with uppercase before lowercase.
            Assert.Equal(types.Select(t => t.DESCRIPTION).OrderBy(d => d, StringComparer.Ordinal), types.Select(t => t.DESCRIPTION));
        }

        [Fact]
        public void CreateComplaintAndReadItBack()
        {
            var dal = new ProviderComplaints();
            // CreateComplaint returns the new case number, which is positive on success.
            int caseNumber = dal.CreateComplaint(NewComplaint(900));
            Assert.True(caseNumber > 0);
            // The lookup takes the case number as a string. A null InvalidID marks a record that
            // was found.
            ComplaintDetails d = dal.GetComplaintResolutionDetails(caseNumber.ToString());
            Assert.Null(d.InvalidID);
            Assert.Equal("Ivy Holder", d.InsuredName);
            Assert.Equal("Max Young", d.PatientName);
            Assert.Equal("$480", d.BilledAmount);
            // The problem type and the company, provider and contact names are the seed's
            // descriptions for the codes in NewComplaint, not values typed on the form.
            Assert.Equal("Claim denied", d.ProblemType);
            Assert.Equal("Seed Insurance Co", d.CompanyName);
            Assert.Equal("Seed Clinic", d.ProviderName);
            Assert.Equal("Jane Doe", d.ContactPerson);
            // Both sides are parsed, so the string format the store returns for the date does not
            // matter.
            Assert.Equal(DateTime.Parse("2024-05-02"), DateTime.Parse(d.DateofService));
            // A complaint with no disposition reads back as an empty string, not null.
            Assert.Equal("", d.FinalComplaintDisposition);
        }

        [Fact]
        public void BadInputAndUnknownIds()
        {
            var dal = new ProviderComplaints();
            // An unknown provider id gives null rather than throwing.
            Assert.Null(dal.GetProviderInfobyId(-5));
            // No provider with that PCI_UID: the procedure's o_Status says nothing was updated.
            Assert.Equal(0, dal.updateProvider(new ProviderVM { PCI_UID = -5, TIN = "319876543", FNAME = "Sam", LNAME = "Lee", CITY = "Toledo", STATE = "OH", BUSNAME = "Lee Clinic" }));

            // This is the DAL's log file. The test records the length before the call and reads
            // only what the call appends, so text from earlier runs cannot satisfy the asserts.
            string log = "/tmp/security-tests-log/ProviderComplaintsInternalMVC.log";
            Directory.CreateDirectory(Path.GetDirectoryName(log));
            long before = File.Exists(log) ? new FileInfo(log).Length : 0;
            ComplaintFormVM bad = NewComplaint(900);
            bad.p_Dos = "not a date";
            // A failed create returns 0 instead of throwing. The log entry carries the method tag
            // and the exception's type name.
            Assert.Equal(0, dal.CreateComplaint(bad));
            string tail = File.ReadAllText(log).Substring((int)before);
            Assert.Contains("DAL - CreateComplaint", tail);
            Assert.Contains("FormatException", tail);

            // An unknown numeric id is not an error: InvalidID carries the message and the data
            // fields stay null.
            ComplaintDetails none = dal.GetComplaintResolutionDetails("987654");
            Assert.Equal("The Record Number entered is not valid", none.InvalidID);
            Assert.Null(none.InsuredName);
            // A non-numeric id throws FormatException out of the call, so the id is parsed before
            // any lookup and the error is not caught.
            Assert.Throws<FormatException>(() => dal.GetComplaintResolutionDetails("12a"));
        }
    }
}

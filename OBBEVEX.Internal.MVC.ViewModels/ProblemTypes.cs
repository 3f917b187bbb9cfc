/*
 * Pairs an integer code with its description text for one problem type.
 */
namespace OBBEVEX.Internal.MVC.ViewModels
{
    public class ProblemTypes
    {
        public int CODE { get; set; }
        public string DESCRIPTION{get;set;}
    }
}

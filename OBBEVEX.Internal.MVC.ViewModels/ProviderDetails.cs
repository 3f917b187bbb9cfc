/*
 * Pairs a provider's integer ID with its name and holds no other state.
 */
namespace OBBEVEX.Internal.MVC.ViewModels
{
    public class ProviderDetails
    {
        public int ProviderID { get; set; }
        public string ProviderName  { get; set; }
    }
}

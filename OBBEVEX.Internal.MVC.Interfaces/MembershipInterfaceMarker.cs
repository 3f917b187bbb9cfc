/*
 * Declares a class with no state, holding only an empty public constructor.
 */
namespace OBBEVEX.Internal.MVC.Interfaces {
    public class MembershipInterfaceMarker {
        public MembershipInterfaceMarker() {
        }
    }
}

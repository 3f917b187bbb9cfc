/*
 * Declares an empty Helper class whose only constructor does nothing.
 */
namespace CALLANIA.Enterprise.Security.Dal
{
	public class Helper
	{
		public Helper()
		{
		
		}
	}
}

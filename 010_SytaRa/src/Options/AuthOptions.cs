/*
 * Options holder for an authentication Authority string, empty unless assigned.
 */
namespace SytaRa.Options
{
	public class AuthOptions
	{
		public string Authority { get; set; } = string.Empty;
	}
}

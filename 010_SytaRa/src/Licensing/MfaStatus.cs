/*
 * Immutable value pairing an enrollment flag with a RequiredFrom string.
 */
namespace SytaRa.Licensing
{
	public sealed record MfaStatus(bool Enrolled, string RequiredFrom);
}

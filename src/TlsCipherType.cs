/*
 * Separates stream ciphers from block ciphers, with Stream as 0 and Block as 1.
 */
namespace Evneno.Email
{
	internal enum TlsCipherType
	{
		Stream,
		Block
	}
}

/*
 * MAC algorithms, implicitly numbered MD5 0, SHA 1 and SHA256 2.
 */
namespace Evneno.Email
{
	internal enum TlsMacAlgorithm
	{
		MD5,
		SHA,
		SHA256
	}
}

/*
 * TLS bulk cipher identifiers with explicit codes from 0 to 6.
 */
namespace Evneno.Email
{
	internal enum TlsCipherAlgorithm
	{
		Null = 0,
		RC4 = 1,
		RC2 = 2,
		DES = 3,
		TripleDES = 4,
		DES40 = 5,
		AES = 6
	}
}

/*
 * Exception categories, implicitly numbered from memory at 0 to md5 at 6.
 */
namespace Evneno.Email
{
	internal enum TlsExceptionType
	{
		memory,
		winsock,
		smtp,
		tls,
		cryptoapi,
		sha1,
		md5
	}
}

/*
 * Compression methods, where only Null, with value 0, is defined.
 */
namespace Evneno.Email
{
	internal enum TlsCompressionMethod
	{
		Null = 0
	}
}

/*
 * Connection side, with ceServer as 0 and ceClient as 1.
 */
namespace Evneno.Email
{
	internal enum TlsConnectionEnd
	{
		ceServer,
		ceClient
	}
}

/*
 * Handshake message types with explicit TLS codes, so values 3 to 10 and 17 to 19 have no member.
 */
namespace Evneno.Email
{
	internal enum TlsHandshakeType
	{
		htHelloRequest = 0,
		htClientHello = 1,
		htServerHello = 2,
		htCertificate = 11,
		htServerKeyExchange = 12,
		htCertificateRequest = 13,
		htServerHelloDone = 14,
		htCertificateVerify = 15,
		htClientKeyExchange = 16,
		htFinished = 20
	}
}

/*
 * Record content types, where members after 20 count up and end at 23.
 */
namespace Evneno.Email
{
	internal enum TlsContentType
	{
		ctChangeCiherSpec = 20,
		ctAlert,
		ctHandshake,
		ctApplicationData
	}
}

/*
 * Holds the elliptic curve name strings secp256k1 and secp256r1 as constants.
 */
namespace Evneno.Email
{
	public static class EllipticCurveNames
	{
		public const string Secp256K1 = "secp256k1";

		public const string Secp256R1 = "secp256r1";
	}
}

/*
 * Runs the RC4 stream cipher: Setup builds a key-dependent 256-entry permutation, then Crypt XORs
 * keystream into a buffer in place.
 */
namespace Evneno.Email
{
	internal class RC4State
	{
		private int m_x;

		private int m_y;

		private int[] m_arrState = new int[256];

		public void Setup(byte[] key)
		{
			m_x = 0;
			m_y = 0;
			int i;
			for (i = 0; i < 256; i++)
			{
				m_arrState[i] = i;
			}
			int nKeyIndex = 0;
			int j = 0;
			for (i = 0; i < 256; i++)
			{
				int t = m_arrState[i];
				// Key bytes repeat cyclically over the 256 steps, and an empty key makes this
				// indexing throw.
				j = (j + t + key[nKeyIndex]) & 0xFF;
				m_arrState[i] = m_arrState[j];
				m_arrState[j] = t;
				if (++nKeyIndex >= key.Length)
				{
					nKeyIndex = 0;
				}
			}
		}

		public void Crypt(byte[] data)
		{
			int x = m_x;
			int y = m_y;
			for (int i = 0; i < data.Length; i++)
			{
				x = (x + 1) & 0xFF;
				int a = m_arrState[x];
				y = (y + a) & 0xFF;
				int b = m_arrState[y];
				m_arrState[x] = b;
				m_arrState[y] = a;
				data[i] ^= (byte)m_arrState[(a + b) & 0xFF];
			}
			// Saving x and y lets successive Crypt calls continue one keystream.
			m_x = x;
			m_y = y;
		}
	}
}

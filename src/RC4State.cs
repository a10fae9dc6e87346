namespace Evneno.Email
{
	internal class RC4State
	{
		private int m_x;

		private int m_y;

		private int[] m_m = new int[256];

		public void Setup(byte[] key)
		{
			m_x = 0;
			m_y = 0;
			int num = 0;
			int[] array = m_m;
			for (num = 0; num < 256; num++)
			{
				array[num] = num;
			}
			int num4;
			int num2 = (num4 = 0);
			for (num = 0; num < 256; num++)
			{
				int num3 = array[num];
				num2 = (num2 + num3 + key[num4]) & 0xFF;
				array[num] = array[num2];
				array[num2] = num3;
				if (++num4 >= key.Length)
				{
					num4 = 0;
				}
			}
		}

		public void Crypt(byte[] data)
		{
			int num = 0;
			int num2 = m_x;
			int num3 = m_y;
			int[] array = m_m;
			for (num = 0; num < data.Length; num++)
			{
				num2 = ++num2 & 0xFF;
				int num4 = array[num2];
				num3 = (num3 + num4) & 0xFF;
				int num5 = (array[num2] = array[num3]);
				array[num3] = num4;
				data[num] ^= (byte)array[(num4 + num5) & 0xFF];
			}
			m_x = num2;
			m_y = num3;
		}
	}
}

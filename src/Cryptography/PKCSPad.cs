using System;
using Org.BouncyCastle.Security;

namespace Veltefen.Cryptography
{
    /// <summary>
    /// Pads one block for raw RSA encryption in the PKCS#1 v1.5 encryption form:
    /// 0x00, 0x02, nonzero random bytes, 0x00, then the data.
    /// </summary>
    class PKCSPad
    {
        private readonly int blockSize;
        private static readonly SecureRandom random = new SecureRandom();

        public PKCSPad(int keySizeBits)
        {
            blockSize = keySizeBits / 8;
        }

        public byte[] PadData(byte[] data)
        {
            // At least eight random bytes, as the standard asks.
            if (data.Length > blockSize - 11)
            {
                throw new ArgumentException("Data too long for one RSA block.");
            }
            byte[] block = new byte[blockSize];
            block[1] = 0x02;
            int padEnd = blockSize - data.Length - 1;
            byte[] oneByte = new byte[1];
            for (int i = 2; i < padEnd; i++)
            {
                do
                {
                    random.NextBytes(oneByte);
                }
                while (oneByte[0] == 0);
                block[i] = oneByte[0];
            }
            Array.Copy(data, 0, block, padEnd + 1, data.Length);
            return block;
        }
    }
}

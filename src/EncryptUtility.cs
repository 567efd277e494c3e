/*
 * Both public methods share the private process, which requires input in whole 32-byte blocks.
 * Encryption pads the UTF-8 bytes with zeros up to that size and Base64-encodes the result.
 * Decryption undoes the URL escaping and Base64, deciphers, then strips trailing zeros. Each call
 * builds a new cipher from the constant key and IV, so calls share no state.
 */
using System;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

/// <summary>
/// 文字列の暗号化・復号
/// Rijndael（256bitブロック、256bit鍵）、CBC、ゼロパディング。暗号文はBase64
/// </summary>
public class EncryptUtility
{
    private const string KEY = "Wn7qR2xLp9TzK4vB8mYc3HsD6fJgA1eU";    // 32文字（256bit）
    private const string IV = "hT5kQ9wZr2NbX7cV4mLp8sGy3JdF6uEa";     // 32文字（256bit）
    private const int BLOCK_SIZE = 32;

    /// <summary>
    /// 暗号化
    /// </summary>
    /// <returns>Base64の暗号文</returns>
    public static string EncryptRJ256(string plainText)
    {
        byte[] plain = Encoding.UTF8.GetBytes(plainText);

        // 32バイトの倍数になるまで0を詰める（割り切れる場合は詰めない）
        int paddedLength = (plain.Length + BLOCK_SIZE - 1) / BLOCK_SIZE * BLOCK_SIZE;
        byte[] padded = new byte[paddedLength];
        Array.Copy(plain, padded, plain.Length);

        byte[] encrypted = process(true, padded);
        return Convert.ToBase64String(encrypted);
    }

    /// <summary>
    /// 復号
    /// URLエスケープされたBase64もそのまま受け付ける
    /// </summary>
    /// <returns>平文。復号できない場合は空文字</returns>
    public static string DecryptRJ256(string cipherText)
    {
        try
        {
            // %XXを戻す（'+'はそのまま残る）
            string base64 = Uri.UnescapeDataString(cipherText);
            byte[] encrypted = Convert.FromBase64String(base64);
            byte[] decrypted = process(false, encrypted);

            // 末尾のゼロパディングを取り除く
            int length = decrypted.Length;
            // Any zero bytes at the end of the original text are removed along with the padding.
            while (length > 0 && decrypted[length - 1] == 0)
            {
                length--;
            }

            return Encoding.UTF8.GetString(decrypted, 0, length);
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Rijndael-256 CBCで暗号化・復号する。入力は32バイトの倍数であること
    /// </summary>
    private static byte[] process(bool forEncryption, byte[] input)
    {
        var cipher = new BufferedBlockCipher(new CbcBlockCipher(new RijndaelEngine(256)));
        // Each 32-character ASCII constant gives 32 bytes, matching the 256-bit key and the
        // 256-bit block size that the IV must have.
        var keyParam = new KeyParameter(Encoding.ASCII.GetBytes(KEY));
        cipher.Init(forEncryption, new ParametersWithIV(keyParam, Encoding.ASCII.GetBytes(IV)));

        byte[] output = new byte[cipher.GetOutputSize(input.Length)];
        int length = cipher.ProcessBytes(input, 0, input.Length, output, 0);
        length += cipher.DoFinal(output, length);

        // GetOutputSize sets the buffer size. The resize trims it only when ProcessBytes and
        // DoFinal wrote fewer bytes in total.
        if (length != output.Length)
        {
            Array.Resize(ref output, length);
        }

        return output;
    }
}

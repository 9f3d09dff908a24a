/*
 * Internal contract for turning a byte array into its encrypted form and back.
 */
namespace TorraRel
{
    internal interface IDataEncryptor
    {
        byte[] Encrypt(byte[] data);

        byte[] Decrypt(byte[] data);
    }
}

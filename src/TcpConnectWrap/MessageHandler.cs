using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace TcpConnectWrap
{
    /// <summary>
    /// Licence messages on a stream: each message is UTF-8 JSON after its length as 4 bytes
    /// (little-endian). Signatures are RSA over SHA-256, in Base64.
    /// </summary>
    public class MessageHandler
    {
        public async Task SerializeAndWrite<T>(Stream stream, T message)
        {
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            byte[] length = BitConverter.GetBytes(body.Length);
            await stream.WriteAsync(length, 0, length.Length);
            await stream.WriteAsync(body, 0, body.Length);
            await stream.FlushAsync();
        }

        /// <summary>
        /// Reads the body of the next message, a message of type T, as it came.
        /// </summary>
        public async Task<byte[]> ReadBytes<T>(Stream stream)
        {
            byte[] length = await ReadExactly(stream, 4);
            return await ReadExactly(stream, BitConverter.ToInt32(length, 0));
        }

        public async Task<T> Read<T>(Stream stream)
        {
            return await Deserialization<T>(await ReadBytes<T>(stream));
        }

        public Task<T> Deserialization<T>(byte[] data)
        {
            return Task.FromResult(JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data)));
        }

        public Task<bool> VerifySign(byte[] data, string signature, RSACryptoServiceProvider rsa)
        {
            return Task.FromResult(rsa.VerifyData(data, "SHA256", Convert.FromBase64String(signature)));
        }

        /// <summary>
        /// The data is the Base64 text of the signed bytes, as the licence file keeps it.
        /// </summary>
        public Task<bool> VerifySign(string data, string signature, RSACryptoServiceProvider rsa)
        {
            return VerifySign(Convert.FromBase64String(data), signature, rsa);
        }

        private static async Task<byte[]> ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = await stream.ReadAsync(buffer, read, count - read);
                if (n == 0)
                {
                    throw new EndOfStreamException("Connection closed before the message ended");
                }
                read += n;
            }
            return buffer;
        }
    }
}

using System.Security.Cryptography;
using System.Text;

namespace NORROREX.Library
{
    /// <summary>
    /// 加解密类
    /// </summary>
    public class Encryption
    {
        /// <summary>
        /// 获取SHA256哈希值
        /// </summary>
        /// <param name="key">数据</param>
        /// <returns>SHA256哈希值</returns>
        public static string GetSHA256String(string key)
        {
            //256位密钥16进制表示长度是64+消息序列
            byte[] SHA256Data = GetSHA256Key(key);
            // Each of the 32 hash bytes becomes two lowercase hex digits, so the string is always
            // 64 characters; byte 0x0A gives "0a".
            StringBuilder SHA256Str = new StringBuilder();
            foreach (byte b in SHA256Data) SHA256Str.Append(b.ToString("x2"));
            return SHA256Str.ToString();
        }

        /// <summary>
        /// 获取SHA256哈希值字节数组
        /// </summary>
        /// <param name="key">数据</param>
        /// <returns>SHA256哈希值字节数组</returns>
        public static byte[] GetSHA256Key(string key)
        {
            // A null key throws from Encoding.UTF8.GetBytes; an empty string still hashes to a
            // full 32 bytes.
            return SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(key));
        }

        /// <summary>
        /// 获取MD5哈希值
        /// </summary>
        /// <param name="key">数据</param>
        /// <returns>MD5哈希值</returns>
        public static string GetMD5String(string key)
        {
            //128位密钥16进制表示长度是32+消息序列
            byte[] MD5Data = GetMD5Key(key);
            // The 16 hash bytes give a 32-character lowercase hex string.
            StringBuilder MD5Str = new StringBuilder();
            foreach (byte b in MD5Data) MD5Str.Append(b.ToString("x2"));
            return MD5Str.ToString();
        }

        /// <summary>
        /// 获取MD5哈希值字节数组
        /// </summary>
        /// <param name="key">数据</param>
        /// <returns>MD5哈希值字节数组</returns>
        public static byte[] GetMD5Key(string key)
        {
            byte[] data = Encoding.UTF8.GetBytes(key);
            MD5 md5 = MD5.Create();
            byte[] hash = md5.ComputeHash(data);
            return hash;
        }

        /// <summary>
        /// 加密
        /// </summary>
        /// <param name="key">密钥</param>
        /// <param name="data">明文</param>
        /// <returns>密文</returns>
        public static string Encrypt(string key, string data)
        {
            TripleDES des = CreateTripleDES(key);
            byte[] inputByteArray = Encoding.UTF8.GetBytes(data);//得到需要加密的字节数组
            ICryptoTransform desEncrypt = des.CreateEncryptor();
            // With the provider's default CBC mode and PKCS7 padding, the ciphertext grows to the
            // next multiple of 8 bytes: 5 bytes become 8, and 8 bytes become 16.
            byte[] cipherTextBytes = desEncrypt.TransformFinalBlock(inputByteArray, 0, inputByteArray.Length);
            // Each cipher byte maps to one char in 0–255, so the matching Decrypt must read this
            // text back through StringToBytes.
            string cipherText = BytesToString(cipherTextBytes);
            return cipherText;
        }

        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="key">密钥</param>
        /// <param name="data">密文</param>
        /// <returns>明文</returns>
        public static string Decrypt(string key, string data)
        {
            byte[] cipherTextBytes = StringToBytes(data);
            TripleDES des = CreateTripleDES(key);
            ICryptoTransform desDecrypt = des.CreateDecryptor();
            // A wrong key or altered ciphertext usually makes padding removal throw
            // CryptographicException.
            byte[] plainTextBytes = desDecrypt.TransformFinalBlock(cipherTextBytes, 0, cipherTextBytes.Length);
            string plainText = Encoding.UTF8.GetString(plainTextBytes);
            return plainText;
        }

        /// <summary>
        /// 加密
        /// </summary>
        /// <param name="key">密钥</param>
        /// <param name="data">明文</param>
        /// <returns>密文</returns>
        public static byte[] Encrypt(string key, byte[] data)
        {
            TripleDES des = CreateTripleDES(key);
            byte[] inputByteArray = data;//得到需要加密的字节数组
            ICryptoTransform desEncrypt = des.CreateEncryptor();
            byte[] cipherTextBytes = desEncrypt.TransformFinalBlock(inputByteArray, 0, inputByteArray.Length);
            return cipherTextBytes;
        }

        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="key">密钥</param>
        /// <param name="data">密文</param>
        /// <returns>明文</returns>
        public static byte[] Decrypt(string key, byte[] data)
        {
            byte[] cipherTextBytes = data;
            TripleDES des = CreateTripleDES(key);
            ICryptoTransform desDecrypt = des.CreateDecryptor();
            byte[] plainTextBytes = desDecrypt.TransformFinalBlock(cipherTextBytes, 0, cipherTextBytes.Length);
            return plainTextBytes;
        }

        /// <summary>
        /// 3DES
        /// </summary>
        /// <param name="key">密钥</param>
        /// <returns></returns>
        private static TripleDES CreateTripleDES(string key)
        {
            // MD5 always yields 16 bytes, a length 3DES accepts as a key, so any key string is
            // usable.
            byte[] keyBytes = GetMD5Key(key);//长度为16的字节数组
            byte[] IVBytes = new byte[8];//向量
            // The IV must be 8 bytes, the 3DES block size. The same key string always gives the
            // same key and IV, which Encrypt and Decrypt rely on to match.
            System.Array.Copy(keyBytes, IVBytes, 8);//前8位

            TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
            des.Key = keyBytes;
            des.IV = IVBytes;
            return des;
        }

        /// <summary>
        /// 将字符串转换为byte[]
        /// </summary>
        /// <param name="str">数据</param>
        /// <returns>byte[]</returns>
        /// <remarks>
        /// Unicode	     2	            65535	字符	utf-16	新建的文档
        /// UTF-8	     1	            65535	字符	   	 
        /// 中文简体（GB2312）	2	        65535	字符	gb2312	
        /// 中文繁体（BIG5）	2	        65535	字符	big5	
        /// ASCII-American Standard Code for Information Interchange	1	127	字符	iso-8859-1	
        /// </remarks>
        public static byte[] StringToBytes(string str)
        {
            //字符串转换为Aski字节数组
            System.Converter<char, byte> getByte = (c) => (byte)c;
            // Each char keeps only its low 8 bits, so the input is expected to come from
            // BytesToString.
            return System.Array.ConvertAll(str.ToCharArray(), getByte);
        }

        /// <summary>
        /// 将byte[]转换为字符串
        /// </summary>
        /// <param name="bytes">数据</param>
        /// <returns>字符串</returns>
        public static string BytesToString(byte[] bytes)
        {
            //Aski字节数组转换为字符串
            string str = "";
            foreach(byte b in bytes) str +=(char)b;              
            return str;
        }
    }
}

/*
 * Loads and saves settings objects as JSON files, optionally passing the text through DES so the
 * file holds Base64 ciphertext instead of readable JSON. Read and Save share one set of serializer
 * options and the static key, and both swallow every failure: Read returns default(T) and Save
 * returns false. Because DecryptDES hands back its input unchanged when it cannot decrypt, a plain
 * JSON file still loads even when decryption is requested.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ava6627DFU.Models
{
    public class AppSettings
    {
        static JsonSerializerOptions jsonOptions = new JsonSerializerOptions()
        { Encoder= JavaScriptEncoder.UnsafeRelaxedJsonEscaping, NumberHandling= JsonNumberHandling.AllowNamedFloatingPointLiterals, PropertyNameCaseInsensitive = true , AllowTrailingCommas=true, WriteIndented=true};
        /// <summary>
        /// Public and static, so changing it affects every later Read and Save; it must match the
        /// key the file was written with.
        /// </summary>
        public static string encryptKey = "CHANGEME";

        /// <summary>
        /// 从指定json配置文件读取到指定类型
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="cfgFile"></param>
        /// <param name="isDecryptDES"></param>
        /// <returns></returns>
        public static T Read<T>(string cfgFile, bool isDecryptDES = true)
        {
            string str;
            try
            {
                // Encoding.Default must agree with the encoding Save uses, or non-ASCII text in an
                // unencrypted file would be misread.
                str = File.ReadAllText(cfgFile, Encoding.Default);
                if (isDecryptDES)
                {
                    // 解密字符串
                    string decrypted = DecryptDES(encryptKey, str);
                    // If decryption failed, decrypted is the raw file text, so an unencrypted JSON
                    // file still deserializes here.
                    return JsonSerializer.Deserialize<T>(decrypted, jsonOptions);
                }
                else
                {
                    return JsonSerializer.Deserialize<T>(str, jsonOptions);
                }
            }
            catch (Exception ex)
            {
                // Any read, decode or JSON error ends here, so callers cannot tell a missing file
                // from a bad one; both yield null for reference types.
                Debug.WriteLine(ex.Message);
            }
            return default(T);
        }

        /// <summary>
        /// 将指定对象保存到指定文件
        /// </summary>
        /// <param name="cfgFile"></param>
        /// <param name="obj"></param>
        /// <param name="isEncryptDES"></param>
        /// <returns></returns>
        public static bool Save(string cfgFile, Object obj, bool isEncryptDES = true)
        {
            try
            {
                // Uses the same options as Read, so a saved object round-trips through Read with
                // the same flag.
                string str = JsonSerializer.Serialize(obj, jsonOptions);
                if (str != null)
                {
                    if (isEncryptDES)
                    {
                        // If encryption throws, EncryptDES returns the JSON unchanged, so plain
                        // JSON is written and the save still reports success.
                        string encrypted = EncryptDES(encryptKey, str);
                        File.WriteAllText(cfgFile, encrypted, Encoding.Default);
                        // Success means only that the file exists afterwards, not that its content
                        // was checked.
                        return File.Exists(cfgFile);
                    }
                    else
                    {
                        File.WriteAllText(cfgFile, str, Encoding.Default);
                        return File.Exists(cfgFile);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
            return false;
        }

        #region 字符串加解密
        /// <summary>
        /// 加密算法，采用DES方法
        /// </summary>
        /// <param name="encryptKey"></param>
        /// <param name="encryptString"></param>
        /// <returns></returns>
        public static string EncryptDES(string encryptKey, string encryptString)
        {
            try
            {
                // Only the first 8 characters of the key are used; a key shorter than 8 characters
                // makes Substring throw, and the catch returns the input unencrypted.
                byte[] rgbKey = Encoding.UTF8.GetBytes(encryptKey.Substring(0, 8));
                byte[] rgbIV = Keys;
                byte[] inputByteArray = Encoding.UTF8.GetBytes(encryptString);
                DES des = DES.Create();
                MemoryStream mStream = new MemoryStream();
                // The CryptoStream writes ciphertext into mStream; the .NET DES defaults (CBC
                // mode, PKCS7 padding) apply because none are set.
                CryptoStream cStream = new CryptoStream(mStream, des.CreateEncryptor(rgbKey, rgbIV), CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                // Pads and emits the last block; without it the trailing bytes would be missing
                // from mStream.
                cStream.FlushFinalBlock();
                // Base64 keeps the binary ciphertext storable as text in the file.
                return Convert.ToBase64String(mStream.ToArray());
            }
            catch
            {
                return encryptString;
            }
        }

        /// <summary>
        /// 解密算法，采用DES方法
        /// </summary>
        /// <param name="decryptKey"></param>
        /// <param name="decryptString"></param>
        /// <returns></returns>
        public static string DecryptDES(string decryptKey, string decryptString)
        {
            try
            {
                // The whole key string is used here, so DES accepts it only if its UTF-8 form is
                // exactly 8 bytes; otherwise CreateDecryptor throws and the input comes back
                // unchanged.
                byte[] rgbKey = Encoding.UTF8.GetBytes(decryptKey);
                byte[] rgbIV = Keys;
                // Plain JSON is not valid Base64, so it throws here and is returned as it was.
                byte[] inputByteArray = Convert.FromBase64String(decryptString);
                DES des = DES.Create();
                MemoryStream mStream = new MemoryStream();
                CryptoStream cStream = new CryptoStream(mStream, des.CreateDecryptor(rgbKey, rgbIV), CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                cStream.FlushFinalBlock();
                return Encoding.UTF8.GetString(mStream.ToArray());
            }
            catch
            {
                // 错误则返回源字符串
                return decryptString;
            }
        }
        /// <summary>
        /// IV shared by both methods; it must stay 8 bytes and identical on both sides or files
        /// written earlier will no longer decrypt.
        /// </summary>
        private static byte[] Keys = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        #endregion
    }
}

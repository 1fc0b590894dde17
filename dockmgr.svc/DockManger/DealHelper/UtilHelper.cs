/*
 * Converts objects to and from JSON with DataContractJsonSerializer, and stores a set of files as
 * one encrypted container. SaveConfig zips the named files and reads the zip back as bytes. It
 * Base64-encodes those bytes, passes the text to CryptoHelper.Encrypt, and overwrites the same
 * path with the result. GetConfig and GetConfigContent undo these steps in reverse order: decrypt,
 * Base64-decode, then open the bytes as a zip in memory through ZipFileModify.OpenStream. All
 * three use one key string that ConfigSoureSaveHelper builds from an app setting on first use;
 * GetConfig extracts every entry to a folder, while GetConfigContent sorts entries into a
 * NetConfig, a token string and certificate files.
 */
using DockManager;
using DockManager.Dock;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace DockManger.DealHelper
{
    internal static class UtilHelper
    {
        /// <summary>
        /// Writes obj as JSON with a serializer built for typeof(T) and decodes the stream bytes as
        /// UTF-8. A null obj and any serialization error both yield null, so callers cannot tell
        /// them apart.
        /// </summary>
        public static string SerializeObject<T>(this T obj) where T : class
        {
            if (obj == null) return null;
            try
            {
                using (var stream = new MemoryStream())
                {

                    var serializer = new DataContractJsonSerializer(typeof(T));
                    serializer.WriteObject(stream, obj);
                    Console.WriteLine(obj);

                    var jsonString = Encoding.UTF8.GetString(stream.ToArray());
                    Console.WriteLine(jsonString);
                    return jsonString;
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }
        /// <summary>
        /// Parses msg as UTF-8 JSON into a T. A null msg makes Encoding.UTF8.GetBytes throw
        /// ArgumentNullException, which the catch turns into null, the same result as malformed
        /// JSON.
        /// </summary>
        public static T DeserializeObject<T>(this string msg) where T : class
        {


            try
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(msg)))
                {
                    DataContractJsonSerializer json = new DataContractJsonSerializer(typeof(T));
                    return  json.ReadObject(stream) as T;

                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// AES with a fresh random IV for each message, stored as the first bytes of the output so
        /// Decrypt can recover it. The key must be a length AES accepts (16, 24 or 32 bytes), or
        /// setting Key throws.
        /// </summary>
        internal class CryptoHelper
        {
            /// <summary>
            /// Output is the IV (16 bytes) followed by the CBC ciphertext of the UTF-8 text, all
            /// Base64-encoded. For example, a 3-byte text pads to one 16-byte block, giving 32
            /// bytes, or 44 Base64 characters.
            /// </summary>
            public static string Encrypt(string plainText, byte[] key)
            {
               
                using (Aes aesAlg = Aes.Create())
                {
                    aesAlg.Key = key;
                    aesAlg.GenerateIV();
                    aesAlg.Padding = PaddingMode.PKCS7;

                    using (ICryptoTransform encryptor = aesAlg.CreateEncryptor())
                    using (MemoryStream msEncrypt = new MemoryStream())
                    {
                        // The IV is written before any ciphertext so it sits at offset 0, where
                        // Decrypt copies its 16 bytes from.
                        msEncrypt.Write(aesAlg.IV, 0, aesAlg.IV.Length);
                        using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt,Encoding.UTF8))
                        {
                            swEncrypt.Write(plainText);
                        }
                        // ToArray is called only after the writer and CryptoStream are disposed,
                        // because disposing them flushes the final padded block into msEncrypt;
                        // reading earlier would drop that block.
                        return Convert.ToBase64String(msEncrypt.ToArray());
                    }
                }
            }

            // 从密文解密
            public static string Decrypt(string cipherText, byte[] key)
            {
                // 将密文从Base64转换回字节数组
                byte[] cipherBytes = Convert.FromBase64String(cipherText);
                // 获取初始化向量（IV）
                byte[] iv = new byte[16];
                // Input shorter than 16 bytes makes Array.Copy throw. A key that differs from the
                // one given to Encrypt typically fails when the padding is removed, with a
                // CryptographicException.
                Array.Copy(cipherBytes, iv, 16);

                Console.WriteLine(iv.ToString());
                Console.WriteLine(cipherBytes);

                using (Aes aesAlg = Aes.Create())
                {
                    aesAlg.Key = key;
                    // The IV recovered from the prefix must be set before CreateDecryptor, which
                    // takes Key and IV as they are at that moment.
                    aesAlg.IV = iv;
                    aesAlg.Padding = PaddingMode.PKCS7;


                    using (ICryptoTransform decryptor = aesAlg.CreateDecryptor())
                    using (MemoryStream msDecrypt = new MemoryStream(cipherBytes))
                    {
                        // 移动读取位置超过IV，跳过IV部分开始解密
                        msDecrypt.Seek(aesAlg.IV.Length, SeekOrigin.Begin);
                        // Reading through the CryptoStream from just past the IV decrypts the rest
                        // and strips the PKCS7 padding. ReadToEnd decodes the result as UTF-8, the
                        // encoding Encrypt wrote with.
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt, Encoding.UTF8))
                        {
                            return srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The static fields below are initialized in textual order when the class is first used.
        /// If the EFunction setting is missing or is not Base64, the type initializer throws, and
        /// every member then fails with TypeInitializationException.
        /// </summary>
        internal class ConfigSoureSaveHelper
        {
            static string EFunction = ConfigurationManager.AppSettings["EFunction"];
            /// <summary>
            /// The setting is Base64-decoded twice with a UTF-8 text step in between. The final
            /// string's UTF-8 bytes serve as the AES key, so their count must be a valid AES key
            /// length.
            /// </summary>
            static byte[] firstDecode = Convert.FromBase64String(EFunction);
            static string intermediateString = System.Text.Encoding.UTF8.GetString(firstDecode);
            static byte[] secondDecode = Convert.FromBase64String(intermediateString);
            static string Crostring = Encoding.UTF8.GetString(secondDecode);
            /// <summary>
            /// Zips the files at configPath under their file names only, so two inputs with one
            /// name in different folders become two entries sharing a name. The zip on disk is then
            /// replaced with encrypted Base64 text. Returns false, and deletes the partial zip, as
            /// soon as any input is missing.
            /// </summary>
            public static bool SaveConfig(string configPath,List<string> files)
            {
                // The old file is removed because Update mode on an existing zip keeps its entries
                // and adds to them rather than starting empty.
                if (File.Exists(configPath))
                {
                    File.Delete(configPath);
                }
                using (ZipArchive zipArchive = ZipFile.Open(configPath, ZipArchiveMode.Update))
                {
                    foreach (string file in files)
                    {
                        string fileName = Path.GetFileName(file);
                        if (File.Exists(file))
                        {
                            zipArchive.CreateEntryFromFile(file, fileName);
                        }
                        else
                        {
                            // A missing input file stops early; the partial plain zip is removed.
                            zipArchive.Dispose();
                            File.Delete(configPath);
                            return false;
                        }
                    }
                }




                //读取压缩后的数据到byte[]数组
                BinaryReader oReader = new BinaryReader(File.Open(configPath, FileMode.Open));
                // The zip is read back only after the using block has disposed the archive, since
                // the central directory is written at dispose.
                Byte[] myByteArray = oReader.ReadBytes((int)oReader.BaseStream.Length);
                oReader.Close();
                Console.WriteLine("压缩前大小：" + myByteArray?.Length.ToString()); 
                //转base64
                string plainText = Convert.ToBase64String(myByteArray);
                Console.WriteLine("明文（压缩前）: " + plainText.Length);
               
                byte[] CrostringByte =Encoding.UTF8.GetBytes(Crostring);


                //加密
                string encryptedText = CryptoHelper.Encrypt(plainText, CrostringByte);
                // The encrypted text overwrites the zip at the same path, so after a successful
                // call the file holds only the Base64 ciphertext.
                File.WriteAllText(configPath, encryptedText);
                encryptedText = null;
                plainText = null;
                myByteArray = null;
                GC.Collect();
                return true;

         
            }

            /// <summary>
            /// Reverses SaveConfig into folder div: decrypt, Base64-decode, open the zip in memory
            /// and extract all entries. Returns false when configPath is missing or when any step
            /// throws, such as on a wrong key or bad Base64.
            /// </summary>
            public static bool GetConfig(string configPath,string div)
            {

                if (!File.Exists(configPath))
                {
                    return false;
                }
                try
                {
                    byte[] CrostringByte = Encoding.UTF8.GetBytes(Crostring);
                    string decryptedText = CryptoHelper.Decrypt(File.ReadAllText(configPath), CrostringByte);
                    byte[] cipherBytes = Convert.FromBase64String(decryptedText);
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        // The bytes are copied into an expandable MemoryStream and rewound to 0 so
                        // the archive reads from the start. Update mode needs a stream that is
                        // readable, writable and seekable, which this one is.
                        memoryStream.Write(cipherBytes, 0, cipherBytes.Length);
                        memoryStream.Seek(0, SeekOrigin.Begin);
                        using (ZipArchive archive = ZipFileModify.OpenStream(memoryStream, ZipArchiveMode.Update))
                        {
                            // Extraction fails if an entry would overwrite a file already in the
                            // folder, so the folder is wiped first, once the file has decrypted and
                            // opened as a zip.
                            if(Directory.Exists(div))
                            Directory.Delete(div,true);
                            archive.ExtractToDirectory(div);
                        }
                    }
                    cipherBytes = null;
                    GC.Collect();
                    return true;
                }
                catch (Exception ex)
                {
                    return false;
                }

            }


            /// <summary>
            /// Decrypts in the same way as GetConfig but handles entries in memory. config.json is
            /// parsed into config, and the text of any other .json entry goes to token, the last
            /// one winning if there are several. Every other entry is written to a Provisioning
            /// folder under the logger's path, and the paths of the three PEM files are stored on
            /// config.
            /// </summary>
            public static bool GetConfigContent(string configPath, ref NetConfig config,ref string token)
            {
                if (!File.Exists(configPath))
                {
                    return false;
                }
                try
                {
                    byte[] CrostringByte = Encoding.UTF8.GetBytes(Crostring);
                    string decryptedText = CryptoHelper.Decrypt(File.ReadAllText(configPath), CrostringByte);
                    byte[] cipherBytes = Convert.FromBase64String(decryptedText);
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        memoryStream.Write(cipherBytes, 0, cipherBytes.Length);
                        memoryStream.Seek(0, SeekOrigin.Begin);
                        using (ZipArchive archive = ZipFileModify.OpenStream(memoryStream, ZipArchiveMode.Read))
                        {                       
                            string rootCa = string.Empty;
                            string clientCa = string.Empty;
                            string clientCaKey = string.Empty;
                            foreach (ZipArchiveEntry entry in archive.Entries)
                            {
                                if (entry != null)
                                {
                                   using(Stream entryStream = entry.Open())
                                   {
                                    
                                         // Name excludes the directory part, so a config.json in
                                         // any sub-folder of the zip also matches.
                                         if (entry.Name== "config.json")
                                         {
                                            using (var ms = new StreamReader(entryStream))
                                            {
                                                    string content=ms.ReadToEnd();
                                                    // DeserializeObject returns null on bad JSON, so
                                                    // config can become null here; the field assignments
                                                    // after the loop then throw into the catch, which
                                                    // logs the error and returns false.
                                                    config =content.DeserializeObject<NetConfig>();

                                            }
                                         }
                                         else if(entry.Name.EndsWith(".json"))
                                         {
                                            using (var ms = new StreamReader(entryStream))
                                            {
                                                    token = ms.ReadToEnd();                                             
                                            }
                                        }
                                        else
                                        {
                                            // The target is Logger.GetFilePath() joined by
                                            // concatenation with a fixed sub-path. ExtractToFile
                                            // with overwrite true replaces any earlier copy, and
                                            // it throws if that folder does not exist.
                                            string fileTemp = Path.Combine(Logger.GetFilePath()+ "\\Evritra\\Provisioning\\", entry.Name);
                                            entry.ExtractToFile(fileTemp, true);
                                            // Contains rather than equality, so any name holding
                                            // one of these patterns matches. If several entries
                                            // match one pattern, the path extracted last is kept.
                                            if (entry.Name.Contains("rootCa.pem"))
                                            {
                                                rootCa = fileTemp;
                                            }
                                            else if (entry.Name.Contains("clientCa.pem"))
                                            {
                                                clientCa = fileTemp;
                                            }
                                            else if (entry.Name.Contains("clientCaKey.pem"))
                                            {
                                                clientCaKey = fileTemp;
                                            }
                                        }

                                    }

                               
                                }
                                else
                                {
                                    Logger.ErrorLogs("GetConfigContent()", entry.Name+" is null!");
                                }

                            }
                            // These fields are set whenever the loop completes, to an empty string
                            // for any PEM not found, which overwrites whatever config.json held
                            // for them.
                            config.rootCa = rootCa;
                            config.clientCa = clientCa;
                            config.clientCaKey = clientCaKey;

                        }
                    }
                    cipherBytes = null;
                    GC.Collect();
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.ErrorLogs("GetConfigContent()",ex.Message);
                    return false;
                }

            }

            /// <summary>
            /// Maps a ZipArchiveMode onto file open settings the same way ZipFile.Open does, and
            /// adds a stream overload.
            /// </summary>
            internal static class ZipFileModify
            {
                public static ZipArchive OpenRead(string archiveFileName)
                {
                    return Open(archiveFileName, ZipArchiveMode.Read);
                }
                public static ZipArchive Open(string archiveFileName, ZipArchiveMode mode)
                {
                    return Open(archiveFileName, mode, null);
                }


                /// <summary>
                /// Read opens an existing file with shared reading, Create requires that the file
                /// not exist yet, and Update opens or creates it with exclusive access. If the
                /// ZipArchive constructor throws, for example on a corrupt file, the stream is
                /// disposed before rethrowing, because no archive owns it yet.
                /// </summary>
                public static ZipArchive Open(string archiveFileName, ZipArchiveMode mode, Encoding entryNameEncoding)
                {
                    FileMode fileMode;
                    FileAccess access;
                    FileShare fileShare;

                    switch (mode)
                    {
                        case ZipArchiveMode.Read:
                            fileMode = FileMode.Open;
                            access = FileAccess.Read;
                            fileShare = FileShare.Read;
                            break;
                        case ZipArchiveMode.Create:
                            fileMode = FileMode.CreateNew;
                            access = FileAccess.Write;
                            fileShare = FileShare.None;
                            break;
                        case ZipArchiveMode.Update:
                            fileMode = FileMode.OpenOrCreate;
                            access = FileAccess.ReadWrite;
                            fileShare = FileShare.None;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(mode));
                    }

                    FileStream fileStream = null;
                    try
                    {
                        fileStream = File.Open(archiveFileName, fileMode, access, fileShare);
                        ZipArchive zipArchive = new ZipArchive(fileStream, mode, false, entryNameEncoding);

                        return zipArchive;
                    }
                    catch
                    {
                        fileStream?.Dispose();
                        throw;
                    }
                }

                /// <summary>
                /// leaveOpen is false, so disposing the archive also disposes the caller's stream.
                /// The callers' own using on the MemoryStream then disposes it a second time, which
                /// MemoryStream tolerates.
                /// </summary>
                public static ZipArchive OpenStream(Stream stream, ZipArchiveMode mode,Encoding entryNameEncoding=null)
                {
                    try
                    {
                        ZipArchive zipArchive = new ZipArchive(stream, mode, false, entryNameEncoding);
                        
                        return zipArchive;
                    }
                    catch(Exception ex)
                    {
                        throw ex;
                    }
                }
            }


        }

    }
}

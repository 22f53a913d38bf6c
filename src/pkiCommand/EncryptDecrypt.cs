/*
 * Hybrid RSA/AES encryption and decryption of data held in a SignProperties object or passed as
 * text. Each encryptor makes a random 256-bit AES key, wraps it with the certificate's RSA public
 * key, and writes a 4-byte wrapped-key length, a 4-byte IV length, the wrapped key, the IV, and
 * then the AES-CBC ciphertext. Each decryptor reads that header back, unwraps the key and decrypts
 * the rest. EncryptFile and DecryptFile take base64 in pro.data, use a PKCS#11 token session, and
 * report through pro.SignedData, pro.status and the error fields. EncryptText and DecryptText use
 * the certificate's own keys and return base64 or UTF-8 text.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.IO;
using System;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.Common;
using static PKISigning.SigningSolution.GetCertificateByToken;

namespace pkiCommand
{
    public class EncryptDecrypt
    {
        public static void EncryptFile(ref SignProperties pro)
        {
            try
            {              
                // GetCertificate reports failure through pro.status, so the check below returns
                // before any token work is attempted.
                X509Certificate2 orgCert = pkisupport.GetCertificate(ref pro);
                if (pro.status == "failed")
                {
                    return;
                }

             

                var (session, privateKeyHandle, publicKeyHandle) = Pkcs11Helper.GetSessionAndKeyHandlesByCertificate(pkisupport.sofilepath, pkisupport.pin, orgCert);

                // The RSA public key used to wrap the AES key is built from the token session and
                // the private key handle matching orgCert.
                RSACryptoServiceProvider cert = DocSigner.GetRsaPublicKeyFromPkcs11(session, privateKeyHandle);

                // pro.data must be base64; a FormatException here is caught below and turns into a
                // failed status.
                byte[] text = Convert.FromBase64String(pro.data);

                using (var myaes = new AesManaged())
                {
                    // Set Key Size, Block Size, and Cipher Mode.
                    myaes.KeySize = 256;
                    myaes.BlockSize = 128;
                    myaes.Mode = CipherMode.CBC;
                    // Generate the AES key and Initial Vector (IV)
                    myaes.GenerateKey();
                    myaes.GenerateIV();
                    // RSA encrypt key exchange information added to the Header.
                    byte[] keyEx = new RSAPKCS1KeyExchangeFormatter(cert).CreateKeyExchange(myaes.Key);
                    // BitConverter writes each int in machine byte order as 4 bytes, and the
                    // decryptors read them back the same way, so both sides must share byte order.
                    byte[] lenK = BitConverter.GetBytes(keyEx.Length);
                    byte[] lenIV = BitConverter.GetBytes(myaes.IV.Length);
                    // encryption
                    using (var outFs = new MemoryStream())
                    {
                        outFs.Write(lenK, 0, 4);
                        outFs.Write(lenIV, 0, 4);
                        outFs.Write(keyEx, 0, keyEx.Length);
                        outFs.Write(myaes.IV, 0, myaes.IV.Length);
                        // The ciphertext goes into the same stream right after the header.
                        // Example: 8 + 256 + 16 = 280 header bytes before the first cipher block.
                        using (var aesCrypto = new CryptoStream(outFs, myaes.CreateEncryptor(), CryptoStreamMode.Write))
                        {                           
                            aesCrypto.Write(text, 0, text.Length);
                            // FlushFinalBlock emits the last PKCS7-padded block, the default
                            // padding for AesManaged. A 20-byte input becomes 32 bytes, and an
                            // empty input becomes 16.
                            aesCrypto.FlushFinalBlock();                            
                        }

                        // outFs has already been closed by disposing the CryptoStream, but
                        // MemoryStream.ToArray still returns its contents.
                        pro.SignedData= Convert.ToBase64String( outFs.ToArray());
                        pro.status = "ok";

                        }
                }
            }

            catch (Exception ex)
            {
               
                // A message containing "An internal error occurred." is reported as a user
                // cancellation. Any other message is passed through unchanged.
                pro.Error_Message = ex.Message.Contains("An internal error occurred.")==true? "User canceled the request":ex.Message;
                pro.Error_code = "OT-02";
                pro.status = "failed";
                return;
            }

        }

        public static void DecryptFile(ref SignProperties pro)
        {
            try
            {

                X509Certificate2 orgCert = pkisupport.GetCertificate(ref pro);
                if (pro.status == "failed")
                {
                    return;
                }               
                var (session, privateKeyHandle, publicKeyHandle) = Pkcs11Helper.GetSessionAndKeyHandlesByCertificate(pkisupport.sofilepath, pkisupport.pin, orgCert);

                if (pro.data == null)
                {
                    Console.WriteLine(pro.data);
                }
               
                // A null or non-base64 pro.data throws here, and the catch below turns that into a
                // failed status with code OT-02.
                using (var inFs = new MemoryStream(Convert.FromBase64String(pro.data)))
                {                 

                    byte[] lenK = new byte[4];
                    byte[] lenIV = new byte[4];
                    inFs.Read(lenK, 0, 4);
                    inFs.Read(lenIV, 0, 4);
                    int lenKey = BitConverter.ToInt32(lenK , 0);
                    int lenIVLoc = BitConverter.ToInt32(lenIV, 0);
                    // Each length must fit in the bytes after the 8-byte header. Example: in a
                    // 300-byte input, lenKey 256 is allowed (at most 292), and lenIV may be at
                    // most 36. Without this check, a corrupt header could demand arrays larger
                    // than the data.
                    if (lenKey < 0 || lenIVLoc < 0 || lenKey > inFs.Length - 8 || lenIVLoc > inFs.Length - 8 - lenKey)
                    {
                        throw new CryptographicException("The encrypted data header is invalid.");
                    }
                    byte[] KeyEx = new byte[lenKey];
                    inFs.Read(KeyEx, 0, lenKey);
                    byte[] IV = new byte[lenIVLoc];
                    inFs.Read(IV, 0, lenIVLoc);
                    // Unwrapping runs on the token with PKCS#1 v1.5, the same padding
                    // RSAPKCS1KeyExchangeFormatter used when the key was wrapped.
                    IMechanism mech = session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS);

                   byte[] deKey =  session.Decrypt(mech, privateKeyHandle, KeyEx);

                    using (var aesAlg = new AesManaged())
                    {
                        aesAlg.KeySize = 256;
                        aesAlg.BlockSize = 128;
                        aesAlg.Mode = CipherMode.CBC;
                        aesAlg.Padding = PaddingMode.PKCS7;
                        aesAlg.Key = deKey;
                        aesAlg.IV = IV;
                        // inFs is now positioned just past the IV, so the CryptoStream reads only
                        // ciphertext. A wrong key or damaged data fails on the final block's
                        // padding and ends in the catch.
                        using (var decryptor = new CryptoStream(inFs, aesAlg.CreateDecryptor(), CryptoStreamMode.Read))
                        using (var outFs = new MemoryStream())
                        {
                            decryptor.CopyTo(outFs);
                            pro.SignedData = Convert.ToBase64String(outFs.ToArray());
                            pro.status = "ok";
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                pro.Error_Message = ex.Message;
                pro.Error_code = "OT-02";
                pro.status = "failed";
            }
        }

        public static string EncryptText(string text, X509Certificate2 cert) {
            
            // The cast throws unless the certificate's public key is an RSACryptoServiceProvider,
            // and nothing here catches that exception.
            RSACryptoServiceProvider rsaEnc = (RSACryptoServiceProvider)cert.PublicKey.Key;
           
            byte[] byteText = System.Text.Encoding.UTF8.GetBytes(text);
            string encryptedText = "";
            using (AesManaged myAes = new AesManaged())
            {
                // Set Key Size, Block Size, and Cipher Mode.
                myAes.KeySize = 256;
                myAes.BlockSize = 128;
                myAes.Mode = CipherMode.CBC;
                // No GenerateKey call is made here. AesManaged creates a random Key and IV the
                // first time they are read, and the encryptor and the key exchange below see the
                // same pair.
                using (ICryptoTransform AESEncrypt = myAes.CreateEncryptor())
                {
                byte[] KeyEx = new RSAPKCS1KeyExchangeFormatter(rsaEnc).CreateKeyExchange(myAes.Key, myAes.GetType());
                byte[] lenK = new Byte[4];
                byte[] lenIV = new Byte[4];
                Int32 lKey = KeyEx.Length;
                lenK = BitConverter.GetBytes(lKey);
                Int32 lIV = myAes.IV.Length;
                lenIV = BitConverter.GetBytes(lIV);
                // encryption stuff                
                using (var outFs = new MemoryStream())
                {
                    outFs.Write(lenK, 0, 4);
                    outFs.Write(lenIV, 0, 4);
                    outFs.Write(KeyEx, 0, lKey);
                    outFs.Write(myAes.IV, 0, lIV);
                    using (var aesCrypto = new CryptoStream(outFs, AESEncrypt, CryptoStreamMode.Write))
                    {
                       
                        int readbytes = 0;
                        int totalbytes = 0;
                        int blocSize = myAes.BlockSize/ 8;
                        byte[] buffer = new byte[blocSize];
                        int totalread = 0;

                        using (MemoryStream base64Ms = new MemoryStream(byteText))
                        {
                            // The input is fed in 16-byte chunks until Read returns 0. Example: 20
                            // bytes are read as 16, then 4, then 0, and the final zero-length
                            // write is harmless.
                            do
                            {
                                readbytes = base64Ms.Read(buffer, 0, blocSize);                               
                                totalbytes += readbytes;
                                aesCrypto.Write(buffer, 0, readbytes);
                                totalread += blocSize;
                            } while (readbytes > 0);

                            base64Ms.Close();
                        }
                        aesCrypto.FlushFinalBlock();
                        aesCrypto.Close();
                    }

                    encryptedText= Convert.ToBase64String(outFs.ToArray());
                    outFs.Close();
                }
                }
               
            }
            return encryptedText;

        }

        public static string DecryptText(string text, X509Certificate2 cert) {


            // The certificate must carry an accessible RSA private key, or this cast and the
            // unwrap below cannot succeed.
            RSACryptoServiceProvider rsaDecrypt = (RSACryptoServiceProvider) cert.PrivateKey;

            byte[] inputFilebytes = System.Convert.FromBase64String(text);
            string decriptedtext = "";

            using (var myAes = new AesManaged())
            {
                myAes.KeySize = 256;
                myAes.BlockSize = 128;
                myAes.Mode = CipherMode.CBC;
                
                byte[] lenk = new Byte[4];
                byte[] lenIV = new Byte[4];
              
                using (var base64Ms = new MemoryStream(inputFilebytes))
                {
                    base64Ms.Seek(0, SeekOrigin.Begin);
                    base64Ms.Seek(0, SeekOrigin.Begin);
                    base64Ms.Read(lenk, 0, 3);
                    base64Ms.Seek(4, SeekOrigin.Begin);
                    base64Ms.Read(lenIV, 0, 3);
                    int lenKey = BitConverter.ToInt32(lenk, 0);                    
                    int lenIVLoc = BitConverter.ToInt32(lenIV, 0);
                    // This applies the same bounds rule as DecryptFile, measured against the whole
                    // decoded input.
                    if (lenKey < 0 || lenIVLoc < 0 || lenKey > base64Ms.Length - 8 || lenIVLoc > base64Ms.Length - 8 - lenKey)
                    {
                        throw new CryptographicException("The encrypted data header is invalid.");
                    }
                    // The ciphertext starts after the header, wrapped key and IV. Example: 8 + 256
                    // + 16 = 280.
                    int startCy = lenKey + lenIVLoc + 8;
                    byte[] KeyEx = new byte[lenKey];
                    byte[] IV = new byte[lenIVLoc];
                    base64Ms.Seek(8, SeekOrigin.Begin);
                    base64Ms.Read(KeyEx, 0, lenKey);
                    base64Ms.Seek(8 + lenKey, SeekOrigin.Begin);
                    base64Ms.Read(IV, 0, lenIVLoc);
                    // Passing false selects PKCS#1 v1.5 padding, which matches the formatter used
                    // in the encryptors.
                    byte[] Key = rsaDecrypt.Decrypt(KeyEx, false);
                    // CreateDecryptor takes the unwrapped key and the IV read from the data, not
                    // the random values of myAes.
                    using (ICryptoTransform AESDecrypt = myAes.CreateDecryptor(Key, IV))
                    {
                    using (var Msmass = new MemoryStream())
                    {
                       
                        int Index = 0;
                        int transferBytes = 0;
                        int blockBytes = myAes.BlockSize / 8;
                        byte[] buffer = new byte[blockBytes];

                        base64Ms.Seek(startCy, SeekOrigin.Begin);

                        // Decryption runs in write mode, pushing ciphertext through the transform
                        // into Msmass.
                        using (var cryptstreamEn = new CryptoStream(Msmass, AESDecrypt, CryptoStreamMode.Write))
                        {
                            do
                            {

                                Index = base64Ms.Read(buffer, 0, blockBytes);                              
                                transferBytes += Index;
                                cryptstreamEn.Write(buffer, 0, Index);

                            } while (Index > 0);

                            // FlushFinalBlock checks and strips the PKCS7 padding and throws
                            // CryptographicException if the key or data is wrong.
                            cryptstreamEn.FlushFinalBlock();
                            cryptstreamEn.Close();
                        }

                        // The plaintext is decoded as UTF-8, mirroring the encoding EncryptText
                        // applied to its input.
                        decriptedtext = Encoding.UTF8.GetString(Msmass.ToArray());
                        Msmass.Close();
                    }

                    base64Ms.Close();
                    }
                }
             
           }
            return decriptedtext;




        }

    }
    }

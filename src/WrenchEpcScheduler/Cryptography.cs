/*
 * Wraps .NET symmetric encryption for strings and files, with every method returning 1 on success
 * and passing exception messages out through rsErr. The string methods derive a 32-byte key and a
 * 16-byte IV from a password with PasswordDeriveBytes. They then encrypt the UTF-16 bytes with
 * Rijndael and zero padding and carry the result as Base64. The file methods stream the input in
 * CHUNK-sized reads through a CryptoStream built from SymmetricAlgorithm.Create(), keyed by either
 * a 16-byte array or GenerateByteKey. Decryption only round-trips when it uses the matching
 * overload with the same password or key.
 */
using System;
using System.Text;
using System.Security;
using System.Security.Cryptography;
using System.IO;

namespace WrenchEpcScheduler
{
    public class Cryptography
    {
        //This Class works only with 128bit/16byte Keys, so that we are limiting the key length to
        //16 and if the key is less than 16 then padding some '0' string on the right side
        private static byte[] GenerateByteKey(String vsIn)
        {
            int iCnt = 0;
            int iLen = 0;
            byte[] ret = new byte[16];
            iLen = vsIn.Length;
            // Characters after the 16th are ignored, so two keys that agree in their first 16
            // characters produce the same byte key.
            if (iLen > 16) iLen = 16;
            for (iCnt = 0; iCnt < iLen;iCnt++)
            {
                try
                {
                    // Convert.ToByte(char) throws for characters above 255. The catch leaves that
                    // position at 0 and moves on; e.g. "ab€" gives 0x61, 0x62, 0x00. Positions
                    // past the key's length also keep the default 0.
                    ret[iCnt] = Convert.ToByte(vsIn[iCnt]);
                }
                catch { }

            }
            return ret;
        }

        public Cryptography()
        {
        }

        //==========================================================================================
        //Function 	: Encrypt
        //Purpose	: Encrypts input in vsIn & returns output in rsOut
        //Input 	: String
        //Output 	: Integer
        //==========================================================================================

        public static int Encrypt_String(String vsIn, ref String rsOut, ref String rsErr)
        {
            int iRet = -1;
            // This fixed text serves as the password and, through its length, as the salt source.
            // Decrypt_String must use the same text.
            string tSaltValue = "SALT_PLACEHOLDER";
            try
            {
                RijndaelManaged symmetricKey = new RijndaelManaged();
                // Zero padding fills the last 16-byte block with zero bytes; Decrypt_String
                // removes them by stripping NUL characters.
                symmetricKey.Padding = PaddingMode.Zeros;
               

                byte[] plainTextBytes = Encoding.Unicode.GetBytes(vsIn);
                // The salt is the ASCII digits of the password length; e.g. a 12-character
                // password gives the two salt bytes of "12".
                byte[] tSaltBytes = Encoding.ASCII.GetBytes(tSaltValue.Length.ToString());

                PasswordDeriveBytes tPassword = new PasswordDeriveBytes(tSaltValue, tSaltBytes);
                // The first GetBytes call gives the 32-byte key, and the second continues the same
                // derived stream for the 16-byte IV. Decryption must make the calls in the same
                // order.
                ICryptoTransform encryptor = symmetricKey.CreateEncryptor(tPassword.GetBytes(32), tPassword.GetBytes(16));

                MemoryStream memoryStream = new MemoryStream();
                CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
                cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                // FlushFinalBlock writes the last padded block, which must happen before ToArray
                // reads the stream.
                cryptoStream.FlushFinalBlock();
                byte[] cipherTextBytes = memoryStream.ToArray();
                memoryStream.Close();
                cryptoStream.Close();
                rsOut = Convert.ToBase64String(cipherTextBytes);
                iRet = 1;
            }
            catch (System.Exception exc)
            {
                rsErr = exc.Message;
            }
            return iRet;
        }

        /// <summary>
        /// Same as the overload above, but with the caller's password; only Decrypt_String with the
        /// same password reverses it. A null password throws at the Length read and returns -1.
        /// </summary>
        public static int Encrypt_String(String vsIn, String vsPassword, ref String rsOut, ref String rsErr)
        {
            int iRet = -1;
            try
            {
                RijndaelManaged symmetricKey = new RijndaelManaged();
                symmetricKey.Padding = PaddingMode.Zeros;

                byte[] plainTextBytes = Encoding.Unicode.GetBytes(vsIn);
                byte[] tSaltBytes = Encoding.ASCII.GetBytes(vsPassword.Length.ToString());

                PasswordDeriveBytes tPassword = new PasswordDeriveBytes(vsPassword, tSaltBytes);
                ICryptoTransform encryptor = symmetricKey.CreateEncryptor(tPassword.GetBytes(32), tPassword.GetBytes(16));

                MemoryStream memoryStream = new MemoryStream();
                CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
                cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                cryptoStream.FlushFinalBlock();
                byte[] cipherTextBytes = memoryStream.ToArray();
                memoryStream.Close();
                cryptoStream.Close();
                rsOut = Convert.ToBase64String(cipherTextBytes);
                iRet = 1;
            }
            catch (System.Exception exc)
            {
                rsErr = exc.Message;
            }
            return iRet;
        }

        //Encryption With fixed key
        public static int Encrypt_File(String inName, String outName, ref String rsErr)
        {
            int iRet = -1;

            //Need to read CHUNK bytes in each go
            byte[] barr = new byte[CHUNK];

            //How much we have read
            long totalRead = 0;
            int size = 0;
            long nFileLen = 0;
            // Used as the key, with toSaltBytes as the IV. The no-key Decrypt_File builds the same
            // two arrays, which is what lets the pair round-trip.
            byte[] tPublicKey = new byte[16]; // key placeholder
            byte[] toSaltBytes = new byte[16]; // salt placeholder
            FileStream fin = null, fout = null;

            try
            {
                fin = new FileStream(inName, FileMode.Open, FileAccess.Read);
                // OpenOrCreate followed by SetLength(0) truncates an existing output file, so no
                // old bytes remain past the new end.
                fout = new FileStream(outName, FileMode.OpenOrCreate, FileAccess.Write);
                fout.SetLength(0);
                nFileLen = fin.Length;
                // Create() returns the runtime's default algorithm with its default padding, not
                // the zero padding of the string methods. With a 16-byte block, a 100-byte file
                // encrypts to 112 bytes.
                SymmetricAlgorithm symmetricKey = SymmetricAlgorithm.Create();
                CryptoStream csout = new CryptoStream(fout, symmetricKey.CreateEncryptor(tPublicKey, toSaltBytes), CryptoStreamMode.Write);
                // Stops once the bytes read reach the length taken at open; e.g. a 150-byte file
                // is read as 64, 64 and 22 bytes.
                while (totalRead < nFileLen)
                {
                    size = fin.Read(barr, 0, CHUNK);
                    csout.Write(barr, 0, size);
                    totalRead += size;
                }
                // Closing csout writes the final padded block to fout; it has to close before fout
                // does.
                csout.Close();
                fout.Close();
                fin.Close();
                iRet = 1;
            }
            catch (System.Exception exc)
            {
                // On failure csout is never closed, so the output file keeps only what was written
                // before the error.
                rsErr = exc.Message;
                if (fout != null) fout.Close();
                if (fin != null) fin.Close();
            }
            return iRet;
        }
        //Encryption with the key
        public static int Encrypt_File(String inName, String outName, String vsKey, ref String rsErr)
        {
            int iRet = -1;

            //Need to read CHUNK bytes in each go
            byte[] barr = new byte[CHUNK];

            //How much we have read
            long totalRead = 0;
            int size = 0;
            long nFileLen = 0;
            byte[] _Key = null;
            byte[] toSaltBytes = new byte[16]; // salt placeholder
            FileStream fin = null, fout = null;
            try
            {
                // GenerateByteKey turns vsKey into the 16-byte key. A null vsKey throws here
                // before any file is opened.
                _Key = GenerateByteKey(vsKey);
                fin = new FileStream(inName, FileMode.Open, FileAccess.Read);
                fout = new FileStream(outName, FileMode.OpenOrCreate, FileAccess.Write);
                fout.SetLength(0);
                nFileLen = fin.Length;
                SymmetricAlgorithm symmetricKey = SymmetricAlgorithm.Create();
                CryptoStream csout = new CryptoStream(fout, symmetricKey.CreateEncryptor(_Key, toSaltBytes), CryptoStreamMode.Write);
                while (totalRead < nFileLen)
                {
                    size = fin.Read(barr, 0, CHUNK);
                    csout.Write(barr, 0, size);
                    totalRead += size;
                }

                csout.Close();
                fout.Close();
                fin.Close();
                iRet = 1;
            }
            catch (System.Exception exc)
            {
                rsErr = exc.Message;
                if (fout != null) fout.Close();
                if (fin != null) fin.Close();
            }
            return iRet;
        }

        //==========================================================================================
        //Function 	: Decrypt
        //Purpose	: Decrypts input in vsIn & returns output in rsOut
        //Input 	: String
        //Output 	: Integer
        //==========================================================================================
        public static int Decrypt_String(String vsIn, ref String rsOut, ref String rsErr)
        {
            int iRet = -1;
            string tSaltValue = "SALT_PLACEHOLDER";
            try
            {
                RijndaelManaged symmetricKey = new RijndaelManaged();
                symmetricKey.Padding = PaddingMode.Zeros;
                // Text that is not valid Base64 throws FormatException, reported through rsErr
                // with -1.
                byte[] cipherTextBytes = Convert.FromBase64String(vsIn);
                byte[] tSaltBytes = Encoding.ASCII.GetBytes(tSaltValue.Length.ToString());

                PasswordDeriveBytes tPassword = new PasswordDeriveBytes(tSaltValue, tSaltBytes);
                ICryptoTransform decryptor = symmetricKey.CreateDecryptor(tPassword.GetBytes(32), tPassword.GetBytes(16));

                MemoryStream memoryStream = new MemoryStream(cipherTextBytes);
                CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
                // With zero padding the plaintext is never longer than the ciphertext, so a buffer
                // of cipherTextBytes.Length is large enough.
                byte[] plainTextBytes = new byte[cipherTextBytes.Length];
                Int32 decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                memoryStream.Close();
                cryptoStream.Close();
                // Decodes as UTF-16 to match Encrypt_String. E.g. "ab" is 4 bytes padded to 16,
                // which decode to "ab" plus six NULs that Replace removes. Any NUL in the original
                // string is removed as well.
                rsOut = Encoding.Unicode.GetString(plainTextBytes, 0, decryptedByteCount).Replace("\0", "");
                iRet = 1;
            }
            catch (System.Exception exc)
            {
                rsErr = exc.Message;
            }
            return iRet;
        }
        /// <summary>
        /// Reverses the password overload of Encrypt_String only when given the same password,
        /// since both the key and the salt come from it.
        /// </summary>
        public static int Decrypt_String(String vsIn, String vsPassword, ref String rsOut, ref String rsErr)
        {
            int iRet = -1;

            try
            {
                RijndaelManaged symmetricKey = new RijndaelManaged();
                symmetricKey.Padding = PaddingMode.Zeros;
                byte[] cipherTextBytes = Convert.FromBase64String(vsIn);
                byte[] tSaltBytes = Encoding.ASCII.GetBytes(vsPassword.Length.ToString());

                PasswordDeriveBytes tPassword = new PasswordDeriveBytes(vsPassword, tSaltBytes);
                ICryptoTransform decryptor = symmetricKey.CreateDecryptor(tPassword.GetBytes(32), tPassword.GetBytes(16));

                MemoryStream memoryStream = new MemoryStream(cipherTextBytes);
                CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
                byte[] plainTextBytes = new byte[cipherTextBytes.Length];
                Int32 decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                memoryStream.Close();
                cryptoStream.Close();
                rsOut = Encoding.Unicode.GetString(plainTextBytes, 0, decryptedByteCount).Replace("\0", "");
                iRet = 1;
            }
            catch (System.Exception exc)
            {
                rsErr = exc.Message;
            }
            return iRet;
        }
        /// <summary>
        /// Reverses the no-key Encrypt_File by writing through the decryptor, so ciphertext read
        /// from inName is decrypted as it reaches outName. It returns 0 rather than -1 on failure.
        /// </summary>
        public static int Decrypt_File(String inName, String outName, ref String rsErr)
        {
            int iRet = 0;
            int read = 0;
            long totalRead = 0;
            long orgLen = 0;
            byte[] barr = new byte[CHUNK];

            byte[] tPublicKey = new byte[16]; // key placeholder
            byte[] toSaltBytes = new byte[16]; // salt placeholder
            FileStream fin = null, fout = null;

            try
            {
                fin = new FileStream(inName, FileMode.Open, FileAccess.Read);
                fout = new FileStream(outName, FileMode.OpenOrCreate, FileAccess.Write);
                fout.SetLength(0);
                orgLen = fin.Length;
                SymmetricAlgorithm symmetricKey = SymmetricAlgorithm.Create();
                CryptoStream cs = new CryptoStream(fout, symmetricKey.CreateDecryptor(tPublicKey, toSaltBytes), CryptoStreamMode.Write);
                while (totalRead < orgLen)
                {
                    read = fin.Read(barr, 0, CHUNK);
                    cs.Write(barr,0, read);
                    totalRead += read;
                }

                // Closing cs processes the final block and removes its padding. Ciphertext with a
                // wrong key or broken padding throws here, leaving outName incomplete.
                cs.Close();
                fout.Close();
                fin.Close();
                iRet = 1;
            }
            catch (System.Exception exc)
            {
                rsErr = exc.Message;
                if (fout != null) fout.Close();
                if (fin != null) fin.Close();
            }
            return iRet;
        }
        /// <summary>
        /// Must be given the same vsKey as Encrypt_File; only its first 16 characters matter.
        /// </summary>
        public static int Decrypt_File(String inName, String outName, String vsKey, ref String rsErr)
        {
            int iRet = 0;
            int read = 0;
            long totalRead = 0;
            long orgLen = 0;
            byte[] barr = new byte[CHUNK];
            byte[] _Key = null;
            byte[] toSaltBytes = new byte[16]; // salt placeholder
            FileStream fin = null, fout = null;

            try
            {
                _Key = GenerateByteKey(vsKey);
                fin = new FileStream(inName, FileMode.Open, FileAccess.Read);
                fout = new FileStream(outName, FileMode.OpenOrCreate, FileAccess.Write);
                fout.SetLength(0);
                orgLen = fin.Length;
                SymmetricAlgorithm symmetricKey = SymmetricAlgorithm.Create();
                CryptoStream cs = new CryptoStream(fout, symmetricKey.CreateDecryptor(_Key, toSaltBytes), CryptoStreamMode.Write);
                while (totalRead < orgLen)
                {
                    read = fin.Read(barr, 0, CHUNK);
                    cs.Write(barr, 0, read);
                    totalRead += read;
                }

                cs.Close();
                fout.Close();
                fin.Close();
                iRet = 1;
            }
            catch (System.Exception exc)
            {
                rsErr = exc.Message;
                if (fout != null) fout.Close();
                if (fin != null) fin.Close();
            }
            return iRet;
        }

        /// <summary>
        /// Read size for the file methods. CryptoStream buffers partial blocks across writes, so
        /// any positive size gives the same output.
        /// </summary>
        const int CHUNK = 64;
    }
}

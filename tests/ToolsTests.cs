/*
 * Runs xUnit checks against the Pop3 library's string and file encryption, its log writer and a
 * file-name cleaner. The encryption checks read results through return codes and ref error
 * strings, and require text and random bytes to come back unchanged after a round trip. The log
 * check deletes a fixed file beside the program first, so the line count starts from zero.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Pop3;
using Xunit;

namespace WrenchEpcScheduler.Tests
{
    public class CryptographyTests
    {
        [Fact]
        public void StringsComeBackWithTheFixedKeyAndWithAPassword()
        {
            string sCipher = string.Empty, sPlain = string.Empty, sErr = string.Empty;
            Assert.Equal(1, Cryptography.Encrypt_String("hello world", ref sCipher, ref sErr));
            Assert.Equal(1, Cryptography.Decrypt_String(sCipher, ref sPlain, ref sErr));
            Assert.Equal("hello world", sPlain);

            // The same text is then run through the password overloads, and sCipher is
            // overwritten, so the fixed-key and password paths each must decode to "hello world".
            Assert.Equal(1, Cryptography.Encrypt_String("hello world", "pw", ref sCipher, ref sErr));
            Assert.Equal(1, Cryptography.Decrypt_String(sCipher, "pw", ref sPlain, ref sErr));
            Assert.Equal("hello world", sPlain);
        }

        [Fact]
        public void InputThatIsNotBase64GivesTheMessage()
        {
            string sPlain = string.Empty, sErr = string.Empty;
            // The space and "!" lie outside the Base64 alphabet, so decoding must fail with -1 and
            // a filled error message.
            Assert.Equal(-1, Cryptography.Decrypt_String("not base64!", ref sPlain, ref sErr));
            Assert.NotEmpty(sErr);
        }

        [Fact]
        public void FilesComeBackByteForByteWithTheFixedKeyAndWithAKey()
        {
            string sIn = Path.GetTempFileName(), sEncrypted = Path.GetTempFileName(), sOut = Path.GetTempFileName(), sErr = string.Empty;
            byte[] pbData = new byte[1000];
            // Seed 7 makes the 1000 bytes the same on every run.
            new Random(7).NextBytes(pbData);
            File.WriteAllBytes(sIn, pbData);

            Assert.Equal(1, Cryptography.Encrypt_File(sIn, sEncrypted, ref sErr));
            // The encrypted file must differ from the plain bytes, so a plain copy would not pass.
            Assert.NotEqual(pbData, File.ReadAllBytes(sEncrypted));
            Assert.Equal(1, Cryptography.Decrypt_File(sEncrypted, sOut, ref sErr));
            Assert.Equal(pbData, File.ReadAllBytes(sOut));

            Assert.Equal(1, Cryptography.Encrypt_File(sIn, sEncrypted, "secret", ref sErr));
            Assert.Equal(1, Cryptography.Decrypt_File(sEncrypted, sOut, "secret", ref sErr));
            Assert.Equal(pbData, File.ReadAllBytes(sOut));
        }

        [Fact]
        public void AMissingInputFileGivesTheMessageAndNoSuccess()
        {
            // A fresh GUID name in the temp folder gives a path where no file exists.
            string sMissing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), sErr = string.Empty;
            Assert.Equal(-1, Cryptography.Encrypt_File(sMissing, sMissing + ".out", ref sErr));
            Assert.Contains("Could not find", sErr);
            sErr = string.Empty;
            // The password overload of Decrypt_File is expected to return 0 here rather than -1,
            // and clearing sErr first means Contains sees only this call's message.
            Assert.Equal(0, Cryptography.Decrypt_File(sMissing, sMissing + ".out", "secret", ref sErr));
            Assert.Contains("Could not find", sErr);
        }
    }

    public class LogWriterTests
    {
        [Fact]
        public void LogFileBesideTheProgramGetsStartAndEndEntriesWithDividers()
        {
            string sLogFile = Path.Combine(Application.StartupPath, "Pop3Log.txt");
            File.Delete(sLogFile);
            LogWriter oLogWriter = new LogWriter();
            oLogWriter.CreateLogFile();
            Assert.True(File.Exists(sLogFile));

            oLogWriter.WriteMailLog("fetch", true);
            oLogWriter.WriteMailLog("done", false);
            string[] psLines = File.ReadAllLines(sLogFile);
            // Each WriteMailLog call is expected to add an entry line and a divider, so two calls
            // give four lines.
            Assert.Equal(4, psLines.Length);
            Assert.StartsWith(" Start :fetch At ", psLines[0]);
            Assert.StartsWith(" End :done At ", psLines[2]);
            Assert.Equal(psLines[1], psLines[3]);
            Assert.StartsWith("####", psLines[1]);
        }
    }

    public class FileNameTests
    {
        [Fact]
        public void EachIllegalCharacterBecomesASpace()
        {
            // The eleven characters / \ : * ? " < > | tab and newline each become one space
            // between the twelve letters.
            Assert.Equal("a b c d e f g h i j k l", new FetchMail().RemoveIllegalCharacters_In_FileNames("a/b\\c:d*e?f\"g<h>i|j\tk\nl"));
        }
    }
}

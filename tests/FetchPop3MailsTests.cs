/*
 * Runs SchedulerTools.FetchPop3Mails end to end and checks what each pass files in the database
 * and the file store. The constructor empties the mailbox and the filing tables and seeds a user,
 * an order resource and a DP_LEVEL_DOC row. Each test then drops raw mails into the mailbox folder
 * with Deliver, runs one or two passes through Fetch, and reads rows back with Scalar. All tests
 * share the mailbox, the database and the folders, so the assembly attribute runs them one at a
 * time, and each test's changes are wiped or undone before the next.
 */
using System;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WrenchEpcScheduler.Tests
{
    //Runs SchedulerTools.FetchPop3Mails against the database and the POP3 mailbox that setup.sh starts
    public class FetchPop3MailsTests
    {
        /// <summary>
        /// Maildir of the mailbox the POP3 server reads; as the Maildir layout has it, new holds
        /// delivered mail and cur holds mail a client has seen.
        /// </summary>
        private const string Maildir = "/var/tmp/wrench-mail/wrench/Maildir/";
        /// <summary>
        /// Starts with a line break so it can follow a To or Cc header in Deliver; the assertions
        /// expect this instant as a local time.
        /// </summary>
        private const string Dated = "\r\nDate: Sat, 12 Dec 2026 10:15:00 +0000";

        public FetchPop3MailsTests()
        {
            //OpenConfig reads WrenchConfig.xml beside the running program, here the test host
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WrenchConfig.xml"), Path.Combine(Application.StartupPath, "WrenchConfig.xml"), true);
            // Both folders are emptied so that a test sees only the mails it delivers itself.
            foreach (string sFile in Directory.GetFiles(Maildir + "new")) File.Delete(sFile);
            foreach (string sFile in Directory.GetFiles(Maildir + "cur")) File.Delete(sFile);
            // Clears every table the passes write to and sets all SYS_COUNTERS back to zero, so
            // numbering restarts in each test; the scalar result of this batch is ignored.
            Scalar("TRUNCATE FETCH_MAIL_DETAILS, DP_LEVEL_DOC, USER_MSTR, ORDER_RESOURCES, GENO_FETCH_MAIL, DOC_INFO, DOC_CORRESPONDENCE, CORRESPONDENCE_RECIPIENTS,"
                + " CORRESPONDENCE_EXT_RECIPIENTS, PROJECT_MAIL_DETAILS, FILE_STORE, PROJECT_CORRESPONDENCE;"
                + " UPDATE SYS_COUNTERS SET COUNTER_VALUE = 0;"
                + " INSERT INTO USER_MSTR VALUES ('ANN', 'Ann Lee', 'ann@site.test'); INSERT INTO ORDER_RESOURCES VALUES (1, 'ADMIN', NULL);"
                + " INSERT INTO DP_LEVEL_DOC VALUES (7, 3, 1)");
        }

        [Fact]
        public void ProjectMailIsFiledWithFilesLinksAndLastUidThenNotAgain()
        {
            // One mail goes to the seeded user and one to an outside address with an attachment,
            // so a single pass covers both recipient kinds and both file kinds.
            Deliver("Drawing review", "To: Ann Lee <ann@site.test>" + Dated, null);
            Deliver("Site photos", "To: someone@outside.test" + Dated, "notes.txt");
            string sLog = string.Empty;
            // PROJECT with geno key 0 and no deletion; Fetch always asks for project 1.
            Assert.Equal(string.Empty, Fetch(NucleusEnumerators.ProcessType.PROJECT, 0, 0, ref sLog));

            // Both mails become correspondence documents, DOC_TYPE 2, of order 1.
            Assert.Equal(2L, Scalar("SELECT count(*) FROM DOC_INFO JOIN DOC_CORRESPONDENCE USING (IDOC_ID) WHERE ORDER_ID = 1 AND DOC_TYPE = 2"));
            // An address that matches a user is stored as that user's id; one that matches none is
            // stored as the address itself.
            Assert.Equal("ANN", Scalar("SELECT MAIL_TO FROM DOC_CORRESPONDENCE WHERE MAIL_SUBJECT = 'Drawing review'"));
            Assert.Equal("someone@outside.test", Scalar("SELECT MAIL_TO FROM DOC_CORRESPONDENCE WHERE MAIL_SUBJECT = 'Site photos'"));
            // The mail body is kept in the file store under the subject plus .html.
            Assert.Contains("Photos of the site", File.ReadAllText((string)Scalar("SELECT STORE_PATH FROM FILE_STORE WHERE FILE_NAME = 'Site photos.html'")));
            // The attachment is stored with its content intact as associated sequence 1 of the
            // document's file.
            Assert.Equal("site notes", File.ReadAllText((string)Scalar("SELECT STORE_PATH FROM FILE_STORE JOIN DOC_INFO USING (FILE_ID) WHERE ASSOCIATED_SEQ = 1")).Trim());
            Assert.Equal(2L, Scalar("SELECT count(*) FROM PROJECT_CORRESPONDENCE JOIN DOC_CORRESPONDENCE USING (CORR_ID) WHERE ORDER_ID = 1"));
            Assert.Equal(2L, Scalar("SELECT count(*) FROM PROJECT_MAIL_DETAILS JOIN DOC_CORRESPONDENCE USING (CORR_ID) WHERE ORDER_ID = 1 AND UNIQUE_ID = UNIQUE_MAIL_ID"));
            // The order resource's MAIL_FETCH_ON takes the mail's Date header as a local time.
            Assert.Equal(new DateTimeOffset(2026, 12, 12, 10, 15, 0, TimeSpan.Zero).LocalDateTime, Scalar("SELECT MAIL_FETCH_ON FROM ORDER_RESOURCES"));
            // The project's FETCH_MAIL_DETAILS row holds the UID of the mail filed last, the one
            // with the highest CORR_ID.
            Assert.Equal(Scalar("SELECT UNIQUE_MAIL_ID FROM DOC_CORRESPONDENCE ORDER BY CORR_ID DESC LIMIT 1"), Scalar("SELECT UNIQUE_MAIL_ID FROM FETCH_MAIL_DETAILS WHERE OBJECT_TYPE = 5 AND OBJECT_ID = 1"));
            // A successful pass leaves no file in the temp folder.
            Assert.Empty(Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WRENCH TEMP")));

            // A second pass over the same mailbox adds no document.
            Assert.Equal(string.Empty, Fetch(NucleusEnumerators.ProcessType.PROJECT, 0, 0, ref sLog));
            Assert.Equal(2L, Scalar("SELECT count(*) FROM DOC_INFO"));
        }

        [Fact]
        public void MailAlreadyFiledForTheProjectIsSkipped()
        {
            string sLog = string.Empty;
            // This pass meets the same mail again, so it must recognise the mail as already filed.
            FileThenForgetLastUid(ref sLog);

            Assert.Equal(string.Empty, Fetch(NucleusEnumerators.ProcessType.PROJECT, 0, 0, ref sLog));
            Assert.Contains("Mail Already existing in Wrench", sLog);
            Assert.Equal(1L, Scalar("SELECT count(*) FROM DOC_INFO"));
        }

        [Fact]
        public void MissingConfigFileStopsTheFetchWithAnError()
        {
            // Only the copy beside the test host is removed; the constructor copies it back for
            // the next test, since xUnit builds a new instance for each test.
            File.Delete(Path.Combine(Application.StartupPath, "WrenchConfig.xml"));
            Deliver("Drawing review", "To: ann@site.test" + Dated, null);
            string sLog = string.Empty;
            // FetchPop3Mails still returns 1; the failure shows only in the error text, and no
            // document is written.
            Assert.StartsWith("Failed to get previous mail details.", Fetch(NucleusEnumerators.ProcessType.PROJECT, 0, 0, ref sLog));
            Assert.Equal(0L, Scalar("SELECT count(*) FROM DOC_INFO"));
        }

        [Fact]
        public void SiteEngineeringMailIsFiledConfidentialReleasedWithRecipientsAndFetchDate()
        {
            // The Cc goes to an outside address, so one pass fills both the internal and the
            // external recipient tables.
            Deliver("Pump datasheet", "To: Ann Lee <ann@site.test>\r\nCc: ext@outside.test" + Dated, null);
            string sLog = string.Empty;
            Assert.Equal(string.Empty, Fetch(NucleusEnumerators.ProcessType.SITEENGG, 7, 0, ref sLog));

            // Expects the document released, REV_SERIES_ID 3, CORR_SOURCE 1 and confidential, with
            // the user as internal recipient (type 0) and the Cc address as external recipient
            // (type 1).
            Assert.Equal("1|3|1|1|ANN|ext@outside.test", Scalar("SELECT concat_ws('|', IS_RELEASED, REV_SERIES_ID, CORR_SOURCE, IS_CONFIDENTIAL, r.RECIPIENTS, e.RECIPIENTS)"
                + " FROM DOC_INFO JOIN DOC_CORRESPONDENCE c USING (IDOC_ID) JOIN CORRESPONDENCE_RECIPIENTS r ON r.CORR_ID = c.CORR_ID AND r.RECIPIENTS_TYPE = 0"
                + " JOIN CORRESPONDENCE_EXT_RECIPIENTS e ON e.CORR_ID = c.CORR_ID AND e.RECIPIENTS_TYPE = 1 WHERE GENO_KEY = 7"));
            // The last fetched UID is kept per object type and object id, here 10 and the geno
            // key.
            Assert.Equal(1L, Scalar("SELECT count(*) FROM FETCH_MAIL_DETAILS WHERE OBJECT_TYPE = 10 AND OBJECT_ID = 7"));
            Assert.Equal(new DateTimeOffset(2026, 12, 12, 10, 15, 0, TimeSpan.Zero).LocalDateTime, Scalar("SELECT MAIL_FETCH_ON FROM GENO_FETCH_MAIL WHERE GENO_KEY = 7"));

            // A mail dated a day later is filed too, and the geno key's single GENO_FETCH_MAIL row
            // moves to the newer date instead of gaining a second row.
            Deliver("Pump datasheet rev B", "To: ann@site.test\r\nDate: Sun, 13 Dec 2026 09:00:00 +0000", null);
            Assert.Equal(string.Empty, Fetch(NucleusEnumerators.ProcessType.SITEENGG, 7, 0, ref sLog));
            Assert.Equal(2L, Scalar("SELECT count(*) FROM DOC_INFO WHERE GENO_KEY = 7"));
            Assert.Equal(new DateTimeOffset(2026, 12, 13, 9, 0, 0, TimeSpan.Zero).LocalDateTime, Scalar("SELECT max(MAIL_FETCH_ON) FROM GENO_FETCH_MAIL"));
            Assert.Equal(1L, Scalar("SELECT count(*) FROM GENO_FETCH_MAIL"));
        }

        [Fact]
        public void DeleteFlagDeletesFetchedAndAlreadyFiledMailFromTheServer()
        {
            string sLog = string.Empty;
            // The first mail is met again as already filed, and the new mail after it is filed as
            // well.
            FileThenForgetLastUid(ref sLog);
            Deliver("Site photos", "To: ann@site.test" + Dated, "notes.txt");

            // With the delete flag set, both mails leave the mailbox, the already filed one
            // included, while only the new one adds a document.
            Assert.Equal(string.Empty, Fetch(NucleusEnumerators.ProcessType.PROJECT, 0, 1, ref sLog));
            Assert.Equal(2L, Scalar("SELECT count(*) FROM DOC_INFO"));
            Assert.Empty(Directory.GetFiles(Maildir + "new"));
            Assert.Empty(Directory.GetFiles(Maildir + "cur"));
        }

        [Fact]
        public void MailToAnAddressWithAQuoteIsFiledUnderAFrenchCulture()
        {
            // The apostrophe must reach MAIL_TO as a single quote.
            Deliver("Drawing review", "To: o'brien@outside.test" + Dated, null);
            string sLog = string.Empty;
            CultureInfo oCulture = Thread.CurrentThread.CurrentCulture;
            // fr-FR writes dates day first, so the stored receipt date must not depend on the
            // thread's culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
            try
            {
                Assert.Equal(string.Empty, Fetch(NucleusEnumerators.ProcessType.PROJECT, 0, 0, ref sLog));
            }
            finally
            {
                // Restored in finally so that a failed assertion can't leave later tests running
                // under the French culture.
                Thread.CurrentThread.CurrentCulture = oCulture;
            }
            Assert.Equal("o'brien@outside.test", Scalar("SELECT MAIL_TO FROM DOC_CORRESPONDENCE"));
            Assert.Equal(new DateTimeOffset(2026, 12, 12, 10, 15, 0, TimeSpan.Zero).LocalDateTime, Scalar("SELECT MAIL_RECEIPT_DATE FROM DOC_CORRESPONDENCE"));
        }

        [Fact]
        public void MailThatFailsToBeFiledIsReportedAndNotMarkedFetched()
        {
            //A file where the file store folder should be makes storing the mail's file fail; the mail's temp files stay
            string sStore = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Setting("FILE_STORE_FOLDER"));
            // Created first so that Move has a folder to set aside even before any file was
            // stored.
            Directory.CreateDirectory(sStore);
            // The real store is moved aside with its contents, ready for the restore in finally.
            Directory.Move(sStore, sStore + " kept");
            File.WriteAllText(sStore, string.Empty);
            try
            {
                Deliver("Drawing review", "To: ann@site.test" + Dated, null);
                string sLog = string.Empty;
                // The error comes back while FetchPop3Mails returns 1, the log names the failed
                // save, and with no FETCH_MAIL_DETAILS row the mail is not marked fetched.
                Assert.NotEqual(string.Empty, Fetch(NucleusEnumerators.ProcessType.PROJECT, 0, 0, ref sLog));
                Assert.Contains("Saving of fetched mail to wrench failed", sLog);
                Assert.Equal(0L, Scalar("SELECT count(*) FROM FETCH_MAIL_DETAILS"));
            }
            finally
            {
                // The blocking file goes first, since Directory.Move throws when the target path
                // exists.
                File.Delete(sStore);
                Directory.Move(sStore + " kept", sStore);
                // The failed mail's temp files are deleted so they don't reach later tests.
                foreach (string sFile in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Setting("MAIL_TEMP_FOLDER")))) File.Delete(sFile);
            }
        }

        //Files one mail for project 1, then forgets the last fetched UID, so that the next run fetches that mail again
        private static void FileThenForgetLastUid(ref string rsLog)
        {
            Deliver("Drawing review", "To: ann@site.test" + Dated, null);
            Fetch(NucleusEnumerators.ProcessType.PROJECT, 0, 0, ref rsLog);
            // This removes the stored UID of every object, not just that of project 1.
            Scalar("DELETE FROM FETCH_MAIL_DETAILS");
        }

        private static string Fetch(NucleusEnumerators.ProcessType eObjectType, int iGenokey, int iDeleteMails, ref string rsLog)
        {
            DataSet oDsPop3Mails = null;
            string sErr = string.Empty;
            // Project id is always 1. FetchPop3Mails must return 1 even when the pass fails, so
            // callers read failure from the returned error text, which is empty on success.
            Assert.Equal(1, new SchedulerTools().FetchPop3Mails(ref oDsPop3Mails, Setting("POP3_USER"), Setting("POP3_PASSWORD"), Setting("POP3_SERVER"),
                Convert.ToInt32(Setting("POP3_PORT")), iGenokey, (int)eObjectType, 1, iDeleteMails, ref rsLog, ref sErr));
            return sErr;
        }

        //Drops a mail from bob@outside.test into the mailbox, with a text attachment when sAttachment names one
        private static void Deliver(string sSubject, string sHeaders, string sAttachment)
        {
            // Every mail has the same sender and a plain text body part; an attachment, when
            // named, always holds the same text that the attachment assertions check.
            string sMail = "From: Bob <bob@outside.test>\r\n" + sHeaders + "\r\nSubject: " + sSubject
                + "\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=b\r\n\r\n"
                + "--b\r\nContent-Type: text/plain\r\n\r\nPhotos of the site\r\n"
                + (sAttachment == null ? string.Empty : "--b\r\nContent-Type: text/plain\r\nContent-Disposition: attachment; filename=" + sAttachment + "\r\n\r\nsite notes\r\n")
                + "--b--\r\n";
            // A new file with a unique name in new is a delivered mail in Maildir, so no sending
            // step is needed.
            File.WriteAllText(Maildir + "new/" + Guid.NewGuid().ToString("N"), sMail);
        }

        private static object Scalar(string sSQL)
        {
            // Opens its own connection with the same WRENCH_DB setting the program uses.
            // ExecuteScalar gives the first column of the first row, or null when there is none,
            // and PostgreSQL's count(*) comes back as a long, hence 2L in the assertions.
            using (NpgsqlConnection oCon = new NpgsqlConnection(Setting("WRENCH_DB")))
            {
                oCon.Open();
                return new NpgsqlCommand(sSQL, oCon).ExecuteScalar();
            }
        }

        private static string Setting(string sKey)
        {
            // Reads the test host's appSettings, which carries the keys the program's config uses.
            return ConfigurationManager.AppSettings[sKey];
        }
    }
}

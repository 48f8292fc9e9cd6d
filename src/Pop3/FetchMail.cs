/*
 * Pulls mails one at a time through Nucleus_GateWay.FetchMail and hands each one to
 * SchedulerTools.SaveMailDetails. For each object type and object ID, the server UID of the last
 * saved mail is kept in FETCH_MAIL_DETAILS and sent back as MAIL_SERVER_UID on the next request.
 * Each pass of FetchPop3MailNucleus does the same steps in order: read the stored UID, build an
 * INPUT_MAIN request row, fetch, rename the returned tables and columns, copy them into the
 * caller's DataSet, save, then update or insert the stored UID. A failed fetch, an empty result, a
 * failed save or an exception ends the loop. Progress goes to sLog and errors to sErr.
 */
using System;
using System.Data;
using System.Linq;
using WrenchEpcScheduler;

namespace Pop3
{
    public class FetchMail
    {
        #region ++ Class Variables ++ -----------------------------------------------
        /// <summary>
        /// Defaults to 110; FetchPop3MailNucleus does not read it, and of these settings it reads
        /// only SUserName.
        /// </summary>
        private int iPortNo = 110;
        private string sUserName = string.Empty;
        private string sPassword = string.Empty;
        private string sServerName = string.Empty;
        private string sDownloadPath = string.Empty;

        public int IPortNo { get { return iPortNo; } set { iPortNo = value; } }

        public string SUserName { get { return sUserName; } set { sUserName = value; } }

        public string SPassword { get { return sPassword; } set { sPassword = value; } }

        public string SServerName { get { return sServerName; } set { sServerName = value; } }

        public string SDownloadPath { get { return sDownloadPath; } set { sDownloadPath = value; } }
        #endregion

        #region ++ Class Methods&Functions ++ ---------------------------------------

        /// <summary>
        /// No value is returned, so callers learn of failure only through sErr and sLog.
        /// iDeleteMails is only forwarded to SaveMailDetails. After at least one saved mail, the
        /// caller's DataSet comes back with its tables emptied. If a save failed, that mail's rows
        /// remain in it.
        /// </summary>
        public void FetchPop3MailNucleus(ref DataSet oDsPop3Mails, int iGenokey, int iObjectType, int iProjectID, int iDeleteMails, ref String sLog, ref String sErr)
        {
            // iResult and iCounterID are reused on every pass; iCounterID is reset before each
            // GetNextID call.
            int iResult = 0;
            int iCounterID = -1;
            string[] sSQLs = new string[1];
            Nucleus_GateWay Fetch = new Nucleus_GateWay();
            DataSet oDsSchema = new DataSet();
            DataSet oDsPop3MailsNucleus = new DataSet();
            DataRow dRow = null;
            DataTable oDt = null;
            int iObjectID = -1;
            int[] iRets = new int[1];
            bool bDoLoop = true;
            SchedulerTools oSchedTools = new SchedulerTools();
            DataSet odsPrevMailDetails = null;
            try
            {
                // iObjectID picks the FETCH_MAIL_DETAILS row. For any other object type it stays
                // -1, and the request row's OBJECT_ID and OBJECT_TYPE are left unset.
                if (iObjectType == Convert.ToInt32(WrenchEpcScheduler.NucleusEnumerators.ProcessType.PROJECT))
                {
                    iObjectID = iProjectID;
                }
                else if (iObjectType == Convert.ToInt32(WrenchEpcScheduler.NucleusEnumerators.ProcessType.SITEENGG))
                {
                    iObjectID = iGenokey;
                }
                // Each pass handles one mail. bDoLoop is only cleared just before a break, so the
                // loop really ends through those breaks or through an exception.
                while(bDoLoop)
                {
                    //get previous mail UID
                    string sPrevMailUID = string.Empty;
                    // The stored UID is read again on every pass, so the UID written at the end of
                    // the previous pass is the one sent with the next request.
                    sSQLs[0] = "*"
                                    + ", SELECT UNIQUE_MAIL_ID"
                                    + " FROM FETCH_MAIL_DETAILS"
                                    + " WHERE OBJECT_TYPE = " + iObjectType
                                    + " AND OBJECT_ID =" + iObjectID;
                    // GetData must return 1; any other result throws and ends the whole run in the
                    // catch below.
                    if (!(oSchedTools.GetData(sSQLs, ref odsPrevMailDetails, ref sErr) == 1))
                        throw new ApplicationException("Failed to get previous mail details." + sErr.ToString());
                    // Only the first row is used. No row means nothing has been saved yet for this
                    // object, so an empty UID is sent and the insert branch runs later.
                    if (odsPrevMailDetails != null && odsPrevMailDetails.Tables[0].Rows.Count > 0)
                    {
                        sPrevMailUID = odsPrevMailDetails.Tables[0].Rows[0]["UNIQUE_MAIL_ID"].ToString();
                    }
                    // The schema supplies the INPUT_MAIN table the request row must fit; any other
                    // return code throws.
                    if (!(Fetch.GetSchemaFetchMail(ref oDsSchema, ref sErr) == NucleusEnumerators.ReturnCode_Nucleus.Success))
                        throw new Exception(sErr);

                    dRow = oDsSchema.Tables["INPUT_MAIN"].NewRow();
                    dRow["PROCESS_ID"] = 1;
                    if (iObjectType == Convert.ToInt32(WrenchEpcScheduler.NucleusEnumerators.ProcessType.PROJECT))
                    {
                        dRow["OBJECT_ID"] = iProjectID;
                        dRow["OBJECT_TYPE"] = Convert.ToInt32(WrenchEpcScheduler.NucleusEnumerators.ProcessType.PROJECT);
                    }
                    else if (iObjectType == Convert.ToInt32(WrenchEpcScheduler.NucleusEnumerators.ProcessType.SITEENGG))
                    {
                        dRow["OBJECT_ID"] = iGenokey;
                        dRow["OBJECT_TYPE"] = Convert.ToInt32(WrenchEpcScheduler.NucleusEnumerators.ProcessType.SITEENGG);
                    }
                    dRow["MAIL_FROM_DATE"] = DBNull.Value;
                    dRow["MAIL_TO_DATE"] = DBNull.Value;
                    if (sPrevMailUID.Length > 0)
                        dRow["MAIL_SERVER_UID"] = sPrevMailUID;
                    else
                        dRow["MAIL_SERVER_UID"] = string.Empty;
                    oDsSchema.Tables["INPUT_MAIN"].Rows.Add(dRow);

                    sLog += ". Starting Nucleus Fetch Mail for Object Type : " + iObjectType + " ObjectID : " + iObjectID;
                    // A failed fetch stops the loop without throwing. sErr then keeps whatever the
                    // gateway wrote, and mails saved on earlier passes stay saved.
                    if (!(Fetch.FetchMail(ref oDsSchema, ref oDsPop3MailsNucleus, ref sErr) == NucleusEnumerators.ReturnCode_Nucleus.Success))
                    {
                        sLog += ". Fetched Mail failed : " + sErr;
                        bDoLoop = false;
                        break;
                    }
                    // Table 0 is treated as MAIL_DETAILS from here on, and only its first row is
                    // logged, renamed, saved and recorded, so each pass takes one mail.
                    if (oDsPop3MailsNucleus != null & oDsPop3MailsNucleus.Tables.Count > 0 && oDsPop3MailsNucleus.Tables[0].Rows.Count > 0)
                        sLog += ". Fetched Mail, UID : " + oDsPop3MailsNucleus.Tables["MAIL_DETAILS"].Rows[0]["MAIL_SERVER_UID"].ToString() + " Subject : " + oDsPop3MailsNucleus.Tables["MAIL_DETAILS"].Rows[0]["SUBJECT"].ToString();
                    else
                    {
                        // An empty result is the normal way the loop ends once every new mail has
                        // been processed.
                        sLog += ". Mail Fetched successfully, No new Mail Fetched.";
                        bDoLoop = false;
                        break;
                    }

                    //Add temp column PATHNAME
                    if (!oDsPop3MailsNucleus.Tables["ATTACHMENTS"].Columns.Contains("PATHNAME"))
                    {
                        // PATHNAME is filled from ATTACHMENT_FILE_PATH before that column is
                        // renamed below, which is why this step must come first. If PATHNAME
                        // already exists, its values are left as they are.
                        oDsPop3MailsNucleus.Tables["ATTACHMENTS"].Columns.Add("PATHNAME");
                        //Fill temp column with value from source
                        foreach (DataRow drAtt in oDsPop3MailsNucleus.Tables["ATTACHMENTS"].Rows)
                        {
                            drAtt["PATHNAME"] = drAtt["ATTACHMENT_FILE_PATH"];
                        }

                    }
                    // Columns.Add throws if the name is already present. This therefore relies on
                    // FetchMail handing back a result without these columns on every pass. They
                    // start empty for every row.
                    oDsPop3MailsNucleus.Tables[0].Columns.Add(new DataColumn("CORR_ID", typeof(System.Int32)));
                    oDsPop3MailsNucleus.Tables[0].Columns.Add(new DataColumn("IDOC_ID", typeof(System.Int32)));
                    oDsPop3MailsNucleus.Tables[0].Columns.Add(new DataColumn("COR_MAIL_ID", typeof(System.Int32)));
                    oDsPop3MailsNucleus.Tables[0].Columns.Add(new DataColumn("GENO_KEY", typeof(System.Int32)));
                    oDsPop3MailsNucleus.Tables[0].Columns.Add(new DataColumn("REVISION_NO", typeof(System.Int32)));
                    oDsPop3MailsNucleus.Tables[0].Columns.Add(new DataColumn("MAIL_ADDED", typeof(System.String)));
                    oDsPop3MailsNucleus.Tables[0].Columns.Add(new DataColumn("DOC_NO", typeof(System.String)));
                    oDsPop3MailsNucleus.Tables[0].Columns.Add(new DataColumn("REV_ADDRESS", typeof(System.String)));
                    // Renames the gateway column names to the names the rest of this method reads,
                    // e.g. MAIL_SERVER_UID becomes UNIQUE_MAIL_ID, which the log and the
                    // FETCH_MAIL_DETAILS writes use. Columns not listed keep their names. Renaming
                    // in place is fine inside the loop because the column count does not change.
                    for (int i = 0; i < oDsPop3MailsNucleus.Tables["MAIL_DETAILS"].Columns.Count; i++)
                    {
                        switch (oDsPop3MailsNucleus.Tables["MAIL_DETAILS"].Columns[i].ColumnName)
                        {
                            case "MAIL_ID":
                                oDsPop3MailsNucleus.Tables["MAIL_DETAILS"].Columns[i].ColumnName = "MailID";
                                break;
                            case "MAIL_SERVER_UID":
                                oDsPop3MailsNucleus.Tables["MAIL_DETAILS"].Columns[i].ColumnName = "UNIQUE_MAIL_ID";
                                break;
                            case "RECEIVED_TIME":
                                oDsPop3MailsNucleus.Tables["MAIL_DETAILS"].Columns[i].ColumnName = "RECEIVEDTIME";
                                break;
                            case "SENDER_NAME":
                                oDsPop3MailsNucleus.Tables["MAIL_DETAILS"].Columns[i].ColumnName = "SenderName";
                                break;
                            case "SENT_ON":
                                oDsPop3MailsNucleus.Tables["MAIL_DETAILS"].Columns[i].ColumnName = "SentOn";
                                break;
                            // Later lookups of "SUBJECT" still find this column, because
                            // DataColumnCollection falls back to a case-insensitive match when
                            // there is no exact one.
                            case "SUBJECT":
                                oDsPop3MailsNucleus.Tables["MAIL_DETAILS"].Columns[i].ColumnName = "Subject";
                                break;
                            case "MAIL_FILE_PATH":
                                oDsPop3MailsNucleus.Tables["MAIL_DETAILS"].Columns[i].ColumnName = "MAILFILEPATH";
                                break;
                        }
                    }

                    // Only the key column of the recipients table is renamed; its other columns
                    // pass through unchanged.
                    if (oDsPop3MailsNucleus.Tables["RECIPIENTS"].Columns.Contains("MAIL_ID"))
                    {
                        oDsPop3MailsNucleus.Tables["RECIPIENTS"].Columns["MAIL_ID"].ColumnName = "MailID";
                    }

                    // Same renaming for attachments. After this, PATHNAME and ATTACHMENTFILEPATH
                    // hold the same paths.
                    for (int i = 0; i < oDsPop3MailsNucleus.Tables["ATTACHMENTS"].Columns.Count; i++)
                    {
                        switch (oDsPop3MailsNucleus.Tables["ATTACHMENTS"].Columns[i].ColumnName)
                        {
                            case "MAIL_ID":
                                oDsPop3MailsNucleus.Tables["ATTACHMENTS"].Columns[i].ColumnName = "MailID";
                                break;
                            case "ATTACHMENT_ID":
                                oDsPop3MailsNucleus.Tables["ATTACHMENTS"].Columns[i].ColumnName = "ATT_ID";
                                break;
                            case "DISPLAY_NAME":
                                oDsPop3MailsNucleus.Tables["ATTACHMENTS"].Columns[i].ColumnName = "DisplayName";
                                break;
                            case "FILE_NAME":
                                oDsPop3MailsNucleus.Tables["ATTACHMENTS"].Columns[i].ColumnName = "FILENAME";
                                break;
                            case "ATTACHMENT_FILE_PATH":
                                oDsPop3MailsNucleus.Tables["ATTACHMENTS"].Columns[i].ColumnName = "ATTACHMENTFILEPATH";
                                break;
                        }
                    }

                    // Positions 0, 1 and 2 are assumed to be details, recipients and attachments.
                    // The new names are the ones the copy steps below look up.
                    oDsPop3MailsNucleus.Tables[0].TableName = "MAILDETAILS";
                    oDsPop3MailsNucleus.Tables[1].TableName = "RECIPIENT";
                    oDsPop3MailsNucleus.Tables[2].TableName = "ATTACHMENTS";

                    // AcceptChanges marks every row Unchanged before copying, so the copies carry
                    // no pending Added state.
                    oDsPop3MailsNucleus.AcceptChanges();
                    // The caller's DataSet reference is replaced with a new one. Copy is needed
                    // because a DataTable can belong to only one DataSet at a time.
                    oDsPop3Mails = new DataSet();
                    oDt = oDsPop3MailsNucleus.Tables["MAILDETAILS"].Copy();
                    oDsPop3Mails.Tables.Add(oDt);
                    oDt = oDsPop3MailsNucleus.Tables["RECIPIENT"].Copy();
                    oDsPop3Mails.Tables.Add(oDt);
                    oDt = oDsPop3MailsNucleus.Tables["ATTACHMENTS"].Copy();
                    oDsPop3Mails.Tables.Add(oDt);
                    oDsPop3Mails.AcceptChanges();

                    sLog = sLog + ". Save fetched mail to wrench. Fetched Mail details, UID : " + oDsPop3Mails.Tables["MAILDETAILS"].Rows[0]["UNIQUE_MAIL_ID"].ToString() + " Subject : " + oDsPop3Mails.Tables["MAILDETAILS"].Rows[0]["SUBJECT"].ToString();
                    // SaveMailDetails must return 1. On failure the loop stops before the stored
                    // UID is updated, so FETCH_MAIL_DETAILS still names the previous mail.
                    if (!(oSchedTools.SaveMailDetails(0, ref oDsPop3Mails, iGenokey, iObjectType, iProjectID, iDeleteMails, SUserName, ref sLog, ref sErr) == 1))
                    {
                        sLog = sLog + ". Saving of fetched mail to wrench failed. Fetched Mail details, UID : " + oDsPop3Mails.Tables["MAILDETAILS"].Rows[0]["UNIQUE_MAIL_ID"].ToString() + " Subject : " + oDsPop3Mails.Tables["MAILDETAILS"].Rows[0]["SUBJECT"].ToString();
                        bDoLoop = false;
                        break;
                    }
                    // A non-empty previous UID means a row already exists, so it is updated.
                    // Otherwise a new row is inserted with an ID drawn from SYS_COUNTERS.
                    if (sPrevMailUID.Length > 0)
                    {
                        sLog += ". Update latest Mail UID into DB. Object Type : " + iObjectType + " Object ID : " + iObjectID;
                        // The new UID is passed through CompileSQL before being placed inside the
                        // quotes of the statement.
                        sSQLs[0] = "UPDATE FETCH_MAIL_DETAILS SET UNIQUE_MAIL_ID='" + oSchedTools.CompileSQL(oDsPop3Mails.Tables["MAILDETAILS"].Rows[0]["UNIQUE_MAIL_ID"].ToString()) + "'"
                                   + " WHERE OBJECT_TYPE=" + iObjectType
                                   + " AND OBJECT_ID=" + iObjectID;
                        if (!(oSchedTools.ExecuteSQL(sSQLs, ref iRets, ref sErr) == 1))
                        {
                            sLog += ". Updation of  latest Mail UID into DB failed." + sErr + " Object Type : " + iObjectType + " Object ID : " + iObjectID;
                            // Throwing here leaves the mail saved while its UID is not recorded;
                            // the catch ends the run.
                            throw new Exception(sErr);
                        }
                    }
                    else
                    {
                        sLog += ". Insert latest Mail UID into DB. Object Type : " + iObjectType + " Object ID : " + iObjectID;

                        iCounterID = -1;
                        // GetNextID must return 1 and fills iCounterID with the ID for the new
                        // FETCH_MAIL_DETAILS row.
                        iResult = oSchedTools.GetNextID("NEXT_FETCH_MAIL_DETAILS_ID", "SYS_COUNTERS", ref iCounterID, ref sErr);
                        if (iResult != 1)
                            throw new Exception(sErr);

                        sSQLs[0] = "INSERT INTO  FETCH_MAIL_DETAILS (OBJECT_TYPE, OBJECT_ID, UNIQUE_MAIL_ID, ID) VALUES(" + iObjectType + "," + iObjectID + ",'" + oSchedTools.CompileSQL(oDsPop3Mails.Tables["MAILDETAILS"].Rows[0]["UNIQUE_MAIL_ID"].ToString()) + "'," + iCounterID + ")";
                        if (!(oSchedTools.ExecuteSQL(sSQLs, ref iRets, ref sErr) == 1))
                        {
                            sLog += ". Insertion of latest Mail UID into DB failed." + sErr + " Object Type : " + iObjectType + " Object ID : " + iObjectID;
                            throw new Exception(sErr);
                        }
                    }
                    // Clear removes the rows but keeps the three tables and their columns.
                    oDsPop3Mails.Clear();
                }
            }
            catch (Exception exc)
            {
                // The message is appended directly after the last log text without a separator,
                // and sErr is overwritten with it.
                sLog = sLog + "Error :" + exc.Message;
                sErr = exc.Message;
            }
            finally
            {
                
            }
        }

        /// <summary>
        /// Replaces each of the listed characters (slashes, colon, asterisk, question mark, double
        /// quote, angle brackets, pipe, tab and newline) with a space, so the length never changes;
        /// e.g. "a/b:c" becomes "a b c". A null argument throws inside the try, is swallowed, and
        /// null is returned.
        /// </summary>
        public string RemoveIllegalCharacters_In_FileNames(string FileNameToBeCorrected)
        {
            try
            {
                FileNameToBeCorrected = FileNameToBeCorrected.Replace("/", " ");
                FileNameToBeCorrected = FileNameToBeCorrected.Replace("\\", " ");
                FileNameToBeCorrected = FileNameToBeCorrected.Replace(":", " ");
                FileNameToBeCorrected = FileNameToBeCorrected.Replace("*", " ");
                FileNameToBeCorrected = FileNameToBeCorrected.Replace("?", " ");
                FileNameToBeCorrected = FileNameToBeCorrected.Replace("\"", " ");
                FileNameToBeCorrected = FileNameToBeCorrected.Replace("<", " ");
                FileNameToBeCorrected = FileNameToBeCorrected.Replace(">", " ");
                FileNameToBeCorrected = FileNameToBeCorrected.Replace("|", " ");
                FileNameToBeCorrected = FileNameToBeCorrected.Replace("\t", " ");
                FileNameToBeCorrected = FileNameToBeCorrected.Replace("\n", " ");
            }
            catch
            { }
            return FileNameToBeCorrected;
        }

        private int FillRecipients(ref DataSet oDsPop3Mails, int iMailID, ref int iRows, ref string rsErr)
        {
            char[] charSeparators = new char[] { ',' };
            try
            {
                // If no row has this MailID, the array is empty, dRowMail[0] throws, and the
                // method returns -1.
                DataRow[] dRowMail = oDsPop3Mails.Tables["MailDetails"].Select("MailID = " + iMailID);
                string[] contacts;

                contacts = dRowMail[0]["TO"].ToString().Split(charSeparators);

                foreach (string contactDetail in contacts)
                {
                    if (contactDetail != string.Empty && contactDetail.Contains("@"))
                    {
                        oDsPop3Mails.Tables["Recipient"].Rows.Add();
                        // Rows are written by position, so iRows must equal the Recipient row
                        // count on entry. Because it is advanced for each added row, calls for
                        // several mails can share it.
                        oDsPop3Mails.Tables["Recipient"].Rows[iRows]["MailID"] = iMailID;
                        oDsPop3Mails.Tables["Recipient"].Rows[iRows]["ADDRESS"] = contactDetail;
                        oDsPop3Mails.Tables["Recipient"].Rows[iRows]["NAME"] = contactDetail;
                        oDsPop3Mails.AcceptChanges();
                        iRows++;
                    }
                }

                // Cc is handled exactly like TO, continuing from the same iRows value.
                contacts = dRowMail[0]["Cc"].ToString().Split(charSeparators);
                foreach (string contactDetail in contacts)
                {
                    if (contactDetail != string.Empty && contactDetail.Contains("@"))
                    {
                        oDsPop3Mails.Tables["Recipient"].Rows.Add();
                        oDsPop3Mails.Tables["Recipient"].Rows[iRows]["MailID"] = iMailID;
                        oDsPop3Mails.Tables["Recipient"].Rows[iRows]["ADDRESS"] = contactDetail;
                        oDsPop3Mails.Tables["Recipient"].Rows[iRows]["NAME"] = contactDetail;
                        oDsPop3Mails.AcceptChanges();
                        iRows++;
                    }
                }
                return 1;
            }
            catch (Exception exc)
            {
                rsErr = exc.Message;
                return -1;
            }
        }
        #endregion
    }
}

/*
 * Turns fetched POP3 mail into correspondence documents and downloads the mail in the first place.
 * FetchPop3Mails configures a Pop3.FetchMail object, which saves mail files under the startup
 * folder's "WRENCH TEMP" and fills a mail dataset. SaveMailDetails takes a dataset of mail rows
 * plus an Attachments table. For each mail not yet stored, it creates a correspondence document
 * with its recipients, uploads the mail file and attachments, links the document to a project or
 * records the fetch time, and can ask the mail server to delete the message. OpenConfig builds the
 * Shared.Tools instance used for user lookups, and LinkCorrespondenceToProject performs the
 * project link through the gateway.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Windows.Forms;
using System.Net.Mail;
using System.IO;
using System.Data;
using System.Linq;
using System.Web.Services;
using System.Xml.XPath;
using System.ServiceProcess;
using System.Data.SqlClient;
using Pop3;
using Shared;
using System.Security.Cryptography.X509Certificates;



namespace WrenchEpcScheduler
{
    public partial class SchedulerTools
    {
        #region "SaveMailDetails"
        /// <summary>
        /// Returns 1 once every row has been handled and the temporary files removed, and -1 on the
        /// first exception, with the message in sErr and appended to sLog. Mails saved before the
        /// failure stay saved. Each new mail row gets PROCESS_ID, IDOC_ID, CORR_ID, GENO_KEY,
        /// REVISION_NO and MAIL_ADDED written back into it. Rows that were already stored get none
        /// of these.
        /// </summary>
        public int SaveMailDetails(int iSequenceNumber, ref System.Data.DataSet oDsPOP3Mails, int iGenokey, int iObjectType, int iProjectID, int iDeleteMails, string SUserName, ref string sLog, ref string sErr)
        {
            int iRetVal = -1;
            int iProcessId = 0;
            
            String[] psSQL = new string[1];
            DataSet oDSMasterTMP = null;
            int iRevisionSeries = -1;

            int iGeneratePrefix = 0;
            int iCorrespondcePkgId = -1;
            DataSet dsMailCount = null;
            string sMailDateTime = string.Empty;
            string MailReceivedOn = string.Empty;
            string sMailToAddress = string.Empty;
            string sMailCCAddress = string.Empty;

            DataRow oDRow;
            int lIDocID = -1;
            int lFileID = -1;
            string sMailFileName = string.Empty;
            string sFileNameDescription = string.Empty;
            string sFileExt = string.Empty;
            int iAssociatedSeq = -1;
            int[] plRetainColumnIndex = new int[1];
            int iNextMailDetailsID = -1;
            int iRevisionNo = 0;
            int iCorrID = -1;
            Nucleus_GateWay oNucleus_GateWay = new Nucleus_GateWay();
            DataSet oMailDS = new DataSet();
            DataRow oMailRow = null;
            int iTargetObjectID = -1;

            // Everything below, including the temp-file cleanup, runs inside this try, so an
            // exception skips the remaining mails and the cleanup alike.
            try
            {
                // Need to get project id in every case
                if (iObjectType == Convert.ToInt32(NucleusEnumerators.ProcessType.PROJECT))
                {
                    // iTargetObjectID is used only as OBJECT_ID in the mail-server delete
                    // requests. Object types other than the two tested here leave it at -1.
                    iTargetObjectID = iProjectID;
                }
                else if (iObjectType == Convert.ToInt32(NucleusEnumerators.ProcessType.SITEENGG))
                {
                    iTargetObjectID = iGenokey;
                }
               
                // This call must return 1 or the whole run fails before any mail is read. The
                // package id it fills in is not used again in this method.
                if (GenerateCorrespondenceDocumentNumber(true, ref iCorrespondcePkgId, ref sErr) != 1) throw new System.Exception(sErr);
                
                // The PROCESS_ID column is dropped and added again when it already exists. This
                // clears any earlier values, so each call starts with an empty int column that the
                // loop fills per mail.
                if (!oDsPOP3Mails.Tables[0].Columns.Contains("PROCESS_ID"))
                    oDsPOP3Mails.Tables[0].Columns.Add("PROCESS_ID", typeof(int));
                else
                {
                    oDsPOP3Mails.Tables[0].Columns.Remove("PROCESS_ID");
                    oDsPOP3Mails.Tables[0].Columns.Add("PROCESS_ID", typeof(int));
                }

                Nucleus_GateWay oGateWay = new Nucleus_GateWay();
                DataSet oDSAddDocument = null;

                // The AddDocument schema dataset is fetched once and reused for every mail. Its
                // INPUT_MAIN and INPUT_DOC_CORRESPONDENCE rows are cleared before each new
                // document is built.
                if (oGateWay.GetSchema_AddDocument(ref oDSAddDocument, ref sErr) != 1)
                {
                    throw new System.Exception(sErr);
                }

                // The revision series and the CORR_SOURCE value come from the DP_LEVEL_DOC row for
                // this geno key. iGeneratePrefix stays 0 when CORR_SOURCE is empty or missing.
                // Note that int.TryParse sets its out value to 0 on text it cannot parse.
                if (iGenokey > 0)
                {
                    psSQL[0] = "*,SELECT REVISION_SERIES_ID,CORR_SOURCE FROM DP_LEVEL_DOC WHERE GENO_KEY = " + iGenokey;
                    iRetVal = this.GetData(psSQL, ref oDSMasterTMP, ref sErr);
                    if (iRetVal != -1)
                    {
                        if (oDSMasterTMP != null && oDSMasterTMP.Tables.Count > 0 && oDSMasterTMP.Tables[0].Rows.Count > 0 && oDSMasterTMP.Tables[0].Rows[0]["REVISION_SERIES_ID"].ToString().Length > 0)
                        {
                            int.TryParse(oDSMasterTMP.Tables[0].Rows[0]["REVISION_SERIES_ID"].ToString(), out iRevisionSeries);
                        }
                        if (oDSMasterTMP != null && oDSMasterTMP.Tables.Count > 0 && oDSMasterTMP.Tables[0].Rows.Count > 0)
                        {
                            if (oDSMasterTMP.Tables[0].Rows[0]["CORR_SOURCE"] != null && oDSMasterTMP.Tables[0].Rows[0]["CORR_SOURCE"].ToString().Trim() != string.Empty) int.TryParse(oDSMasterTMP.Tables[0].Rows[0]["CORR_SOURCE"].ToString(), out iGeneratePrefix);
                        }
                    }
                }

                // This is the fallback when the geno key gave no usable series. For example, an
                // empty REVISION_SERIES_ID leaves -1, and an unparsable one becomes 0 through
                // TryParse. Both are at most 0, so the series is taken from CONFIG_DOC.
                if (iRevisionSeries <= 0)
                {
                    psSQL[0] = "*,SELECT REV_SERIES_ID FROM CONFIG_DOC";
                    iRetVal = this.GetData(psSQL, ref oDSMasterTMP, ref sErr);
                    if (iRetVal != -1)
                    {
                        if (oDSMasterTMP != null && oDSMasterTMP.Tables.Count > 0 && oDSMasterTMP.Tables[0].Rows.Count > 0 && oDSMasterTMP.Tables[0].Rows[0]["REV_SERIES_ID"].ToString().Length > 0)
                        {
                            int.TryParse(oDSMasterTMP.Tables[0].Rows[0]["REV_SERIES_ID"].ToString(), out iRevisionSeries);
                        }
                    }
                }

                // iProcessId counts only rows with a non-empty MAILID. The first saved mail gets
                // 1, the next 2, and so on. That number ties the mail row to its INPUT_MAIN,
                // correspondence and recipient rows in the gateway dataset.
                foreach (DataRow dr in oDsPOP3Mails.Tables[0].Rows)
                {

                    if (dr["MAILID"].ToString().Trim().Length > 0)
                    {
                        iProcessId++;

                        if (iObjectType == Convert.ToInt32(NucleusEnumerators.ProcessType.PROJECT))
                        {
                            // This is the duplicate check. It counts stored correspondence with
                            // the same sender, subject and receipt time for this project. The time
                            // is formatted as yyyy-MM-dd HH:mm:ss to match SQL Server convert
                            // style 20, so two mails match down to the second. The next branch
                            // does the same check per geno key.
                            psSQL[0] = "*,SELECT count(*) MAIL_ID FROM DOC_CORRESPONDENCE INNER JOIN DOC_INFO ON DOC_CORRESPONDENCE.IDOC_ID=DOC_INFO.IDOC_ID " +

                                        "WHERE MAIL_FROM = '" + CompileSQL(dr["SenderName"].ToString()) + "' AND MAIL_SUBJECT = '" + CompileSQL(dr["Subject"].ToString()) + "' " +
                                        "AND convert(varchar,MAIL_RECEIPT_DATE,20)='" + Convert.ToDateTime(dr["ReceivedTime"].ToString()).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.CreateSpecificCulture("en-US")) + "' AND ORDER_ID=" + iProjectID;
                        }
                        else
                        {
                            psSQL[0] = "*,SELECT count(*) MAIL_ID FROM DOC_CORRESPONDENCE INNER JOIN DOC_INFO ON DOC_CORRESPONDENCE.IDOC_ID=DOC_INFO.IDOC_ID " +

                                        "WHERE MAIL_FROM = '" + CompileSQL(dr["SenderName"].ToString()) + "' AND MAIL_SUBJECT = '" + CompileSQL(dr["Subject"].ToString()) + "' " +
                                        "AND convert(varchar,MAIL_RECEIPT_DATE,20)='" + Convert.ToDateTime(dr["ReceivedTime"].ToString()).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.CreateSpecificCulture("en-US")) + "' AND GENO_KEY =" + iGenokey;
                        }
                        // Unlike the earlier GetData checks, which accept anything but -1, this
                        // one requires exactly 1.
                        if (this.GetData(psSQL, ref dsMailCount, ref sErr) != 1) throw new System.ApplicationException(sErr);
                        psSQL[0] = null;

                        if (dsMailCount != null && dsMailCount.Tables.Count > 0 && dsMailCount.Tables[0].Rows.Count > 0)
                        {
                            // A count of 0 means the mail is new. Any other count sends the row to
                            // the "already existing" branch below.
                            if (Convert.ToInt32(dsMailCount.Tables[0].Rows[0]["MAIL_ID"].ToString()) == 0)
                            {
                                // MailReceivedOn carries its own quotes, or the bare word NULL,
                                // because it is pasted straight into the UPDATE and INSERT
                                // statements further down.
                                if (dr["SentOn"] != null && dr["SentOn"].ToString() != String.Empty)
                                    MailReceivedOn = "'" + Convert.ToDateTime(dr["SentOn"].ToString()).ToString("yyyy/MMM/dd HH:mm:ss", System.Globalization.CultureInfo.CreateSpecificCulture("en-US")) + "'";
                                else
                                    MailReceivedOn = "NULL"; // Mail as received on date time of receipt


                                Shared.Tools Wrenchtools = new Shared.Tools();
                                // OpenConfig replaces Wrenchtools with a freshly configured
                                // instance. This happens once per new mail, and that instance runs
                                // the USER_MSTR lookups below.
                                OpenConfig(ref Wrenchtools);//---This method is for opening Config File
                                string sDocNo = string.Empty;
                                // Only -1 counts as failure here. Any other return value accepts
                                // whatever sDocNo was filled in.
                                iRetVal = GenerateDocumentNo(iObjectType, iGenokey, iProjectID, ref sDocNo, ref sErr);

                                if (iRetVal == -1)
                                {
                                    throw new System.Exception("Failed to generate correspondence document number.");
                                }


                                if (dr["ReceivedTime"] != null && dr["ReceivedTime"].ToString() != String.Empty)
                                    sMailDateTime = Convert.ToDateTime(dr["ReceivedTime"].ToString()).ToString("yyyy/MMM/dd HH:mm:ss", System.Globalization.CultureInfo.CreateSpecificCulture("en-US"));
                                else
                                    sMailDateTime = string.Empty;// Mail as received on date time of receipt

                                sMailToAddress = string.Empty;
                                sMailCCAddress = string.Empty;
                                string sSubject = string.Empty;

                                #region sMailToAddress
                                // To and CC are each cut to their first 200 characters. An address
                                // list of 250 characters keeps only its first 200, so a trailing
                                // address may be cut mid-word before the split below.
                                if (dr["To"].ToString() != string.Empty)
                                {
                                    sMailToAddress = dr["To"].ToString();
                                    if (sMailToAddress != string.Empty)
                                    {
                                        
                                        if (sMailToAddress.Length > 200)
                                        {
                                            sMailToAddress = sMailToAddress.Substring(0, 200);
                                        }
                                    }
                                }
                                #endregion

                                #region sMailCCAddress
                                if (dr["CC"].ToString() != string.Empty)
                                {
                                    sMailCCAddress = dr["CC"].ToString();
                                    if (sMailCCAddress != string.Empty)
                                    {
                                        if (sMailCCAddress.Length > 200)
                                        {
                                            sMailCCAddress = sMailCCAddress.Substring(0, 200);
                                        }
                                    }
                                }
                                #endregion

                                #region Subject
                                // The subject is cut to 1000 characters for MAIL_SUBJECT.
                                // DOC_DESCRIPTION at the INPUT_MAIN row still receives the full
                                // subject.
                                if (dr["Subject"].ToString() != string.Empty)
                                {
                                    sSubject = dr["Subject"].ToString();
                                    if (sSubject != string.Empty)
                                    {        
                                        if (sSubject.Length > 1000)
                                        {
                                            sSubject = sSubject.Substring(0, 1000);
                                        }
                                    }
                                }
                                #endregion

                                //To user
                                string[] sUserSplit;
                                string sUserName = string.Empty;
                                string sToUserEmailPattern = string.Empty;
                                string sToUserLoginNamePattern = string.Empty;
                                string sToUserLoginName = string.Empty;
                                DataSet oDsToUser = new DataSet();
                                sUserSplit = sMailToAddress.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                if (sUserSplit.Length > 0)
                                {
                                    for (int i = 0; i < sUserSplit.Length; i++)
                                    {
                                        if (sUserSplit[i].Contains("@") && !sUserSplit[i].Contains("\""))
                                        {
                                            sToUserLoginNamePattern = "'" + CompileSQL(CompileSpecialCharacter(sUserSplit[i].ToString())) + "'";
                                            sToUserEmailPattern = CompileSpecialCharacter(sUserSplit[i].ToString()) + ";";
                                            psSQL[0] = "*, SELECT LOGIN_NAME,USER_NAME FROM USER_MSTR WHERE EXT_MAIL_ID in (" + sToUserLoginNamePattern + ")";
                                            if (Wrenchtools.GetData(Wrenchtools.Native, psSQL, ref oDsToUser, ref sErr) != 1) throw new System.ApplicationException(sErr);
                                            if (oDsToUser != null && oDsToUser.Tables.Count > 0 && oDsToUser.Tables[0].Rows.Count > 0)
                                            {
                                                //TO USER
                                                sToUserLoginName = sToUserLoginName + oDsToUser.Tables[0].Rows[0]["LOGIN_NAME"].ToString() + ";";

                                            }
                                            else
                                                sToUserLoginName = sToUserLoginName + sToUserEmailPattern;
                                        }
                                    }
                                }

                                //CC User
                                string[] sCCUserSplit;
                                string sCCUserEmailPattern = string.Empty;
                                string sCCUserLoginNamePattern = string.Empty;
                                string sCCUserLoginName = string.Empty;
                                DataSet oDsCCUser = new DataSet();
                                // The CC list is resolved exactly like the To list, with the same
                                // space split, '@' and quote test, and first-row LOGIN_NAME or
                                // fallback to the address. The result goes to sCCUserLoginName.
                                sCCUserSplit = sMailCCAddress.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                if (sCCUserSplit.Length > 0)
                                {
                                    for (int i = 0; i < sCCUserSplit.Length; i++)
                                    {
                                        if (sCCUserSplit[i].Contains("@") && !sCCUserSplit[i].Contains("\""))
                                        {
                                            sCCUserLoginNamePattern = "'" + CompileSQL(CompileSpecialCharacter(sCCUserSplit[i].ToString())) + "'";
                                            sCCUserEmailPattern = CompileSpecialCharacter(sCCUserSplit[i].ToString()) + ";";
                                            psSQL[0] = "*, SELECT LOGIN_NAME,USER_NAME FROM USER_MSTR WHERE EXT_MAIL_ID in (" + sCCUserLoginNamePattern + ")";
                                            if (Wrenchtools.GetData(Wrenchtools.Native, psSQL, ref oDsCCUser, ref sErr) != 1) throw new System.ApplicationException(sErr);
                                            if (oDsCCUser != null && oDsCCUser.Tables.Count > 0 && oDsCCUser.Tables[0].Rows.Count > 0)
                                            {
                                                //CC USER
                                                sCCUserLoginName = sCCUserLoginName + oDsCCUser.Tables[0].Rows[0]["LOGIN_NAME"].ToString() + ";";

                                            }
                                            else
                                                sCCUserLoginName = sCCUserLoginName + sCCUserEmailPattern;
                                        }
                                    }
                                }
                                // Only these two tables are cleared per mail. Other tables in the
                                // reused schema dataset keep their rows.
                                oDSAddDocument.Tables["INPUT_MAIN"].Rows.Clear();
                                oDSAddDocument.Tables["INPUT_DOC_CORRESPONDENCE"].Rows.Clear();

                                #region AddDocInputRow
                                // The PROCESS_ID set just below on both the mail row and this
                                // input row is what links the document created by AddDocument back
                                // to this mail.
                                oDRow = oDSAddDocument.Tables["INPUT_MAIN"].NewRow();
                                // Fill Row
                                dr["PROCESS_ID"] = iProcessId;
                                oDRow["PROCESS_ID"] = iProcessId;
                                oDRow["DOC_TYPE"] = Convert.ToInt32(NucleusEnumerators.Document.DocumentType.Correspondence);
                                oDRow["GENO_KEY"] = iGenokey;
                                oDRow["DOC_NO"] = sDocNo;
                                oDRow["DOC_DESCRIPTION"] = dr["Subject"].ToString();
                                oDRow["IS_RELEASED"] = 0;
                                oDRow["SHEET_NO"] = 1;
                                oDRow["NO_OF_SHEETS"] = 1;
                                //Need to fill order id
                                oDRow["ORDER_ID"] = iProjectID;
                                // The revision series is the value chosen before the loop, so
                                // every document saved in one call shares it. The revision index
                                // starts at 0.
                                oDRow["REV_SERIES_ID"] = iRevisionSeries;
                                oDRow["REV_NO_INDEX"] = 0;
                                oDRow["FILE_COMPOSITION"] = 0;
                                oDRow["DOC_WF_TEAM_ID"] = -1;

                                oDSAddDocument.Tables["INPUT_MAIN"].Rows.Add(oDRow);
                                #endregion

                                #region AddDocCorrespondenceInputRow
                                oDRow = oDSAddDocument.Tables["INPUT_DOC_CORRESPONDENCE"].NewRow();

                                oDRow["PROCESS_ID"] = iProcessId;
                                oDRow["MAIL_FROM"] = dr["SenderName"].ToString();
                                if (sToUserLoginName.Length > 0) oDRow["MAIL_TO"] = sToUserLoginName.Substring(0, sToUserLoginName.Length - 1);
                                if (sCCUserLoginName.Length > 0) oDRow["MAIL_CC"] = sCCUserLoginName.Substring(0, sCCUserLoginName.Length - 1);
                                oDRow["REPLY_REQUIRED"] = 0;
                                if (sMailDateTime.Length > 0)
                                    oDRow["MAIL_RECEIPT_DATE"] = sMailDateTime;

                                oDRow["AGEING_DAYS_PRIORITY"] = 2;
                                oDRow["MAIL_SUBJECT"] = sSubject;
                                oDRow["MAIL_DIRECTION"] = 0;
                                // RECEIVEDTIME was already parsed by Convert.ToDateTime in the
                                // duplicate query. A missing or unparsable time has therefore
                                // already aborted the run before reaching here.
                                oDRow["LETTER_DATE"] = Convert.ToDateTime(dr["RECEIVEDTIME"].ToString()).ToString("yyyy/MMM/dd HH:mm:ss", System.Globalization.CultureInfo.CreateSpecificCulture("en-US"));
                                oDRow["CORR_RECEIPT_DATE"] = Convert.ToDateTime(dr["RECEIVEDTIME"].ToString()).ToString("yyyy/MMM/dd HH:mm:ss", System.Globalization.CultureInfo.CreateSpecificCulture("en-US"));
                                oDRow["UNIQUE_MAIL_ID"] = dr["UNIQUE_MAIL_ID"].ToString();

                                // When iGeneratePrefix is 1, both CORR_SOURCE and IS_CONFIDENTIAL
                                // are 1. When it is 0, both are 0. For any other value,
                                // CORR_SOURCE becomes DBNull and IS_CONFIDENTIAL is left unset.
                                if (iGeneratePrefix == 1) oDRow["CORR_SOURCE"] = 1;
                                else if (iGeneratePrefix == 0) oDRow["CORR_SOURCE"] = 0;
                                else oDRow["CORR_SOURCE"] = System.DBNull.Value;
                                if (iGeneratePrefix == 1) oDRow["IS_CONFIDENTIAL"] = 1;
                                else if (iGeneratePrefix == 0) oDRow["IS_CONFIDENTIAL"] = 0;
                                oDSAddDocument.Tables["INPUT_DOC_CORRESPONDENCE"].Rows.Add(oDRow);

                                #endregion

                                #region StandardCorrespondenceUserAssignment
                                // Recipient rows are added only when CORR_SOURCE was 1. Entries
                                // without '@' are login names resolved from USER_MSTR and go to
                                // CORRESPONDENCE_RECIPIENTS. Entries with '@' are unresolved
                                // addresses and go to CORRESPONDENCE_EXT_RECIPIENTS.
                                // RECIPIENTS_TYPE is 0 for To and 1 for CC.
                                if (iGeneratePrefix == 1)
                                {

                                    string[] sToEmail = sToUserLoginName.Trim().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                    for (int i = 0; i < sToEmail.Length; i++)
                                    {
                                        if (!sToEmail[i].Contains("@")) //users list except TO
                                        {
                                            DataRow oRowCorrToUsers = oDSAddDocument.Tables["CORRESPONDENCE_RECIPIENTS"].NewRow();
                                            oRowCorrToUsers["PROCESS_ID"] = iProcessId;
                                            oRowCorrToUsers["RECIPIENTS_TYPE"] = 0;
                                            // Only the text before the first '(' is kept. For
                                            // example, "user1(Site)" becomes "user1". Because
                                            // empty entries are removed, a value that starts with
                                            // '(' yields the text after it instead.
                                            string[] sToUserName = sToEmail[i].ToString().Trim().Split(new[] { '(' }, StringSplitOptions.RemoveEmptyEntries);
                                            oRowCorrToUsers["RECIPIENTS"] = sToUserName[0].ToString();
                                            oRowCorrToUsers["READ_STATUS"] = 0;
                                            oDSAddDocument.Tables["CORRESPONDENCE_RECIPIENTS"].Rows.Add(oRowCorrToUsers);
                                        }
                                        else//External Recipients
                                        {
                                            DataRow oRowCorrToExtUsers = oDSAddDocument.Tables["CORRESPONDENCE_EXT_RECIPIENTS"].NewRow();
                                            oRowCorrToExtUsers["PROCESS_ID"] = iProcessId;
                                            oRowCorrToExtUsers["RECIPIENTS_TYPE"] = 0;
                                            oRowCorrToExtUsers["RECIPIENTS"] = sToEmail[i].ToString();
                                            oDSAddDocument.Tables["CORRESPONDENCE_EXT_RECIPIENTS"].Rows.Add(oRowCorrToExtUsers);
                                        }
                                    }

                                    string[] sCCEmail = sCCUserLoginName.Trim().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                    for (int i = 0; i < sCCEmail.Length; i++)
                                    {
                                        if (!sCCEmail[i].Contains("@")) //users list except CC
                                        {
                                            DataRow oRowCorrCCUsers = oDSAddDocument.Tables["CORRESPONDENCE_RECIPIENTS"].NewRow();
                                            oRowCorrCCUsers["PROCESS_ID"] = iProcessId;
                                            oRowCorrCCUsers["RECIPIENTS_TYPE"] = 1;
                                            string[] sCCUserName = sCCEmail[i].ToString().Replace(";", "").Trim().Split(new[] { '(' }, StringSplitOptions.RemoveEmptyEntries);
                                            oRowCorrCCUsers["RECIPIENTS"] = sCCUserName[0].ToString();
                                            oRowCorrCCUsers["READ_STATUS"] = 0;
                                            oDSAddDocument.Tables["CORRESPONDENCE_RECIPIENTS"].Rows.Add(oRowCorrCCUsers);
                                        }
                                        else//External Recipients
                                        {
                                            DataRow oRowCorrCCExtUsers = oDSAddDocument.Tables["CORRESPONDENCE_EXT_RECIPIENTS"].NewRow();
                                            oRowCorrCCExtUsers["PROCESS_ID"] = iProcessId;
                                            oRowCorrCCExtUsers["RECIPIENTS_TYPE"] = 1;
                                            oRowCorrCCExtUsers["RECIPIENTS"] = sCCEmail[i].ToString();
                                            oDSAddDocument.Tables["CORRESPONDENCE_EXT_RECIPIENTS"].Rows.Add(oRowCorrCCExtUsers);
                                        }
                                    }
                                }
                                #endregion

                                // AddDocument writes the new document's ids back into the dataset.
                                // The FILE_ID, IDOC_ID and CORR_ID reads below depend on that.
                                if (oGateWay.AddDocument(ref oDSAddDocument, ref sErr) != 1)
                                {
                                    throw new ApplicationException(sErr);
                                }


                                lFileID = -1;
                                lIDocID = -1;
                                iAssociatedSeq = 0;
                                sFileNameDescription = string.Empty;
                                sFileExt = string.Empty;
                                DataRow[] presults_att = null;
                                // The stored file name is built from the subject. It is passed
                                // through CompileSQL and RemoveIllegalCharacters_In_FileNames, cut
                                // to 100 characters, and then given ".html". The result can
                                // therefore be up to 105 characters.
                                sMailFileName = CompileSQL(dr["Subject"].ToString());
                                sMailFileName = new FetchMail().RemoveIllegalCharacters_In_FileNames(sMailFileName);
                                if (sMailFileName.Length > 100) //schema limit
                                    sMailFileName = sMailFileName.Substring(0, 100);
                                sFileExt = System.IO.Path.GetExtension(sMailFileName);
                                sMailFileName += ".html";
                                sFileExt = ".html";

                                // These ids are read from the first row of the dataset's first
                                // table. An id that is missing or cannot be parsed becomes 0
                                // through TryParse.
                                int.TryParse(oDSAddDocument.Tables[0].Rows[0]["FILE_ID"].ToString(), out lFileID);
                                int.TryParse(oDSAddDocument.Tables[0].Rows[0]["IDOC_ID"].ToString(), out lIDocID);
                                int.TryParse(oDSAddDocument.Tables[0].Rows[0]["CORR_ID"].ToString(), out iCorrID);

                                // These ids are written back so callers can see which document
                                // each mail became. iRevisionNo is never changed here, so
                                // REVISION_NO is always 0.
                                dr["IDOC_ID"] = lIDocID;
                                dr["CORR_ID"] = iCorrID;
                                dr["GENO_KEY"] = iGenokey;
                                dr["REVISION_NO"] = iRevisionNo;

                                sFileNameDescription = "";

                                string sLocalFilePath;
                                    sLocalFilePath = dr["MailFilePath"].ToString();

                                // The local mail file named by MailFilePath is uploaded under
                                // sMailFileName. lFileID is passed by ref and may be replaced by
                                // the gateway. Any return other than 1 aborts the run.
                                if (oGateWay.ManageFile(ref lFileID, sMailFileName, sLocalFilePath, sFileNameDescription,
                                    iAssociatedSeq, ref sErr, NucleusEnumerators.Document.DocumentType.Correspondence, NucleusEnumerators.Document.Operations.Create) != 1)
                                {
                                    throw new ApplicationException(sErr);
                                }

                                // Documents whose CORR_SOURCE was 1 are released immediately after
                                // upload. Others stay with IS_RELEASED 0 as set in INPUT_MAIN.
                                if (iGeneratePrefix == 1)
                                {
                                    DataSet oDSReleaseDoc = new DataSet();
                                    DataRow oDrowRelease;
                                    if (oGateWay.GetSchema_Document(NucleusEnumerators.Document.Operations.Release, ref oDSReleaseDoc, ref sErr) < 1) throw new ApplicationException(sErr);

                                    oDrowRelease = oDSReleaseDoc.Tables["INPUT_MAIN"].NewRow();
                                    oDrowRelease["PROCESS_ID"] = 1;
                                    oDrowRelease["IDOC_ID"] = lIDocID;
                                    oDSReleaseDoc.Tables["INPUT_MAIN"].Rows.Add(oDrowRelease);

                                    if (oGateWay.ReleaseDocs(ref oDSReleaseDoc, ref sErr) < 1) throw new ApplicationException(sErr);
                                }

                                if (dr["SentOn"] != null && dr["SentOn"].ToString() != String.Empty)
                                    MailReceivedOn = "'" + Convert.ToDateTime(dr["SentOn"].ToString()).ToString("yyyy/MMM/dd HH:mm:ss", System.Globalization.CultureInfo.CreateSpecificCulture("en-US")) + "'";
                                else
                                    MailReceivedOn = "NULL"; // Mail as received on date time of receipt
                                // update mail fetch date in user table
                                presults_att = oDsPOP3Mails.Tables["Attachments"].Select("MailID=" + dr["MailID"]);
                                if (presults_att.Length > 0)
                                {
                                    AddAttachmentsAsAssociated(lIDocID, 0, presults_att);
                                }

                                // The project branch links the correspondence to the project and
                                // stamps ORDER_RESOURCES for the ADMIN login. Every other object
                                // type stores the fetch time per geno key instead.
                                if (iObjectType == Convert.ToInt32(NucleusEnumerators.ProcessType.PROJECT) || iObjectType == 1)
                                {
                                    if (LinkCorrespondenceToProject(iProjectID, iCorrID, "", ref sErr) != 1) throw new ApplicationException(sErr);
                                    dr["COR_MAIL_ID"] = iCorrID;
  
                                    psSQL[0] = "" +
                                              "Update ORDER_RESOURCES set MAIL_FETCH_ON =" + MailReceivedOn + " " +
                                              "WHERE LOGIN_NAME = 'ADMIN' AND ORDER_ID=" + iProjectID;

                                    // This check fails only on a negative result. The
                                    // PROJECT_MAIL_DETAILS insert further down requires exactly 1.
                                    if (ExecuteSQL(psSQL, ref plRetainColumnIndex, ref sErr) < 0)
                                    {
                                        throw new System.Exception("Error while updating data ");
                                    }
                                }
                                else
                                {
                                    // This IF EXISTS ... ELSE INSERT keeps a single ADMIN row per
                                    // geno key in GENO_FETCH_MAIL. It updates the row when present
                                    // and creates it otherwise, with MailReceivedOn as the quoted
                                    // time or NULL.
                                    psSQL[0] = "" +
                                               "IF EXISTS (SELECT * FROM GENO_FETCH_MAIL WHERE LOGIN_NAME = 'ADMIN' AND GENO_KEY =" + iGenokey + ") Update GENO_FETCH_MAIL set MAIL_FETCH_ON =" + MailReceivedOn + " " +
                                               "WHERE LOGIN_NAME = 'ADMIN' AND GENO_KEY =" + iGenokey + " ELSE INSERT INTO GENO_FETCH_MAIL (GENO_KEY, MAIL_FETCH_ON, LOGIN_NAME) VALUES (" + iGenokey + ", " + MailReceivedOn + ",'ADMIN')";

                                    if (ExecuteSQL(psSQL, ref plRetainColumnIndex, ref sErr) < 0)
                                    {
                                        throw new System.Exception("Error while updating data ");
                                    }
                                }
                                iNextMailDetailsID = -1;
                                // The row id for PROJECT_MAIL_DETAILS comes from the
                                // NEXT_PROJECT_MAIL_DETAILS_ID counter in SYS_COUNTERS. Any return
                                // other than 1 aborts the run.
                                iRetVal = GetNextID("NEXT_PROJECT_MAIL_DETAILS_ID", "SYS_COUNTERS", ref iNextMailDetailsID, ref sErr);
                                if (iRetVal != 1)
                                {
                                    throw new System.Exception(sErr);
                                }

                                psSQL = new string[1];
                                // This records which mailbox user and server UID produced the
                                // correspondence. CORR_ID is read back from the mail row set
                                // above, and the two text values pass through CompileSQL.
                                psSQL[0] = @"INSERT INTO PROJECT_MAIL_DETAILS ( CORR_ID , EMAIL_ID , UNIQUE_ID , ORDER_ID , ID )
                                                VALUES ( " + dr["CORR_ID"].ToString() + ", '"
                                         + CompileSQL(SUserName) + "' , '" + CompileSQL(dr["UNIQUE_MAIL_ID"].ToString()) + "' , "
                                         + iProjectID.ToString() + "," + iNextMailDetailsID.ToString() + " )";

                                if (ExecuteSQL(psSQL, ref plRetainColumnIndex, ref sErr) != 1) throw new ApplicationException(sErr);

                                iRetVal = 1;
                                // MAIL_ADDED is set only on this path. Rows skipped as duplicates
                                // or with an empty MAILID keep whatever value they already had.
                                dr["MAIL_ADDED"] = 1;

                            }
                            else
                            {
                                // The message is appended without a separator, so several
                                // duplicates appear run together in sLog.
                                sLog = sLog + "Mail Already existing in Wrench";

                                // Delete failures here are only logged and do not stop the loop.
                                // Each request sends one INPUT_MAIN row naming the object and one
                                // INPUT_MAIL_DETAILS row carrying the mail's UNIQUE_MAIL_ID as the
                                // server UID.
                                if (iDeleteMails == 1)
                                {
                                    if (oNucleus_GateWay.GetSchemaDeleteMailFromMailServer(ref oMailDS, ref sErr) != NucleusEnumerators.ReturnCode_Nucleus.Success)
                                    {
                                        sLog = sLog + "Failed to delete mail from server. " + sErr;
                                    }

                                    oMailRow = oMailDS.Tables["INPUT_MAIN"].NewRow();
                                    oMailRow["PROCESS_ID"] = 1;
                                    oMailRow["OBJECT_TYPE"] = iObjectType;
                                    oMailRow["OBJECT_ID"] = iTargetObjectID;
                                    oMailDS.Tables["INPUT_MAIN"].Rows.Add(oMailRow);
                                    oMailDS.AcceptChanges();

                                    oMailRow = oMailDS.Tables["INPUT_MAIL_DETAILS"].NewRow();
                                    oMailRow["PROCESS_ID"] = 1;
                                    oMailRow["MAIL_SERVER_UID"] = dr["UNIQUE_MAIL_ID"];
                                    oMailDS.Tables["INPUT_MAIL_DETAILS"].Rows.Add(oMailRow);
                                    oMailDS.AcceptChanges();

                                    if (oNucleus_GateWay.DeleteMailFromMailServer(ref oMailDS, ref sErr) != NucleusEnumerators.ReturnCode_Nucleus.Success)
                                    {
                                        sLog = sLog + "Failed to delete mail from server. " + sErr;
                                    }
                                }
                            }
                        }

                        sMailFileName = string.Empty;
                        sFileExt = string.Empty;
                        sFileNameDescription = string.Empty;


                        // AcceptChanges marks the edits made to this mail row, such as PROCESS_ID
                        // and the ids, as unchanged before the next row is processed.
                        oDsPOP3Mails.Tables[0].AcceptChanges();
                    }

                    // This block sits outside the MAILID test. It runs for each row when
                    // iDeleteMails is 1, including rows with an empty MAILID, and builds the same
                    // two-row delete request with failures only logged.
                    if (iDeleteMails == 1)
                    {
                        if (oNucleus_GateWay.GetSchemaDeleteMailFromMailServer(ref oMailDS, ref sErr) != NucleusEnumerators.ReturnCode_Nucleus.Success)
                        {
                            sLog = sLog + "Failed to delete mail from server. " + sErr;
                        }

                        oMailRow = oMailDS.Tables["INPUT_MAIN"].NewRow();
                        oMailRow["PROCESS_ID"] = 1;
                        oMailRow["OBJECT_TYPE"] = iObjectType;
                        oMailRow["OBJECT_ID"] = iTargetObjectID;
                        oMailDS.Tables["INPUT_MAIN"].Rows.Add(oMailRow);
                        oMailDS.AcceptChanges();

                        oMailRow = oMailDS.Tables["INPUT_MAIL_DETAILS"].NewRow();
                        oMailRow["PROCESS_ID"] = 1;
                        oMailRow["MAIL_SERVER_UID"] = dr["UNIQUE_MAIL_ID"];
                        oMailDS.Tables["INPUT_MAIL_DETAILS"].Rows.Add(oMailRow);
                        oMailDS.AcceptChanges();

                        if (oNucleus_GateWay.DeleteMailFromMailServer(ref oMailDS, ref sErr) != NucleusEnumerators.ReturnCode_Nucleus.Success)
                        {
                            sLog = sLog + "Failed to delete mail from server. " + sErr;
                        }
                    }
                }

                //Delete local mail file for temporary storage.
                foreach (DataRow dr in oDsPOP3Mails.Tables[0].Rows)
                {
                    try
                    {
                        File.Delete(dr["MAILFILEPATH"].ToString());
                    }
                    catch (Exception ex)
                    {
                        sLog = sLog + "Failed to delete mail from Wrench temp. " + ex.Message;
                        //automatically deleted from folder...no issues
                    }
                }

                //Delete local mail attachment for temporary storage
                foreach (DataRow dr in oDsPOP3Mails.Tables["Attachments"].Rows)
                {
                    try
                    {
                        File.Delete(dr["ATTACHMENTFILEPATH"].ToString());
                    }
                    catch (Exception ex)
                    {
                        sLog = sLog + "Failed to delete attachment from Wrench temp. " + ex.Message;
                        //automatically deleted from folder...no issues
                    }
                }

                // This point is reached only when no mail raised an exception. Rows skipped as
                // duplicates still count as success.
                iRetVal = 1;
            }
            catch (System.Exception ex)
            {
                iRetVal = -1;
                sErr = ex.Message.ToString();
                sLog = sLog + sErr.ToString();
            }
            finally
            {
            }
            return iRetVal;
        }
        #endregion
        #region OpenConfig
        /// <summary>
        /// Builds a Shared.Tools instance from WrenchConfig.xml in the application's startup
        /// folder. It reads the encrypted server URL and proxy settings, decrypts them, and sets
        /// the optional LOCAL_SERVER id. Any exception is caught and not reported, so roTools may
        /// come back only partly set up.
        /// </summary>
        private void OpenConfig(ref Shared.Tools roTools)//---This method is for opening Config File
        {
            int iRetVal = -1;
            string sServerPath = "";
            string sConfigFilePath = "";
            string sConfigURL = "";
            string sProxyURL = "";
            string sProxyUser = "";
            string sProxyPwd = "";
            string sDecryptedURL = "";
            string sDecryptedProxyURL = "";
            string sDecryptedProxyUser = "";
            string sDecryptedProxyPwd = "";

            string sLoc;

            try
            {
                Cursor.Current = Cursors.WaitCursor;
                
                // roTools is always replaced, so whatever instance the caller passed in is
                // discarded.
                roTools = new Shared.Tools();
                roTools.ApplicationName = "WRENCH";

                sLoc = Application.StartupPath;
                string sLoc2 = sLoc.Remove(sLoc.Length - 6, 6);

                roTools.ApplicationPath = sLoc;

                sConfigFilePath = roTools.ApplicationPath;

                // A backslash is added only when the path does not already end with one, so the
                // file name joins correctly either way.
                if (!sConfigFilePath[sConfigFilePath.Length - 1].ToString().Equals("\\"))
                {
                    sConfigFilePath = sConfigFilePath + "\\";
                }

                sConfigFilePath = sConfigFilePath + "WrenchConfig.xml";

                if (!System.IO.File.Exists(sConfigFilePath))
                {
                    throw new ApplicationException("Configuration file is missing. ");
                }

                roTools.CallLights += new Shared.Tools.DelegateCallLights(CallLights);

                // SERVER_URL is the only required entry. The return codes of the three proxy reads
                // that follow are overwritten without being checked, so missing proxy entries
                // leave empty strings.
                iRetVal = Shared.Manager.ReadData("SERVER", "SERVER_URL", ref sConfigURL,
                                        sConfigFilePath, ref sServerPath);


                if (iRetVal != 1)
                {
                    throw new ApplicationException("Configuration URL is missing");
                }
                iRetVal = Shared.Manager.ReadData("SERVER", "PROXY_URL", ref sProxyURL,
                                        sConfigFilePath, ref sServerPath);
                iRetVal = Shared.Manager.ReadData("SERVER", "PROXY_USER_NAME", ref sProxyUser,
                                        sConfigFilePath, ref sServerPath);
                iRetVal = Shared.Manager.ReadData("SERVER", "PROXY_PASSWORD", ref sProxyPwd,
                                        sConfigFilePath, ref sServerPath);

                iRetVal = Cryptography.Decrypt_String(sConfigURL.ToString(), ref sDecryptedURL, ref sServerPath);

                iRetVal = Cryptography.Decrypt_String(sProxyURL.ToString(), ref sDecryptedProxyURL, ref sServerPath);
                iRetVal = Cryptography.Decrypt_String(sProxyUser.ToString(), ref sDecryptedProxyUser, ref sServerPath);
                iRetVal = Cryptography.Decrypt_String(sProxyPwd.ToString(), ref sDecryptedProxyPwd, ref sServerPath);

                // Any NUL characters left in the decrypted text are removed before the values are
                // used as a URL or credentials.
                sDecryptedURL = sDecryptedURL.Replace("\0", "");
                sDecryptedProxyURL = sDecryptedProxyURL.Replace("\0", "");
                sDecryptedProxyUser = sDecryptedProxyUser.Replace("\0", "");
                sDecryptedProxyPwd = sDecryptedProxyPwd.Replace("\0", "");

                // Initilise is called with the server URL already set. The empty-URL test comes
                // after it, so an empty URL still reaches Initilise before the exception is
                // raised.
                roTools.ServerURL = sDecryptedURL;
                roTools.Initilise();

                if (sDecryptedURL.Trim().Equals(""))
                {
                    throw new ApplicationException("Invalid target server specified in configuration file.  Please contact your administor");
                }

                roTools.ServerURL = sDecryptedURL;
                roTools.ProxyURL = sDecryptedProxyURL;
                roTools.ProxyUserName = sDecryptedProxyUser;
                roTools.ProxyPassword = sDecryptedProxyPwd;
                try
                {
                    int iLocalServerID = -1;
                    string sLocalServerID = "-1";
                    // LOCAL_SERVER is optional. When it is absent the id stays -1. When its text
                    // is not a number, Convert.ToInt32 throws into the inner catch and
                    // LocalServerID is left unassigned.
                    if (Shared.Manager.ReadData("OPTIONS", "LOCAL_SERVER", ref sLocalServerID, sConfigFilePath, ref sServerPath) == 1)
                        iLocalServerID = Convert.ToInt32(sLocalServerID);
                    roTools.LocalServerID = iLocalServerID;

                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion
        #region CallLight
        /// <summary>
        /// overloaded method, placed here so that it doesnt break this class methods.  No join or Assignment is done to this method
        /// </summary>
        private void CallLights(Object Sender, Shared.Tools.ToolsArgs e)
        {

        }
        #endregion
        #region LinkCorrespondenceToProject
        /// <summary>
        /// Attaches the correspondence to the project
        /// </summary>
        private int LinkCorrespondenceToProject(int iOrderID, int iCorrespondenceId, string sGroupCaption, ref string rsErr)
        {

            // Links a correspondence to a project through the gateway's project update. It returns
            // 1 on success and -1 on any failure, with rsErr set by the gateway, by the
            // empty-schema check, or from the exception message.
            Nucleus_GateWay wrGateWay = new Nucleus_GateWay();
            DataSet oDS = new DataSet();
            int[] retColIndex = new int[1];

            DataRow oDRow;
            int iRetVal = -1;
            try
            {
                retColIndex[0] = 23;
                iRetVal = wrGateWay.GetSchemaUpdateProject(ref oDS, retColIndex, ref rsErr);
                if (iRetVal != 1) return -1;

                if (oDS == null || oDS.Tables.Count == 0)
                {
                    rsErr = "Failed to get schema for linking correspondence";
                    return -1;
                }
                // The project is identified by a single INPUT_MAIN row with PROCESS_ID 1. The
                // ATTACH_CORRESPONDENCE row, with the same PROCESS_ID, is added only when the
                // schema contains that table.
                oDRow = oDS.Tables["INPUT_MAIN"].NewRow();
                oDRow["PROCESS_ID"] = 1;
                oDRow["ORDER_ID"] = iOrderID;
                oDS.Tables["INPUT_MAIN"].Rows.Add(oDRow);
                oDS.AcceptChanges();

                if (oDS.Tables.Contains("ATTACH_CORRESPONDENCE"))
                {
                    oDRow = oDS.Tables["ATTACH_CORRESPONDENCE"].NewRow();
                    oDRow["PROCESS_ID"] = 1;
                    oDRow["CORR_ID"] = iCorrespondenceId;
                    oDRow["GROUP_CAPTION"] = sGroupCaption;
                    oDS.Tables["ATTACH_CORRESPONDENCE"].Rows.Add(oDRow);
                    oDS.AcceptChanges();
                }

                // UpdateProject must return exactly 1. Any other value returns -1 and leaves the
                // message the gateway put in rsErr.
                iRetVal = wrGateWay.UpdateProject(ref oDS, ref rsErr);
                if (iRetVal != 1) return -1;
            }
            catch (System.Exception ex)
            {
                rsErr = ex.Message.ToString();
                return -1;
            }
            finally
            {
                // The finally block clears the local references. This happens whether the method
                // returns success, an early failure, or an exception result.
                wrGateWay = null;
                oDS = null;
                retColIndex = null;
                oDRow = null;
            }
            return 1;
        }
        #endregion

        #region Fetch POP3 Mails for POP
        /// <summary>
        /// Fetch POP3 Mails into the local download folder.
        /// </summary>
        /// <param name="oDsPop3Mails">Out dataset containig mails with attachment</param>
        /// <param name="sIncoming">Mail account user name</param>
        /// <param name="sMailPassword">Mail account password</param>
        /// <param name="sPOP3Server">POP3 Server</param>
        /// <param name="iPOP3Port">Port on POP3 Server</param>
        /// <param name="iGenokey">To be added to Doc Details</param>
        /// <param name="iProjectID">To be added to ORDER Resource and project mail Details table</param>
        /// <param name="iDeleteMails">Should the read mails be deleted from mails server</param>
        /// <returns>1 if success -1 for failure</returns>
        public int FetchPop3Mails(ref DataSet oDsPop3Mails
            , string sIncoming, string sMailPassword, string sPOP3Server, int iPOP3Port
            , int iGenokey, int iObjectType, int iProjectID
            , int iDeleteMails
            , ref string sLog
            , ref string rsErr)
        {
            string soLicenseType = string.Empty;

            // Returns 1 whenever no exception is thrown. The return values of CreateMailDataSet
            // and FetchPop3MailNucleus are not checked, so their errors reach the caller only
            // through rsErr and sLog.
            try
            {
                // Create Return dataset. If error return
                this.CreateMailDataSet(ref oDsPop3Mails, ref rsErr);
                Pop3.FetchMail oFetchMail = new Pop3.FetchMail();
                oFetchMail.SUserName = sIncoming;
                oFetchMail.SPassword = sMailPassword;
                oFetchMail.SServerName = sPOP3Server;
                oFetchMail.IPortNo = iPOP3Port;
                // Mail is downloaded into "WRENCH TEMP" under the startup folder. SaveMailDetails
                // reads each mail's file from MailFilePath and deletes those files once the loop
                // completes.
                oFetchMail.SDownloadPath = System.Windows.Forms.Application.StartupPath + "\\WRENCH TEMP\\";
                oFetchMail.FetchPop3MailNucleus(ref oDsPop3Mails, iGenokey, iObjectType, iProjectID, iDeleteMails, ref sLog, ref rsErr);
                return 1;
            }
            catch (System.Exception ex)
            {
                // The fixed hint about server and account settings comes before the exception
                // text, with no separator between them.
                rsErr = "Fetch Mail operation failed. Kindly check your Incoming Mail Server settings and E-mail Account settings." + ex.Message;
                return -1;
            }
            finally
            {
            }
        }
        #endregion
    }
}

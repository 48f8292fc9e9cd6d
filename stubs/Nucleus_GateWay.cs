// Stand-in for the application server's gateway (Nucleus_GateWay), which can't be had. Its members do their work
// for real: mail is fetched from and deleted on the POP3 server with MailKit, documents, files, releases and project
// links are written to the PostgreSQL database, and files are kept in a file store folder. The database, the POP3
// server, account and folders come from the program's config (appSettings), all on this machine.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using MailKit.Net.Pop3;
using MailKit.Security;
using MimeKit;
using Npgsql;
using WrenchEpcScheduler;

public class Nucleus_GateWay
{
    private const NucleusEnumerators.ReturnCode_Nucleus Success = NucleusEnumerators.ReturnCode_Nucleus.Success;
    private const NucleusEnumerators.ReturnCode_Nucleus Failure = NucleusEnumerators.ReturnCode_Nucleus.Failure;

    #region Mail server
    public NucleusEnumerators.ReturnCode_Nucleus GetSchemaFetchMail(ref DataSet roDs, ref string rsErr)
    {
        roDs = Schema("INPUT_MAIN:PROCESS_ID,OBJECT_ID,OBJECT_TYPE,MAIL_FROM_DATE,MAIL_TO_DATE,MAIL_SERVER_UID");
        return Success;
    }

    //Fetches the next mail after INPUT_MAIN.MAIL_SERVER_UID: the first one where that UID is empty or no longer there
    public NucleusEnumerators.ReturnCode_Nucleus FetchMail(ref DataSet roDsInput, ref DataSet roDsOutput, ref string rsErr)
    {
        try
        {
            roDsOutput = Schema("MAIL_DETAILS:MAIL_ID,MAIL_SERVER_UID,RECEIVED_TIME,SENDER_NAME,SENT_ON,SUBJECT,MAIL_FILE_PATH,TO,CC",
                "RECIPIENTS:MAIL_ID,ADDRESS,NAME",
                "ATTACHMENTS:MAIL_ID,ATTACHMENT_ID,DISPLAY_NAME,FILE_NAME,ATTACHMENT_FILE_PATH");
            using (Pop3Client oPop3 = ConnectMailServer())
            {
                IList<string> oUids = oPop3.GetMessageUids();
                int iNext = oUids.IndexOf(roDsInput.Tables["INPUT_MAIN"].Rows[0]["MAIL_SERVER_UID"].ToString()) + 1;
                if (iNext < oUids.Count)
                {
                    MimeMessage oMessage = oPop3.GetMessage(iNext);
                    string sUid = oUids[iNext];
                    string sFolder = Folder("MAIL_TEMP_FOLDER");
                    string sMailFile = Path.Combine(sFolder, sUid + ".html");
                    File.WriteAllText(sMailFile, oMessage.HtmlBody ?? "<pre>" + WebUtility.HtmlEncode(oMessage.TextBody) + "</pre>");
                    DateTime dtDate = oMessage.Date.LocalDateTime;
                    roDsOutput.Tables["MAIL_DETAILS"].Rows.Add(1, sUid, dtDate, oMessage.From.ToString(), dtDate, oMessage.Subject ?? string.Empty, sMailFile, oMessage.To.ToString(), oMessage.Cc.ToString());
                    foreach (MailboxAddress oAddress in oMessage.To.Mailboxes.Concat(oMessage.Cc.Mailboxes))
                        roDsOutput.Tables["RECIPIENTS"].Rows.Add(1, oAddress.Address, oAddress.Name);
                    int iAttachment = 0;
                    foreach (MimePart oPart in oMessage.Attachments.OfType<MimePart>())
                    {
                        string sFile = Path.Combine(sFolder, sUid + "_" + ++iAttachment + "_" + Path.GetFileName(oPart.FileName));
                        using (FileStream oStream = File.Create(sFile))
                            oPart.Content.DecodeTo(oStream);
                        roDsOutput.Tables["ATTACHMENTS"].Rows.Add(1, iAttachment, oPart.FileName, oPart.FileName, sFile);
                    }
                }
                oPop3.Disconnect(true);
            }
            return Success;
        }
        catch (Exception exc)
        {
            rsErr = exc.Message;
            return Failure;
        }
    }

    public NucleusEnumerators.ReturnCode_Nucleus GetSchemaDeleteMailFromMailServer(ref DataSet roDs, ref string rsErr)
    {
        roDs = Schema("INPUT_MAIN:PROCESS_ID,OBJECT_TYPE,OBJECT_ID", "INPUT_MAIL_DETAILS:PROCESS_ID,MAIL_SERVER_UID");
        return Success;
    }

    //A UID that is no longer on the server has nothing left to delete
    public NucleusEnumerators.ReturnCode_Nucleus DeleteMailFromMailServer(ref DataSet roDs, ref string rsErr)
    {
        try
        {
            using (Pop3Client oPop3 = ConnectMailServer())
            {
                IList<string> oUids = oPop3.GetMessageUids();
                foreach (DataRow oRow in roDs.Tables["INPUT_MAIL_DETAILS"].Rows)
                {
                    int iIndex = oUids.IndexOf(oRow["MAIL_SERVER_UID"].ToString());
                    if (iIndex >= 0) oPop3.DeleteMessage(iIndex);
                }
                oPop3.Disconnect(true);
            }
            return Success;
        }
        catch (Exception exc)
        {
            rsErr = exc.Message;
            return Failure;
        }
    }
    #endregion

    #region Documents
    public int GetSchema_AddDocument(ref DataSet roDs, ref string rsErr)
    {
        roDs = Schema("INPUT_MAIN:PROCESS_ID,DOC_TYPE,GENO_KEY,DOC_NO,DOC_DESCRIPTION,IS_RELEASED,SHEET_NO,NO_OF_SHEETS,ORDER_ID,REV_SERIES_ID,REV_NO_INDEX,FILE_COMPOSITION,DOC_WF_TEAM_ID,IDOC_ID,FILE_ID,CORR_ID",
            "INPUT_DOC_CORRESPONDENCE:PROCESS_ID,MAIL_FROM,MAIL_TO,MAIL_CC,REPLY_REQUIRED,MAIL_RECEIPT_DATE,AGEING_DAYS_PRIORITY,MAIL_SUBJECT,MAIL_DIRECTION,LETTER_DATE,CORR_RECEIPT_DATE,UNIQUE_MAIL_ID,CORR_SOURCE,IS_CONFIDENTIAL",
            "CORRESPONDENCE_RECIPIENTS:PROCESS_ID,RECIPIENTS_TYPE,RECIPIENTS,READ_STATUS",
            "CORRESPONDENCE_EXT_RECIPIENTS:PROCESS_ID,RECIPIENTS_TYPE,RECIPIENTS");
        return 1;
    }

    //Writes each INPUT_MAIN row as a document with the rows of the other tables that share its PROCESS_ID,
    //and hands back IDOC_ID, FILE_ID and CORR_ID in INPUT_MAIN
    public int AddDocument(ref DataSet roDs, ref string rsErr)
    {
        try
        {
            using (NpgsqlConnection oCon = Shared.Tools.OpenDatabase())
            using (NpgsqlTransaction oTransaction = oCon.BeginTransaction())
            {
                foreach (DataRow oMain in roDs.Tables["INPUT_MAIN"].Rows)
                {
                    oMain["IDOC_ID"] = Shared.Tools.NextID(oCon, "NEXT_IDOC_ID", "SYS_COUNTERS");
                    oMain["FILE_ID"] = Shared.Tools.NextID(oCon, "NEXT_FILE_ID", "SYS_COUNTERS");
                    Insert(oCon, "DOC_INFO", oMain);
                    oMain["CORR_ID"] = Shared.Tools.NextID(oCon, "NEXT_CORR_ID", "SYS_COUNTERS");
                    foreach (DataRow oRow in RowsOf(roDs.Tables["INPUT_DOC_CORRESPONDENCE"], oMain))
                        Insert(oCon, "DOC_CORRESPONDENCE", oRow, "CORR_ID", oMain["CORR_ID"], "IDOC_ID", oMain["IDOC_ID"]);
                    foreach (string sTable in new string[] { "CORRESPONDENCE_RECIPIENTS", "CORRESPONDENCE_EXT_RECIPIENTS" })
                        foreach (DataRow oRow in RowsOf(roDs.Tables[sTable], oMain))
                            Insert(oCon, sTable, oRow, "CORR_ID", oMain["CORR_ID"]);
                }
                oTransaction.Commit();
            }
            return 1;
        }
        catch (Exception exc)
        {
            rsErr = exc.Message;
            return -1;
        }
    }

    public int GetSchema_Document(NucleusEnumerators.Document.Operations eOperation, ref DataSet roDs, ref string rsErr)
    {
        roDs = Schema("INPUT_MAIN:PROCESS_ID,IDOC_ID");
        return 1;
    }

    public int ReleaseDocs(ref DataSet roDs, ref string rsErr)
    {
        try
        {
            using (NpgsqlConnection oCon = Shared.Tools.OpenDatabase())
                foreach (DataRow oRow in roDs.Tables["INPUT_MAIN"].Rows)
                    Shared.Tools.Command(oCon, "UPDATE DOC_INFO SET IS_RELEASED = 1 WHERE IDOC_ID = @p0", oRow["IDOC_ID"]).ExecuteNonQuery();
            return 1;
        }
        catch (Exception exc)
        {
            rsErr = exc.Message;
            return -1;
        }
    }

    //Keeps a copy of the file in the file store under its file id and associated sequence, and records it
    public int ManageFile(ref int riFileID, string sFileName, string sLocalFilePath, string sDescription, int iAssociatedSeq, ref string rsErr,
        NucleusEnumerators.Document.DocumentType eDocumentType, NucleusEnumerators.Document.Operations eOperation)
    {
        try
        {
            using (NpgsqlConnection oCon = Shared.Tools.OpenDatabase())
            {
                if (riFileID <= 0) riFileID = Shared.Tools.NextID(oCon, "NEXT_FILE_ID", "SYS_COUNTERS");
                string sStorePath = Path.Combine(Folder("FILE_STORE_FOLDER"), riFileID + "_" + iAssociatedSeq + "_" + Path.GetFileName(sFileName));
                File.Copy(sLocalFilePath, sStorePath, true);
                Insert(oCon, "FILE_STORE", null, "FILE_ID", riFileID, "ASSOCIATED_SEQ", iAssociatedSeq, "FILE_NAME", sFileName,
                    "DESCRIPTION", sDescription, "DOC_TYPE", (int)eDocumentType, "STORE_PATH", sStorePath);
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

    #region Project
    public int GetSchemaUpdateProject(ref DataSet roDs, int[] piRetColIndex, ref string rsErr)
    {
        roDs = Schema("INPUT_MAIN:PROCESS_ID,ORDER_ID", "ATTACH_CORRESPONDENCE:PROCESS_ID,CORR_ID,GROUP_CAPTION");
        return 1;
    }

    public int UpdateProject(ref DataSet roDs, ref string rsErr)
    {
        try
        {
            using (NpgsqlConnection oCon = Shared.Tools.OpenDatabase())
                foreach (DataRow oRow in roDs.Tables["ATTACH_CORRESPONDENCE"].Rows)
                    Insert(oCon, "PROJECT_CORRESPONDENCE", oRow, "ORDER_ID", roDs.Tables["INPUT_MAIN"].Rows[0]["ORDER_ID"]);
            return 1;
        }
        catch (Exception exc)
        {
            rsErr = exc.Message;
            return -1;
        }
    }
    #endregion

    //Each entry is "TABLE:COLUMN,COLUMN,..."
    private static DataSet Schema(params string[] psTables)
    {
        DataSet oDs = new DataSet();
        foreach (string sTable in psTables)
        {
            string[] psParts = sTable.Split(':');
            DataTable oTable = oDs.Tables.Add(psParts[0]);
            foreach (string sColumn in psParts[1].Split(','))
                oTable.Columns.Add(sColumn, typeof(object));
        }
        return oDs;
    }

    //The rows of a table that share the INPUT_MAIN row's PROCESS_ID
    private static IEnumerable<DataRow> RowsOf(DataTable oTable, DataRow oMain)
    {
        return oTable.Rows.Cast<DataRow>().Where(oRow => oRow["PROCESS_ID"].ToString() == oMain["PROCESS_ID"].ToString());
    }

    //Inserts the row's set columns but PROCESS_ID, and the given column and value pairs
    private static void Insert(NpgsqlConnection oCon, string sTable, DataRow oRow, params object[] poColumnValues)
    {
        List<string> oColumns = new List<string>();
        List<object> oValues = new List<object>();
        if (oRow != null)
            foreach (DataColumn oColumn in oRow.Table.Columns)
                if (oColumn.ColumnName != "PROCESS_ID" && oRow[oColumn] != DBNull.Value && Array.IndexOf(poColumnValues, oColumn.ColumnName) < 0)
                {
                    oColumns.Add(oColumn.ColumnName);
                    oValues.Add(oRow[oColumn]);
                }
        for (int i = 0; i < poColumnValues.Length; i += 2)
        {
            oColumns.Add(poColumnValues[i].ToString());
            oValues.Add(poColumnValues[i + 1]);
        }
        string sParameters = string.Join(",", oColumns.Select((s, i) => "@p" + i));
        Shared.Tools.Command(oCon, "INSERT INTO " + sTable + " (" + string.Join(",", oColumns) + ") VALUES (" + sParameters + ")", oValues.ToArray()).ExecuteNonQuery();
    }

    private static Pop3Client ConnectMailServer()
    {
        Pop3Client oPop3 = new Pop3Client();
        oPop3.Connect(ConfigurationManager.AppSettings["POP3_SERVER"], Convert.ToInt32(ConfigurationManager.AppSettings["POP3_PORT"]), SecureSocketOptions.None);
        oPop3.Authenticate(ConfigurationManager.AppSettings["POP3_USER"], ConfigurationManager.AppSettings["POP3_PASSWORD"]);
        return oPop3;
    }

    //A folder of the config, relative to the program's folder unless it is absolute
    private static string Folder(string sSetting)
    {
        string sFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings[sSetting]);
        Directory.CreateDirectory(sFolder);
        return sFolder;
    }
}

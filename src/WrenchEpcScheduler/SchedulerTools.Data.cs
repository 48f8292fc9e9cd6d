using System;
using System.Data;

namespace WrenchEpcScheduler
{
    public partial class SchedulerTools
    {
        #region Data
        /// <summary>
        /// Runs each entry "table name,SQL" (* for the default name) through the tools of the config file.
        /// poValues are the SQL's @p0, @p1, ...
        /// </summary>
        /// <returns>1 if success -1 for failure</returns>
        public int GetData(string[] psSQL, ref DataSet roDs, ref string rsErr, params object[] poValues)
        {
            Shared.Tools oTools = OpenTools();
            return oTools.GetData(oTools.Native, psSQL, ref roDs, ref rsErr, poValues);
        }

        public int ExecuteSQL(string[] psSQL, ref int[] riRets, ref string rsErr)
        {
            Shared.Tools oTools = OpenTools();
            return oTools.ExecuteSQL(oTools.Native, psSQL, ref riRets, ref rsErr);
        }

        public int GetNextID(string sCounterName, string sTableName, ref int riNextID, ref string rsErr)
        {
            Shared.Tools oTools = OpenTools();
            return oTools.GetNextID(sCounterName, sTableName, ref riNextID, ref rsErr);
        }

        //The tools that OpenConfig sets up from the config file
        private Shared.Tools OpenTools()
        {
            Shared.Tools oTools = new Shared.Tools();
            OpenConfig(ref oTools);
            return oTools;
        }

        public string CompileSQL(string sValue)
        {
            return sValue.Replace("'", "''");
        }

        //One space-separated token of a To or CC value, such as <ann@site.test>, to the bare address
        public string CompileSpecialCharacter(string sToken)
        {
            return sToken.Trim().Trim('<', '>', ',', ';');
        }
        #endregion

        #region Document numbers
        /// <summary>
        /// The correspondence document number (SYS_COUNTERS NEXT_CORR_DOC_NO): with bCheckOnly the last one taken,
        /// which fails while correspondence numbering is not set up, else the next one.
        /// </summary>
        public int GenerateCorrespondenceDocumentNumber(bool bCheckOnly, ref int riNumber, ref string rsErr)
        {
            DataSet oDs = null;
            if (!bCheckOnly) return GetNextID("NEXT_CORR_DOC_NO", "SYS_COUNTERS", ref riNumber, ref rsErr);
            if (GetData(new string[] { "*,SELECT COUNTER_VALUE FROM SYS_COUNTERS WHERE COUNTER_NAME = @p0" }, ref oDs, ref rsErr, "NEXT_CORR_DOC_NO") != 1) return -1;
            if (oDs.Tables[0].Rows.Count == 0)
            {
                rsErr = "Correspondence document numbering is not set up.";
                return -1;
            }
            riNumber = Convert.ToInt32(oDs.Tables[0].Rows[0]["COUNTER_VALUE"]);
            return 1;
        }

        //DOC_NO of a filed mail: CONFIG_DOC's prefix, the project id (geno key for a site-engineering object), the number
        public int GenerateDocumentNo(int iObjectType, int iGenokey, int iProjectID, ref string rsDocNo, ref string rsErr)
        {
            int iNumber = -1;
            DataSet oDs = null;
            if (GenerateCorrespondenceDocumentNumber(false, ref iNumber, ref rsErr) != 1) return -1;
            if (GetData(new string[] { "*,SELECT CORR_DOC_PREFIX FROM CONFIG_DOC" }, ref oDs, ref rsErr) != 1) return -1;
            rsDocNo = (oDs.Tables[0].Rows.Count > 0 ? oDs.Tables[0].Rows[0]["CORR_DOC_PREFIX"].ToString() : string.Empty) + "-"
                    + (iObjectType == Convert.ToInt32(NucleusEnumerators.ProcessType.SITEENGG) ? iGenokey : iProjectID) + "-" + iNumber.ToString("00000");
            return 1;
        }
        #endregion

        #region Mails
        /// <summary>
        /// Stores each attachment row as an associated file of the document, after the given associated sequence.
        /// </summary>
        private int AddAttachmentsAsAssociated(int lIDocID, int iAssociatedSeq, DataRow[] poAttachments)
        {
            string sErr = string.Empty;
            DataSet oDs = null;
            Nucleus_GateWay oGateWay = new Nucleus_GateWay();
            if (GetData(new string[] { "*,SELECT FILE_ID FROM DOC_INFO WHERE IDOC_ID = @p0" }, ref oDs, ref sErr, lIDocID) != 1 || oDs.Tables[0].Rows.Count == 0) return -1;
            int lFileID = Convert.ToInt32(oDs.Tables[0].Rows[0]["FILE_ID"]);
            foreach (DataRow oRow in poAttachments)
            {
                if (oGateWay.ManageFile(ref lFileID, oRow["FILENAME"].ToString(), oRow["PATHNAME"].ToString(), oRow["DisplayName"].ToString(),
                    ++iAssociatedSeq, ref sErr, NucleusEnumerators.Document.DocumentType.Correspondence, NucleusEnumerators.Document.Operations.Create) != 1) return -1;
            }
            return 1;
        }

        //The MailDetails, Recipient and Attachments tables of fetched mails
        private int CreateMailDataSet(ref DataSet roDsMails, ref string rsErr)
        {
            roDsMails = new DataSet();
            foreach (string sTable in new string[] { "MailDetails:MailID,UNIQUE_MAIL_ID,RECEIVEDTIME,SenderName,SentOn,Subject,MAILFILEPATH,TO,CC",
                "Recipient:MailID,ADDRESS,NAME", "Attachments:MailID,ATT_ID,DisplayName,FILENAME,ATTACHMENTFILEPATH,PATHNAME" })
            {
                DataTable oTable = roDsMails.Tables.Add(sTable.Split(':')[0]);
                foreach (string sColumn in sTable.Split(':')[1].Split(','))
                    oTable.Columns.Add(sColumn);
            }
            return 1;
        }
        #endregion
    }
}

// Stand-in for the maker's client library (Shared.Tools, Shared.Manager), which can't be had: it reads the
// config file, and runs SQL on the PostgreSQL database that the program's config names (appSettings WRENCH_DB)
// in place of the server behind ServerURL. Tools runs no SQL until Initilise has taken a server URL.
// The given SQL is in SQL Server's dialect; where PostgreSQL can't run it, this stand-in, which takes that
// server's place, rewrites just those forms: convert(varchar,X,20), and IF EXISTS (...) UPDATE ... ELSE INSERT ....
using System;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using Npgsql;
using NpgsqlTypes;

namespace Shared
{
    public class Tools
    {
        public delegate void DelegateCallLights(Object Sender, ToolsArgs e);

        public class ToolsArgs : EventArgs
        {
        }

#pragma warning disable 67 // the stand-in has no server calls to signal
        public event DelegateCallLights CallLights;
#pragma warning restore 67

        public string ApplicationName { get; set; }
        public string ApplicationPath { get; set; }
        public string ServerURL { get; set; }
        public string ProxyURL { get; set; }
        public string ProxyUserName { get; set; }
        public string ProxyPassword { get; set; }
        public int LocalServerID { get; set; }

        //The native data source
        public int Native { get { return 0; } }

        private bool bInitialised = false;

        public void Initilise()
        {
            bInitialised = !string.IsNullOrEmpty(ServerURL);
        }

        public string CompileSQL(string sValue)
        {
            return sValue.Replace("'", "''");
        }

        //Each entry is "table name,SQL", * for the default name; poValues are the SQL's @p0, @p1, ...
        public int GetData(int iSource, string[] psSQL, ref DataSet roDs, ref string rsErr, params object[] poValues)
        {
            try
            {
                roDs = new DataSet();
                using (NpgsqlConnection oCon = Connect())
                {
                    foreach (string sEntry in psSQL)
                    {
                        int iComma = sEntry.IndexOf(',');
                        string sName = sEntry.Substring(0, iComma).Trim();
                        using (NpgsqlDataAdapter oAdapter = new NpgsqlDataAdapter(Command(oCon, sEntry.Substring(iComma + 1), poValues)))
                            oAdapter.Fill(roDs, sName == "*" ? "Table" + roDs.Tables.Count : sName);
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

        public int ExecuteSQL(int iSource, string[] psSQL, ref int[] riRets, ref string rsErr)
        {
            try
            {
                riRets = new int[psSQL.Length];
                using (NpgsqlConnection oCon = Connect())
                using (NpgsqlTransaction oTransaction = oCon.BeginTransaction())
                {
                    for (int i = 0; i < psSQL.Length; i++)
                        riRets[i] = Command(oCon, psSQL[i]).ExecuteNonQuery();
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

        public int GetNextID(string sCounterName, string sTableName, ref int riNextID, ref string rsErr)
        {
            try
            {
                using (NpgsqlConnection oCon = Connect())
                    riNextID = NextID(oCon, sCounterName, sTableName);
                return 1;
            }
            catch (Exception exc)
            {
                rsErr = exc.Message;
                return -1;
            }
        }

        private NpgsqlConnection Connect()
        {
            if (!bInitialised) throw new InvalidOperationException("Tools is not initialised: no server URL.");
            return OpenDatabase();
        }

        internal static NpgsqlConnection OpenDatabase()
        {
            NpgsqlConnection oCon = new NpgsqlConnection(ConfigurationManager.AppSettings["WRENCH_DB"]);
            oCon.Open();
            return oCon;
        }

        internal static int NextID(NpgsqlConnection oCon, string sCounterName, string sTableName)
        {
            object oNext = Command(oCon, "UPDATE " + sTableName + " SET COUNTER_VALUE = COUNTER_VALUE + 1 WHERE COUNTER_NAME = @p0 RETURNING COUNTER_VALUE", sCounterName).ExecuteScalar();
            if (oNext == null) throw new ApplicationException("Counter " + sCounterName + " is missing in " + sTableName + ".");
            return Convert.ToInt32(oNext);
        }

        //Values go as text of unknown type, so that the server reads each as its column's type
        internal static NpgsqlCommand Command(NpgsqlConnection oCon, string sSQL, params object[] poValues)
        {
            sSQL = Regex.Replace(sSQL, @"convert\s*\(\s*varchar\s*,\s*([\w.]+)\s*,\s*20\s*\)", "to_char($1, 'YYYY-MM-DD HH24:MI:SS')", RegexOptions.IgnoreCase);
            Match oIfExists = Regex.Match(sSQL, @"^\s*IF\s+EXISTS\s*(\(.*?\))\s*(UPDATE\b.*?)\s+ELSE\s+(INSERT\b.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (oIfExists.Success)
                sSQL = "DO $$ BEGIN IF EXISTS " + oIfExists.Groups[1] + " THEN " + oIfExists.Groups[2] + "; ELSE " + oIfExists.Groups[3] + "; END IF; END $$";
            NpgsqlCommand oCommand = new NpgsqlCommand(sSQL, oCon);
            for (int i = 0; i < poValues.Length; i++)
                oCommand.Parameters.Add(new NpgsqlParameter("p" + i, NpgsqlDbType.Unknown) { Value = poValues[i] == null || poValues[i] == DBNull.Value ? (object)DBNull.Value : Convert.ToString(poValues[i], CultureInfo.InvariantCulture) });
            return oCommand;
        }
    }

    public class Manager
    {
        //Reads <section><key> under the root of the config file
        public static int ReadData(string sSection, string sKey, ref string rsValue, string sConfigFilePath, ref string rsErr)
        {
            try
            {
                XmlDocument oDoc = new XmlDocument();
                using (FileStream oStream = File.OpenRead(sConfigFilePath))
                    oDoc.Load(oStream);
                XmlNode oNode = oDoc.DocumentElement.SelectSingleNode(sSection + "/" + sKey);
                if (oNode == null)
                {
                    rsErr = sSection + "/" + sKey + " is missing in the configuration file.";
                    return -1;
                }
                rsValue = oNode.InnerText;
                return 1;
            }
            catch (Exception exc)
            {
                rsErr = exc.Message;
                return -1;
            }
        }
    }
}

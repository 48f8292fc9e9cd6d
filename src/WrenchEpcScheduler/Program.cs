/*
 * Runs one fetch pass from the command line. It logs the arguments, turns the object type name
 * into its ProcessType number, and hands the POP3 settings from appSettings and the numeric
 * arguments to SchedulerTools.FetchPop3Mails. It then logs the outcome and exits with 0, or with 1
 * after writing the error to standard error.
 */
using System;
using System.Configuration;
using System.Data;
using Pop3;

namespace WrenchEpcScheduler
{
    public static class Program
    {
        /// <summary>
        /// One fetch pass: WrenchEpcScheduler.exe OBJECT_TYPE(PROJECT|SITEENGG) PROJECT_ID GENO_KEY DELETE_MAILS(0|1)
        /// </summary>
        public static int Main(string[] args)
        {
            LogWriter oLogWriter = new LogWriter();
            DataSet oDsPop3Mails = null;
            string sLog = string.Empty;
            string sErr = string.Empty;

            oLogWriter.CreateLogFile();
            oLogWriter.WriteMailLog("Fetch mail for " + string.Join(" ", args), true);
            // Case is ignored, so siteengg gives 10; an unknown name, or no arguments at all,
            // throws here before anything is fetched.
            int iObjectType = Convert.ToInt32(Enum.Parse(typeof(NucleusEnumerators.ProcessType), args[0], true));
            new SchedulerTools().FetchPop3Mails(ref oDsPop3Mails, ConfigurationManager.AppSettings["POP3_USER"], ConfigurationManager.AppSettings["POP3_PASSWORD"],
                ConfigurationManager.AppSettings["POP3_SERVER"], Convert.ToInt32(ConfigurationManager.AppSettings["POP3_PORT"]),
                Convert.ToInt32(args[2]), iObjectType, Convert.ToInt32(args[1]), Convert.ToInt32(args[3]), ref sLog, ref sErr);
            oLogWriter.WriteMailLog(sLog + (sErr.Length > 0 ? ". Error : " + sErr : string.Empty), false);
            if (sErr.Length == 0) return 0;
            Console.Error.WriteLine(sErr);
            return 1;
        }
    }
}

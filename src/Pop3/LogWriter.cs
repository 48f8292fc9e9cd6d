using System.Windows.Forms;
using System;
using System.IO;

namespace Pop3
{
    public class LogWriter
    {
        private string sFileWriteName = Application.StartupPath + @"\Pop3Log.txt";

        public void CreateLogFile()
        {

            if (!File.Exists(sFileWriteName))
            {//If log file does not exist then ,then only create it

                FileStream fsLogFile = null;
                try
                {
                    // File.Create leaves the stream open, and the finally block must close it, or
                    // later appends to this file could fail while it stays locked.
                    fsLogFile = File.Create(sFileWriteName);
                }
                catch (System.Exception)
                {
                    //Nothing to do...here because Log writer only,If
                    //log writer will have any exception then nothing to catch here
                }
                finally
                {
                    if (fsLogFile != null) fsLogFile.Close();
                    fsLogFile = null;
                }
            }
        }

        /// <summary>
        /// Each call appends two lines: a Start or End entry chosen by bStart, then the divider.
        /// </summary>
        public void WriteMailLog(String sStatement, Boolean bStart)
        {
            StreamWriter swLogError = null;
            try
            {
                // AppendText creates the file when it is missing, so this works without
                // CreateLogFile; unlike that method, errors here reach the caller.
                swLogError = File.AppendText(sFileWriteName);

                if (swLogError != null)
                {
                    if (bStart == true)
                    {
                        //Writes	a	stamped	entry	in	the	log	file	..		
                        swLogError.WriteLine(" Start :" + sStatement + " At " + DateTime.Now);
                    }
                    else
                    {
                        swLogError.WriteLine(" End :" + sStatement + " At " + DateTime.Now);
                    }
                    //Writes		a	divider		line	.		
                    swLogError.WriteLine("####################**************************###################### ");
                    //updates	the	underlying		file	...		
                    swLogError.Flush();
                }
            }
            finally
            {
                if (swLogError != null) swLogError.Close();
                swLogError = null;
            }
        }

    }
}

/*
 * Appends timestamped lines to a text log in a Config\Logs folder beside the executing assembly.
 * GetObject returns one shared instance, created on the first call. WriteLog formats each entry,
 * picks or rotates the file and appends to it while holding a named mutex, and it swallows any
 * failure, so logging does not throw to its caller.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Runtime.CompilerServices;


namespace PstSplit.loggers
{
    public class CLogger
    {

        Mutex m_objMutex;
        private static CLogger? m_object;
        string m_FilePath = "";
        string m_FileName = "";
        string CurrentFilePath = "";
        /// <summary>
        /// 10485760 bytes is 10 × 1024 × 1024; once the current file is larger than this, the next
        /// write starts a new file.
        /// </summary>
        int m_MaxFileSize = 10485760;
        string m_JobId = "";

        private CLogger()
        {
            int m_int_ProcessID = System.Diagnostics.Process.GetCurrentProcess().Id;
            m_FileName = "Pprt" + m_int_ProcessID.ToString();
            m_objMutex = new Mutex(false, "SPST" + m_FileName);
        }
        public static CLogger GetObject()
        {
            if (m_object == null)
            {
                m_object = new CLogger();
            }
            return m_object;
        }
        /// <summary>
        /// Called with no argument, the compiler fills in the caller's line number; getMethodName
        /// does the same for the calling member's name.
        /// </summary>
        public static int getLineNumber([CallerLineNumber] int lineNumber = 0)
        {
            return lineNumber;
        }
        public static string getMethodName([CallerMemberName] string FunName = "")
        {
            return FunName;
        }
        /// <summary>
        /// To Write Log Into the File from Parameter
        /// </summary>
        /// <param name="text">Message to be Logged in the File</param>
        public void WriteLog(string text, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string FunName = "")
        {

            try
            {
                m_objMutex.WaitOne();

                string Separator = " : ";
                // Each entry joins date and time, calling member, line number and text with " : ".
                string m_strLogText = string.Join(Separator, DateTime.Now.ToString("dd MM yy HH:mm:ss"), FunName, lineNumber.ToString(), text);

                // The file is chosen on the first write only; later writes reuse it until it grows
                // past the limit.
                if (string.IsNullOrEmpty(CurrentFilePath))
                {
                    string FileName = string.Concat(m_FileName, DateTime.Now.ToString("yyyyMMdd_HHmmss"), ".txt");
                    CurrentFilePath = GetLogFilePath(FileName);
                }


                FileInfo objFileInfo = new FileInfo(CurrentFilePath);
                if (!File.Exists(CurrentFilePath))
                {
                    File.Create(CurrentFilePath).Close();
                }
                // The size is checked before this entry is added, so a file can end a little over
                // the limit.
                if (objFileInfo.Length > m_MaxFileSize)
                {
                    string FileName = string.Concat(m_FileName, DateTime.Now.ToString("yyyyMMdd_HHmmss"), ".txt");
                    CurrentFilePath = GetLogFilePath(FileName);
                }

                File.AppendAllText(CurrentFilePath, Environment.NewLine + m_strLogText);
            }
            catch
            {
            }
            finally
            {
                // ReleaseMutex throws when this thread does not hold the mutex, for example after
                // WaitOne itself failed, and that error is swallowed too.
                try
                {
                    m_objMutex.ReleaseMutex();
                }
                catch { }
            }
        }


        /// <summary>
        /// Returns an empty string if building the path or creating the folder fails, after
        /// printing the error to the console; WriteLog's own catch then absorbs the failing file
        /// calls.
        /// </summary>
        public static string GetLogFilePath(string FileNameWithExtAndWithoutDir)
        {
            string strFilePath = "";
            try
            {


                string Path = Assembly.GetExecutingAssembly().Location;
                Path = System.IO.Path.GetFullPath(Path);
                Path = System.IO.Path.GetDirectoryName(Path);
                Path = System.IO.Path.Combine(Path, "Config","Logs");
                if (!Directory.Exists(Path))
                    Directory.CreateDirectory(Path);
                strFilePath = EnsureLongPath(System.IO.Path.Combine(Path, FileNameWithExtAndWithoutDir));

                // Creating Log Directory at the Exe Location

            }
            catch (Exception Ex)
            {
                Console.WriteLine(Ex.Message);
            }
            return strFilePath;
        }

        /// <summary>
        /// Relative and blank paths come back unchanged. A rooted path is made full, and at 260
        /// characters or more it gets the \\?\ prefix, which lets Windows file APIs go past the
        /// classic path-length limit; a path that already has the prefix is left as it is.
        /// </summary>
        public static string EnsureLongPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path;

            // Only absolute paths (like C:\, D:\, etc.)
            if (!Path.IsPathRooted(path)) //Could be "Logs/Info.txt"
                return path;

            string fullPath = Path.GetFullPath(path);

            if (fullPath.Length >= 260 && !fullPath.StartsWith(@"\\?\"))
            {
                return @"\\?\" + fullPath;
            }

            return fullPath;
        }
    }
}

/*
 * Appends one line of text to the file named by the static PathWriteLog, opening or creating the
 * file and seeking to its end; nothing is written while the path is null or empty.
 */
using System.IO;

namespace AccessTrackControlManager
{
    public class LogFile
    {
        public static string PathWriteLog;

        public static void AddToFile(string contents)
        {
            if (PathWriteLog != "" && PathWriteLog != null)
            {
                FileStream fs = new FileStream(PathWriteLog, FileMode.OpenOrCreate, FileAccess.Write);
                StreamWriter streamWriter = new StreamWriter(fs);
                streamWriter.BaseStream.Seek(0, SeekOrigin.End);

                streamWriter.WriteLine(contents);
                streamWriter.Flush();
                streamWriter.Close();
            }
        }
    }
}

using System;
using System.Data;

namespace AccessUtils
{
    public static partial class AccessUtils
    {
        /// <summary>
        /// Empty table of the users stored on a device, in the column order the senders fill:
        /// dwEnrollNumber, name, password, privilege, enabled, card, fingers, hasAccess, customID, faces.
        /// </summary>
        public static DataTable GenerateUserInformationTable()
        {
            DataTable dt = new DataTable("UsersOnTerminal");
            dt.Columns.Add("dwEnrollNumber", typeof(string));
            dt.Columns.Add("name", typeof(string));
            dt.Columns.Add("password", typeof(string));
            dt.Columns.Add("privilege", typeof(int));
            dt.Columns.Add("enabled", typeof(bool));
            dt.Columns.Add("card", typeof(string));
            dt.Columns.Add("fingers", typeof(DataTable));
            dt.Columns.Add("hasAccess", typeof(bool));
            dt.Columns.Add("customID", typeof(int));
            dt.Columns.Add("faces", typeof(DataTable));
            return dt;
        }
    }
}

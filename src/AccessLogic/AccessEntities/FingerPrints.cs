using System;
using System.Collections;
using System.Data;
using AccessLogic.AccessDevices;
using AccessUtils;
using DeviceConnections;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// A fingerprint template of an employee or a visitor (table FingerPrints), of one template
    /// family (idFingerPrintType: Oids.oidFingerPrintTypeAnviz, Suprema or ZK). The tables of the
    /// terminals and of GetEmployeeFingerPrint have the columns fingerIndex, tmpData and tmpLength.
    /// </summary>
    public class FingerPrints
    {
        /// <summary>
        /// Template families.
        /// </summary>
        public enum FPrintType { Anviz, Suprema, ZK }

        private string _idPerson = "";
        private string _idFingerPrintType = Oids.oidFingerPrintTypeZK;
        private int _index;
        private string _templateStr = "";
        private string _password = "0";

        public int Index { get { return _index; } }

        public string TemplateStr { get { return _templateStr; } }

        /// <summary>
        /// The person's numeric password sent with the template ("0" when none).
        /// </summary>
        public string Password { get { return _password; } }

        /// <summary>
        /// The template as bytes (base64 decoded when it is base64), at least 768 bytes long.
        /// </summary>
        public byte[] TemplateBytes
        {
            get
            {
                byte[] raw;
                try { raw = Convert.FromBase64String(_templateStr); }
                catch (FormatException) { raw = System.Text.Encoding.ASCII.GetBytes(_templateStr); }
                byte[] bytes = new byte[Math.Max(raw.Length, 768)];
                Array.Copy(raw, bytes, raw.Length);
                return bytes;
            }
        }

        #region Lists

        /// <summary>
        /// True when the table has a template with a length above 0.
        /// </summary>
        public static bool HasValidFingerPrints(DataTable fingers)
        {
            return ToList(fingers, "", "", null).Count > 0;
        }

        /// <summary>
        /// The fingerprints read from a terminal of that type, for the person idPerson.
        /// </summary>
        public ArrayList BuildFingerPrintsList(string idPerson, DataTable fingers, Devices.DeviceType devType)
        {
            return ToList(fingers, idPerson, TypeOid(Devices.GetFingerPrintType(devType)), null);
        }

        /// <summary>
        /// The fingerprints of the table (from GetEmployeeFingerPrint or GetVisitorFingerPrint) of
        /// the template family that a terminal of that type reads.
        /// </summary>
        public ArrayList GetFilteredFingerPrintsList(DataTable fingers, DeviceConnection.DevicesType devType, string idPerson)
        {
            string name = devType.ToString().ToUpper();
            string type = name.Contains("SUPREMA") ? Oids.oidFingerPrintTypeSuprema : name.Contains("ANVIZ") ? Oids.oidFingerPrintTypeAnviz : Oids.oidFingerPrintTypeZK;
            return ToList(fingers, idPerson, type, type);
        }

        private static ArrayList ToList(DataTable fingers, string idPerson, string type, string onlyType)
        {
            ArrayList list = new ArrayList();
            if (fingers == null || !fingers.Columns.Contains("tmpData"))
                return list;
            foreach (DataRow row in fingers.Rows)
            {
                if (onlyType != null && fingers.Columns.Contains("idFingerPrintType") && row["idFingerPrintType"].ToString() != onlyType)
                    continue;
                FingerPrints fp = new FingerPrints();
                fp._templateStr = row["tmpData"].ToString();
                if (fp._templateStr.Length == 0 || (fingers.Columns.Contains("tmpLength") && Convert.ToInt32(row["tmpLength"]) <= 0))
                    continue;
                int password;
                if (fingers.Columns.Contains("password") && int.TryParse(row["password"].ToString(), out password))
                    fp._password = password.ToString();
                fp._index = fingers.Columns.Contains("fingerIndex") ? Convert.ToInt32(row["fingerIndex"]) : list.Count;
                fp._idPerson = idPerson;
                fp._idFingerPrintType = type;
                list.Add(fp);
            }
            return list;
        }

        private static string TypeOid(FPrintType type)
        {
            return type == FPrintType.Anviz ? Oids.oidFingerPrintTypeAnviz : type == FPrintType.Suprema ? Oids.oidFingerPrintTypeSuprema : Oids.oidFingerPrintTypeZK;
        }

        #endregion

        #region Database

        /// <summary>
        /// The employee's fingerprints (fingerIndex, tmpData, tmpLength, idFingerPrintType, password); null when none.
        /// </summary>
        public DataTable GetEmployeeFingerPrint(string idEmployees)
        {
            return Get("Employees", "idEmployees", idEmployees);
        }

        /// <summary>
        /// The visitor's fingerprints (same columns); null when none.
        /// </summary>
        public DataTable GetVisitorFingerPrint(string idVisitors)
        {
            return Get("Visitors", "idVisitors", idVisitors);
        }

        private static DataTable Get(string table, string column, string id)
        {
            DataTable dt = DataBase.GetTable("SELECT f.fingerIndex, f.template AS tmpData, LENGTH(f.template) AS tmpLength, f.idFingerPrintType, p.password FROM FingerPrints f" +
                " JOIN " + table + " p ON p." + column + " = f." + column + " WHERE f." + column + " = @id ORDER BY f.fingerIndex", "@id", id);
            return dt.Rows.Count == 0 ? null : dt;
        }

        /// <summary>
        /// Deletes the employee's fingerprints of that family.
        /// </summary>
        public void DelAllEmployeeFingerPrint(string idEmployees, string idFingerPrintType)
        {
            DataBase.Execute("DELETE FROM FingerPrints WHERE idEmployees = @id AND idFingerPrintType = @type", "@id", idEmployees, "@type", idFingerPrintType);
        }

        /// <summary>
        /// Deletes the visitor's fingerprints of that family.
        /// </summary>
        public void DelVisitorFingerPrint(string idVisitors, string idFingerPrintType)
        {
            DataBase.Execute("DELETE FROM FingerPrints WHERE idVisitors = @id AND idFingerPrintType = @type", "@id", idVisitors, "@type", idFingerPrintType);
        }

        /// <summary>
        /// Stores this fingerprint as the employee's.
        /// </summary>
        public void AddFingerPrintToDB()
        {
            Add("idEmployees");
        }

        /// <summary>
        /// Stores this fingerprint as the visitor's.
        /// </summary>
        public void AddVisitorFingerPrintToDB()
        {
            Add("idVisitors");
        }

        private void Add(string column)
        {
            DataBase.Execute("INSERT INTO FingerPrints (idFingerPrints, " + column + ", fingerIndex, template, idFingerPrintType) VALUES (@id, @person, @index, @tmp, @type)",
                "@id", Guid.NewGuid().ToString(), "@person", _idPerson, "@index", _index, "@tmp", _templateStr, "@type", _idFingerPrintType);
        }

        #endregion
    }
}

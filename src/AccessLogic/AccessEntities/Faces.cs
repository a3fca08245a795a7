using System;
using System.Collections;
using System.Data;
using AccessLogic.AccessDevices;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// A face template of an employee or a visitor (table Faces, idPerson). The tables of the
    /// terminals and of GetEmployeeFace have the columns faceIndex, tmpData and tmpLength.
    /// </summary>
    public class Faces
    {
        private string _idPerson = "";
        private int _index;
        private string _templateStr = "";

        public string TemplateStr { get { return _templateStr; } }

        /// <summary>
        /// The person's faces (faceIndex, tmpData, tmpLength); null when none.
        /// </summary>
        public DataTable GetEmployeeFace(string idPerson)
        {
            DataTable dt = DataBase.GetTable("SELECT faceIndex, template AS tmpData, LENGTH(template) AS tmpLength FROM Faces WHERE idPerson = @id ORDER BY faceIndex", "@id", idPerson);
            return dt.Rows.Count == 0 ? null : dt;
        }

        /// <summary>
        /// The faces of the table with a template, for the person idPerson (the terminal type does
        /// not change the template).
        /// </summary>
        public ArrayList BuildFaceList(string idPerson, DataTable faces, Devices.DeviceType devType)
        {
            ArrayList list = new ArrayList();
            if (faces == null || !faces.Columns.Contains("tmpData"))
                return list;
            foreach (DataRow row in faces.Rows)
            {
                Faces face = new Faces();
                face._templateStr = row["tmpData"].ToString();
                if (face._templateStr.Length == 0)
                    continue;
                face._idPerson = idPerson;
                face._index = faces.Columns.Contains("faceIndex") ? Convert.ToInt32(row["faceIndex"]) : list.Count;
                list.Add(face);
            }
            return list;
        }

        /// <summary>
        /// Deletes the person's faces.
        /// </summary>
        public void DelAllEmployeeFace(string idPerson)
        {
            DataBase.Execute("DELETE FROM Faces WHERE idPerson = @id", "@id", idPerson);
        }

        /// <summary>
        /// Stores this face.
        /// </summary>
        public void AddFaceToDB()
        {
            DataBase.Execute("INSERT INTO Faces (idFaces, idPerson, faceIndex, template) VALUES (@id, @person, @index, @tmp)",
                "@id", Guid.NewGuid().ToString(), "@person", _idPerson, "@index", _index, "@tmp", _templateStr);
        }
    }
}

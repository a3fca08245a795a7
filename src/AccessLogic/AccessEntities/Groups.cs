using System;
using System.Collections;
using System.Data;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// A group of people (table Groups); visitors belong to groups through VisitorsGroups and a
    /// group can have schedules of its own.
    /// </summary>
    public class Groups
    {
        private string _idGroups = "";
        private ArrayList _listVisitorsGroups = new ArrayList();

        public string IdGroups { get { return _idGroups; } set { _idGroups = value; } }

        /// <summary>
        /// The groups (Groups objects) loaded by Visitors.LoadVisGroupsSchedules.
        /// </summary>
        public ArrayList ListVisitorsGroups { get { return _listVisitorsGroups; } }

        /// <summary>
        /// The visitor's groups: column idGroups.
        /// </summary>
        public DataTable GetAllGroupsFromOneVisitor(string idVisitors)
        {
            return DataBase.GetTable("SELECT idGroups FROM VisitorsGroups WHERE idVisitors = @id ORDER BY idGroups", "@id", idVisitors);
        }
    }
}

namespace AccessLogic.AccessCore
{
    /// <summary>
    /// The point of sale's users (table <c>posUsers</c>).
    /// </summary>
    public class POS
    {
        /// <summary>
        /// Makes the point of sale's users the enabled employees: new ones added, names and numbers
        /// updated, the others removed.
        /// </summary>
        public void SyncUsers()
        {
            int removed = DataBase.Execute("DELETE FROM posUsers WHERE idEmployees NOT IN (SELECT idEmployees FROM Employees WHERE enable = 1)");
            int written = DataBase.Execute("INSERT INTO posUsers (idEmployees, number, name) SELECT idEmployees, number, name FROM Employees WHERE enable = 1 " +
                "ON DUPLICATE KEY UPDATE number = VALUES(number), name = VALUES(name)");
            AccessUtils.AccessUtils.Log.Info("SyncUsers: " + removed + " removed, " + written + " written");
        }
    }
}

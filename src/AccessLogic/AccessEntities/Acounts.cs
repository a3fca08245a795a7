using System;
using System.Data;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// A visitor's account (table Acounts): credit and debit; one account per visitor is open.
    /// </summary>
    public class Acounts
    {
        private decimal _credit;
        private decimal _debit;

        public decimal Credit { get { return _credit; } }

        public decimal Debit { get { return _debit; } }

        /// <summary>
        /// Loads Credit and Debit of the visitor's open account (0 and 0 when there is none).
        /// </summary>
        public void GetVisitorCurrentAcount(string idVisitors)
        {
            _credit = _debit = 0;
            DataTable dt = DataBase.GetTable("SELECT credit, debit FROM Acounts WHERE idVisitors = @id AND closed = 0 ORDER BY openDate DESC LIMIT 1", "@id", idVisitors);
            if (dt.Rows.Count > 0)
            {
                _credit = Convert.ToDecimal(dt.Rows[0]["credit"]);
                _debit = Convert.ToDecimal(dt.Rows[0]["debit"]);
            }
        }

        /// <summary>
        /// Closes the visitor's open account; false on error.
        /// </summary>
        public bool CloseCurrentAcount(string idVisitors)
        {
            try
            {
                DataBase.Execute("UPDATE Acounts SET closed = 1 WHERE idVisitors = @id AND closed = 0", "@id", idVisitors);
                return true;
            }
            catch (Exception err)
            {
                AccessUtils.AccessUtils.Log.Error("CloseCurrentAcount", err);
                return false;
            }
        }

        /// <summary>
        /// Opens a new account for the visitor.
        /// </summary>
        public void AddAcount(string idVisitors, decimal credit, decimal debit, string description, DateTime openDate)
        {
            DataBase.Execute("INSERT INTO Acounts (idAcounts, idVisitors, credit, debit, description, openDate) VALUES (@id, @vis, @c, @d, @desc, @date)",
                "@id", Guid.NewGuid().ToString(), "@vis", idVisitors, "@c", credit, "@d", debit, "@desc", description, "@date", openDate);
        }
    }
}

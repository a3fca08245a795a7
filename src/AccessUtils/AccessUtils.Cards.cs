using System;
using System.Data;

namespace AccessUtils
{
    public static partial class AccessUtils
    {
        /// <summary>
        /// True when one of the employee's cards (Cards.GetEmployeeRFID_Card) is active.
        /// </summary>
        public static bool HasEmployeeActiveCard(DataTable cards)
        {
            if (cards == null || !cards.Columns.Contains("active"))
                return false;
            foreach (DataRow row in cards.Rows)
                if (Convert.ToBoolean(row["active"]))
                    return true;
            return false;
        }
    }
}

/*
 * Holds one parking lot row in memory, filled by Load from the first row of a query by lot id or
 * by the controlling device. Occupation changes only in memory through the increment and decrement
 * methods until UpdateActualOcupation writes it back under the loaded id, so a successful load
 * must come first.
 */
using System;
using System.Data;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// A parking lot (table <c>parkingLots</c>): its capacity and the cars inside. A device
    /// controls the lot named by its row's idParkingLots.
    /// </summary>
    public class ParkingLots
    {
        private string _idParkingLots = "";
        private string _name = "";
        private int _maxCapacity;
        private int _actualOcupation;

        #region Properties

        public string IdParkingLots
        {
            get { return _idParkingLots; }
        }

        public string Name
        {
            get { return _name; }
        }

        public int MaxCapacity
        {
            get { return _maxCapacity; }
        }

        public int ActualOcupation
        {
            get { return _actualOcupation; }
        }

        /// <summary>
        /// The places left (never below 0).
        /// </summary>
        public int FreeCount
        {
            // Example: capacity 50 and occupation 53 give 0, not -3.
            get { return Math.Max(0, _maxCapacity - _actualOcupation); }
        }

        #endregion

        private bool Load(DataTable dt)
        {
            // With no row the fields keep their earlier values; any rows after the first are
            // ignored.
            if (dt.Rows.Count == 0)
                return false;
            _idParkingLots = dt.Rows[0]["idParkingLots"].ToString();
            _name = dt.Rows[0]["name"].ToString();
            // A NULL capacity or occupation makes Convert.ToInt32 throw.
            _maxCapacity = Convert.ToInt32(dt.Rows[0]["maxCapacity"]);
            _actualOcupation = Convert.ToInt32(dt.Rows[0]["actualOcupation"]);
            return true;
        }

        public bool LoadParkingLotsData(string idParkingLots)
        {
            return Load(DataBase.GetTable("SELECT idParkingLots, name, maxCapacity, actualOcupation FROM parkingLots WHERE idParkingLots = @id",
                "@id", idParkingLots));
        }

        /// <summary>
        /// Loads the lot that the device controls.
        /// </summary>
        public bool LoadParkingLotsDataByDevice(string idDevice)
        {
            // A device whose idParkingLots matches no lot returns no row, so this returns false.
            return Load(DataBase.GetTable("SELECT p.idParkingLots, p.name, p.maxCapacity, p.actualOcupation FROM parkingLots p " +
                "JOIN devices d ON d.idParkingLots = p.idParkingLots WHERE d.idDevices = @id", "@id", idDevice));
        }

        public void IncrementActualOcupation()
        {
            // No bound is checked, so occupation can pass capacity; FreeCount still reports at
            // least 0.
            _actualOcupation++;
        }

        public void DecrementActualOcupation()
        {
            // Can drop below 0; nothing here stops it.
            _actualOcupation--;
        }

        /// <summary>
        /// Saves the occupation.
        /// </summary>
        public void UpdateActualOcupation()
        {
            // Only occupation is written, keyed on the id from the last load.
            DataBase.Execute("UPDATE parkingLots SET actualOcupation = @o WHERE idParkingLots = @id", "@o", _actualOcupation, "@id", _idParkingLots);
        }
    }
}

using System;
using System.Collections;
using System.Data;
using AccessUtils;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// A digital input of a parking lot controller (table ParkingLotSensors): when it is active a
    /// car passes into or out of the lot.
    /// </summary>
    public class ParkingLotSensors
    {
        private string _idParkingLots = "";
        private Moviments.MovDirectionType _movDirection = Moviments.MovDirectionType.OUT;

        /// <summary>
        /// The parking lot of the sensor.
        /// </summary>
        public string IdParkingLots { get { return _idParkingLots; } }

        /// <summary>
        /// Direction of the car when the sensor is active.
        /// </summary>
        public Moviments.MovDirectionType MovDirection { get { return _movDirection; } }

        /// <summary>
        /// Finds the first sensor of the device whose input is active (value 1) in digitalInputs
        /// (input number to value); false when none is.
        /// </summary>
        public bool GetSensorsSequence(Hashtable digitalInputs, string idDevice, out ParkingLotSensors sensors)
        {
            sensors = this;
            if (digitalInputs == null)
                return false;
            DataTable dt = DataBase.GetTable("SELECT idParkingLots, inputNumber, idMovimentsDirection FROM ParkingLotSensors WHERE idDevices = @dev ORDER BY inputNumber",
                "@dev", idDevice);
            foreach (DataRow row in dt.Rows)
            {
                int input = Convert.ToInt32(row["inputNumber"]);
                if (digitalInputs.ContainsKey(input) && Convert.ToInt32(digitalInputs[input]) == 1)
                {
                    _idParkingLots = row["idParkingLots"].ToString();
                    _movDirection = row["idMovimentsDirection"].ToString() == Oids.oidMovimentsDirectionExit
                        ? Moviments.MovDirectionType.Exit : Moviments.MovDirectionType.Entry;
                    return true;
                }
            }
            return false;
        }
    }
}

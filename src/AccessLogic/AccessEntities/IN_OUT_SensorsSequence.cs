using System.Collections;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// The passage of a car through the sensors of a parking lot: its direction and the sensors
    /// of the lot that started it.
    /// </summary>
    public class IN_OUT_SensorsSequence
    {
        private Moviments.MovDirectionType _movimentType;
        private ParkingLotSensors _pLotSensors;
        private ArrayList _performedSequence = new ArrayList();

        /// <summary>
        /// A sequence in that direction (OUT: none running) for the sensors of a lot.
        /// </summary>
        public IN_OUT_SensorsSequence(Moviments.MovDirectionType movimentType, ParkingLotSensors pLotSensors)
        {
            _movimentType = movimentType;
            _pLotSensors = pLotSensors;
        }

        /// <summary>
        /// Direction of the passage.
        /// </summary>
        public Moviments.MovDirectionType MovimentType { get { return _movimentType; } }

        /// <summary>
        /// The sensors (and parking lot) of the passage.
        /// </summary>
        public ParkingLotSensors PLotSensors { get { return _pLotSensors; } }

        /// <summary>
        /// Sensor steps still pending in this passage; empty when a new passage may start.
        /// </summary>
        public ArrayList PerformedSequence { get { return _performedSequence; } }
    }
}

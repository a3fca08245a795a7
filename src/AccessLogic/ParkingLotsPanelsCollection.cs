/*
 * Wraps CollectionBase's untyped List so panels are added and read back as ParkingLotsPanels; the
 * indexer casts each item and has no setter.
 */
using System.Collections;
using AccessLogic.AccessEntities;

namespace AccessLogic
{
    /// <summary>
    /// A list of ParkingLotsPanels.
    /// </summary>
    public class ParkingLotsPanelsCollection : CollectionBase
    {
        public ParkingLotsPanels this[int index]
        {
            get { return (ParkingLotsPanels)List[index]; }
        }

        public void Add(ParkingLotsPanels panel)
        {
            List.Add(panel);
        }
    }
}

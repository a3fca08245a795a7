using System;
using System.Collections;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// One block of a time zone's day: access is allowed from StartHour to StopHour (only the
    /// time of day counts).
    /// </summary>
    public class DayScheduleBlock
    {
        private DateTime _startHour;
        private DateTime _stopHour;

        public DateTime StartHour { get { return _startHour; } set { _startHour = value; } }

        public DateTime StopHour { get { return _stopHour; } set { _stopHour = value; } }
    }

    /// <summary>
    /// The blocks of one day of a time zone, in start order.
    /// </summary>
    public class DayScheduleBlockCollection : CollectionBase
    {
        public DayScheduleBlock this[int index] { get { return (DayScheduleBlock)List[index]; } }

        public void Add(DayScheduleBlock block)
        {
            List.Add(block);
        }
    }
}

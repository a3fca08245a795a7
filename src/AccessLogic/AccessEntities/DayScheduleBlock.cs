namespace AccessLogic.AccessEntities
{
    public class DayScheduleBlock { }
}
namespace AccessLogic.AccessEntities { public class DayScheduleBlockCollection { } }

namespace AccessLogic.AccessEntities
{
    public class Schedules { }
}

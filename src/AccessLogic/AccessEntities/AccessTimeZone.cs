namespace AccessLogic.AccessEntities
{
    public class AccessTimeZone { }
}

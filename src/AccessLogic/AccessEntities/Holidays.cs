namespace AccessLogic.AccessEntities
{
    public class Holidays { }
}

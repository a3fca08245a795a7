namespace AccessLogic.AccessEntities
{
    public class Visitors { }
}

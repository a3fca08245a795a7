namespace AccessLogic.AccessEntities
{
    public class Groups { }
}

namespace AccessLogic.AccessEntities
{
    public class Employees { }
}

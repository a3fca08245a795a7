namespace AccessLogic.AccessEntities
{
    public class Cards { }
}

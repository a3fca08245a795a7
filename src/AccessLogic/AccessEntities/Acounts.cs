namespace AccessLogic.AccessEntities
{
    public class Acounts { }
}

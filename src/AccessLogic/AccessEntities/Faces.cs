namespace AccessLogic.AccessEntities
{
    public class Faces { }
}

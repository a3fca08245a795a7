namespace AccessLogic.AccessEntities
{
    public class FingerPrints { }
}

namespace AccessLogic.AccessEntities
{
    public class CardRequisition { }
}

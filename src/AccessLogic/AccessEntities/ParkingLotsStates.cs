namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// The states of a parking lot that its panels show.
    /// </summary>
    public class ParkingLotsStates
    {
        public enum State
        {
            Full,
            Free
        }
    }
}

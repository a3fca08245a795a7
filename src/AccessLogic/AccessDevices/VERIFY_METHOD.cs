namespace AccessLogic.AccessDevices
{
    /// <summary>
    /// How a terminal identified the person (the verify method of a log event): card reads.
    /// </summary>
    public enum VERIFY_METHOD
    {
        CARD_ONLY = 1,
        PROX = 2,
        MIFARE = 3,
        ICLASSRS = 4
    }
}

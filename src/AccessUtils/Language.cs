namespace AccessUtils
{
    /// <summary>
    /// Codes of the short texts shown to the clients.
    /// </summary>
    public enum MessageCodes { AccessGranted, AccessDenied, Entry, Exit }

    /// <summary>
    /// The Portuguese texts of the message codes.
    /// </summary>
    public static class Language
    {
        /// <summary>
        /// The text of a code.
        /// </summary>
        public static string GetMsgByCode(MessageCodes code)
        {
            switch (code)
            {
                case MessageCodes.AccessGranted: return "Acesso autorizado";
                case MessageCodes.AccessDenied: return "Acesso negado";
                case MessageCodes.Entry: return "Entrada";
                case MessageCodes.Exit: return "Saída";
            }
            return code.ToString();
        }
    }
}

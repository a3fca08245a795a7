/*
 * Keeps two constant message texts: the terminal cannot be controlled, and freeing the terminal
 * failed.
 */
namespace AccessTrackControlManager
{
    class ErrorsTray
    {
        public const string Error_GetControl = "Não é possível controlar o terminal!";
        public const string Error_FreeDevice = "Erro ao libertar terminal";

        
    }
}

/*
 * Extension that splits a message into its fields, e.g. "IWAP50,36.5,1#" with AP50 gives
 * ["36.5","1"].
 */
namespace WeltaTra.ServerUi.Helpers
{
    public static class MensagemHelper
    {
        public static string[] Medicoes(this string mensagem, string comando)
        {
            return mensagem
                .Replace($"IW{comando},", "")
                .Replace("#", "")
                .Split(',');
        }
    }
}

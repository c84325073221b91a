/*
 * Binds RestService to the Localizacoes path for sending LocalizacaoDto objects.
 */
using WeltaTra.Domain.Dto;

namespace WeltaTra.ServerUi.Services
{
    internal class LocalizacaoService : RestService<LocalizacaoDto>
    {
        public LocalizacaoService() : base("Localizacoes")
        {
        }
    }
}

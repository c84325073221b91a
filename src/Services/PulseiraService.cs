/*
 * Binds RestService to the Pulseiras path for sending PulseiraDto objects.
 */
using WeltaTra.Domain.Dto;

namespace WeltaTra.ServerUi.Services
{
    class PulseiraService : RestService<PulseiraDto>
    {
        public PulseiraService() : base("Pulseiras")
        {
        }
    }
}

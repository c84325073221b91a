/*
 * Binds RestService to the Alarmes path for sending AlarmeDto objects.
 */
using WeltaTra.Domain.Dto;

namespace WeltaTra.ServerUi.Services
{
    class AlarmeService : RestService<AlarmeDto>
    {
        public AlarmeService() : base("Alarmes")
        {
        }
    }
}

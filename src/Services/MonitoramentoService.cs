/*
 * Binds RestService to the Monitoramentos path for sending MonitoramentoDto objects.
 */
using WeltaTra.Domain.Dto;

namespace WeltaTra.ServerUi.Services
{
    class MonitoramentoService : RestService<MonitoramentoDto>
    {
        public MonitoramentoService() : base("Monitoramentos")
        {
        }
    }
}

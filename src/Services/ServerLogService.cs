/*
 * Binds RestService to the ServerLogs path for sending ServerLogDto objects.
 */
using WeltaTra.Domain.Dto;

namespace WeltaTra.ServerUi.Services
{
    class ServerLogService : RestService<ServerLogDto>
    {
        public ServerLogService() : base("ServerLogs")
        {
        }
    }
}

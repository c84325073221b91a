/*
 * Alarm record pairing the alarm type with the bracelet and its location.
 */
using WeltaTra.Domain.Enums;

namespace WeltaTra.Domain.Dto
{
    public class AlarmeDto
    {
        public TipoDeAlarme TipoDeAlarme { get; set; }

        public PulseiraDto Pulseira { get; set; }

        public LocalizacaoDto Localizacao { get; set; }
    }
}

/*
 * Bracelet identity by IMEI, with its GSM signal, satellite count and battery level.
 */
namespace WeltaTra.Domain.Dto
{
    public class PulseiraDto
    {
        public string Imei { get; set; }

        public int SinalGsm { get; set; }

        public int QuantidadeDeSatelite { get; set; }

        public int Bateria { get; set; }
    }
}

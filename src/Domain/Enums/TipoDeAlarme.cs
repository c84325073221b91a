namespace WeltaTra.Domain.Enums
{
    /// <summary>
    /// Each value is the watch's alarm code (AP10); 0 is left for "no alarm".
    /// </summary>
    public enum TipoDeAlarme
    {
        SOS = 1,
        FrequenciaCardiaca = 2,
        Queda = 3,
        Cerca = 6
    }
}

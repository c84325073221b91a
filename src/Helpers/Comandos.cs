/*
 * Two tables of four-character protocol codes with matching member names; each Respostas value is
 * the Comandos value of the same name with its leading AP replaced by BP.
 */
namespace WeltaTra.ServerUi.Helpers
{
    /// <summary>
    /// Besides the AP codes, this table holds BP16, BP33, BP86 and BP17, which have no namesake in
    /// Respostas and differ from every Respostas value.
    /// </summary>
    public static class Comandos
    {
        public const string Login = "AP00";
        public const string Localizacao = "AP01";
        public const string MultiplasBases = "AP02";
        public const string BatimentosCardiacos = "AP03";
        public const string MensagemDeAudio = "AP07";
        public const string Alarme = "AP10";
        public const string FrequenciaCardiaca = "AP49";
        public const string FrequenciaCardiacaEPressaoSanguinea = "APHT";
        public const string FrequenciaCardiacaCompleta = "APHP";
        public const string Temperatura = "AP50";
        public const string SolicitacaoDeLocalizacaoAtual = "BP16";
        public const string DefinirModoDeTrabalho = "BP33";
        public const string IntervaloDeLeitura = "BP86";
        public const string Resetar = "BP17";
        public const string Desconhecido = "APTM";
    }

    /// <summary>
    /// Pairs by name with Comandos, for example Temperatura AP50 with BP50 and
    /// FrequenciaCardiacaCompleta APHP with BPHP.
    /// </summary>
    public static class Respostas
    {
        public const string Login = "BP00";
        public const string Localizacao = "BP01";
        public const string MultiplasBases = "BP02";
        public const string BatimentosCardiacos = "BP03";
        public const string MensagemDeAudio = "BP07";
        public const string Alarme = "BP10";
        public const string FrequenciaCardiaca = "BP49";
        public const string FrequenciaCardiacaEPressaoSanguinea = "BPHT";
        public const string FrequenciaCardiacaCompleta = "BPHP";
        public const string Temperatura = "BP50";
        public const string Desconhecido = "BPTM";
    }
}

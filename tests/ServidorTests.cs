using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WeltaTra.ServerUi.Tests
{
    [Collection(nameof(ServidorCollection))]
    public class ServidorTests
    {
        /// <summary>
        /// {0} is the fix flag ("A" or "V") placed right after the date. AssertLocalizacao and
        /// AssertPulseira hold the values the server must read from this text. For example, "000.1"
        /// must come back as 0.1 and "323.87" as 323.87, even though the fixture runs the server in
        /// pt-BR, where comma is the decimal separator.
        /// </summary>
        private const string Posicao = "080524{0}2232.9806N11404.9355E000.1061830323.8706000908000502,460,0,9520,3671";

        private readonly ServidorFixture Servidor;

        public ServidorTests(ServidorFixture servidor)
        {
            Servidor = servidor;
        }

        /// <summary>
        /// For example, Resposta("IWBP01", imei) gives "IWBP01# - Imei: " followed by the IMEI. The
        /// same suffix follows commands forwarded to a watch.
        /// </summary>
        private static string Resposta(string codigo, string imei) => codigo + "# - Imei: " + imei;

        /// <summary>
        /// These are the values that the status field of Posicao and of the IWAP03 message both
        /// carry. That is why one helper serves the login, location, alarm and heartbeat tests.
        /// </summary>
        private static void AssertPulseira(JToken pulseira, string imei)
        {
            Assert.Equal(imei, (string)pulseira["Imei"]);
            Assert.Equal(60, (int)pulseira["SinalGsm"]);
            Assert.Equal(9, (int)pulseira["QuantidadeDeSatelite"]);
            Assert.Equal(80, (int)pulseira["Bateria"]);
        }

        private static void AssertLocalizacao(JToken localizacao, string imei)
        {
            Assert.Equal(new DateTime(2008, 5, 24, 6, 18, 30), (DateTime)localizacao["Data"]);
            Assert.Equal("2232.9806N", (string)localizacao["Latitude"]);
            Assert.Equal("11404.9355E", (string)localizacao["Longitude"]);
            Assert.Equal(0.1m, (decimal)localizacao["Velocidade"]);
            Assert.Equal(323.87m, (decimal)localizacao["Angulo"]);
            AssertPulseira(localizacao["Pulseira"], imei);
        }

        /// <summary>
        /// Uses its own IMEI instead of Logar, so the login reply itself can be checked.
        /// </summary>
        [Fact]
        public void Login_PostaPulseiraERespondeHoraUtc()
        {
            string imei = Servidor.NovoImei();

            using (var relogio = new Relogio(Servidor.Porta, imei))
            {
                string resposta = relogio.Enviar($"IWAP00{imei}#");

                // The reply must be the code, a 14-digit timestamp and ",-3", followed by the
                // usual suffix.
                Assert.Matches($"^IWBP00,\\d{{14}},-3# - Imei: {imei}$", resposta);
                // "IWBP00," is 7 characters long, so Substring(7, 14) takes exactly the timestamp
                // digits.
                DateTime hora = DateTime.ParseExact(resposta.Substring(7, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                // Comparing against UtcNow within one minute proves the server sends UTC, despite
                // the -3 field beside it.
                Assert.InRange(hora, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
                // Exactly one Pulseira record means a login posts the bracelet once.
                Assert.Single(Servidor.Recebidos("Pulseiras", imei));
            }
        }

        [Fact]
        public void Localizacao_ComFixAPostaLocalizacaoEComFixVNao()
        {
            using (var relogio = Servidor.Logar())
            {
                string mensagem = "IWAP01" + Posicao + ",Home|74-DE-2B-44-88-8C|97#";

                // With fix "A", the reply arrives and exactly one location with the parsed values
                // is stored.
                Assert.Equal(Resposta("IWBP01", relogio.Imei), relogio.Enviar(string.Format(mensagem, "A")));
                AssertLocalizacao(Servidor.Recebidos("Localizacoes", relogio.Imei).Single(), relogio.Imei);

                // Fix "V" gets the same reply, but the count staying at one shows no location was
                // posted.
                Assert.Equal(Resposta("IWBP01", relogio.Imei), relogio.Enviar(string.Format(mensagem, "V")));
                Assert.Single(Servidor.Recebidos("Localizacoes", relogio.Imei));
            }
        }

        [Fact]
        public void BatimentoCardiaco_AtualizaPulseira()
        {
            using (var relogio = Servidor.Logar())
            {
                Assert.Equal(Resposta("IWBP03", relogio.Imei), relogio.Enviar("IWAP03,06000908000102,5555,30#"));

                var pulseiras = Servidor.Recebidos("Pulseiras", relogio.Imei);
                // Logar already posted one Pulseira, and IWAP03 posts a second one. Last() is the
                // one built from the IWAP03 status field.
                Assert.Equal(2, pulseiras.Count);
                AssertPulseira(pulseiras.Last(), relogio.Imei);
            }
        }

        /// <summary>
        /// Codes 01, 02, 03 and 06 match TipoDeAlarme values. Code 05 has no enum value, so it is
        /// expected to post no alarm.
        /// </summary>
        [Theory]
        [InlineData("01", 1)]
        [InlineData("02", 2)]
        [InlineData("03", 3)]
        [InlineData("06", 6)]
        [InlineData("05", null)]
        public void Alarme_PostaOTipoDoCodigoEDesconhecidoNao(string codigo, int? tipo)
        {
            using (var relogio = Servidor.Logar())
            {
                // The alarm message reuses a valid "A" position, so a location is posted whatever
                // the code.
                string mensagem = "IWAP10" + string.Format(Posicao, "A") + $",{codigo},zh-cn,00,HOME|74-DE-2B-44-88-8C|97#";

                Assert.Equal(Resposta("IWBP10", relogio.Imei), relogio.Enviar(mensagem));

                var alarmes = Servidor.Recebidos("Alarmes", relogio.Imei);
                // A null tipo expects zero alarms; any known code expects exactly one.
                Assert.Equal(tipo == null ? 0 : 1, alarmes.Count);
                // The location is posted once even when the alarm is dropped.
                Assert.Single(Servidor.Recebidos("Localizacoes", relogio.Imei));

                if (tipo != null)
                {
                    Assert.Equal(tipo, (int)alarmes[0]["TipoDeAlarme"]);
                    AssertLocalizacao(alarmes[0]["Localizacao"], relogio.Imei);
                }
            }
        }

        [Theory]
        [InlineData("68", 68)]
        [InlineData("0", null)]
        public void FrequenciaCardiaca_PostaMonitoramentoComZeroNulo(string batimentos, int? esperado)
        {
            using (var relogio = Servidor.Logar())
            {
                // IWAP49 carries only a heart rate. A reading of "0" must be posted as null, not
                // 0.
                Assert.Equal(Resposta("IWBP49", relogio.Imei), relogio.Enviar($"IWAP49,{batimentos}#"));

                JToken monitoramento = Servidor.Recebidos("Monitoramentos", relogio.Imei).Single();
                Assert.Equal(esperado, (int?)monitoramento["FrequenciaCardiaca"]);
                // Sistolica stays null because this message has no pressure value.
                Assert.Null((int?)monitoramento["Sistolica"]);
            }
        }

        /// <summary>
        /// HT carries rate, systolic and diastolic only. HP adds saturation and blood sugar, so HT
        /// expects those two to be null.
        /// </summary>
        [Theory]
        [InlineData("IWAPHT,60,130,85#", "IWBPHT", null, null)]
        [InlineData("IWAPHP,60,130,85,95,5.6#", "IWBPHP", 95, 5.6)]
        public void FrequenciaCardiacaEPressao_PostaAsLeiturasDaMensagem(string mensagem, string resposta, int? saturacao, double? acucar)
        {
            using (var relogio = Servidor.Logar())
            {
                Assert.Equal(Resposta(resposta, relogio.Imei), relogio.Enviar(mensagem));

                JToken monitoramento = Servidor.Recebidos("Monitoramentos", relogio.Imei).Single();
                Assert.Equal(60, (int)monitoramento["FrequenciaCardiaca"]);
                Assert.Equal(130, (int)monitoramento["Sistolica"]);
                Assert.Equal(85, (int)monitoramento["Diastolica"]);
                Assert.Equal(saturacao, (int?)monitoramento["Saturacao"]);
                // "5.6" in the message must arrive as 5.6, which tests decimal parsing under the
                // pt-BR culture.
                Assert.Equal(acucar, (double?)monitoramento["AcucarNoSangue"]);
            }
        }

        [Fact]
        public void Mensagens_PartidaEmDuasLeiturasEDuasNumaLeitura()
        {
            using (var relogio = Servidor.Logar())
            {
                // Sends half a message with no '#'. The pause lets the server read it alone, so it
                // has to keep the fragment until the rest arrives.
                relogio.Escrever("IWAPHT,60");
                Thread.Sleep(500);
                // The second write finishes HT and also carries a whole TM message. Enviar returns
                // null on a timeout, and ?? turns that into "" so the loop below can append.
                string respostas = relogio.Enviar(",130,85#IWAPTM#") ?? "", parte;
                string esperado = Resposta("IWBPHT", relogio.Imei) + Resposta("IWBPTM," + Servidor.JournalNo, relogio.Imei);

                // The two replies may come in separate reads. The loop keeps reading until the
                // expected length is reached, a 2-second read times out (null), or the connection
                // closes ("").
                while (respostas.Length < esperado.Length && !string.IsNullOrEmpty(parte = relogio.Ler(2000)))
                    respostas += parte;

                Assert.Equal(esperado, respostas);
                // A systolic value of 130 proves the two halves were joined into one HT message.
                Assert.Equal(130, (int)Servidor.Recebidos("Monitoramentos", relogio.Imei).Single()["Sistolica"]);
            }
        }

        /// <summary>
        /// Messages that only need a reply. The "{0}" in the TM reply is filled with JournalNo from
        /// the server's App.config.
        /// </summary>
        [Theory]
        [InlineData("IWAP02,zh_cn,1,1,460,0,9520|3671|13#", "IWBP02")]
        [InlineData("IWAP07,20140818064408,6,1,2#", "IWBP07")]
        [InlineData("IWAP50,36.5,98#", "IWBP50")]
        [InlineData("IWAPTM#", "IWBPTM,{0}")]
        public void RespostasSimples(string mensagem, string resposta)
        {
            using (var relogio = Servidor.Logar())
            {
                Assert.Equal(Resposta(string.Format(resposta, Servidor.JournalNo), relogio.Imei), relogio.Enviar(mensagem));
            }
        }

        /// <summary>
        /// The operator is a second connection that never logs in and sends a text command naming
        /// an IMEI. In the patterns, {0} is the IMEI and {1} is JournalNo. For example,
        /// MODO_DE_TRABALHO with modo:2 must reach the watch as
        /// "IWBP33,&lt;imei&gt;,&lt;JournalNo&gt;,2# - Imei: &lt;imei&gt;". The RESETAR pattern
        /// already ends in '#', so that case expects two.
        /// </summary>
        [Theory]
        [InlineData("LOCALIZACAO_ATUAL:{0}#", "IWBP16,{0},{1}")]
        [InlineData("MODO_DE_TRABALHO,imei:{0},modo:2#", "IWBP33,{0},{1},2")]
        [InlineData("INTERVALO_DE_LEITURA,imei:{0},segundos:60#", "IWBP86,{0},{1},1,60")]
        [InlineData("RESETAR,imei:{0}#", "IWBP17,{0},{1}#")]
        public void ComandoDoOperador_ChegaAoRelogioDoImei(string comando, string esperado)
        {
            using (var relogio = Servidor.Logar())
            using (var operador = new Relogio(Servidor.Porta))
            {
                // Escrever rather than Enviar, because the command's result arrives on the watch's
                // connection, not the operator's.
                operador.Escrever(string.Format(comando, relogio.Imei));

                Assert.Equal(Resposta(string.Format(esperado, relogio.Imei, Servidor.JournalNo), relogio.Imei), relogio.Ler());
            }
        }

        [Fact]
        public void ComandoDoOperador_VaiParaONovoLoginDoImei()
        {
            using (var antigo = Servidor.Logar())
            using (var novo = new Relogio(Servidor.Porta, antigo.Imei))
            using (var operador = new Relogio(Servidor.Porta))
            {
                // A second login with the same IMEI, made after Logar logged in the first
                // connection.
                novo.Enviar($"IWAP00{novo.Imei}#");
                operador.Escrever($"LOCALIZACAO_ATUAL:{novo.Imei}#");

                // The command must go to the latest login for that IMEI.
                Assert.StartsWith("IWBP16,", novo.Ler());
                // Null means the 1-second read timed out, so the earlier connection received
                // nothing.
                Assert.Null(antigo.Ler(1000));
            }
        }

        [Fact]
        public void ComandoDoOperador_ParaImeiSemLoginNaoEnviaNada()
        {
            using (var relogio = Servidor.Logar())
            using (var operador = new Relogio(Servidor.Porta))
            {
                // NovoImei gives an IMEI no watch has logged in with.
                operador.Escrever($"LOCALIZACAO_ATUAL:{Servidor.NovoImei()}#");

                // Null after 2 seconds shows the command was not delivered to this unrelated
                // watch.
                Assert.Null(relogio.Ler(2000));
            }
        }

        [Fact]
        public void ComandoInvalido_FechaAConexao()
        {
            using (var relogio = new Relogio(Servidor.Porta))
            {
                // "IWAP" has no '#' and no code. An empty string means the server closed the
                // connection, whereas null would mean it stayed open and silent.
                Assert.Equal("", relogio.Enviar("IWAP"));
            }
        }

        [Fact]
        public void Desconexao_RelogioQueEncerraTemOSocketFechado()
        {
            using (var relogio = Servidor.Logar())
            {
                // Ending the send side is what a watch does when it disconnects. The server should
                // then close its side, so Ler returns "" instead of timing out.
                relogio.FecharEnvio();

                Assert.Equal("", relogio.Ler());
            }
        }

        [Fact]
        public void ServerLog_PostaCadaMensagem()
        {
            using (var relogio = Servidor.Logar())
            {
                // Logar's login message and this IWAP50 should each produce one log.
                relogio.Enviar("IWAP50,36.5,98#");

                // Logs may not be stored yet when the reply arrives, so this polls up to 50 × 100
                // ms, about 5 seconds, for both of them.
                for (int i = 0; i < 50 && Logs(relogio.Imei).Length < 2; i++)
                    Thread.Sleep(100);

                JToken[] logs = Logs(relogio.Imei);
                Assert.Equal(2, logs.Length);
                // Each log must carry a real timestamp, not DateTime's default value.
                Assert.All(logs, x => Assert.NotEqual(default(DateTime), (DateTime)x["DataHora"]));
            }
        }

        private JToken[] Logs(string imei)
        {
            // The trailing space after the IMEI stops a longer IMEI that begins with the same
            // digits from matching.
            return Servidor.Registros("ServerLogs").Where(x => ((string)x["TextoLog"]).StartsWith($"Imei:{imei} ")).ToArray();
        }
    }
}

/*
 * Runs a TCP server for smartwatches that splits incoming ASCII text into messages ending in '#',
 * routes each one by keyword or by a four-character code, stores readings through the service
 * classes, and answers over the same socket while logging to the form's text box. The constructor
 * sets up a static listener whose accept callback re-arms itself after each connection. Each
 * connection gets a StateObject holding its socket, buffer, pending text and PulseiraDto, and the
 * receive callback starts the next read only after the current batch is handled. RealizarLogin
 * registers a connection in Conexoes under its IMEI, and the keyword commands use that map to send
 * replies to another watch's socket.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using WeltaTra.Domain.Dto;
using WeltaTra.Domain.Enums;
using WeltaTra.ServerUi.Helpers;
using WeltaTra.ServerUi.Services;
using Newtonsoft.Json;

namespace WeltaTra.ServerUi
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Read once from the JournalNo app setting in ConfigurarServidor and appended to the
        /// Desconhecido reply and to every keyword-command reply.
        /// </summary>
        private static string JournalNo;

        /// <summary>
        /// Maps an IMEI to the state of the connection that logged in with it. It is filled only by
        /// RealizarLogin, so connections that have not logged in are not in it. A second login with
        /// the same IMEI replaces the entry without closing the older connection. It is concurrent
        /// because socket callbacks run on pool threads.
        /// </summary>
        private static IDictionary<string, StateObject> Conexoes = new ConcurrentDictionary<string, StateObject>();

        /// <summary>
        /// The single static IPv4 TCP listener. It is bound in ConfigurarServidor and closed by
        /// FecharTodosOsSockets, either on process exit or once an accept fails with
        /// ObjectDisposedException.
        /// </summary>
        private static Socket Listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

        /// <summary>
        /// Built by SetarComandosAceitos. Because the list is static and filled with AddRange, each
        /// Form1 construction appends another full set of entries.
        /// </summary>
        private static readonly List<string> ComandosAceitos = new List<string>();

        /// <summary>
        /// Has the same shape as TextBox.AppendText, so PublicarMsg can pass that method to Invoke
        /// as a delegate.
        /// </summary>
        private delegate void SetTextCallback(string texto);

        public Form1()
        {
            InitializeComponent();

            // The count includes the current process, so a value above 1 means another process
            // with the same executable name is already running.
            int processCount = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly()?.Location))
                .Count();

            // The process exits here before ConfigurarServidor runs, so a second instance never
            // tries to bind the port the first one holds.
            if (processCount > 1)
                Process.GetCurrentProcess().Kill();

            try
            {
                // Any exception from these two calls, such as a non-numeric Port setting or a port
                // already bound, ends up in the catch below. The form still opens, but nothing is
                // listening.
                SetarComandosAceitos();
                ConfigurarServidor();
            }
            catch (Exception)
            {
                PublicarMsg(Environment.NewLine + "Problema nas configurações do server ou callback" + Environment.NewLine);
            }
        }

        /// <summary>
        /// Appends text to the log box from any thread. Socket callbacks run on pool threads, so
        /// they must go through Invoke.
        /// </summary>
        private void PublicarMsg(string msg)
        {
            if (TxtLog.InvokeRequired)
            {
                SetTextCallback s = TxtLog.AppendText;

                // Invoke is synchronous, so the calling socket callback waits until the UI thread
                // has appended the text.
                Invoke(s, new object[] { msg });
            }
            else
            {
                TxtLog.AppendText(msg);
            }
        }

        /// <summary>
        /// Fills ComandosAceitos with the fixed receivable and sendable names, followed by the
        /// values of every const field declared on Comandos and Respostas.
        /// </summary>
        private void SetarComandosAceitos()
        {
            string[] ComandosRecebiveis =
            {
                "LOCALIZACAO_ATUAL",
                "MODO_DE_TRABALHO",
                "INTERVALO_DE_LEITURA",
                "RESETAR"
            };

            string[] ComandosEnviaveis =
            {
                "IWAP12",
                "IWAP14",
                "IWAP16",
                "IWAP17",
                "IWAP28",
                "IWAP33",
                "IWAP84",
                "IWAP85",
                "IWAP85",
                "IWAPZJ",
                "IWAPXL",
                "IWAPXY",
                "IWAP87"
            };

            // IsLiteral without IsInitOnly selects const fields only, not static readonly ones.
            // Cast<string> throws if any such const is not a string.
            IEnumerable<string> respostas = typeof(Respostas)
                .GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(x => x.IsLiteral && !x.IsInitOnly)
                .Select(x => x.GetValue(null))
                .Cast<string>();

            IEnumerable<string> comandos = typeof(Comandos)
                .GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(x => x.IsLiteral && !x.IsInitOnly)
                .Select(x => x.GetValue(null))
                .Cast<string>();

            ComandosAceitos.AddRange(ComandosRecebiveis);
            ComandosAceitos.AddRange(ComandosEnviaveis);
            ComandosAceitos.AddRange(comandos);
            ComandosAceitos.AddRange(respostas);
        }

        private void ConfigurarServidor()
        {
            PublicarMsg("Configurando servidor" + Environment.NewLine);

            JournalNo = ConfigurationManager.AppSettings["JournalNo"];
            // Convert.ToInt32 returns 0 for a missing (null) setting and throws FormatException
            // for non-numeric text. Binding to port 0 lets the operating system pick the port.
            int port = Convert.ToInt32(ConfigurationManager.AppSettings["Port"]);
            int connections = Convert.ToInt32(ConfigurationManager.AppSettings["Connection"]);

            // Registers cleanup so the listener is shut down and closed when the process exits.
            AppDomain.CurrentDomain.ProcessExit += (sender, eventArgs) => { FecharTodosOsSockets(Listener); };

            Listener.Bind(new IPEndPoint(IPAddress.Any, port));
            Listener.Listen(connections);
            // Starts the accept chain. Each AceitarCallback queues the next BeginAccept itself, so
            // only one accept is pending at a time.
            Listener.BeginAccept(AceitarCallback, Listener);

            PublicarMsg("Servidor configurado" + Environment.NewLine);
        }

        /// <summary>
        /// Completes one accept, starts reading from the new socket and re-arms the accept.
        /// ObjectDisposedException means the listener was closed, so the chain stops there. A
        /// SocketException only skips that connection and keeps accepting.
        /// </summary>
        private void AceitarCallback(IAsyncResult ar)
        {
            var listener = (Socket)ar.AsyncState;

            try
            {
                var handler = listener.EndAccept(ar);

                // Every connection starts with an empty PulseiraDto, so Imei is unset until
                // RealizarLogin replaces the object. The log line below therefore shows no IMEI
                // yet.
                StateObject state = new StateObject
                {
                    WorkSocket = handler,
                    Pulseira = new PulseiraDto()
                };

                ReceberMensagens(state);

                PublicarMsg(
                    $"Novo smartwatch conectado Imei: {state.Pulseira.Imei} -  number: [${handler.GetHashCode()}], aguardando mensagem." +
                    Environment.NewLine);

                listener.BeginAccept(AceitarCallback, listener);
            }
            catch (ObjectDisposedException)
            {
                FecharTodosOsSockets(listener);
            }
            catch (SocketException)
            {
                listener.BeginAccept(AceitarCallback, listener);
            }
        }

        /// <summary>
        /// Queues exactly one BeginReceive. ReceberCallback calls this again after handling a
        /// batch, which keeps at most one read pending per connection and handles messages in
        /// order.
        /// </summary>
        private async void ReceberMensagens(StateObject state)
        {
            var workSocket = state.WorkSocket;

            // ReceiveTimeout is in milliseconds, so 1200000 is 20 minutes.
            workSocket.ReceiveTimeout = 1200000;

            workSocket.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, ReceberCallback, state);

            // This runs right after the read is queued, so it logs whatever Mensagem held from
            // earlier processing. That may be the last message or, after Responder, the last
            // reply. On the first call it is null and nothing is logged.
            if (state.Mensagem != null)
            {
                ReceberLog("Imei:" + state.Pulseira.Imei + " - mensagem:" + state.Mensagem);
            }
        }

        /// <summary>
        /// Sends one timestamped text to ServerLogService. The callers do not wait for it, so a
        /// failure here does not reach the socket code.
        /// </summary>
        private async void ReceberLog(string Mensagem)
        {
            ServerLogService service = new ServerLogService();
            ServerLogDto serverlog = new ServerLogDto();

            serverlog.TextoLog = Mensagem;
            serverlog.DataHora = DateTime.Now;

            await service.Post(serverlog);
        }

        /// <summary>
        /// Handles one completed read. Zero bytes means the peer closed the connection, so the
        /// connection is closed and no new read is queued. A disconnected socket is turned into a
        /// SocketException so it goes through the same disconnect path as real socket errors.
        /// </summary>
        private async void ReceberCallback(IAsyncResult asyncResult)
        {
            StateObject state = (StateObject)asyncResult.AsyncState;
            Socket workSocket = state.WorkSocket;

            try
            {
                if (!workSocket.Connected)
                {
                    throw new SocketException();
                }

                int bytesRead = workSocket.EndReceive(asyncResult);

                if (bytesRead == 0)
                {
                    state.CloseConnection(Conexoes);
                    return;
                }

                // Each ASCII byte maps to one char, so a message split across two reads joins back
                // cleanly in Pendente. Bytes above 127 become '?'.
                state.Pendente += Encoding.ASCII.GetString(state.buffer, 0, bytesRead);

                // Cada mensagem termina em '#' e o resto espera a próxima leitura; o que chega sem '#' e curto demais para ser mensagem segue como está
                int fim = state.Pendente.IndexOf('#') + 1;

                // This short-message rule applies only before the loop. For example, Pendente
                // "ABC" gives fim = 0, and length 3 ≤ 5 turns fim into 3, so "ABC" is sent on as a
                // message. DefinirComando then closes the connection unless the text contains a
                // keyword.
                if (fim == 0 && state.Pendente.Length <= 5)
                    fim = state.Pendente.Length;

                // Example: Pendente "XYZ#AB" gives fim 4, so "XYZ#" is handled and Pendente
                // becomes "AB". The next IndexOf returns -1, fim becomes 0, and "AB" waits for the
                // next read. The Connected check stops the loop after ComandoInvalido closes the
                // socket.
                while (fim > 0 && workSocket.Connected)
                {
                    state.Mensagem = state.Pendente.Substring(0, fim);
                    state.Pendente = state.Pendente.Substring(fim);

                    // Awaiting here makes each message finish, including its service calls, before
                    // the next one is cut from Pendente.
                    await DefinirComando(state);

                    fim = state.Pendente.IndexOf('#') + 1;
                }

                // A closed socket gets no new read, which ends the receive chain for that
                // connection.
                if (workSocket.Connected)
                {
                    ReceberMensagens(state);
                }
            }
            catch (SocketException)
            {
                PublicarMsg($"Um smartwatch foi desconectado Imei: {state.Pulseira.Imei} - number: [${workSocket.GetHashCode()}]" + Environment.NewLine);
                state.CloseConnection(Conexoes);
            }
        }

        /// <summary>
        /// Builds "IW" + comando + resposta + "# - Imei: " + IMEI and sends those ASCII bytes, IMEI
        /// suffix included. The text is stored in state.Mensagem so SendCallback can log it.
        /// ReceberCallback sets Mensagem again from Pendente before it handles each message, so
        /// this overwrite does not affect parsing.
        /// </summary>
        private void Responder(StateObject state, string comando, string resposta = "")
        {
            state.Mensagem = "IW" + comando + resposta + "# - Imei: " + state.Pulseira.Imei;

            byte[] byteData = Encoding.ASCII.GetBytes(state.Mensagem);
            state.WorkSocket.BeginSend(byteData, 0, byteData.Length, 0,
                SendCallback, state);
        }

        /// <summary>
        /// Completes a send started by Responder and logs the reply. Failures go only to the
        /// console and do not close the connection.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Recuperar objeto de estado handler
                StateObject state = (StateObject) ar.AsyncState;
                Socket handler = state.WorkSocket;

                // Concluir o envio dos dados para o cliente.
                int bytesSent = handler.EndSend(ar);

                if (bytesSent > 0)
                {
                    PublicarMsg(
                        $"Respota ao client Imei: {state.Pulseira.Imei} - number: [${handler.GetHashCode()}] {Environment.NewLine} Resposta enviada: {state.Mensagem} {Environment.NewLine}");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Shuts down and closes the listener. Close runs in finally even when Shutdown throws,
        /// which it can for a listening socket that is not connected.
        /// </summary>
        private void FecharTodosOsSockets(Socket listener)
        {
            try
            {
                listener.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
                PublicarMsg(Environment.NewLine + "Problema para fechar todas as conexões" + Environment.NewLine);
            }
            finally
            {
                listener.Close();
            }
        }

        /// <summary>
        /// The keyword checks use Contains anywhere in the text and run in a fixed order, so a
        /// message holding two keywords follows the first one matched. Any exception from the
        /// parsers, such as ArgumentOutOfRangeException from a short Substring, FormatException or
        /// KeyNotFoundException, is logged below and the connection stays open.
        /// </summary>
        private async Task DefinirComando(StateObject state)
        {
            if (string.IsNullOrWhiteSpace(state.Mensagem))
                return;

            PublicarMsg(Environment.NewLine);

            try
            {
                if (state.Mensagem.Contains("LOCALIZACAO_ATUAL"))
                {
                    PublicarMsg(
                        $"{state.Mensagem} - Imei: {state.Pulseira.Imei} - number: [${state.WorkSocket.GetHashCode()}] {Environment.NewLine}");
                    SolicitarLocalizacaoAtual(state);
                    return;
                }

                if (state.Mensagem.Contains("MODO_DE_TRABALHO"))
                {
                    PublicarMsg(
                        $"{state.Mensagem} - Imei: {state.Pulseira.Imei} -  number: [${state.WorkSocket.GetHashCode()}] {Environment.NewLine}");
                    DefinirModoDeTrabalho(state);
                    return;
                }

                if (state.Mensagem.Contains("INTERVALO_DE_LEITURA"))
                {
                    PublicarMsg(
                        $"{state.Mensagem} - Imei: {state.Pulseira.Imei} -  number: [${state.WorkSocket.GetHashCode()}] {Environment.NewLine}");
                    DefinirIntervaloDeLeitura(state);
                    return;
                }

                if (state.Mensagem.Contains("RESETAR"))
                {
                    PublicarMsg(
                        $"{state.Mensagem} - Imei: {state.Pulseira.Imei} -  number: [${state.WorkSocket.GetHashCode()}] {Environment.NewLine}");
                    Resetar(state);
                    return;
                }

                // Reached only when no keyword matched. Text this short cannot hold a code at
                // index 2 of length 4, so the connection is closed.
                if (state.Mensagem.Length <= 5)
                {
                    ComandoInvalido(state);
                    return;
                }

                // Takes the four characters at indexes 2 to 5. For example, "abcdefgh#" gives
                // "cdef". A code matching no case gets no reply and is only logged.
                var comando = state.Mensagem.Substring(2, 4);

                PublicarMsg(
                    $"{state.Mensagem} - Imei: {state.Pulseira.Imei} -  number: [${state.WorkSocket.GetHashCode()}] {Environment.NewLine}");

                switch (comando)
                {
                    case Comandos.Login:
                        await RealizarLogin(state);
                        break;
                    case Comandos.Localizacao:
                        await CapturarLocalizacao(state);
                        break;
                    case Comandos.MultiplasBases:
                        // These three codes only get an acknowledgement; nothing from the message
                        // is stored.
                        Responder(state, Respostas.MultiplasBases);
                        break;
                    case Comandos.BatimentosCardiacos:
                        await CapturarBatimentoCardiaco(state);
                        break;
                    case Comandos.MensagemDeAudio:
                        Responder(state, Respostas.MensagemDeAudio);
                        break;
                    case Comandos.Alarme:
                        await CapturarAlarme(state);
                        break;
                    case Comandos.FrequenciaCardiaca:
                        await CapturarFrequenciaCardiaca(state, comando);
                        break;
                    case Comandos.FrequenciaCardiacaEPressaoSanguinea:
                        await CapturarFrequenciaCardiacaEPressaoSanguinea(state, comando);
                        break;
                    case Comandos.FrequenciaCardiacaCompleta:
                        await CapturarFrequenciaCardiacaCompleta(state, comando);
                        break;
                    case Comandos.Temperatura:
                        Responder(state, Respostas.Temperatura);
                        break;
                    case Comandos.Desconhecido:
                        // Only this reply carries JournalNo among the code-based answers.
                        Responder(state, Respostas.Desconhecido, "," + JournalNo);
                        break;
                }
            }
            catch (Exception ex)
            {
                StringBuilder errorMsg = new StringBuilder();

                PublicarMsg(errorMsg
                    .AppendLine("---- ERRO ----")
                    .AppendLine($"Imei: {state.Pulseira.Imei} - number: [${state.WorkSocket.GetHashCode()}]")
                    .AppendLine(state.Mensagem)
                    .AppendLine(ex.Message)
                    .ToString());
            }
        }

        /// <summary>
        /// Needs at least 21 characters, because the IMEI is the 15 characters at indexes 6 to 20.
        /// It replaces state.Pulseira with the object the service returns, and registers or
        /// replaces this connection in Conexoes under that IMEI.
        /// </summary>
        private async Task RealizarLogin(StateObject state)
        {
            var imei = state.Mensagem.Substring(6, 15);

            PulseiraDto pulseira = new PulseiraDto() { Imei = imei };

            PulseiraService service = new PulseiraService();
            var pulseiraSalva = await service.Post(pulseira);

            state.Pulseira = pulseiraSalva;

            Conexoes[imei] = state;

            // UTC time formatted as yyyyMMddHHmmss, followed by the fixed ",-3" suffix, sent as
            // the login reply's extra field.
            var dataEHora = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            dataEHora = dataEHora + ",-3";

            Responder(state, Respostas.Login, "," + dataEHora);
        }

        /// <summary>
        /// Reads fixed positions: date at 6–11 as yyMMdd, flag at 12, latitude at 13–22, longitude
        /// at 23–33, speed at 34–38, time at 39–44 as hhmmss, angle at 45–50, and GSM signal,
        /// satellites and battery at 51, 54 and 57 (three characters each). The message therefore
        /// needs at least 65 characters, because of the Substring calls at 61 and 63.
        /// </summary>
        private async Task CapturarLocalizacao(StateObject state)
        {
            /* Gravar dados da bateria e Satelites e gsm - Pulseira (Atualizar o ultimo registro) */
            state.Pulseira.SinalGsm = Convert.ToInt32(state.Mensagem.Substring(51, 3));
            state.Pulseira.QuantidadeDeSatelite = Convert.ToInt32(state.Mensagem.Substring(54, 3));
            state.Pulseira.Bateria = Convert.ToInt32(state.Mensagem.Substring(57, 3));

            /* Capturar data e hora */
            DateTime data = DateTime.ParseExact(state.Mensagem.Substring(6, 6), "yyMMdd",
                CultureInfo.InvariantCulture);

            TimeSpan time = TimeSpan.ParseExact(state.Mensagem.Substring(39, 6), "hhmmss",
                CultureInfo.InvariantCulture);

            // Adds the time to midnight of the parsed date. For example, "123045" adds 12 hours,
            // 30 minutes and 45 seconds.
            data = data.Add(time);

            var mcc = state.Mensagem.Substring(61, 2);
            var mnc = state.Mensagem.Substring(63, 2);

            // A location is posted only when the flag is "A". The reply is sent either way, and
            // the signal and battery values stay on the in-memory Pulseira without a
            // PulseiraService call here.
            if (state.Mensagem.Substring(12, 1) == "A")
            {
                LocalizacaoDto localizacao = new LocalizacaoDto()
                {
                    Data = data,
                    Latitude = state.Mensagem.Substring(13, 10),
                    Longitude = state.Mensagem.Substring(23, 11),
                    Velocidade = Convert.ToDecimal(state.Mensagem.Substring(34, 5), CultureInfo.InvariantCulture),
                    Angulo = Convert.ToDecimal(state.Mensagem.Substring(45, 6), CultureInfo.InvariantCulture),
                    Pulseira = state.Pulseira
                };

                /* gravar localizacao */
                LocalizacaoService service = new LocalizacaoService();
                await service.Post(localizacao);
            }

            Responder(state, Respostas.Localizacao);
        }

        /// <summary>
        /// Pulseira starts as an empty PulseiraDto, so this returns early, without a reply, only if
        /// login stored a null result. Unlike location messages, the three values sit at indexes 7,
        /// 10 and 13 and are saved through Put.
        /// </summary>
        private async Task CapturarBatimentoCardiaco(StateObject state)
        {
            if (state.Pulseira == null)
                return;

            /* Pulseira atualiza sinal gsm, quantidade de satelites e bateria */
            state.Pulseira.SinalGsm = Convert.ToInt32(state.Mensagem.Substring(7, 3));
            state.Pulseira.QuantidadeDeSatelite = Convert.ToInt32(state.Mensagem.Substring(10, 3));
            state.Pulseira.Bateria = Convert.ToInt32(state.Mensagem.Substring(13, 3));

            PulseiraService service = new PulseiraService();
            await service.Put(state.Pulseira);

            Responder(state, Respostas.BatimentosCardiacos);
        }

        /// <summary>
        /// Uses the same fixed positions as CapturarLocalizacao, but inside the first
        /// comma-separated part, and reads the alarm code from the sixth part. A message with fewer
        /// than six parts throws IndexOutOfRangeException, which DefinirComando logs.
        /// </summary>
        private async Task CapturarAlarme(StateObject state)
        {
            var pulseira = state.Pulseira;

            string[] mensagemCortada = state.Mensagem.Split(',');

            DateTime data = DateTime.ParseExact(mensagemCortada[0].Substring(6, 6), "yyMMdd",
                CultureInfo.InvariantCulture);

            TimeSpan time = TimeSpan.ParseExact(mensagemCortada[0].Substring(39, 6), "hhmmss",
                CultureInfo.InvariantCulture);

            data = data.Add(time);

            pulseira.SinalGsm = Convert.ToInt32(mensagemCortada[0].Substring(51, 3));
            pulseira.QuantidadeDeSatelite = Convert.ToInt32(mensagemCortada[0].Substring(54, 3));
            pulseira.Bateria = Convert.ToInt32(mensagemCortada[0].Substring(57, 3));

            bool localizacaoValida = mensagemCortada[0].Substring(12, 1) == "A";

            LocalizacaoDto localizacao = null;

            if (localizacaoValida)
            {
                localizacao = new LocalizacaoDto
                {
                    Data = data,
                    Latitude = mensagemCortada[0].Substring(13, 10),
                    Longitude = mensagemCortada[0].Substring(23, 11),
                    Velocidade = Convert.ToDecimal(mensagemCortada[0].Substring(34, 5), CultureInfo.InvariantCulture),
                    Angulo = Convert.ToDecimal(mensagemCortada[0].Substring(45, 6), CultureInfo.InvariantCulture),
                    Pulseira = pulseira
                };

                LocalizacaoService service = new LocalizacaoService();
                await service.Post(localizacao);
            }

            // Codes other than "01", "02", "03" and "06" leave the default value. That skips the
            // alarm post but still sends the reply. The check relies on default(TipoDeAlarme)
            // being none of the four mapped values.
            TipoDeAlarme tipoDeAlarme = default(TipoDeAlarme);

            switch (mensagemCortada[5])
            {
                case "01":
                    tipoDeAlarme = TipoDeAlarme.SOS;
                    break;
                case "02":
                    tipoDeAlarme = TipoDeAlarme.FrequenciaCardiaca;
                    break;
                case "03":
                    tipoDeAlarme = TipoDeAlarme.Queda;
                    break;
                case "06":
                    tipoDeAlarme = TipoDeAlarme.Cerca;
                    break;
            }

            if (tipoDeAlarme != default(TipoDeAlarme))
            {
                // Localizacao is null when the location flag was not "A", so the alarm is saved
                // without a location.
                AlarmeDto alarme = new AlarmeDto
                {
                    TipoDeAlarme = tipoDeAlarme,
                    Pulseira = pulseira,
                    Localizacao = localizacao
                };

                AlarmeService alarmeService = new AlarmeService();

                await alarmeService.Post(alarme);

            }

            Responder(state, Respostas.Alarme);
        }

        private async Task CapturarFrequenciaCardiaca(StateObject state, string comando)
        {
            var pulseira = state.Pulseira;

            // Only the first value is read here. A value of zero or below is stored as null, so
            // "0" gives null and "72" gives 72.
            string[] medicoes = MensagemHelper.Medicoes(state.Mensagem, comando);

            MonitoramentoDto monitoramento = new MonitoramentoDto()
            {
                Pulseira = pulseira
            };

            for (int i = 0; i < medicoes.Length; i++)
            {
                var medicao = medicoes[i];

                if (i == 0)
                {
                    monitoramento.FrequenciaCardiaca =
                        Convert.ToInt32(medicao) > 0 ? Convert.ToInt32(medicao) : (int?) null;
                }
            }

            MonitoramentoService service = new MonitoramentoService();
            await service.Post(monitoramento);

            Responder(state, Respostas.FrequenciaCardiaca);
        }

        private async Task CapturarFrequenciaCardiacaEPressaoSanguinea(StateObject state, string comando)
        {
            var pulseira = state.Pulseira;

            // Values are mapped by position: 0 is heart rate, 1 systolic, 2 diastolic. Missing
            // positions leave those fields unset.
            string[] medicoes = MensagemHelper.Medicoes(state.Mensagem, comando);

            MonitoramentoDto monitoramento = new MonitoramentoDto() {Pulseira = pulseira};

            for (int i = 0; i < medicoes.Length; i++)
            {
                var medicao = medicoes[i];
                switch (i)
                {
                    case 0:
                        monitoramento.FrequenciaCardiaca = Convert.ToInt32(medicao);
                        break;
                    case 1:
                        monitoramento.Sistolica = Convert.ToInt32(medicao);
                        break;
                    case 2:
                        monitoramento.Diastolica = Convert.ToInt32(medicao);
                        break;
                }
            }

            MonitoramentoService service = new MonitoramentoService();
            await service.Post(monitoramento);

            Responder(state, Respostas.FrequenciaCardiacaEPressaoSanguinea);
        }

        private async Task CapturarFrequenciaCardiacaCompleta(StateObject state, string comando)
        {
            var pulseira = state.Pulseira;

            // Maps positions 0 to 4 to heart rate, systolic, diastolic, saturation and blood
            // sugar. Blood sugar is parsed with the invariant culture, so a dot is the decimal
            // separator.
            string[] medicoes = MensagemHelper.Medicoes(state.Mensagem, comando);

            MonitoramentoDto monitoramento = new MonitoramentoDto() {Pulseira = pulseira};

            for (int i = 0; i < medicoes.Length; i++)
            {
                var medicao = medicoes[i];
                switch (i)
                {
                    case 0:
                        monitoramento.FrequenciaCardiaca = Convert.ToInt32(medicao);
                        break;
                    case 1:
                        monitoramento.Sistolica = Convert.ToInt32(medicao);
                        break;
                    case 2:
                        monitoramento.Diastolica = Convert.ToInt32(medicao);
                        break;
                    case 3:
                        monitoramento.Saturacao = Convert.ToInt32(medicao);
                        break;
                    case 4:
                        monitoramento.AcucarNoSangue = Convert.ToDecimal(medicao, CultureInfo.InvariantCulture);
                        break;
                }
            }

            MonitoramentoService service = new MonitoramentoService();
            await service.Post(monitoramento);

            Responder(state, Respostas.FrequenciaCardiacaCompleta);
        }

        /// <summary>
        /// Expects "LOCALIZACAO_ATUAL:" followed by the IMEI and the closing '#'. For example,
        /// "LOCALIZACAO_ATUAL:123#" gives "123". The request goes to the socket of the watch
        /// registered under that IMEI, not to the connection that sent the text.
        /// </summary>
        private void SolicitarLocalizacaoAtual(StateObject state)
        {
            string[] mensagemCortada = state.Mensagem.Split(':');
            string imei = mensagemCortada[1].Remove(mensagemCortada[1].Length - 1);

            // The indexer throws KeyNotFoundException when no watch has logged in with this IMEI,
            // and DefinirComando logs it.
            state = Conexoes[imei];

            if (state.Pulseira == null || state.Pulseira.Imei != imei)
                return;

            string complemento = "," + imei + "," + JournalNo;

            Responder(state, Comandos.SolicitacaoDeLocalizacaoAtual, complemento);
        }

        /// <summary>
        /// Expects the IMEI after a colon in the second comma-separated part and the mode after a
        /// colon in the third, with the trailing '#' removed. For example,
        /// "MODO_DE_TRABALHO,a:123,b:2#" gives IMEI "123" and mode "2".
        /// </summary>
        private void DefinirModoDeTrabalho(StateObject state)
        {
            string[] mensagemCortada = state.Mensagem.Split(',');
            string imei = mensagemCortada[1].Split(':')[1];
            string modo = mensagemCortada[2].Split(':')[1].Remove(mensagemCortada[2].Split(':')[1].Length - 1);

            state = Conexoes[imei];

            if (state.Pulseira == null || state.Pulseira.Imei != imei)
                return;

            string complemento = "," + imei + "," + JournalNo + "," + modo;

            Responder(state, Comandos.DefinirModoDeTrabalho, complemento);
        }

        /// <summary>
        /// Parses the same way as DefinirModoDeTrabalho. The seconds value goes into the reply
        /// after JournalNo and a fixed "1" field.
        /// </summary>
        private void DefinirIntervaloDeLeitura(StateObject state)
        {
            string[] mensagemCortada = state.Mensagem.Split(',');
            string imei = mensagemCortada[1].Split(':')[1];
            string segundos = mensagemCortada[2].Split(':')[1].Remove(mensagemCortada[2].Split(':')[1].Length - 1);

            state = Conexoes[imei];

            if (state.Pulseira == null || state.Pulseira.Imei != imei)
                return;

            string complemento = "," + imei + "," + JournalNo + ",1," + segundos;

            Responder(state, Comandos.IntervaloDeLeitura, complemento);
        }

        /// <summary>
        /// Here the IMEI is the last field, so the '#' is removed from the second part. For
        /// example, "RESETAR,a:123#" gives "123".
        /// </summary>
        private void Resetar(StateObject state)
        {
            string[] mensagemCortada = state.Mensagem.Split(',');
            string imei = mensagemCortada[1].Split(':')[1].Remove(mensagemCortada[1].Split(':')[1].Length - 1);

            state = Conexoes[imei];

            if (state.Pulseira == null || state.Pulseira.Imei != imei)
                return;

            string complemento = "," + imei + "," + JournalNo + "#";

            Responder(state, Comandos.Resetar, complemento);
        }

        /// <summary>
        /// After the connection is closed, ReceberCallback sees Connected as false, leaves its loop
        /// and queues no new read.
        /// </summary>
        private void ComandoInvalido(StateObject state)
        {
            PublicarMsg("Comando inválido. Fechando conexão - Imei: " + state.Pulseira.Imei + " - " + Environment.NewLine);
            state.CloseConnection(Conexoes);
        }
    }

    /// <summary>
    /// Holds everything for one connection between callbacks: the socket, the receive buffer, text
    /// still waiting for its '#', the current message and the watch's record. One instance travels
    /// as AsyncState through every receive and send for that connection.
    /// </summary>
    public class StateObject
    {
        // Client socket.
        public Socket WorkSocket { get; set; }
        // Size of receive buffer.  
        public const int BufferSize = 1024;
        // Receive buffer.  
        public byte[] buffer = new byte[BufferSize]; //array de bytes  
        /// <summary>
        /// Holds the message being handled. After Responder it holds the reply text instead.
        /// </summary>
        public string Mensagem { get; set; }
        // Recebido e ainda sem o '#' que fecha a mensagem
        public string Pendente { get; set; } = "";

        /// <summary>
        /// An empty PulseiraDto until RealizarLogin replaces it with the object returned by the
        /// service.
        /// </summary>
        public PulseiraDto Pulseira { get; set; }

        /// <summary>
        /// Shuts down and closes the socket and removes it from the map. If Shutdown throws, Close
        /// still runs, but the exception leaves the method before the removal.
        /// </summary>
        public void CloseConnection(IDictionary<string, StateObject> conexoes)
        {
            if (WorkSocket != null)
            {
                try
                {
                    if (WorkSocket.Connected)
                        WorkSocket.Shutdown(SocketShutdown.Both);
                }
                finally
                {
                    WorkSocket.Close();
                }

                // The entry is found by socket reference, because a connection that never logged
                // in has no key. In that case FirstOrDefault returns null and nothing is removed.
                var key = conexoes.Where(x => x.Value.WorkSocket == WorkSocket).Select(x => x.Key)
                    .FirstOrDefault();

                if (key != null)
                    conexoes.Remove(key);
            }
        }
    }
}

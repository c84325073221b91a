using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace WeltaTra.ServerUi.Tests
{
    /// <summary>
    /// Starts what README's start command starts: the web API stand-in and the built program under Mono,
    /// with the program's own App.config, in the pt-BR culture (comma as decimal separator); the display comes
    /// from the caller (xvfb-run).
    /// </summary>
    public class ServidorFixture : IDisposable
    {
        private static int Sequencia;

        private readonly List<Process> Processos = new List<Process>();

        public int Porta { get; }

        public string RestUrl { get; }

        public string JournalNo { get; }

        public ServidorFixture()
        {
            string saida = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string configuracao = Directory.GetParent(saida).Name;
            string raiz = Path.GetFullPath(Path.Combine(saida, "..", "..", "..", ".."));
            string servidor = Path.Combine(raiz, "src", "bin", configuracao, "net48", "WeltaTra.ServerUi.exe");
            string stub = Path.Combine(raiz, "stubs", "bin", configuracao, "net48", "WebApiStub.exe");

            Dictionary<string, string> settings = XDocument.Load(servidor + ".config").Descendants("add")
                .ToDictionary(x => (string)x.Attribute("key"), x => (string)x.Attribute("value"));
            Porta = Convert.ToInt32(settings["Port"]);
            RestUrl = settings["RestUrl"];
            JournalNo = settings["JournalNo"];

            Iniciar(stub, RestUrl);
            Aguardar(() => Registros("Pulseiras"));
            Iniciar(servidor, "");
            Aguardar(() => new TcpClient("127.0.0.1", Porta).Close());
        }

        private void Iniciar(string exe, string argumentos)
        {
            var inicio = new ProcessStartInfo("mono", $"\"{exe}\" {argumentos}") { UseShellExecute = false };
            inicio.EnvironmentVariables["LANG"] = "pt_BR.UTF-8";
            Processos.Add(Process.Start(inicio));
        }

        private static void Aguardar(Action tentativa)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    tentativa();
                    return;
                }
                catch (Exception) when (i < 150)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public string NovoImei() => "3534567800" + Interlocked.Increment(ref Sequencia).ToString("D5");

        /// <summary>
        /// A watch connected and logged in with a new IMEI.
        /// </summary>
        public Relogio Logar()
        {
            var relogio = new Relogio(Porta, NovoImei());
            relogio.Enviar($"IWAP00{relogio.Imei}#");
            return relogio;
        }

        public JArray Registros(string entidade)
        {
            using (var client = new WebClient())
                return JArray.Parse(client.DownloadString(RestUrl + "/" + entidade));
        }

        /// <summary>
        /// What the stand-in keeps under that entity for that IMEI (its own, or its bracelet's).
        /// </summary>
        public List<JToken> Recebidos(string entidade, string imei)
        {
            return Registros(entidade).Where(x => (string)(x["Pulseira"] ?? x)["Imei"] == imei).ToList();
        }

        public void Dispose()
        {
            foreach (Process processo in Processos)
                processo.Kill();
        }
    }
}

using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace WeltaTra.ServerUi.Tests
{
    /// <summary>
    /// Plays a watch (or the operator side) over TCP.
    /// </summary>
    public sealed class Relogio : IDisposable
    {
        private readonly TcpClient Cliente;

        public string Imei { get; }

        public Relogio(int porta, string imei = null)
        {
            Imei = imei;
            Cliente = new TcpClient("127.0.0.1", porta);
        }

        public void Escrever(string mensagem)
        {
            byte[] dados = Encoding.ASCII.GetBytes(mensagem);
            Cliente.GetStream().Write(dados, 0, dados.Length);
        }

        /// <summary>
        /// Closes the sending side, as a watch that ends its connection.
        /// </summary>
        public void FecharEnvio()
        {
            Cliente.Client.Shutdown(SocketShutdown.Send);
        }

        public string Enviar(string mensagem)
        {
            Escrever(mensagem);
            return Ler();
        }

        /// <summary>
        /// What arrives within the timeout: null if nothing, "" if the server closed the connection.
        /// </summary>
        public string Ler(int milissegundos = 10000)
        {
            var buffer = new byte[1024];
            Cliente.ReceiveTimeout = milissegundos;

            try
            {
                return Encoding.ASCII.GetString(buffer, 0, Cliente.GetStream().Read(buffer, 0, buffer.Length));
            }
            catch (IOException)
            {
                return null;
            }
        }

        public void Dispose()
        {
            Cliente.Close();
        }
    }
}

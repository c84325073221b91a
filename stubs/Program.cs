// Stand-in for the web API behind the RestUrl setting (a host that can't be had here): keeps each
// JSON body posted or put to /<Entity>, answers it back, and lists what it keeps on GET /<Entity>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace WebApiStub
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string baseUrl = (args.Length > 0 ? args[0] : "http://127.0.0.1:5080").TrimEnd('/') + "/";
            var registros = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Console.WriteLine("WebApiStub ouvindo em " + baseUrl);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string entidade = context.Request.Url.AbsolutePath.Trim('/');

                if (!registros.ContainsKey(entidade))
                    registros[entidade] = new List<string>();

                string resposta;

                if (context.Request.HttpMethod == "POST" || context.Request.HttpMethod == "PUT")
                {
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        resposta = reader.ReadToEnd();

                    registros[entidade].Add(resposta);
                    Console.WriteLine(context.Request.HttpMethod + " /" + entidade + " " + resposta);
                }
                else
                {
                    resposta = "[" + string.Join(",", registros[entidade]) + "]";
                }

                byte[] corpo = Encoding.UTF8.GetBytes(resposta);
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = corpo.Length;
                context.Response.OutputStream.Write(corpo, 0, corpo.Length);
                context.Response.Close();
            }
        }
    }
}

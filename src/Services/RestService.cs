/*
 * Generic JSON client whose base address is the RestUrl app setting, with each subclass fixing the
 * path segment and the DTO type. Post and Put serialize with Json.NET, send to RestUrl/Entity plus
 * an optional route, and read the body back as T. On a non-success status they return default
 * instead.
 */
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace WeltaTra.ServerUi.Services
{
    abstract class RestService<T>
    {
        private readonly string RestUrl; //Configuração do ambiente (Desenvolvimento ou Produção) - App.config

        string Entity { get; }

        HttpClient Client { get; }

        /// <summary>
        /// Each instance creates its own HttpClient, so every service object has a separate client.
        /// </summary>
        protected RestService(string entity)
        {
            Entity = entity;
            Client = new HttpClient();
            RestUrl = ConfigurationManager.AppSettings["RestUrl"];
        }

        public async Task<T> Post(T obj, string route = "")
        {
            // The route is appended as given, so "/5" yields RestUrl/Alarmes/5 while "5" yields
            // RestUrl/Alarmes5.
            Uri            Uri     = new Uri(RestUrl + "/" + Entity + route);
            StringContent  Content = new StringContent(JsonConvert.SerializeObject(obj), Encoding.UTF8, "application/json");
            HttpResponseMessage Response = await Client.PostAsync(Uri, Content);

            if (!Response.IsSuccessStatusCode)
                return default;

            var Json = await Response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<T>(Json);
        }

        public async Task<T> Put(T obj, string route = "")
        {
            Uri            Uri     = new Uri(RestUrl + "/" + Entity + route);
            StringContent  Content = new StringContent(JsonConvert.SerializeObject(obj), Encoding.UTF8, "application/json");
            HttpResponseMessage Response = await Client.PutAsync(Uri, Content);

            if (!Response.IsSuccessStatusCode)
                return default;

            var Json = await Response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<T>(Json);
        }
    }
}

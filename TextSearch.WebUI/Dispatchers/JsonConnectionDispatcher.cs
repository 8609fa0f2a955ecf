/*
 * Returns the current server URL and login as camel-cased, indented JSON, for example
 * {"serverUrl": "...", "login": "..."}; the password is not part of the reply. Dispatch is virtual
 * and the interaction field is protected, so a subclass can act first and then reuse this
 * response.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace TextSearch.WebUI.Dispatchers
{
    internal class JsonConnectionDispatcher : IWebUiDispatcher
    {
        protected readonly IWebUiInteraction _interaction;

        public JsonConnectionDispatcher(IWebUiInteraction interaction)
        {
            _interaction = interaction;
        }

        public virtual Task Dispatch(HttpContext context)
        {
            var connectionData = new ConnectionData();
            connectionData.ServerUrl = _interaction.GetServerUrl();
            connectionData.Login = _interaction.GetLogin();

            var content = Serialize(connectionData);
            
            context.Response.ContentType = "application/json";
            return context.Response.WriteAsync(content);
        }
        
        /// <summary>
        /// A new resolver and settings object are built on each call; the camel-case strategy turns
        /// ServerUrl into serverUrl and Login into login.
        /// </summary>
        private static string Serialize(ConnectionData connectionData)
        {
            var contractResolver = new DefaultContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy()
            };

            var settings = new JsonSerializerSettings
            {
                ContractResolver = contractResolver, 
                Formatting = Formatting.Indented
            };

            return JsonConvert.SerializeObject(connectionData, settings);
        }
        
        /// <summary>
        /// Shape of the JSON reply; its two properties are all that gets serialized.
        /// </summary>
        private class ConnectionData
        {
            public string ServerUrl { get; set; }
            public string Login { get; set; }
        }
    }
}

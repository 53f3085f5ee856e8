// Stand-in for the Liquid control library's Comms, which can't be had here: posts its values as a
// form to its address and raises ResponseComplete on the game's dispatcher with the body and tag.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows;

namespace Liquid.Components
{
    public class HttpResponseCompleteEventArgs : EventArgs
    {
        public string Response { get; private set; }
        public object Tag { get; private set; }

        public HttpResponseCompleteEventArgs(string response, object tag)
        {
            Response = response;
            Tag = tag;
        }
    }

    public delegate void HttpResponseCompleteEventHandler(HttpResponseCompleteEventArgs e);

    public class Comms
    {
        private static readonly HttpClient _client = new HttpClient();
        private readonly Uri _uri;
        private readonly KeyValuePair<string, string>[] _values;

        public event HttpResponseCompleteEventHandler ResponseComplete;

        public Comms(Uri uri, string method, bool flag, params KeyValuePair<string, string>[] values)
        {
            _uri = uri;
            _values = values;
        }

        /// <summary>
        /// A failed request raises nothing.
        /// </summary>
        public async void Execute(object tag)
        {
            string body;
            try
            {
                HttpResponseMessage response = await _client.PostAsync(_uri, new FormUrlEncodedContent(_values));
                response.EnsureSuccessStatusCode();
                body = await response.Content.ReadAsStringAsync();
            }
            catch (Exception)
            {
                return;
            }
            Deployment.Current.Dispatcher.BeginInvoke(delegate
            {
                if (ResponseComplete != null) ResponseComplete(new HttpResponseCompleteEventArgs(body, tag));
            });
        }
    }
}

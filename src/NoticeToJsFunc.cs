/*
 * Raises a CustomEvent in the WebView2 page. Both arguments are JSON-encoded into script literals,
 * and payload becomes the event's options object, so listeners see only its "detail" member.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;


namespace PcLancher
{
    class NoticeToJsFunc
    {
        private readonly CoreWebView2 _webView;
        public NoticeToJsFunc(CoreWebView2 webView)
        {
            _webView = webView;
        }

        public async Task SendAsync(string eventType, object payload)
        {
            await _webView.ExecuteScriptAsync($"window.dispatchEvent(new CustomEvent({JsonConvert.SerializeObject(eventType)}, {JsonConvert.SerializeObject(payload)}))");

        }
    }
}

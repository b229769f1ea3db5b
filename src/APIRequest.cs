/*
 * Posts a JSON body to a URL and returns the HTTP status code and the response body through the
 * ref parameter, joined into one string. callApi2 is callApi with no appId header.
 */
using System.IO;
using System.Net;
using System.Text;

namespace Provider_Search
{
    public class APIRequest
    {
        public void callApi2(string url, string json, ref string result)
        {
            callApi(url, json, ref result, null);
        }
        public void callApi(string url, string json, ref string result, string appId)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            if (appId != null)
            {
                request.Headers.Add("appId", appId);
            }
            byte[] body = Encoding.UTF8.GetBytes(json);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            HttpWebResponse response;
            try
            {
                // An answer that is not 2xx raises WebException. Taking its Response returns error
                // bodies the same way, for example "400_{...}". A failure with no response, such
                // as a refused connection, still throws.
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                // The status is cast to int so the prefix is its number. For example, OK gives
                // "200_" followed by the body.
                result = (int)response.StatusCode + "_" + reader.ReadToEnd();
            }
        }
    }
}

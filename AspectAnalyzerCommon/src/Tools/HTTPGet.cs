using System.IO;
using System.Net;

namespace AspectAnalyzerCommon.Tools
{
    /// <summary>
    /// Reads a text over HTTP GET.
    /// </summary>
    public class HTTPGet
    {
        public string ResponseBody { get; private set; }

        /// <summary>Gets the body of the answer to <paramref name="url"/>, or "No Server Response" when none comes.</summary>
        public void Request(string url)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    ResponseBody = reader.ReadToEnd();
            }
            catch (WebException)
            {
                ResponseBody = "No Server Response";
            }
        }
    }
}

/*
 * Static HTTP helpers for the signing service: validating a token, posting request XML
 * synchronously or asynchronously, fetching the encryption certificate through a SOAP call, and
 * checking the application version. They return the response body as a string and report errors as
 * text starting with "failed:", mostly "failed: " with a space, so a StartsWith("failed:") test
 * matches both forms. PostXml, GetEncCertificateUrlAsync and PostCheckVersion read their URL from
 * the public static fields at call time, while PostXmlAsync uses a fixed URL.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
namespace _a._LoginApi
{
    public static class _Service
    {
        public static string Token = "YOUR_API_TOKEN";
        public static string PostXmlUrl = "https://www.signing-service.example/op/api/v2.0/postxml";
        public static string EncCertificateUrl = "https://www.signing-service.example/ws/WebService.asmx?op=GetEncryptionCertificate";
        /// <summary>
        /// Built once when the class is initialized, from PkiWinApi.API.ExeVer; with "1.0.3" the
        /// query ends in "&amp;v=1.0.3".
        /// </summary>
        public static string PostUrlCheckVersion = "https://www.signing-service.example/developer/exe-version/?app=pki-signing-solution-linux&v=" + PkiWinApi.API.ExeVer;
        public static string ValidateToken(string token)
        {
            try
            {
                var authToken = "YOUR_AUTH_TOKEN";
                string url = $"https://www.signing-service.example/api/v1.0/validatekey/?token={token}";
                // This setting is process-wide, so connections opened afterwards by other
                // HttpWebRequest calls also use TLS 1.2.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
               
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add("authtoken", authToken);
                request.Headers.Add("x-ver", "1.0");
                request.Accept = "text/xml";
                request.Method = "POST";
                // The body is empty, so ContentLength is 0 and the token travels only in the query
                // string.
                byte[] data = Encoding.UTF8.GetBytes(string.Empty);
                request.ContentLength = data.Length;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                    
                }
                using (var response = (HttpWebResponse)request.GetResponse())
				{
					using (var stream = response.GetResponseStream())
					{
						using (var reader = new StreamReader(stream))
						{
							return reader.ReadToEnd();
						}
					}
				}
                
            }
            catch (WebException e)
            {
                // Without a response, as when the connection fails, only the message is returned;
                // with one, the error body is read but discarded, giving the same form of result.
                if (e.Response == null)
                {
                    return "failed: " + e.Message;
                }
                using (Stream stream = e.Response.GetResponseStream())
                {
                    using (var reader = new StreamReader(stream))
                    {
                        reader.ReadToEnd();
                        return "failed: " + e.Message;
                    }
                }
            }
            catch (Exception ex)
            {
                return "failed: " + ex.Message;
            }
        }
        public async static Task<string> PostXmlAsync(string xmlData)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.ParseAdd("text/xml");
                    client.DefaultRequestHeaders.Add("SOAPAction", "https://www.signing-service.example/op/api/v2.0/postxml");
                    // Each call creates its own HttpClient with a 100-second timeout.
                    // EnsureSuccessStatusCode throws on a non-2xx status, and the
                    // HttpRequestException catch reports that. A timeout surfaces as a
                    // cancellation exception and reaches the general catch.
                    client.Timeout = TimeSpan.FromSeconds(100);
                    HttpContent content = new StringContent(xmlData, Encoding.UTF8, "text/xml");
                    var response = await client.PostAsync("https://www.signing-service.example/op/api/v2.0/postxml", content);
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsStringAsync();
                }
            }
            catch (HttpRequestException httpEx)
            {
                return "failed: " + httpEx.Message;
            }
            catch (Exception ex)
            {
                return "failed: " + ex.Message;
            }
        }
        public static string PostXml(string xmlData)
        {
            try
            {
                var Url = PostXmlUrl;
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(Url);
                webRequest.Headers.Add("SOAPAction", Url);
                webRequest.Accept = "text/xml";
                webRequest.Method = "POST";
                webRequest.ContentType = "text/xml";
                // 100000 milliseconds is 100 seconds, the same limit the async variant uses,
                // applied both to getting the response and to each read or write.
                webRequest.Timeout = 100000;
                webRequest.ReadWriteTimeout = 100000;
                byte[] data = UTF8Encoding.UTF8.GetBytes(xmlData);
                webRequest.ContentLength = data.Length;
                using (Stream stream = webRequest.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                using (WebResponse response = webRequest.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
                
            }
            catch (WebException webex)
            {
                // Status is appended to the message, for example Timeout or ConnectFailure.
                return "failed: " + webex.Message + " " + webex.Status.ToString();
            }
            catch (Exception ex)
            {
                return "failed: " + ex.Message;
            }
        }
        public async static Task<string> GetEncCertificateUrlAsync(string soap)
        {
            string url = EncCertificateUrl;

            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Accept.ParseAdd("text/xml");
                client.DefaultRequestHeaders.Add("SOAPAction", "http://tempuri.org/GetEncryptionCertificate");
                client.Timeout = TimeSpan.FromSeconds(100);

                var content = new StringContent(soap, Encoding.UTF8, "text/xml");

                try
                {
                    HttpResponseMessage response = await client.PostAsync(url, content);

                    if (response.IsSuccessStatusCode)
                    {
                        return await response.Content.ReadAsStringAsync();
                    }

                    // A 404 on an https URL is retried once with a fresh client and content. Any
                    // other non-success status, or a failed retry, returns the status name and
                    // reason, for example "failed: NotFound - Not Found".
                    if (response.StatusCode == HttpStatusCode.NotFound && url.StartsWith("https://"))
                    {
                        using (var retryClient = new HttpClient())
                        {
                            retryClient.DefaultRequestHeaders.Accept.ParseAdd("text/xml");
                            retryClient.DefaultRequestHeaders.Add("SOAPAction", "http://tempuri.org/GetEncryptionCertificate");
                            retryClient.Timeout = TimeSpan.FromSeconds(100);

                            var retryContent = new StringContent(soap, Encoding.UTF8, "text/xml");
                            HttpResponseMessage retryResponse = await retryClient.PostAsync(url, retryContent);

                            if (retryResponse.IsSuccessStatusCode)
                            {
                                return await retryResponse.Content.ReadAsStringAsync();
                            }
                            else
                            {
                                return $"failed: {retryResponse.StatusCode} - {retryResponse.ReasonPhrase}";
                            }
                        }
                    }
                    else
                    {
                        return $"failed: {response.StatusCode} - {response.ReasonPhrase}";
                    }
                }
                catch (HttpRequestException httpEx)
                {
                    return "failed: " + httpEx.Message;
                }
                catch (Exception ex)
                {
                    return "failed: " + ex.Message;
                }
            }
        }
        public static string PostCheckVersion()
        {
            try
            {
                var url = PostUrlCheckVersion;

                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
                webRequest.Headers.Add("SOAPAction", "http://tempuri.org/GetEncryptionCertificate");
                webRequest.ContentType = "text/xml;charset=\"utf-8\"";
                webRequest.Accept = "text/xml";
                webRequest.Method = "POST";
                // Closing the request stream without writing sends an empty POST body; the
                // SOAPAction header is the same one the certificate request uses.
                webRequest.GetRequestStream().Close();
                using (var response = webRequest.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return reader.ReadToEnd();
            }
            catch (Exception ex)
            {
                // Unlike the other methods here, this prefix has no space after the colon.
                return "failed:" + ex.Message;
            }
        }
    }
}

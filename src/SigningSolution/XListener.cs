/*
 * Serves a local HTTP endpoint that turns XML or JSON requests into calls on the pkiCommand
 * signing, verification and encryption routines and sends back their result. StartListen starts a
 * background loop that awaits one request at a time in Listen. Listen gets the reply text from
 * ProcessRequest, adds CORS headers and writes it. ProcessRequest decodes the body and converts
 * JSON to XML. GetDataRequest then parses and checks the request into a SignProperties object, and
 * ProcessRequest switches on its command name. The reply is built from that same object by
 * CreateReturnXml and turned back into JSON for JSON callers. The static filepath field is shared
 * by all requests, and file commands fill it from the request or a zenity dialog before reading
 * the file.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using pkiCommand;
using System.Web;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using System.Threading;
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using Org.BouncyCastle.Asn1.Ocsp;

namespace SigningSolution
{
    /// <summary>
    /// Wraps a single HttpListener bound to one prefix and routes each request it receives through
    /// ProcessRequest.
    /// </summary>
    public class XListener {
        /// <summary>
        /// Created once in the constructor; StartListen and StopListen only toggle it, so the same
        /// prefix is kept for the life of the object.
        /// </summary>
        private HttpListener listener;

        /// <summary>
        /// HttpListener expects the prefix to end with a slash, and Prefixes.Add throws on a
        /// malformed one, so a bad prefix fails here rather than at start.
        /// </summary>
        public XListener(string prefix) {
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
        }

        /// <summary>
        /// Guarded by IsListening, so a second call while already running neither restarts the
        /// listener nor starts a second accept loop.
        /// </summary>
        public void StartListen() {
            if (!listener.IsListening) {
                listener.Start();
                // The loop awaits each Listen call before accepting the next context, so requests
                // are handled strictly one after another.
                Task.Factory.StartNew(async () => {
                    // After StopListen, the pending GetContextAsync throws inside Listen and is
                    // swallowed there; the loop then sees IsListening as false and ends.
                    while (listener.IsListening) {
                        await Listen(listener);
                    }
                }, TaskCreationOptions.LongRunning);
                Console.WriteLine("Listener started");
                PKISigning.logs.PrintLog("Listener started successfully");
            }
        }

        /// <summary>
        /// Only acts when running; stopping also ends the accept loop started by StartListen, as
        /// described above.
        /// </summary>
        public void StopListen() {
            if (listener.IsListening) {
                listener.Stop();
                Console.WriteLine("Listener stopped");
            }
        }

        /// <summary>
        /// Handles exactly one request: waits for it, builds the reply, sets headers and writes the
        /// body. Any exception is swallowed, so one failing request does not end the accept loop.
        /// </summary>
        async Task Listen(HttpListener listener) {
            try {
                HttpListenerContext context =await listener.GetContextAsync ();

                // The reply is produced before any header is touched because ProcessRequest may
                // already set ContentType to text/json for JSON callers.
                string response = ProcessRequest (context);
                // If JSON conversion failed, ProcessRequest returns null, GetBytes throws here and
                // the catch below ends this request with nothing written.
                var buffer = Encoding.UTF8.GetBytes (response);

                var dataRequest = context.Request;
                var dataResult = context.Response;

                // A CORS preflight still goes through ProcessRequest. Its empty body ends in the
                // "Request Xml can't be Blank" failure reply, and the extra header lets the
                // browser send any request header afterwards.
                if (dataRequest.HttpMethod == "OPTIONS") {
                    dataResult.AddHeader("Access-Control-Allow-Headers", "*");
                }
                // Every reply allows any origin and private-network access, so browser pages can
                // call this local service.
                dataResult.AppendHeader ("Access-Control-Allow-Origin", "*");
                dataResult.AppendHeader ("Access-Control-Allow-Private-Network", "true");
                await context.Response.OutputStream.WriteAsync (buffer, 0, buffer.Length);
                // Closing the response sends it to the client; without it the caller would wait
                // for more body.
                context.Response.Close ();


            } catch (Exception) {
            }
        }

        /// <summary>
        /// Returns the reply body for one request. It reads and normalizes the body, calls
        /// GetDataRequest to fill pro, then runs the matching pkiCommand routine. Every path ends
        /// in CreateReturnXml(pro), so failures are reported through pro.status, Error_Message and
        /// Error_code rather than exceptions.
        /// </summary>
        private string ProcessRequest(HttpListenerContext context) {
            pkiCommand.SignProperties pro = new pkiCommand.SignProperties();
            string result = "";
            
            // Remembers whether the caller sent JSON, so the XML reply can be turned back into
            // JSON at the end.
            bool isJson = false;
            try {
                // Health check answered from the URL alone, before the body is read.
                if (context.Request.RawUrl == "/isrunning") {
                    return "PKI Solution. : Service is running";
                }
                
                // The whole body is read as text; the reader is created with the default encoding.
                string text = new System.IO.StreamReader(context.Request.InputStream).ReadToEnd(); // Read Request InputStream.
                // Bodies may arrive form-encoded, for example response=%3Crequest%3E..., so they
                // are URL-decoded and the response= prefix removed.
                string command = HttpUtility.UrlDecode(text);  // URL Decode InputStream content
                command = command.Replace("response=", "");

                // Any non-empty body that does not contain a <request> element after decoding is
                // treated as JSON and converted to the XML layout that GetDataRequest expects.
                if (!command.Contains("<request>") && text != "") {
                    command = _PKI._JsonRqRes.JsonToXml(command);
                    isJson = true;
                }

                if (!isJson && !command.Contains("<")) {
                    command = HttpUtility.UrlDecode(command);
                    command = command.Replace("response=", "");
                }
                // An empty body lands in the else branch and produces the blank-request failure
                // reply.
                if (command != "" && command != null) {
                    // GetDataRequest must run first: it sets pro.command and, on any invalid
                    // input, sets status to failed, in which case no command routine is called.
                    GetDataRequest(command, ref pro);
                    if (pro.status == "failed") {
                        result = pkiCommand.pkisupport.CreateReturnXml(pro);
                    } else {
                        // Command names match case-insensitively and ignore surrounding spaces,
                        // for example " PKINetworkSign " selects pkinetworksign.
                        switch (pro.command.Trim().ToLower()) {

                        // Each routine receives pro by reference and writes its outcome into it,
                        // and the reply is then built from that updated object.
                        case "pkinetworksign": // Sign a document with signed data
                            pkiCommand.DocSigner.SigningAsync(ref pro);
                            result = pkiCommand.pkisupport.CreateReturnXml(pro);
                            break;

                        case "pkinetworksignhash": // Sign a document with Hash
                            pkiCommand.SignHash.GetHash(ref pro);
                            result = pkiCommand.pkisupport.CreateReturnXml(pro);
                            break;

                        case "pkinetworkversign": // Verify Signed data
                            pkiCommand.SignVerify.Verify(ref pro);
                            result = pkiCommand.pkisupport.CreateReturnXml(pro);
                            break;

                        case "pkinetworkenc": // Encrypt the data
                            pkiCommand.EncryptDecrypt.EncryptFile(ref pro);
                            result = pkiCommand.pkisupport.CreateReturnXml(pro);
                            break;

                        case "pkinetworkdeenc": // Decrypt the Encrypted data
                            pkiCommand.EncryptDecrypt.DecryptFile(ref pro);
                            result = pkiCommand.pkisupport.CreateReturnXml(pro);
                            break;



                        case "pkinetworkcertauth":// Token Certificate Authentication
                            pkiCommand.DocSigner.pkiNetworkCertAuth(ref pro);
                            result = pkiCommand.pkisupport.CreateReturnXml(pro);
                            break;

                        // Like pkinetworkcertauth, this command skips the data and output-file
                        // checks in GetDataRequest.
                        case "pkinetworkcertext":
                            pkiCommand.SignVerify.pkinetworkcertext(ref pro);
                            result = pkiCommand.pkisupport.CreateReturnXml(pro);
                            break;



                        // File commands take the path from the inputfile attribute when given,
                        // otherwise from a zenity file dialog. If the dialog returns null,
                        // GetExtension yields null, Replace throws, and the outer catch returns a
                        // failed reply.
                        case "pkinetworkfilesign": // Sign a document with signed data
                            if (string.IsNullOrEmpty(pro.inputfile)) {
                                filepath = ShowFileDialogWithZenity();
                            } else {
                                filepath = pro.inputfile;
                            }

                            // The extension without its dot becomes Filetype, so "a.PDF" gives
                            // "PDF" and the lowercase test picks the binary branch.
                            pro.Filetype = Path.GetExtension(filepath);
                            pro.Filetype = pro.Filetype.Replace(".", "");
                            pro.inputfile = filepath;
                            if (pro.Filetype.ToLower() == "pdf") {
                                // PDFs are sent as raw bytes in Base64.
                                pro.data = Convert.ToBase64String(File.ReadAllBytes(pro.inputfile));
                            } else {
                                // Other files are read as text and re-encoded as UTF-8 before
                                // Base64.
                                var _data = Encoding.UTF8.GetBytes(System.IO.File.ReadAllText(filepath));
                                pro.data = Convert.ToBase64String(_data);
                            }
                            pkiCommand.DocSigner.SigningAsync(ref pro);
                            result = pkiCommand.pkisupport.CreateReturnXml(pro);
                            mre = null;
                            break;

                        // Reads the chosen file the same way as pkinetworkfilesign, then passes it
                        // to EncryptFile instead of signing.
                        case "pkinetworkfileenc":



                            if (string.IsNullOrEmpty(pro.inputfile)) {
                                filepath = ShowFileDialogWithZenity();
                            } else {
                                filepath = pro.inputfile;
                            }


                            var resultData = System.IO.File.ReadAllText(filepath);


                            pro.Filetype = Path.GetExtension(filepath);
                            pro.Filetype = pro.Filetype.Replace(".", "");
                            pro.inputfile = filepath;
                            if (pro.Filetype.ToLower() == "pdf") {
                                pro.data = Convert.ToBase64String(File.ReadAllBytes(pro.inputfile));
                            } else {
                                var _data = Encoding.UTF8.GetBytes(System.IO.File.ReadAllText(filepath));
                                pro.data = Convert.ToBase64String(_data);
                            }
                            pkiCommand.EncryptDecrypt.EncryptFile(ref pro);
                            result = pkiCommand.pkisupport.CreateReturnXml(pro);
                            mre = null;
                            break;

                        // Signs and then encrypts the chosen file in one request. TC is set before
                        // each call so each routine sees the certificate type it needs.
                        case "pkinetworkfileencsign":


                            if (string.IsNullOrEmpty(pro.inputfile)) {
                                filepath = ShowFileDialogWithZenity();
                            } else {
                                filepath = pro.inputfile;
                            }
                            pro.Filetype = Path.GetExtension(filepath);
                            pro.Filetype = pro.Filetype.Replace(".", "");
                            pro.inputfile = filepath;
                            if (pro.Filetype.ToLower() == "pdf") {
                                pro.data = Convert.ToBase64String(File.ReadAllBytes(pro.inputfile));
                            } else {
                                var _data = Encoding.UTF8.GetBytes(System.IO.File.ReadAllText(filepath));
                                pro.data = Convert.ToBase64String(_data);
                            }

                            pro.CertDetail.TC = "SG"; // Signing
                            pkiCommand.DocSigner.SigningAsync(ref pro);


                            pro.CertDetail.TC = "EN"; // Encryption
                            pkiCommand.EncryptDecrypt.EncryptFile(ref pro);

                            result = pkiCommand.pkisupport.CreateReturnXml(pro);
                            mre = null;
                            break;

                        // Encrypts first and signs only when encryption did not report failure; a
                        // failed encryption is returned as is.
                        case "pkinetworkencsign":

                            // Encryption

                            pro.CertDetail.TC = "EN"; // Encryption
                            pkiCommand.EncryptDecrypt.EncryptFile(ref pro);
                            if (pro.status != "failed") {
                                // Signing
                                pro.CertDetail.TC = "SG"; // Signing
                                pkiCommand.DocSigner.SigningAsync(ref pro);
                            }
                            result = pkiCommand.pkisupport.CreateReturnXml(pro);

                            break;

                        // Routed to the same signing call as pkinetworksign, with whatever TC the
                        // request supplied.
                        case "pkinetworkencext":
                            pkiCommand.DocSigner.SigningAsync(ref pro);
                            result = pkiCommand.pkisupport.CreateReturnXml(pro);
                            break;


                        // Sign, encrypt, sign on a file chosen as in the other file commands, with
                        // TC switched to SG, EN, then SG on the same pro object.
                        case "pkinetworkfilesignencsign":
                            // sign -> encrypt -> sign

                            // Signing
                            if (string.IsNullOrEmpty(pro.inputfile)) {
                                filepath = ShowFileDialogWithZenity();
                            } else {
                                filepath = pro.inputfile;
                            }
                            pro.Filetype = Path.GetExtension(filepath);
                            pro.Filetype = pro.Filetype.Replace(".", "");
                            pro.inputfile = filepath;
                            if (pro.Filetype.ToLower() == "pdf") {
                                pro.data = Convert.ToBase64String(File.ReadAllBytes(pro.inputfile));
                            } else {
                                var _data = Encoding.UTF8.GetBytes(System.IO.File.ReadAllText(filepath));
                                pro.data = Convert.ToBase64String(_data);
                            }

                            pro.CertDetail.TC = "SG"; // Signing
                            pkiCommand.DocSigner.SigningAsync(ref pro);

                            // Encryption
                            pro.CertDetail.TC = "EN"; // Encryption
                            pkiCommand.EncryptDecrypt.EncryptFile(ref pro);

                            // Signing
                            pro.CertDetail.TC = "SG"; // Signing
                            pkiCommand.DocSigner.SigningAsync(ref pro);

                            result = pkiCommand.pkisupport.CreateReturnXml(pro);
                            mre = null;
                            break;

                        // The same sign, encrypt, sign sequence applied to data taken from the
                        // request instead of a chosen file.
                        case "pkinetworksignencsign":

                            // Signing

                            pro.CertDetail.TC = "SG"; // Signing
                            pkiCommand.DocSigner.SigningAsync(ref pro);

                            // Encryption
                            pro.CertDetail.TC = "EN"; // Encryption
                            pkiCommand.EncryptDecrypt.EncryptFile(ref pro);

                            // Signing
                            pro.CertDetail.TC = "SG"; // Signing
                            pkiCommand.DocSigner.SigningAsync(ref pro);
                            result = pkiCommand.pkisupport.CreateReturnXml(pro);


                            break;

                        // An unrecognized command name is reported as ER-05 without calling any
                        // routine.
                        default: // Invalid Command request return failed message
                            pro.Error_Message = "Invalid command name";
                            pro.Error_code = "ER-05";
                            pro.status = "failed";
                            result = pkiCommand.pkisupport.CreateReturnXml(pro);
                            break;
                        }
                    }
                } else {
                    // Reached only when the decoded body is empty.
                    pro.Error_Message = "Request Xml can't be Blank";
                    pro.Error_code = "";
                    pro.status = "failed";
                    mre = null;
                    result = pkiCommand.pkisupport.CreateReturnXml(pro);

                }
            } catch (Exception ex) {
                pro.Error_Message = ex.Message;
                pro.Error_code = "";
                pro.status = "failed";
                mre = null;
                result = pkiCommand.pkisupport.CreateReturnXml(pro);
            }
            // JSON callers get the same reply converted by ConvertXmlToJson2, with an empty
            // file-attribute fragment cut out of the text.
            if (isJson) {
                result = ConvertXmlToJson2(result);
                result = result.Replace("\"file\": {\"attribute\": } },", "");

                // Set here, before Listen writes the body, so the header goes out with the
                // response.
                context.Response.ContentType = "text/json";
            }
            return result;
        }

        /// <summary>
        /// Converts an XML reply into compact JSON without Json.NET's @ and # name markers. Returns
        /// null if the XML cannot be parsed or converted, after printing the error.
        /// </summary>
        public static string ConvertXmlToJson2(string xmlString) {
            try {
                // Parse the XML string to XDocument
                XDocument xmlDocument = XDocument.Parse(xmlString);

                // Replace CDATA with text content
                foreach (var cdata in xmlDocument.DescendantNodes().OfType<XCData>().ToList()) {
                    // CDATA nodes are unwrapped first so Json.NET emits their text as plain values
                    // rather than under #cdata-section keys.
                    cdata.ReplaceWith(new XText(cdata.Value)); // Replace CDATA with plain text
                }

                // Serialize the XML to JSON
                string jsonText = Newtonsoft.Json.JsonConvert.SerializeXNode(xmlDocument, Formatting.None, false);

                // Convert the JSON string to JObject for processing
                JObject jsonObj = JObject.Parse(jsonText);

                // Remove XML markers
                JObject cleanedJson = (JObject)RemoveXmlMarkers(jsonObj);

                // Convert the cleaned JSON object to a string
                return cleanedJson.ToString(Formatting.None);
            } catch (Exception ex) {
                Console.WriteLine("Error converting XML to JSON: " + ex.Message);
                return null;
            }
        }

        private static JToken RemoveXmlMarkers(JToken token) {
            if (token is JObject obj) {
                JObject newObj = new JObject();
                foreach (var prop in obj.Properties()) {
                    // Remove markers (@ and #) from property names
                    var newName = prop.Name.StartsWith("@") || prop.Name.StartsWith("#") ? prop.Name.Substring(1) : prop.Name;

                    // Recursively handle nested tokens
                    newObj[newName] = RemoveXmlMarkers(prop.Value);
                }
                // Objects and arrays are returned as new tokens while leaf values are returned
                // unchanged, so the input tree is left as it was.
                return newObj;
            } else if (token is JArray array) {
                // Recursively handle each item in the array
                return new JArray(array.Select(RemoveXmlMarkers));
            }
            return token;
        }

        /// <summary>
        /// Same conversion as ConvertXmlToJson2 but keeps the @ and # markers and prints the input,
        /// parsed document and output to the console.
        /// </summary>
        public static string ConvertXmlToJson(string xmlString) {
            try {
                Console.WriteLine (xmlString);
                // Parse the XML string to XDocument
                XDocument xmlDocument = XDocument.Parse(xmlString);

                Console.WriteLine(xmlDocument);
                // Replace CDATA with standard text content
                foreach (var cdata in xmlDocument.DescendantNodes().OfType<XCData>().ToList()) {
                    cdata.ReplaceWith(new XText(cdata.Value));
                }

                // Serialize the XML to JSON
                string jsonText = Newtonsoft.Json.JsonConvert.SerializeXNode(xmlDocument, Formatting.None, false);
                Console.WriteLine(jsonText);
                return jsonText;
            } catch (Exception ex) {
                Console.WriteLine("Error converting XML to JSON: " + ex.Message);
                return null;
            }
        }



        /// <summary>
        /// Runs the zenity tool and returns the first line it prints, which is the selected path.
        /// Returns null when zenity cannot be started, and ReadLine also gives null if zenity
        /// prints nothing.
        /// </summary>
        public static string ShowFileDialogWithZenity() {
            // Start a new process for Zenity
            ProcessStartInfo processStartInfo = new ProcessStartInfo {
                FileName = "zenity",
                Arguments = "--file-selection --title=\"Select a File to Sign\"",
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };

            try {
                using (Process process = Process.Start(processStartInfo)) {
                    // Read the selected file path from the standard output
                    string filePath = process.StandardOutput.ReadLine();
                    // Waits for zenity to exit after the path has been read, so the process is
                    // finished before it is disposed.
                    process.WaitForExit(); // Wait for the process to exit

                    return filePath; // Return the selected file path
                }
            } catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// Static fields are shared by every XListener instance and request. ProcessRequest sets
        /// mre to null on several paths, and the file commands overwrite filepath before reading
        /// it.
        /// </summary>
        private static ManualResetEvent mre = new ManualResetEvent(false);
        public static string filepath = null;
        /// <summary>
        /// Shows a Windows Forms open dialog limited to xml, pdf and txt files and stores the
        /// chosen path in filepath. Cancelling leaves filepath unchanged. ShowDialog needs a thread
        /// in single-threaded apartment mode.
        /// </summary>
        public void frmNewFormThread() {
            try {
                OpenFileDialog ofd = new OpenFileDialog();
                ofd.Multiselect = false;
                ofd.Filter = "Files: (*.xml;*.pdf;*.txt)|*.xml;*.pdf;*.txt";
                if (ofd.ShowDialog() == DialogResult.OK) {
                    filepath = ofd.FileName;
                }
            } catch (Exception e) {
                Console.WriteLine("Error: " + e.Message);
            }
        }


        /// <summary>
        /// Parses the request XML into pro and checks it, stopping at the first failure by setting
        /// status to failed with an error code. Any exception inside becomes PE-02, the generic
        /// missing-data error.
        /// </summary>
        private void GetDataRequest(string xmlRequest, ref pkiCommand.SignProperties pro) {
            try {
                XDocument request = XDocument.Parse(xmlRequest);

                // Access the command attribute
                var cmd = request.Elements("request").Select(nod => nod.Element("command").Value).FirstOrDefault();
                pro.command = cmd;

                var ts = request.Elements("request").Select(nod => nod.Element("ts").Value).FirstOrDefault();
                pro.ts = ts;

                var txn = request.Elements("request").Select(nod => nod.Element("txn").Value).FirstOrDefault();
                pro.txn = txn;

                pkiCommand.certificate_attribute cetificateDetail = new pkiCommand.certificate_attribute();
                // For each known attribute name, only the first matching attribute is used. An
                // attribute element without a name attribute makes these lookups throw, which ends
                // in PE-02.
                var certificateAttributes = request.Element("request").Elements("certificate").Elements("attribute");
                if (certificateAttributes.Any(attr => attr.Attribute("name").Value == "CN"))
                    cetificateDetail.CN = certificateAttributes.Where(attr => attr.Attribute("name").Value == "CN").First().Value;
                if (certificateAttributes.Any(attr => attr.Attribute("name").Value == "O"))
                    cetificateDetail.O = certificateAttributes.Where(attr => attr.Attribute("name").Value == "O").First().Value;
                if (certificateAttributes.Any(attr => attr.Attribute("name").Value == "OU"))
                    cetificateDetail.OU = certificateAttributes.Where(attr => attr.Attribute("name").Value == "OU").First().Value;
                if (certificateAttributes.Any(attr => attr.Attribute("name").Value == "T"))
                    cetificateDetail.T = certificateAttributes.Where(attr => attr.Attribute("name").Value == "T").First().Value;
                if (certificateAttributes.Any(attr => attr.Attribute("name").Value == "E"))
                    cetificateDetail.E = certificateAttributes.Where(attr => attr.Attribute("name").Value == "E").First().Value;
                if (certificateAttributes.Any(attr => attr.Attribute("name").Value == "SN"))
                    cetificateDetail.SN = certificateAttributes.Where(attr => attr.Attribute("name").Value == "SN").First().Value;
                if (certificateAttributes.Any(attr => attr.Attribute("name").Value == "CA"))
                    cetificateDetail.CA = certificateAttributes.Where(attr => attr.Attribute("name").Value == "CA").First().Value;

                if (certificateAttributes.Any(attr => attr.Attribute("name").Value == "TC"))
                    cetificateDetail.TC = certificateAttributes.Where(attr => attr.Attribute("name").Value == "TC").First().Value;

                if (certificateAttributes.Any(attr => attr.Attribute("name").Value == "AP"))
                    cetificateDetail.AP = certificateAttributes.Where(attr => attr.Attribute("name").Value == "AP").First().Value;

                // The token is optional, but when present it must validate before anything else is
                // accepted.
                if (request.Element("request").Element("token") != null) {
                    var token = request.Elements("request").Select(nod => nod.Element("token").Value).FirstOrDefault();

                    // The service reply is expected as "OK", "OK|bill|id" or an error text. For
                    // example "OK|B|7" gives billType "B" and companyId "7", while "OK|B" sets
                    // only the status.
                    string result = _a._LoginApi._Service.ValidateToken(token);

                    string status = "";
                    string billType = "";
                    string companyId = "";

                    if (result.StartsWith("OK")) {
                        string[] parts = result.Split('|');
                        if (parts.Length > 2) {
                            // Contains AccountStatus, BillType, and AccountId
                            status = parts[0];       // OK
                            billType = parts[1];     // BillType
                            companyId = parts[2];    // AccountId
                        } else {
                            // Only contains AccountStatus
                            status = parts[0];
                        }
                    }

                    // A reply not starting with OK leaves status empty, so it fails as ER-06 with
                    // any "failed:" prefix removed from the message.
                    if (status != "OK") {
                        // @Invalid Token 
                        pro.Error_Message = result.Replace("failed:", "");
                        pro.Error_code = "ER-06";
                        pro.status = "failed";
                        return;
                    }
                    pro.Companyid = companyId;
                    pro.BillingType = billType;
                    pro.token = token;

                }




              

                // An empty TC fails here, before the timestamp is checked and before CertDetail is
                // stored on pro.
                if (cetificateDetail.TC == "") {
                    pro.Error_Message = "Missing or invalid value in certiticate attributes";
                    pro.Error_code = "PE-02";
                    pro.status = "failed";
                    return;
                }

                // Validate the Timestamp
                if (!string.IsNullOrEmpty(pro.ts)) {

                    try {
                        // URL decoding turns the plus sign of an offset such as +05:30 into a
                        // space, so spaces are turned back into plus signs before parsing.
                        pro.ts = pro.ts.Replace(" ", "+");
                        // Print received timestamp
                        Console.WriteLine($"Received Timestamp: {pro.ts}");

                        DateTimeOffset timestamp;

                        if (DateTimeOffset.TryParse(pro.ts, out timestamp)) {

                            DateTime utcNow = DateTime.UtcNow;
                            DateTime timestampUtc = timestamp.UtcDateTime;
                           


                            if (timestampUtc < utcNow.AddSeconds(-60) || timestampUtc > utcNow.AddSeconds(60)) {
                                pro.Error_Message = "Timestamp value is too old or too far in the future";
                                pro.Error_code = "PE-10";
                                pro.status = "failed";
                                return;
                            }
                        } else {
                            pro.Error_Message = "Invalid timestamp format";
                            pro.Error_code = "PE-11";
                            pro.status = "failed";
                            return;
                        }

                    } catch (Exception ex) {
                        pro.Error_Message = "Error processing timestamp: "+ex.Message;
                        pro.Error_code = "PE-12";
                        pro.status = "failed";
                        return;
                    }

                }


                // Stored only after the token, TC and timestamp checks have passed; the later
                // checks and the command switch read TC through pro.CertDetail.
                pro.CertDetail = cetificateDetail;



                var fileType = "";




 
                // fileType stays empty when there is no file element and becomes null when the
                // element has no type attribute; IsValidFileType judges either case together with
                // the command.
                if (request.Element("request").Element("file") != null) { 
                    fileType = request.Element("request").Element("file").Elements("attribute").Where(nod => nod.Attribute("name").Value == "type").Select(nod => nod.Value).FirstOrDefault();
                }

                if (!pkiCommand.pkisupport.IsValidFileType(fileType, cmd)) {
                    pro.Error_Message = "Invalid file type value";
                    pro.Error_code = "PE-03";
                    pro.status = "failed";
                    return;
                }
                pro.Filetype = fileType;



                // Getting the X509IncludeOption for PKCS7
                if (request.Descendants("X509IncludeOption").Count() > 0 && (fileType == "text" || fileType == "textdata")) {
                    pro.X509IncludeOption = request.Descendants("X509IncludeOption").First().Value;
                    if (pro.X509IncludeOption.ToLower() != "excluderoot" && pro.X509IncludeOption.ToLower() != "endcertonly" && pro.X509IncludeOption.ToLower() != "wholechain") {
                        pro.Error_Message = "Invalid X509 Include Option for pkcs7";
                        pro.Error_code = "PE-09";
                        pro.status = "failed";
                        return;
                    }

                } else
                    pro.X509IncludeOption = "wholechain";


                // PDF appearance options are read only when the type is pdf and a pdf element
                // exists; otherwise pro.pdfdetail is left unset.
                if (fileType != null && fileType.ToLower() == "pdf") {
                    var pdf = request.Element("request")?.Element("pdf");
                    if (pdf != null) {
                        pkiCommand.pdfSignDetail pdfInfo = new pkiCommand.pdfSignDetail();
                        // Each missing child element becomes an empty string, so the ToLower and
                        // Trim calls below never see null.
                        var pdfNew = request.Elements("request").Elements("pdf").Select(nod => new {
                            enableltv = nod.Element("enableltv") != null ? nod.Element("enableltv").Value : "",
                            enabletimestamp = nod.Element("enabletimestamp") != null ? nod.Element("enabletimestamp").Value : "",
                            invisiblesign = nod.Element("invisiblesign") != null ? nod.Element("invisiblesign").Value : "",
                            location = nod.Element("location") != null ? nod.Element("location").Value : "",
                            reason = nod.Element("reason") != null ? nod.Element("reason").Value : "",
                            dateformat = nod.Element("dateformat") != null ? nod.Element("dateformat").Value : "",
                            customtext = nod.Element("customtext") != null ? nod.Element("customtext").Value : "",
                            size = nod.Element("size") != null ? nod.Element("size").Value : "",
                            page = nod.Element("page") != null ? nod.Element("page").Value : "",
                            cood = nod.Element("cood") != null ? nod.Element("cood").Value : "",
                            onlycustomtext = nod.Element("onlycustomtext") != null ? nod.Element("onlycustomtext").Value : "",
                            greentick = nod.Element("greentick") != null ? nod.Element("greentick").Value : "",
                            islock = nod.Element("lock") != null ? nod.Element("lock").Value : "",
                            includesubject = nod.Element("includesubject") != null ? nod.Element("includesubject").Value : ""
                        }).FirstOrDefault();

                        if (pdfNew != null) {
                            pdfInfo.location = pdfNew.location;
                            pdfInfo.reason = pdfNew.reason;
                            pdfInfo.dateformat = pdfNew.dateformat;
                            pdfInfo.customtext = pdfNew.customtext;
                            // greentick is on unless the value is "no", while the other switches
                            // are on only for "yes", so an absent greentick element means a tick
                            // is shown.
                            pdfInfo.greentick = pdfNew.greentick.ToLower() == "no" ? false : true;
                            pdfInfo.onlycustomtext = pdfNew.onlycustomtext.ToLower() == "yes";
                            pdfInfo.includesubject = pdfNew.includesubject.ToLower() == "yes";



                            if (pdfNew.islock != null && pdfNew.islock.ToLower() == "yes") {
                                pdfInfo.islock = true;
                            }
                            if (pdfNew.enableltv != null && pdfNew.enableltv.ToLower() == "yes") {
                                pdfInfo.enableLtv = true;
                            }
                            if (pdfNew.enabletimestamp != null && pdfNew.enabletimestamp.ToLower() == "yes") {
                                pdfInfo.enableTimeStamp = true;

                            }
                            if (pdfNew.invisiblesign != null && pdfNew.invisiblesign.ToLower() == "yes") {
                                pdfInfo.invisiblesign = true;
                            }

                            // "1,2," becomes "1,2"; a page value of "custom" (or a cood value of
                            // "custom") switches to per-page boxes.
                            pdfInfo.page = pdfNew.page.Trim().TrimEnd(',');  // Trim and remove trailing comma
                            if (pdfInfo.page.ToLower() == "custom" || pdfNew.cood.ToLower() == "custom") {

                                // Each custom/page entry gives a page number, or 0 if it is not an
                                // integer, and a list of boxes. For example
                                // "10,20,110,60;5,5,50,50;" yields two boxes, and entries without
                                // exactly four integers are skipped silently.
                                foreach (var pageno in (from nod in pdf.Elements("custom").Elements("page") select new { pageno = nod.Element("pageno")?.Value ?? "", cood = nod.Element("cood")?.Value ?? "" }).ToList()) {
                                    int pageno1 = int.TryParse(pageno.pageno, out int parsedPageNo) ? parsedPageNo : 0;

                                    string[] coods = pageno.cood.TrimEnd(';').Split(';');
                                    foreach (var cood in coods) {
                                        var cood_arr = cood.TrimEnd(',').Split(',');
                                        if (cood_arr.Length == 4) {
                                            if (int.TryParse(cood_arr[0], out int x1) && int.TryParse(cood_arr[1], out int y1) &&
                                                int.TryParse(cood_arr[2], out int x2) && int.TryParse(cood_arr[3], out int y2)) {
                                                pkiCommand.SignBox box = new pkiCommand.SignBox();
                                                box.x1 = x1;
                                                box.y1 = y1;
                                                box.x2 = x2;
                                                box.y2 = y2;
                                                box.PageNo = pageno1;
                                                pdfInfo.custom.Add(box);

                                            }
                                        }
                                    }

                                }
                            } else {

                                // Outside custom mode, a visible signature's cood must be "x,y"
                                // with two integers, and a size, when given, must be "w,h". Either
                                // being malformed fails the request.
                                bool valid = true;
                                pkiCommand.coordinate coordinate = new pkiCommand.coordinate();
                                if (!string.IsNullOrEmpty(pdfNew.cood) && !pdfInfo.invisiblesign) {

                                    Console.WriteLine("testw");
                                    string[] co_Ordinates = pdfNew.cood.Split(',');
                                    if (co_Ordinates.Length == 2 && int.TryParse(co_Ordinates[0], out int x1) && int.TryParse(co_Ordinates[1], out int y1)) {
                                        coordinate.x = x1;
                                        coordinate.y = y1;
                                    } else
                                        valid = false;

                                    if (!valid) {
                                        pro.Error_Message = "Invalid coordinate";
                                        pro.Error_code = "PE-06";
                                        pro.status = "failed";
                                        return;
                                    }
                                    pdfInfo.cood = coordinate;
                                }




                                // validate size 
                                if (!string.IsNullOrEmpty(pdfNew.size)) {
                                    string[] cords = pdfNew.size.Split(',');
                                    if (cords.Length == 2 && int.TryParse(cords[0], out int x) && int.TryParse(cords[1], out int y)) {
                                        pdfInfo.size = new pkiCommand.coordinate() { x = x, y = y };

                                    } else {
                                        pro.Error_Message = "Invalid box size";
                                        pro.Error_code = "PE-07";
                                        pro.status = "failed";
                                        return;
                                    }
                                }

                            }
                            // Stored only after all coordinate and size checks have passed, since
                            // each failure returns before reaching this line.
                            pro.pdfdetail = pdfInfo;
                        }
                    }
                }


                // These commands take their input later from the dialog or inputfile path or need
                // no data, so the output-file and data checks are skipped. pkinetworkfileenc
                // forces TC to EN on the object already held in pro.CertDetail.
                if (cmd.ToLower() == "pkinetworkcertauth" || cmd.ToLower() == "pkinetworkcertext" || cmd.ToLower() == "pkinetworkfilesign" || cmd.ToLower() == "pkinetworkfileencsign" || cmd.ToLower() == "pkinetworkfileenc") {
                    if (cmd.ToLower() == "pkinetworkfileenc") {
                        pro.CertDetail.TC = "EN";
                    }

                } else {
                    // Other commands require a file element; without one this lookup throws and
                    // the request fails with PE-02.
                    pro.outputfile = request.Element("request").Element("file").Elements("attribute").Where(nod => nod.Attribute("name").Value == "outputfile").Select(nod => nod.Value).FirstOrDefault();
                    if (!string.IsNullOrEmpty(pro.outputfile)) {
                        // The directory part of the output path is created when missing, and a
                        // creation error fails the request as PE-07.
                        var _directory = _m._IO.DirectoryFromFile(pro.outputfile);
                        if (!Directory.Exists(_directory)) {
                            try {
                                Directory.CreateDirectory(_directory);
                            } catch (Exception ex) {
                                pro.Error_Message = "Error in Output directory creating - " + ex.Message;
                                pro.Error_code = "PE-07";
                                pro.status = "failed";
                                return;
                            }
                        }
                    }

                    #region Check data in element and InputFile
                    // The data element must exist, even if empty, or Value throws. Spaces are
                    // turned back into plus signs that URL decoding had replaced.
                    var _base64Data = request.Elements("request").Select(nod => nod.Element("data").Value).FirstOrDefault();
                    if (_base64Data != null && _base64Data != "") {
                        pro.data = _base64Data.Replace(" ", "+");
                    }
                    // With no inline data, the inputfile attribute is used instead. It must have a
                    // pdf, xml, txt or json extension and must exist; its bytes then become
                    // pro.data as Base64.
                    if (string.IsNullOrEmpty(pro.data)) {
                        var inputFile = request.Element("request").Element("file").Elements("attribute").Where(nod => nod.Attribute("name").Value == "inputfile").Select(nod => nod.Value).FirstOrDefault();
                        pro.inputfile = inputFile;
                        if (inputFile != null) {
                            string fileExtension = Path.GetExtension(inputFile).ToLower();
                            if (fileExtension != ".pdf" && fileExtension != ".xml" && fileExtension != ".txt" && fileExtension != ".json") {
                                pro.Error_Message = "Invalid input file (.pdf, .xml, .txt, .json)";
                                pro.Error_code = "PE-07";
                                pro.status = "failed";
                                return;
                            }
                            if (File.Exists(pro.inputfile)) {
                                pro.data = Convert.ToBase64String(File.ReadAllBytes(pro.inputfile));
                            } else {
                                pro.Error_Message = "input file does not exist";
                                pro.Error_code = "PE-07";
                                pro.status = "failed";
                                return;
                            }
                        }
                    }

                    // This marks the request failed but does not return, so the certificate-type
                    // checks below still run and may replace the message and code.
                    if (string.IsNullOrEmpty(pro.data)) {
                        pro.Error_Message = "Base64 data and element mismatch";
                        pro.Error_code = "OT-11";
                        pro.status = "failed";
                    }
                    #endregion
                }

                // Checks the certificate type per command: sign commands need TC "SG" and encrypt
                // or decrypt commands need "EN", in any letter case.
                cmd = cmd.Trim().ToLower();
                if (cmd == "pkinetworksign" || cmd == "pkinetworksignhash") // Sign the data or file
                {
                    if (cetificateDetail.TC.ToLower() != "sg") {
                        pro.Error_Message = "Invalid Type of certificate, allowed variables SG (Signing) EN (Encryption or Decryption)";
                        pro.Error_code = "PE-08";
                        pro.status = "failed";
                    }
                } else if (cmd == "pkinetworkenc" || cmd == "pkinetworkdeenc") // Encrypt or decrypt the data or file
                  {
                    if (cetificateDetail.TC.ToLower() != "en") {
                        pro.Error_Message = "Invalid Type of certificate, allowed variables SG (Signing) EN (Encryption or Decryption)";
                        pro.Error_code = "PE-08";
                        pro.status = "failed";
                    }
                    // 5242880 bytes is 5 × 1024 × 1024, the 5 MB limit on decoded data. Invalid
                    // Base64 throws here and becomes PE-02.
                    if (Convert.FromBase64String(pro.data).Length > 5242880) {
                        pro.Error_Message = "Invalid File Size, File size not more then 5MB";
                        pro.Error_code = "";
                        pro.status = "failed";
                    }
                }
            } catch (Exception ex) {
                Console.WriteLine(ex.Message);
                pro.Error_Message = "Missing or invalid data element value";
                pro.Error_code = "PE-02";
                pro.status = "failed";
            }
        }
    }
}

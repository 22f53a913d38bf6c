/*
 * Turns a JSON signing request into an XML request string. _Json.JsonDeserialize fills RootRq and
 * its nested objects, and JsonToXml walks them in a fixed order, appending one element per present
 * value. Optional parts are written only when non-empty, while ts, txn and data are always
 * written, possibly as empty elements. The result, or a "failed:" text if an exception occurs, is
 * logged through PKISigning.logs.PrintLog and then returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.XPath;
namespace _PKI
{
    public class _JsonRqRes
    {
        public static string JsonToXml(string jsonrequest)
        {
            string ReResult = "";
            try
            {
                RootRq rqRoot = _Json.JsonDeserialize<RootRq>(jsonrequest);
                var rqXml = new StringBuilder();
                rqXml.Append("<request>");
                // Values are concatenated into the markup unchanged; only attribute values pass
                // through _m._Xml.CDDATA.
                if (!string.IsNullOrEmpty(rqRoot.request.command))
                {
                    rqXml.Append("<command>" + rqRoot.request.command + "</command>");
                }
                rqXml.Append("<ts>" + rqRoot.request.ts + "</ts>");
                rqXml.Append("<txn>" + rqRoot.request.txn + "</txn>");
                if (!string.IsNullOrEmpty(rqRoot.request.token))
                {
                    rqXml.Append("<token>" + rqRoot.request.token + "</token>");
                }
                // The certificate block is written whenever its list exists, so an empty list
                // gives "<certificate></certificate>"; the file block below also needs at least
                // one entry.
                if (rqRoot.request.certificate != null && rqRoot.request.certificate.attribute != null)
                {
                    rqXml.Append("<certificate>");
                    foreach (string row in rqRoot.request.certificate.attribute)
                    {
                        // Only rows with exactly one '=' are kept: "cn=abc" becomes an attribute
                        // named "CN" with value abc, while "abc" and "o=a=b" are dropped without
                        // notice. Certificate names are upper-cased; file names below keep their
                        // case.
                        var arr = row.Split('=');
                        if (arr.Length == 2)
                        {
                            rqXml.Append(string.Concat("<attribute name=\"", arr[0].ToUpper()+"\">", _m._Xml.CDDATA(arr[1]), "</attribute>"));
                        }
                    }
                    rqXml.Append("</certificate>");
                }

                if (rqRoot.request.file != null && rqRoot.request.file.attribute!=null && rqRoot.request.file.attribute.Any())
                {
                    rqXml.Append("<file>");
                    foreach (string row in rqRoot.request.file.attribute)
                    {
                            var arr = row.Split('=');
                            if (arr.Length == 2)
                            {
                                rqXml.Append(string.Concat("<attribute name=\"", arr[0], "\">", _m._Xml.CDDATA(arr[1]), "</attribute>"));
                            }
                    }
                    rqXml.Append("</file>");
                }

                // Any pdf object yields a pdf element, which is empty if none of its fields is
                // set; children are written in this order whatever their order in the JSON.
                if (rqRoot.request.pdf != null)
                {
                    rqXml.Append("<pdf>");
                    if(!string.IsNullOrEmpty(rqRoot.request.pdf.page))
                    {
                        rqXml.Append("<page>"+ rqRoot.request.pdf.page + "</page>");
                    }
                    if (!string.IsNullOrEmpty(rqRoot.request.pdf.cood))
                    {
                        rqXml.Append("<cood>" + rqRoot.request.pdf.cood + "</cood>");
                    }
                    if (!string.IsNullOrEmpty(rqRoot.request.pdf.size))
                    {
                        rqXml.Append("<size>" + rqRoot.request.pdf.size + "</size>");
                    }
                    if (!string.IsNullOrEmpty(rqRoot.request.pdf.enableltv))
                    {
                        rqXml.Append("<enableltv>" + rqRoot.request.pdf.enableltv + "</enableltv>");
                    }
                    if (!string.IsNullOrEmpty(rqRoot.request.pdf.enabletimestamp))
                    {
                        rqXml.Append("<enabletimestamp>" + rqRoot.request.pdf.enabletimestamp + "</enabletimestamp>");
                    }
                    if (!string.IsNullOrEmpty(rqRoot.request.pdf.location))
                    {
                        rqXml.Append("<location>" + rqRoot.request.pdf.location + "</location>");
                    }
                    if (!string.IsNullOrEmpty(rqRoot.request.pdf.reason))
                    {
                        rqXml.Append("<reason>" + rqRoot.request.pdf.reason + "</reason>");
                    }
                    if (!string.IsNullOrEmpty(rqRoot.request.pdf.dateformat))
                    {
                        rqXml.Append("<dateformat>" + rqRoot.request.pdf.dateformat + "</dateformat>");
                    }
                    if (!string.IsNullOrEmpty(rqRoot.request.pdf.customtext))
                    {
                        rqXml.Append("<customtext>" + rqRoot.request.pdf.customtext + "</customtext>");
                    }
                    if (!string.IsNullOrEmpty(rqRoot.request.pdf.greentick))
                    {
                        rqXml.Append("<greentick>" + rqRoot.request.pdf.greentick + "</greentick>");
                    }
                    if (!string.IsNullOrEmpty(rqRoot.request.pdf.invisiblesign))
                    {
                        rqXml.Append("<invisiblesign>" + rqRoot.request.pdf.invisiblesign + "</invisiblesign>");
                    }
                    if (!string.IsNullOrEmpty(rqRoot.request.pdf.@lock))
                    {
                        rqXml.Append("<lock>" + rqRoot.request.pdf.@lock + "</lock>");
                    }
                    rqXml.Append("</pdf>");
                }
                // A null data gives an empty data element, since concatenating null adds nothing.
                rqXml.Append("<data>" + rqRoot.request.data + "</data>");

                rqXml.Append("</request>");
                ReResult = rqXml.ToString();
            }
            catch (Exception ex)
            {
                // A null root or request, or a deserialization error, throws inside the try and
                // ends here.
                ReResult = "failed:" + ex.Message;
            }
            PKISigning.logs.PrintLog(ReResult);
            return ReResult;
        }
        /// <summary>
        /// Wraps the input in CDATA delimiters without otherwise changing it.
        /// </summary>
        static string XmlCDDATA(string input) {
            return "<![CDATA[" + input + "]]>";
        }
    }
    public class Certificate
    {
        public List<string> attribute { get; set; }
    }

    public class File
    {
        public List<string> attribute { get; set; }
    }

    public class Pdf
    {
        public string page { get; set; }
        public string cood { get; set; }
        public string size { get; set; }
        public string invisiblesign { get; set; }
        public string enableltv { get; set; }
        public string @lock { get; set; }
        public string greentick { get; set; }
        public string enabletimestamp { get; set; }
        public string location { get; set; }
        public string reason { get; set; }
        public string dateformat { get; set; }
        public string customtext { get; set; }

    }

    public class Request
    {
        public string command { get; set; }
        public string ts { get; set; }
        public string txn { get; set; }
        public Certificate certificate { get; set; }
        public File file { get; set; }
        public Pdf pdf { get; set; }
        public string data { get; set; }
        public string token { get; set; }
        public string options { get; set; }
    }

    /// <summary>
    /// Root shape that JsonToXml reads: one request object holding all fields.
    /// </summary>
    public class RootRq
    {
        public Request request { get; set; }
    }

}

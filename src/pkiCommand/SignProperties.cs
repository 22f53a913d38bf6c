using System.Collections.Generic;

namespace pkiCommand
{
    /// <summary>
    /// One request and its answer: XListener fills it from the request, the command handlers
    /// read it and put their result or error into it, and pkisupport.CreateReturnXml writes it.
    /// </summary>
    public class SignProperties
    {
        public string status = "";
        public string Error_Message = "";
        public string Error_code = "";
        public string command = "";
        public string ts = "";
        public string txn = "";
        public string token = "";
        public string Companyid = "";
        public string BillingType = "";
        public certificate_attribute CertDetail = new certificate_attribute();
        public string Filetype = "";
        public string data = "";
        public string inputfile = "";
        public string outputfile = "";
        public string SignedData = "";
        public string Certpublickey = "";
        public string Pdfhash = "";
        public string X509IncludeOption = "";
        public pdfSignDetail pdfdetail;
    }

    /// <summary>
    /// The certificate that a request asks for; an empty value matches any certificate.
    /// </summary>
    public class certificate_attribute
    {
        public string CN = "";
        public string O = "";
        public string OU = "";
        public string T = "";
        public string E = "";
        public string SN = "";
        public string CA = "";
        public string TC = "";
        public string AP = "";
    }

    /// <summary>
    /// The request's &lt;pdf&gt; options.
    /// </summary>
    public class pdfSignDetail
    {
        public string location = "";
        public string reason = "";
        public string dateformat = "";
        public string customtext = "";
        public bool greentick = true;
        public bool islock;
        public bool enableLtv;
        public bool enableTimeStamp;
        public bool invisiblesign;
        public bool onlycustomtext;
        public bool includesubject;
        public string page = "";
        public coordinate cood;
        public coordinate size;
        public List<SignBox> custom = new List<SignBox>();
    }

    /// <summary>
    /// A signature box on one page, from its lower left (x1, y1) to its upper right (x2, y2).
    /// </summary>
    public class SignBox
    {
        public int x1;
        public int y1;
        public int x2;
        public int y2;
        public int PageNo;
    }

    public class coordinate
    {
        public int x;
        public int y;
    }
}

/*
 * Encrypts and decrypts strings with one shared DES provider whose key and IV come from fixed
 * strings, and runs one XML command on a background thread behind a progress window. _Security
 * pads or trims the key and IV strings to the provider's sizes before every call. Its output
 * replaces the Base64 characters '+' and '/' with runs of '$' and '@'. BGW shows frmProgress and
 * posts xmldata with CommandName through PkiWinApi.API on a BackgroundWorker. It reports the
 * outcome once through ReturnCall, either on completion or on cancel, so Message, xmldata and
 * CommandName must be set before Start.
 */
using System.IO;
using API.Utility;
using System.ComponentModel;
using System;
using PKISigning.Views;
using System.Xml.Linq;

namespace API.Utility
{
    public class _Security
    {
        /// <summary>
        /// One provider instance serves every call of both methods; each call sets Key and IV again
        /// before it creates its transform.
        /// </summary>
        public static System.Security.Cryptography.SymmetricAlgorithm objCrptoService = new System.Security.Cryptography.DESCryptoServiceProvider();
        static string tempIV = "YOUR_ENCRYPTION_IV";
        public static string key = "YOUR_ENCRYPTION_KEY";
        public static string EncryptString(string sourceText)
        {
            try
            {
                System.IO.MemoryStream objMemStrm = new System.IO.MemoryStream();
                // The helpers return exactly the provider's key and block sizes, 8 bytes each for
                // DES, so these assignments match the lengths the provider requires;
                // CreateEncryptor then captures them.
                objCrptoService.Key = GetLegalsecretKey(key);
                objCrptoService.IV = GetLegalIV();
                System.Security.Cryptography.CryptoStream objCrptStream = new System.Security.Cryptography.CryptoStream(objMemStrm, objCrptoService.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
                System.IO.StreamWriter sw = new System.IO.StreamWriter(objCrptStream);

                sw.Write(sourceText);
                // Closing the writer flushes it and closes the CryptoStream beneath it, which
                // writes the padded final block; ToArray below still works after the MemoryStream
                // has been closed.
                sw.Close();
                objCrptStream.Close();

                byte[] tmpResult = objMemStrm.ToArray();
                objMemStrm.Close();

                // Example: Base64 "ab+c/d==" becomes "ab$$$$$$c@@@@@@d==", and '=' padding is left
                // as it is.
                return System.Convert.ToBase64String(tmpResult).Replace("+", "$$$$$$").Replace("/", "@@@@@@");
            }
            catch (Exception e1)
            {
                // Any exception gives an empty string instead of a throw.
                return "";
            }
        }

        public static string DecryptString(string encriptedText)
        {
            try
            {
                // These replacements undo EncryptString's substitution and must run before
                // FromBase64String, which rejects '$' and '@'.
                encriptedText = encriptedText.Replace("$$$$$$", "+");
                encriptedText = encriptedText.Replace("@@@@@@", "/");

                System.IO.MemoryStream objMemStrm = new System.IO.MemoryStream(System.Convert.FromBase64String(encriptedText));

                objCrptoService.Key = GetLegalsecretKey(key);
                objCrptoService.IV = GetLegalIV();

                System.Security.Cryptography.CryptoStream objCrptStream = new System.Security.Cryptography.CryptoStream(objMemStrm, objCrptoService.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Read);

                System.IO.MemoryStream rsWriteMemoryStream = new System.IO.MemoryStream();
                // The decrypted bytes are copied to a second stream and rewound to 0 so the reader
                // starts at their beginning; the reader decodes UTF-8 by default, matching the
                // writer used in EncryptString.
                objCrptStream.CopyTo(rsWriteMemoryStream);
                rsWriteMemoryStream.Position = 0;
                System.IO.StreamReader sr = new System.IO.StreamReader(rsWriteMemoryStream);
                string strSource;
                strSource = sr.ReadToEnd();

                sr.Close();
                objCrptStream.Close();
                objMemStrm.Close();

                return strSource;
            }
            catch (Exception e1)
            {
                return "";
            }
        }

        /// <summary>
        /// GenerateKey is called only so the provider reports its key length; the caller then
        /// replaces that generated key with the returned bytes. Example: with DES the length is 8,
        /// so a 5-character string gets three trailing spaces and a 12-character string keeps its
        /// first 8 characters. ASCII gives one byte per character, with non-ASCII characters
        /// becoming '?'.
        /// </summary>
        static byte[] GetLegalsecretKey(string secretKey)
        {
            string strTemp = secretKey;
            objCrptoService.GenerateKey();

            int bytelen = objCrptoService.Key.Length;

            if (strTemp.Length > bytelen)
            {
                strTemp = strTemp.Substring(0, bytelen);
            }
            else if (strTemp.Length < bytelen)
            {
                strTemp = strTemp.PadRight(bytelen, ' ');
            }

            return System.Text.ASCIIEncoding.ASCII.GetBytes(strTemp);
        }
        /// <summary>
        /// Sized like the key, but the adjusted value is stored back into tempIV, so after the
        /// first call it already has block length and the Substring branch leaves it unchanged.
        /// </summary>
        static byte[] GetLegalIV()
        {
            objCrptoService.GenerateIV();
            int bytelen = objCrptoService.IV.Length;

            if (tempIV.Length < bytelen)
            {
                tempIV = tempIV.PadRight(bytelen, ' ');
            }
            else
            {
                tempIV = tempIV.Substring(0, bytelen);
            }

            return System.Text.ASCIIEncoding.ASCII.GetBytes(tempIV);
        }

    }
    public class BGW
    {
        private frmProgress _pro;
        public event WorkerCompletedRequest ReturnCall;
        public delegate void WorkerCompletedRequest(string resp);
        System.ComponentModel.BackgroundWorker m_oWorker;
        public string Message { get; set; }
        public string xmldata { get; set; }
        public string resp { get; set; }
        public string RequestType { get; set; }
        public string CommandName { get; set; }
        /// <summary>
        /// Makes ReturnCall fire at most once per instance; it is never set back to true, so a
        /// second Start on the same instance finishes without raising ReturnCall.
        /// </summary>
        bool workStatus = true;
        public BGW()
        {
            m_oWorker = new System.ComponentModel.BackgroundWorker();
            m_oWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(m_oWorker_DoWork);
            m_oWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(m_oWorker_ProgressChanged);
            m_oWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(m_oWorker_RunWorkerCompleted);
            m_oWorker.WorkerReportsProgress = true;
            m_oWorker.WorkerSupportsCancellation = true;
        }

        /// <summary>
        /// IsBusy prevents a second run while one is active; each run gets a new progress form
        /// whose Canceled event goes to btnCancel_Click.
        /// </summary>
        public void Start()
        {
            if (!m_oWorker.IsBusy)
            {
                _pro = new frmProgress();
                _pro.Message = Message;
                _pro.Canceled += new System.EventHandler<System.EventArgs>(btnCancel_Click);
                _pro.Show();
                m_oWorker.RunWorkerAsync();
            }
        }
        //background functions
        private void m_oWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Cancellation is checked only here, before the request starts; once api.Post is
            // running, a cancel does not stop it.
            if ((sender as BackgroundWorker).CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            // An empty command skips the request and leaves a failure text in resp, which
            // RunWorkerCompleted passes on unchanged.
            if (CommandName == "")
            {
                resp = "failed: Command Can't be Blank";
                return;
            }
            // IsBeta is set to "false" because Post calls Init again, which then picks the
            // non-beta token and URL; the constructor's own Init saw an empty IsBeta and set
            // neither. XElement.Parse throws on malformed xmldata, and that exception reaches
            // RunWorkerCompleted as e.Error.
            PkiWinApi.API api = new PkiWinApi.API();
            api.IsBeta = "false";
            XElement parameter = XElement.Parse(xmldata);
            resp = api.Post(parameter, CommandName);
        }
        private void m_oWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Example: a report of 40 shows "In progress, please wait... 40%" and moves the bar to
            // 40.
            _pro.Message = "In progress, please wait... " + e.ProgressPercentage.ToString() + "%";
            _pro.ProgressValue = e.ProgressPercentage;
        }
        /// <summary>
        /// Cancelled and error outcomes overwrite resp with a "failed:" text; otherwise resp keeps
        /// what DoWork set.
        /// </summary>
        private void m_oWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Check if there was an error during your background work
            if (e.Cancelled)
            {
                resp = "failed:Request Canceled!";
            }
            else if (e.Error != null)
            {
                resp = "failed:" + e.Error.Message;
            }
            _pro.Close();
            if (workStatus == true)
            {
                workStatus = false;
                ReturnCall(resp);
            }
        }
        /// <summary>
        /// CancelAsync only sets a request flag, so the caller is told "failed:Request Canceled!"
        /// at once while a running Post may still finish; workStatus then stops the completion
        /// handler from calling ReturnCall a second time.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            if (m_oWorker.WorkerSupportsCancellation)
            {
                m_oWorker.CancelAsync();
                _pro.Close();
            }
            if (workStatus == true)
            {
                resp = "failed:Request Canceled!";
                workStatus = false;
                ReturnCall(resp);
            }
        }
    }
}

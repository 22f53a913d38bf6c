/*
 * Finds a certificate on a PKCS#11 token that matches requested subject, issuer, serial and usage
 * criteria, checks it against CRL and OCSP services, and formats command results as XML.
 * GetCertificate loads the token library at the path from UsbTokenDetector, using a PIN it asks
 * the user for. It then filters the token's certificates, lets the user pick when several match,
 * and runs CertVerify and IsRevoked before returning. Static fields carry state across calls: the
 * PIN and library path, the last chosen certificate, the token's certificate list used by the X509
 * verification overloads, and the serial-plus-issuer key that lets CertVerify skip a repeat check.
 * Errors are reported through Error_Message, Error_code and status on the SignProperties passed by
 * reference, which CreateReturnXml turns into a response. Smaller helpers classify key usage,
 * probe TCP ports and read the local listener address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Principal;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using PKISigning;
using System.Net.Sockets;
using System.IO.IsolatedStorage;
using System.Security.Cryptography;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using PKISigning.SigningSolution;
using static PKISigning.SigningSolution.GetCertificateByToken;
using ITextPdfSign;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Security;


namespace pkiCommand
{
    /// <summary>
    /// Derives from Form, but every field and method here is static; the dialogs it shows are
    /// separate Form or PinEntryForm instances built on demand.
    /// </summary>
    public class pkisupport : Form
    {
        /// <summary>
        /// Pairs a certificate with an untyped key reference.
        /// </summary>
        public class CertificateWithPrivateKey
        {
            public X509Certificate2 Certificate { get; set; }
            public object PrivateKey { get; set; } // Placeholder for a reference to the private key
        }
        /// <summary>
        /// _CN through _AP hold the criteria of the previous GetCertificate call; an exact match on
        /// all nine, with cert set, is the first condition for handing back cert without reading
        /// the token again.
        /// </summary>
        private static string _CN = "";
        private static string _O = "";
        private static string _OU = "";
        private static string _T = "";
        private static string _E = "";
        private static string _SN = "";
        private static string _CA = "";
        private static string _TC = "";
        private static string _AP = "";
        /// <summary>
        /// Last certificate chosen by GetCertificate; it is returned on a reuse hit and also from
        /// GetCertificate's outer catch.
        /// </summary>
        public static X509Certificate2 cert = null;
        /// <summary>
        /// GetCertificate collects its matches in a local of the same name, so its search does not
        /// fill this field.
        /// </summary>
        public static X509Certificate2Collection cerpromt = new X509Certificate2Collection();
        public static X509Chain chain = new X509Chain();
        public static X509Certificate2 next = null;
        /// <summary>
        /// Certificates read from the token by the last enumeration; the X509 overloads of
        /// SignCertOCSPVerify and SignCertCRLVerify read it, so GetCertificate must have run first.
        /// </summary>
        public static List<CertificateKeyPair> certKeyPairs;
        /// <summary>
        /// Starts five minutes in the past, so the five-second reuse window in GetCertificate is
        /// closed until LastTime is moved forward.
        /// </summary>
        public static DateTime LastTime = DateTime.Now.AddMinutes(-5);
        public static ISession session = null;
        private static readonly object lockObject = new object();
        /// <summary>
        /// Serial number concatenated with issuer name of the last certificate that passed
        /// CertVerify or CertVerify1; a match makes either method return at once without network
        /// checks.
        /// </summary>
        private static string LastcheckedSN = "";
        /// <summary>
        /// Kept across calls so the user is asked once; cleared when the token yields no
        /// certificates so the next call asks again.
        /// </summary>
        public static string pin;
        /// <summary>
        /// Path of the PKCS#11 library loaded for the token; cleared together with pin on an empty
        /// enumeration so the device is looked up again.
        /// </summary>
        public static string sofilepath;

        /// <summary>
        /// Returns the token certificate matching pro.CertDetail, or null with pro.status set to
        /// "failed" and an error code. Empty criteria fields match anything; callers must check
        /// pro.status, since the outer catch can return a non-null cert alongside a failure.
        /// </summary>
        public static X509Certificate2 GetCertificate(ref SignProperties pro)
        {
            List<X509Certificate2> c = new List<X509Certificate2>();
            try
            {
                if(_CN == pro.CertDetail.CN && _O == pro.CertDetail.O && _OU == pro.CertDetail.OU && _T == pro.CertDetail.T && _E == pro.CertDetail.E && _SN == pro.CertDetail.SN && _CA == pro.CertDetail.CA && _TC == pro.CertDetail.TC && _AP == pro.CertDetail.AP && cert!=null)
                {
                    // Reuse also needs LastTime within the last five seconds; a hit moves LastTime
                    // to now. For example, LastTime 3 s ago reuses cert, while 6 s ago falls
                    // through to a fresh token read.
                    if (LastTime > DateTime.Now.AddSeconds(-5))
                    {
                        LastTime = DateTime.Now;
                        return cert;
                    }
                }
                // Criteria are recorded before the search, so they stay recorded even if the
                // search that follows fails.
                _CN = pro.CertDetail.CN;
                _O = pro.CertDetail.O;
                _OU = pro.CertDetail.OU;
                _T = pro.CertDetail.T;
                _E = pro.CertDetail.E;
                _SN = pro.CertDetail.SN;
                _CA = pro.CertDetail.CA;
                _TC = pro.CertDetail.TC;
                _AP = pro.CertDetail.AP;


                // Matches from the token are gathered here and drive the choice between direct
                // use, a selection dialog, or a not-found error.
                X509Certificate2Collection cerpromt = new X509Certificate2Collection();
                if (pro.CertDetail != null)
                {
                    // A non-empty enumeration sets success and ends the loop; an empty or failed
                    // one returns from inside the loop with OT-06, so a wrong PIN is not retried
                    // within the same call.
                    int maxAttempts = 3;  
                    int attempts = 0;
                    bool success=false ;                                      
                    while (attempts < maxAttempts && !success)
                    {
                        attempts++;
                    // The device lookup runs only when no path is cached; a null result fails with
                    // OT-05 before any PIN prompt.
                    if (sofilepath == null)
                    {
                            sofilepath = UsbTokenDetector.GetUsbDeviceInfo();
                            if (sofilepath == null)
                            {
                                pro.Error_Message = "Token device not found.";
                                pro.Error_code = "OT-05";
                                pro.status = "failed";
                                return null;
                            }
                      }
                    // A cancelled PIN dialog leaves pin unset, and the enumeration below then runs
                    // with it as is.
                    if (string.IsNullOrEmpty(pin))
                    {                       
                    // When a form is open, the PIN dialog is marshalled onto that form's UI thread
                    // through Invoke, which blocks until the dialog closes so pin is set before
                    // the token is read.
                    if (Application.OpenForms.Count > 0)
                    {
                        // Invoke on the UI thread
                        Application.OpenForms[0].Invoke(new Action(() =>
                        {
                            using (var inputForm = new PinEntryForm())
                            {
                                if (inputForm.ShowDialog() == DialogResult.OK)
                                {
                                    pin = inputForm.Pin;
                                }
                            }
                        }));
                    }
                    else
                    {
                        // With no open form, the dialog is shown directly on the calling thread.
                        using (var inputForm = new PinEntryForm())
                        {
                            if (inputForm.ShowDialog() == DialogResult.OK)
                            {
                                pin = inputForm.Pin;
                            }
                        }
                    }
                    }
                    // Cleared first so a load or enumeration exception leaves null and falls into
                    // the OT-06 branch instead of reusing certificates from an earlier call.
                    certKeyPairs = null;

                            try
                            {
                                var factories = new Pkcs11InteropFactories();
                                // Loads the library at sofilepath as a single-threaded PKCS#11
                                // module, then lists its certificates and keys with the PIN.
                                var library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, sofilepath, AppType.SingleThreaded);
                                certKeyPairs = EnumerateCertificatesAndKeys(library, pin);
                            }
                            catch (Exception ex)
                            {
                               // The exception is only logged; the empty-result branch below
                               // produces the error returned to the caller.
                               logs.Printerrorlog("PKCS#11 load failed: " + ex.Message);
                            }
                            
                        if (certKeyPairs != null && certKeyPairs.Count > 0)
                        {
                            success = true;
                            var certCollection = new X509Certificate2Collection();

                            // Each pair's CKA_VALUE entry holds the certificate bytes as Base64;
                            // they are decoded, exported as DER and imported into certCollection,
                            // which the matching loop walks.
                            foreach (var certKeyPair in certKeyPairs)
                            {
                                // Create X509Certificate2 object from CertBytes
                                X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(certKeyPair.Certificate["CKA_VALUE"]));

                                // Export certificate
                                byte[] certBytes = certificate.Export(X509ContentType.Cert);

                                // Add certificate to the collection
                                certCollection.Import(certBytes);
            
                                c.Add(certificate);
                            }

                            // Each certificate must pass the license check and every non-empty
                            // criterion to be added; a failed criterion skips to the next
                            // certificate through continue.
                            foreach (X509Certificate2 x509 in certCollection)
                            {
                                bool ok = true;

                                // An empty result or one starting with "failed:" rejects the
                                // certificate before any field is compared.
                                string licenseName = CertLicense.Registration.IsLicenseAvailable(x509, true);
                                if (licenseName.StartsWith("failed:") || licenseName == "")
                                {
                                    ok = false;
                                }
                                else
                                {
                                    // Converted to a BouncyCastle certificate so CertificateInfo
                                    // can read individual subject and issuer fields.
                                    Org.BouncyCastle.X509.X509Certificate bcCert = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(x509);
                                    try
                                    {
                                        // CN, O and OU compare case-insensitively with the subject
                                        // field of the same name.
                                        if (pro.CertDetail.CN != "" && CertificateInfo.GetSubjectFields(bcCert).GetField("CN").ToLower() != pro.CertDetail.CN.ToLower()) { ok = false; continue; }
                                        if (pro.CertDetail.O != "" && CertificateInfo.GetSubjectFields(bcCert).GetField("O").ToLower() != pro.CertDetail.O.ToLower()) { ok = false; continue; }
                                        if (pro.CertDetail.OU != "" && CertificateInfo.GetSubjectFields(bcCert).GetField("OU").ToLower() != pro.CertDetail.OU.ToLower()) { ok = false; continue; }
                                        if (pro.CertDetail.E != "")
                                        {
                                            // The email comes from the .NET email name first,
                                            // falling back to the subject's E field when that is
                                            // empty.
                                            string email = x509.GetNameInfo(X509NameType.EmailName, false);
                                            if (email == "") email = CertificateInfo.GetSubjectFields(bcCert).GetField("E");
                                            if (email.ToLower() != pro.CertDetail.E.ToLower()) { ok = false; continue; }
                                        }
                                        // A case-insensitive compare of SN with the empty string
                                        // is positive for any non-empty SN, so serial matching
                                        // runs only when a serial was given.
                                        if (string.Compare(pro.CertDetail.SN, "", true) > 0)
                                        {
                                            // Spaces are removed, letters upper-cased and leading
                                            // zeros dropped on both sides. For example, a
                                            // requested "00 1a 2b" becomes "1A2B", which equals
                                            // the certificate serial "001A2B" after the same
                                            // steps.
                                            string trimmedSerialNumberFromCertDetail = pro.CertDetail.SN.Replace(" ", "").ToUpper().TrimStart(new char[] { '0' });
                                            if (string.Compare(x509.SerialNumber.Replace(" ", "").ToUpper().TrimStart(new char[] { '0' }), trimmedSerialNumberFromCertDetail, true) != 0) { ok = false; continue; }
                                        }

                                        // CA is matched against the issuer's CN, trimmed and
                                        // case-insensitive.
                                        if (pro.CertDetail.CA != "" && CertificateInfo.GetIssuerFields(bcCert).GetField("CN").ToLower().Trim() != pro.CertDetail.CA.ToLower().Trim()) { ok = false; continue; }

                                        if (!string.IsNullOrEmpty(pro.CertDetail.TC))
                                        {
                                            bool isEncryptionCert = IsEncryptionCertificate(x509);

                                            bool isSigningCert = IsSigningCertificate(x509);

                                            // "sg" requires IsSigningCertificate and "en" requires
                                            // IsEncryptionCertificate, both compared
                                            // case-insensitively.
                                            if (pro.CertDetail.TC.ToLower() == "sg" && !isSigningCert) { ok = false; continue; }
                                            if (pro.CertDetail.TC.ToLower() == "en" && !isEncryptionCert) { ok = false; continue; }
                                            if (pro.CertDetail.TC.ToLower() != "sg" && pro.CertDetail.TC.ToLower() != "en") { continue; }
                                        }
                                     }
                                    catch (Exception ex)
                                    {
                                        // A throw while matching sets status to failed with CR-06,
                                        // and the status test below then keeps this certificate
                                        // out of the matches.
                                        pro.Error_Message = "Error:Certificate not found : " + ex.Message;
                                        pro.Error_code = "CR-06";
                                        pro.status = "failed";
                                    }
                                    // Only certificates that passed every check are added, and
                                    // only while no earlier certificate has failed the call.
                                    if (ok && pro.status != "failed")
                                    {
                                        cerpromt.Add(x509);
                                    }
                                }

                            }
                        }
                        else
                        {
                            // Reached when enumeration threw or found nothing; PIN and library
                            // path are reset so the next call prompts and detects the device
                            // afresh.
                            pro.Error_Message = "PIN is incorrect or no certificates found.";
                            pro.Error_code = "OT-06";
                            pro.status = "failed";
                            pin = null; // Reset PIN
                            sofilepath = null;
                            return null;
                        }
                    }
                }
                           
                // Several matches open a selection dialog; exactly one is used directly; none
                // fails with a message chosen by the requested type.
                if (cerpromt.Count > 1)
                {                    
                     X509Certificate2 selectedCert = null;

                    if (pro.CertDetail.TC.ToLower() == "sg" || cerpromt.Count > 1)
                    {
                        if (Application.OpenForms.Count > 0)
                        {
                            // The dialog runs on the first open form's UI thread; Invoke waits for
                            // it, so selectedCert is set before the null test below.
                            Application.OpenForms[0].Invoke(new Action(() =>
                            {
                                // A throwaway SignProperties receives SelectCertificate's own
                                // error fields, so a cancel is reported here as OT-02 through the
                                // null result instead.
                                SignProperties spro = new SignProperties();
                                 selectedCert = pkiCommand.pkisupport.SelectCertificate(cerpromt, ref spro);
                            }));
                        }
                        else
                        {
                            // Without an open form there is no UI thread to show the dialog on, so
                            // selection fails with OT-03.
                            pro.Error_Message = "No open forms found to invoke selection.";
                            pro.Error_code = "OT-03";
                            pro.status = "failed";
                            return null;
                        }

                        // A null selection is treated as a cancel, because SelectCertificate
                        // returns null when the dialog is not confirmed.
                        if (selectedCert == null)
                        {
                            pro.Error_Message = "User canceled the request.";
                            pro.Error_code = "OT-02";
                            pro.status = "failed";
                            return null;
                        }
                        cert = selectedCert;
                    }
                    else
                    {
                        cert = cerpromt[0];
                    }
                }
                else if (cerpromt.Count == 1)
                {
                    cert = cerpromt[0];
                }
                else
                {
                    // With no match, the message names the certificate type asked for in TC; every
                    // variant uses CR-06.
                    if (pro.CertDetail.TC.ToLower() == "sg")
                    {
                        pro.Error_Message = "Signing certificate not found!";
                    }
                    else if (pro.CertDetail.TC.ToLower() == "en")
                    {
                        pro.Error_Message = "Encryption certificate not found!";
                    }
                    else
                    {
                        pro.Error_Message = "Certificate not found!";
                    }
                    pro.Error_code = "CR-06";
                    pro.status = "failed";
                    return null;
                }

                // Verify certificate and chain

                CertVerify(cert, certKeyPairs, ref pro);
                // CertVerify, called just above, reports only through pro, so its failed status
                // has to be checked here before the revocation check.
                if (pro.status == "failed") { return null; }
                // A revoked result fails with CR-08; IsRevoked returns false when the CRL gives no
                // status or throws, so those cases pass.
                if (IsRevoked(cert, certKeyPairs))
                {
                    pro.Error_Message = "Error:Certificate is revoked. ";
                    pro.Error_code = "CR-08";
                    pro.status = "failed";
                    return null;
                }
                else
                {
                    Console.WriteLine("Certificate is valid.");
                }
                // The chosen certificate's DER bytes, Base64-encoded, are stored for the response
                // and the usage log.
                pro.Certpublickey = Convert.ToBase64String(cert.RawData);
                return cert;
            }
            catch (Exception ek)
            {
                // Any unexpected exception becomes CR-06 with its message, and the cert field is
                // returned as it stands.
                pro.Error_Message = "Error:Certificate not found : " + ek.Message;
                pro.Error_code = "CR-06";
                pro.status = "failed";
                return cert;
            }
        }

        /// <summary>
        /// Returns true only when the online CRL check reports REVOKED for x509; a null status or
        /// any exception, which is printed, gives false.
        /// </summary>
        public static bool IsRevoked(X509Certificate2 x509, List<CertificateKeyPair> allcert)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
           
                
                    Org.BouncyCastle.X509.X509Certificate signCert = null;

                    Org.BouncyCastle.X509.X509Certificate bcCert = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(x509);

                    // The certificate taken from the third item of ValidateCertificateChain's
                    // result over the token's certificates is passed to the CRL check together
                    // with the leaf.
                    signCert = DotNetUtilities.FromX509Certificate(GetCertificateByToken.ValidateCertificateChain(x509, allcert).Item3);

                    CRLCertificateVerifier crlVerifier = new CRLCertificateVerifier(new OnlineCrlSource());
                    bool validateAllCRLs = true;
                    // validateAllCRLs is passed by reference and may be changed by the check; only
                    // the returned status is used here.
                    CertificateStatus status = crlVerifier.Check(bcCert, signCert, ref validateAllCRLs);

                    // Check if the certificate is revoked
                    if (status != null && status.Validity == CertificateValidity.REVOKED)
                    {
                        return true; // Certificate is revoked
                    }
           
            }
            catch (Exception ex)
            {
                // Errors are written to the console only, and the method falls through to return
                // false.
                Console.WriteLine(ex.Message);
            }
            return false; // Certificate is not revoked
        }

        /// <summary>
        /// Returns true at the first key usage extension with DigitalSignature, or the first
        /// enhanced key usage listing code signing or client authentication; a certificate with
        /// neither extension is not a signing certificate.
        /// </summary>
        public static bool IsSigningCertificate(X509Certificate2 cert)
        {
           
            var extEnumerator = cert.Extensions.GetEnumerator();
            while (extEnumerator.MoveNext())
            {
                var extension = extEnumerator.Current;
                if (extension is X509KeyUsageExtension keyUsage)
                {
                    // Check if the Digital Signature flag is set
                    if ((keyUsage.KeyUsages & X509KeyUsageFlags.DigitalSignature) != 0)
                    {
                        return true;
                    }
                }
                else if (extension is X509EnhancedKeyUsageExtension enhancedKeyUsage)
                {
                    // Each usage OID in the enhanced key usage extension is compared with the two
                    // accepted values; one match is enough.
                    var oidEnumerator = enhancedKeyUsage.EnhancedKeyUsages.GetEnumerator();
                    while (oidEnumerator.MoveNext())
                    {
                        var oid = oidEnumerator.Current;
                        // Check if the Enhanced Key Usage includes Code Signing or Client Authentication
                        if (oid.Value == "1.3.6.1.5.5.7.3.3" || oid.Value == "1.3.6.1.5.5.7.3.2")
                        {
                            return true;
                        }
                    }                    
                }                
            }
            return false;
        }

        /// <summary>
        /// Unlike IsSigningCertificate, both conditions must hold: KeyEncipherment in key usage and
        /// one of the three listed enhanced key usage OIDs.
        /// </summary>
        public static bool IsEncryptionCertificate(X509Certificate2 cert)
        {
            bool isEncryptionCert = false;
            bool isAssertEncryptionCert = false;

            var extensions = cert.Extensions.GetEnumerator();
            while (extensions.MoveNext())
            {
                var extension = extensions.Current;
                if (extension is X509KeyUsageExtension keyUsage)
                {
                    if ((keyUsage.KeyUsages & X509KeyUsageFlags.KeyEncipherment) != 0)
                    {
                        isEncryptionCert = true;
                    }                    
                }
                else if (extension is X509EnhancedKeyUsageExtension enhancedKeyUsage)
                {
                    // Any of the three OIDs sets the flag; extension order does not matter because
                    // the flags are only combined after the loop.
                    OidEnumerator oids = enhancedKeyUsage.EnhancedKeyUsages.GetEnumerator();
                    while (oids.MoveNext())
                    {
                        var oid = oids.Current;
                        if (oid.Value == "1.3.6.1.5.5.7.3.4" || oid.Value == "1.3.6.1.4.1.311.80.1" || oid.Value == "1.3.6.1.4.1.311.10.3.4")
                        {
                            isAssertEncryptionCert = true;
                        }
                    }
                }
            }
            // For example, a certificate with KeyEncipherment but no enhanced key usage extension
            // returns false, as does one with a listed OID but only DigitalSignature.
            return isEncryptionCert && isAssertEncryptionCert;
        }

        /// <summary>
        /// Lets the user choose from several certificates in a modal dialog; returns the single
        /// certificate directly when only one is given, and null with a failed status for a cancel
        /// or an empty collection.
        /// </summary>
        public static X509Certificate2 SelectCertificate(X509Certificate2Collection cerpromts, ref SignProperties pro)
        {
            X509Certificate2 selectedCert = null;
            var font = new System.Drawing.Font("Arial", 10);

            // Create a Form
            if (cerpromts.Count > 1)
            {
                // The ListBox is bound to the collection and shows each certificate's Subject; the
                // buttons' DialogResult values close the dialog and become ShowDialog's result.
                using (Form inputData = new Form())
                {
                    inputData.Text = "Select a Certificate";
                    inputData.Size = new System.Drawing.Size(500, 300);

                    // Create ListBox
                    var listBoxCerts = new ListBox()
                    {
                        Dock = DockStyle.Fill,
                        DataSource = cerpromts,
                        DisplayMember = "Subject",
                        Font = font
                    };

                    // Create OK button
                    var buttonOK = new Button()
                    {
                        Text = "OK",
                        DialogResult = System.Windows.Forms.DialogResult.OK,
                        Font = font,
                        Width = 60
                    };

                    // Create Cancel button
                    var buttonCancel = new Button()
                    {
                        Text = "Cancel",
                        DialogResult = System.Windows.Forms.DialogResult.Cancel,
                        Font = font,
                        Width = 60
                    };

                    // Panel for buttons to align them to the bottom right
                    var panel = new FlowLayoutPanel()
                    {
                        FlowDirection = FlowDirection.RightToLeft,
                        Dock = DockStyle.Bottom,
                        Padding = new Padding(10),
                        Height = 50
                    };
                    // With right-to-left flow, Cancel, added first, sits at the right edge and OK
                    // to its left.
                    panel.Controls.Add(buttonCancel);
                    panel.Controls.Add(buttonOK);

                    // Add controls to the form
                    inputData.Controls.Add(listBoxCerts);
                    // The fill ListBox is added before the bottom panel, so the panel docks first
                    // and the list fills only the space above it.
                    inputData.Controls.Add(panel);

                    // Show the form and check the result
                    if (inputData.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // A bound ListBox selects its first item by default, so OK without a click
                        // returns the first certificate.
                        selectedCert = (X509Certificate2)listBoxCerts.SelectedItem;
                        return selectedCert;
                    }
                    else
                    {
                        pro.Error_Message = "User canceled the request.";
                        pro.Error_code = "OT-02";
                        pro.status = "failed";
                        return selectedCert;
                    }                   
                }
            }
            else if (cerpromts.Count == 1)
            {
                // One certificate needs no choice and is returned without showing a dialog.
                selectedCert = cerpromts[0];
                return selectedCert;
            }
            else
            {
                // An empty collection fails with CR-06 and returns null.
                pro.Error_Message = "Error: Certificate not found!";
                pro.Error_code = "CR-06";
                pro.status = "failed";
                return selectedCert;
            }
            
        }

        /// <summary>
        /// Returns the issuer of leafCert as found by chain building, or null for a self-signed
        /// certificate or when the chain has only the leaf.
        /// </summary>
        public static X509Certificate2 nextCert(X509Certificate2 leafCert)
        {
            // If the certificate is self signed, there is no issuer ==> no chain
            if (leafCert.Subject == leafCert.Issuer)
            {
                return null;
            }
            X509Chain x509Chain = new X509Chain();
            // Revocation checking is off so building the chain does not fetch CRLs; only the chain
            // structure is wanted.
            x509Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

            x509Chain.Build(leafCert);
            X509Certificate2 ret = null;
            if (x509Chain.ChainElements.Count > 1)
            {
                // Element 0 is the leaf itself, so element 1 is its direct issuer.
                ret = x509Chain.ChainElements[1].Certificate;
            }
            // Reset releases the chain's resources; the returned certificate is kept in ret.
            x509Chain.Reset();
            return ret;
        }

        /// <summary>
        /// Same steps and result as nextCert.
        /// </summary>
        public static X509Certificate2 nextCert1(X509Certificate2 leafCert)
        {
            // If the certificate is self signed, there is no issuer ==> no chain
            if (leafCert.Subject == leafCert.Issuer)
            {
                return null;
            }
            X509Chain x509Chain = new X509Chain();
            x509Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

            x509Chain.Build(leafCert);
            X509Certificate2 ret = null;
            if (x509Chain.ChainElements.Count > 1)
            {
                ret = x509Chain.ChainElements[1].Certificate;
            }
            x509Chain.Reset();
            return ret;
        }

        /// <summary>
        /// Checks that x509 is a signing or encryption certificate and that its revocation status
        /// can be obtained from a CRL or, failing that, OCSP; it reports only through pro and
        /// records the certificate on success.
        /// </summary>
        public static void CertVerify(X509Certificate2 x509, List<CertificateKeyPair> allcert, ref SignProperties pro)
        {
            try
            {
                // An earlier failure makes the method return without doing anything, so the first
                // error stays in pro.
                if (pro.status == "failed") { return; }

                
                // A certificate that already passed, identified by serial plus issuer name, skips
                // the type check and the network calls.
                if (!string.IsNullOrEmpty(LastcheckedSN)) 
                {
                    if(LastcheckedSN == x509.SerialNumber + x509.Issuer) { return; }
                }
                  

                Org.BouncyCastle.X509.X509Certificate signCert = null;

                Org.BouncyCastle.X509.X509Certificate bcCert = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(x509);

                // The certificate from the third item of the chain validation result is the second
                // argument to both the CRL and OCSP checks.
                signCert = DotNetUtilities.FromX509Certificate(GetCertificateByToken.ValidateCertificateChain(x509, allcert).Item3);

                bool isSigningCert = IsSigningCertificate(x509);
                bool isEncryptionCert = IsEncryptionCertificate(x509);

                // A certificate that is neither signing nor encryption by the helpers above fails
                // with CR-05 before any network check.
                if (!isSigningCert && !isEncryptionCert)
                {
                    pro.Error_Message = "Certificate is neither a valid signing nor an encryption certificate.";
                    pro.Error_code = "CR-05";
                    pro.status = "failed";
                    return;
                }

                string crlurl = CertificateUtil.GetCrlUrl(bcCert);
                string ocspurl = CertificateUtil.GetOcspUrl(bcCert);
                CRLCertificateVerifier crlVerifier = new CRLCertificateVerifier(new OnlineCrlSource());
                bool validateAllCRLs = true;
                // validateAllCRLs starts true and is passed by reference, so the check can change
                // it; its value after the call decides whether a missing status is fatal.
                CertificateStatus status = crlVerifier.Check(bcCert, signCert, ref validateAllCRLs);
                // No status with validateAllCRLs still true fails with CR-04. A non-null status
                // passes here whether revoked or not; GetCertificate checks revocation separately
                // through IsRevoked.
                if ((status == null) & (validateAllCRLs))
                {
                    pro.Error_Message = "CRL Certificate Verifier failed. [SN " + x509.GetSerialNumberString() + "]";
                    pro.Error_code = "CR-04";
                    pro.status = "failed";
                    return;
                }
                // using OCSP when the CRL gave no status -----------------------------
                OCSPCertificateVerifier ocsp = new OCSPCertificateVerifier(new OnlineOcspSource());
                // OCSP is asked only when the CRL gave no status; a null OCSP answer fails with
                // CR-04.
                if (status == null && ocsp.Check(bcCert, signCert, System.DateTime.Now) == null)
                {
                    pro.Error_Message = "OCSP Certificate Verifier failed. [SN " + x509.GetSerialNumberString() + "]";
                    pro.Error_code = "CR-04";
                    pro.status = "failed";
                    return;
                }


                // Recorded only after all checks pass, so a failed certificate is checked again on
                // the next call.
                LastcheckedSN = x509.SerialNumber + x509.Issuer;

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);

                // Any exception, including one from chain validation, becomes CR-04 with the
                // serial number and the exception message.
                pro.Error_Message = "Certificate Verifier failed. [SN " + x509.GetSerialNumberString()+ "] "+ex.Message;
                pro.Error_code = "CR-04";
                pro.status = "failed";
                return;
            }
        }

       
        /// <summary>
        /// Same CRL and OCSP steps as CertVerify, without the signing or encryption type check, and
        /// its catch omits the exception message from the error.
        /// </summary>
        public static void CertVerify1(X509Certificate2 x509, List<CertificateKeyPair> allcert, ref SignProperties pro)
        {
            try
            {
                if (pro.status == "failed") { return; }


                if (!string.IsNullOrEmpty(LastcheckedSN))
                {
                    if (LastcheckedSN == x509.SerialNumber + x509.Issuer) { return; }
                }


                Org.BouncyCastle.X509.X509Certificate signCert = null;

                Org.BouncyCastle.X509.X509Certificate bcCert = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(x509);

                signCert = DotNetUtilities.FromX509Certificate(GetCertificateByToken.ValidateCertificateChain(x509, allcert).Item3);
                string crlurl = CertificateUtil.GetCrlUrl(bcCert);
                string ocspurl = CertificateUtil.GetOcspUrl(bcCert);
                CRLCertificateVerifier crlVerifier = new CRLCertificateVerifier(new OnlineCrlSource());
                bool validateAllCRLs = true;
                CertificateStatus status = crlVerifier.Check(bcCert, signCert, ref validateAllCRLs);
                // The nested tests match CertVerify's combined condition: a missing CRL status is
                // fatal only while validateAllCRLs is still true.
                if (status == null)
                {
                    if (validateAllCRLs == true)
                    {
                        pro.Error_Message = "CRL Certificate Verifier failed. [SN  " + x509.GetSerialNumberString() + "]";
                        pro.Error_code = "CR-04";
                        pro.status = "failed";
                        return;
                    }
                }

                // using OCSP when the CRL gave no status -----------------------------
                OCSPCertificateVerifier ocsp = new OCSPCertificateVerifier(new OnlineOcspSource());
                if (status == null && ocsp.Check(bcCert, signCert, System.DateTime.Now) == null)
                {
                    pro.Error_Message = "OCSP Certificate Verifier failed.[SN  " + x509.GetSerialNumberString() + "]";
                    pro.Error_code = "CR-04";
                    pro.status = "failed";
                    return;
                }


                LastcheckedSN = x509.SerialNumber + x509.Issuer;
            }
            catch (Exception ex)
            {
                // Any exception fails with CR-04 naming only the serial number.
                pro.Error_Message = "Certificate Verifier failed.[SN  " + x509.GetSerialNumberString() + "]";
                pro.Error_code = "CR-04";
                pro.status = "failed";
                return;
            }
        }

        /// <summary>
        /// Checks the signer of a parsed PDF signature through OCSP at the signature's sign date,
        /// setting status "ok" on an answer and "failed" with CR-04 on none.
        /// </summary>
        public static void SignCertOCSPVerify(PdfPkcs7 pk, ref SignProperties pro)
        {
            Org.BouncyCastle.X509.X509Certificate[] certs = pk.SignCertificateChain;
            // The chain must be non-empty: element 0 is the signer, and element 1, when present,
            // is passed as its issuer, or null for a one-certificate chain.
            Org.BouncyCastle.X509.X509Certificate signCert = certs[0];
            Org.BouncyCastle.X509.X509Certificate rootCert = certs.Length > 1 ? certs[1] : null;
            OCSPCertificateVerifier ocsp = new OCSPCertificateVerifier(new OnlineOcspSource());
             // The sign date, not the current time, is passed, so the check concerns the
             // certificate's status when the document was signed.
             if (ocsp.Check(signCert, rootCert, pk.SignDate) == null)
            {
                pro.Error_Message = "OCSP Certificate Verifier failed. [SN " + signCert.SerialNumber + "]";
                pro.Error_code = "CR-04";
                pro.status = "failed";
                return;
            }
            else
            {
                // Success overwrites status with "ok", even if an earlier step had set it to
                // "failed".
                pro.status = "ok";
            }
        }

        /// <summary>
        /// CRL counterpart of the PdfPkcs7 OCSP check: the same signer and issuer from the
        /// signature's chain, with a null result meaning failure with CR-04.
        /// </summary>
        public static void SignCertCRLVerify(PdfPkcs7 pk, ref SignProperties pro)
        {

            Org.BouncyCastle.X509.X509Certificate[] certs = pk.SignCertificateChain;
            Org.BouncyCastle.X509.X509Certificate signCert = certs[0];
            Org.BouncyCastle.X509.X509Certificate rootCert = certs.Length > 1 ? certs[1] : null;
            CRLCertificateVerifier crlVerifier = new CRLCertificateVerifier(new OnlineCrlSource());
            // This two-argument Check has no validateAllCRLs flag, so any missing status fails.
            if (crlVerifier.Check(signCert, rootCert) == null)
            {
                pro.Error_Message = "CRL Certificate Verifier failed. [SN  " + signCert.SerialNumber + "]";
                pro.Error_code = "CR-04";
                pro.status = "failed";
                return;
            }
            else
            {
                pro.status = "ok";
            }

        }

        /// <summary>
        /// OCSP check of a token certificate at the current time; the issuer is found through the
        /// static certKeyPairs, so GetCertificate must have filled it beforehand.
        /// </summary>
        public static void SignCertOCSPVerify(X509Certificate2 x509, ref SignProperties pro)
        {
            Org.BouncyCastle.X509.X509Certificate bcCert = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(x509);
            Org.BouncyCastle.X509.X509Certificate signCert = DotNetUtilities.FromX509Certificate(GetCertificateByToken.ValidateCertificateChain(x509, certKeyPairs).Item3);
            OCSPCertificateVerifier ocsp = new OCSPCertificateVerifier(new OnlineOcspSource());
            // A null OCSP answer fails with CR-04; any other answer sets status to "ok" below.
            if (ocsp.Check(bcCert, signCert, System.DateTime.Now) == null)
            {
                pro.Error_Message = "OCSP Certificate Verifier failed. [SN " + x509.GetSerialNumberString() + "]";
                pro.Error_code = "CR-04";
                pro.status = "failed";
                return;
            }
            // Any exception from conversion, chain validation or the OCSP call is not caught here
            // and reaches the caller.
            pro.status = "ok";
        }

        /// <summary>
        /// CRL check of a token certificate using the static certKeyPairs for the issuer; status
        /// becomes "ok" unless the CRL gives no status while validateAllCRLs stays true.
        /// </summary>
        public static void SignCertCRLVerify(X509Certificate2 x509,  ref SignProperties pro)
        {

            Org.BouncyCastle.X509.X509Certificate signCert = null;

            Org.BouncyCastle.X509.X509Certificate bcCert = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(x509);
            signCert = DotNetUtilities.FromX509Certificate(GetCertificateByToken.ValidateCertificateChain(x509, certKeyPairs).Item3);
            CRLCertificateVerifier crlVerifier = new CRLCertificateVerifier(new OnlineCrlSource());
            bool validateAllCRLs = true;
            CertificateStatus status = crlVerifier.Check(bcCert, signCert, ref validateAllCRLs);
            // A missing status with validateAllCRLs cleared by the check falls through to "ok".
            if (status == null)
            {
                if (validateAllCRLs)
                {
                    pro.Error_Message = "CRL Certificate Verifier failed [SN  " + x509.GetSerialNumberString() + "]";
                    pro.Error_code = "CR-04";
                    pro.status = "failed";
                    return;
                }
            }
            // Status is set to "ok" on every path that does not fail above, replacing any earlier
            // value.
            pro.status = "ok";

        }
        /// <summary>
        /// Builds the XML response line by line from pro: an "ok" status gives file type and signed
        /// data, any other status gives an error element with code and message. The ok path can
        /// also write the output file and post a usage log.
        /// </summary>
        public static string CreateReturnXml(SignProperties pro)
        {

          StringBuilder sb  =new StringBuilder();

            // The status test is case-insensitive; a null status throws here.
            if (pro.status.ToLower() == "ok")
            {
                sb.AppendLine("<response>");
                sb.AppendLine("<command>" + pro.command + "</command>");
                sb.AppendLine("<ts>" + DateTime.Now.ToString("O") + "</ts>");
                sb.AppendLine("<mac>" + GetMacAddress() + "</mac>");
                sb.AppendLine("<txn>" + pro.txn + "</txn>");
                sb.AppendLine("<status>" + pro.status + "</status>");
                sb.AppendLine("<file>");
                sb.AppendLine("<attribute name='type'>" + pro.Filetype + "</attribute>");
                sb.AppendLine("</file>");
                sb.AppendLine("<data>" + pro.SignedData + "</data>");
                sb.AppendLine("</response>");
                // When an output path is given, SignedData is Base64-decoded and written there;
                // the folder is created first because File.WriteAllBytes does not create
                // directories.
                if (!string.IsNullOrEmpty(pro.outputfile))
                {
                    string dirPath = _m._IO.DirectoryFromFile(pro.outputfile);
                    if(!Directory.Exists(dirPath))
                    {
                        Directory.CreateDirectory(dirPath);
                    }

                    // SignedData must be valid Base64, or Convert.FromBase64String throws and no
                    // response is returned.
                    File.WriteAllBytes(pro.outputfile, Convert.FromBase64String(pro.SignedData));

                }

                // The usage log is sent only with a token and POSTPAID billing; it carries the
                // company id, the SHA-256 hash of SignedData kept in pro.Pdfhash, the Base64
                // certificate, the token and a version label.
                if (!(string.IsNullOrEmpty(pro.token)) && pro.BillingType.ToUpper() == "POSTPAID")
                {
                    pro.Pdfhash = _Utility.GetSHA256Hash(pro.SignedData);
                    _a._LoginApi._Service.PostXml(RequestXml.GetXml_BSSLogs(pro.Companyid, pro.Pdfhash, pro.Certpublickey, pro.token, "v" + PkiWinApi.API.ExeVer + " (Linux)"));
                }
            }
            else
            {
                // Failure responses carry command, time, MAC, transaction id and status like the
                // ok branch, with the error element in place of file and data.
                sb.AppendLine("<response>");
                sb.AppendLine("<command>" + pro.command + "</command>");
                sb.AppendLine("<ts>" + DateTime.Now.ToString("O") + "</ts>");
                sb.AppendLine("<mac>" + GetMacAddress() + "</mac>");
                sb.AppendLine("<txn>" + pro.txn + "</txn>");
                sb.AppendLine("<status>" + pro.status + "</status>");
                sb.AppendLine("<error code='" + pro.Error_code + "'>" + pro.Error_Message + "</error>");
                sb.AppendLine("</response>");
            }             
            return sb.ToString();
        }
        /// <summary>
        /// Returns the physical address of the first network interface that is up, or an empty
        /// string when none is up or the lookup throws.
        /// </summary>
        private static string GetMacAddress()
        {
            try
            {
                //----Get Bound Address---------
                string mac = string.Empty;
                foreach (System.Net.NetworkInformation.NetworkInterface adapter in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                    {
                        // PhysicalAddress.ToString gives the hex digits with no separators, and
                        // the loop stops at the first interface that is up.
                        mac += adapter.GetPhysicalAddress().ToString();
                        break;
                    }
                }
                return mac;
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Checks whether fileType is allowed for command, both case-insensitively; commands not
        /// listed accept any type, and a null input on a listed command throws inside the try and
        /// gives false.
        /// </summary>
        public static bool IsValidFileType(string fileType, string command)
        {
            try
            {
                // For example, ("PDF", " PkiNetworkSignHash ") trims and lower-cases the command,
                // matches the hash case and returns true, while ("xml", that command) returns
                // false.
                switch (command.Trim().ToLower())
                {
                    case "pkinetworksign":
                    case "pkinetworkversign":
                        if (fileType.ToLower() != "pdf" && fileType.ToLower() != "xml" && fileType.ToLower() != "text" && fileType.ToLower() != "textdata" && fileType.ToLower() != "json")
                        {
                            return false;
                        }
                        break;
                    case "pkinetworksignhash":
                        if (fileType.ToLower() != "pdf")
                        {
                            return false;
                        }
                        break;
                    // Unlisted commands return true without looking at fileType.
                    default:
                        return true;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Reports whether a TCP connection to the first address resolved for hostname on the given
        /// port succeeds; the socket is closed on every path.
        /// </summary>
        public static bool IsServerListening(string hostname, string port)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Name resolution runs outside the try, so a lookup failure or an empty address list
            // throws to the caller instead of returning false.
            IPAddress hostadd = Dns.GetHostAddresses(hostname)[0];
            try
            {
                // The port text is parsed inside the try, so a non-numeric port returns false; an
                // IPv6 first address also fails here on this IPv4 socket and returns false.
                s.Connect(hostadd, int.Parse(port));
                return (true);
            }
            catch (SocketException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // The socket is closed whether or not the connect succeeded.
                s.Close();
            }
        }
        /// <summary>
        /// Same probe as IsServerListening, with the port already given as a number.
        /// </summary>
        public static bool IsServerListeningThisPort(string hostname, int portno)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IPAddress hostadd = Dns.GetHostAddresses(hostname)[0];
            try
            {
                s.Connect(hostadd, portno);
                return (true);
            }
            catch (SocketException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                s.Close();
            }
        }

        public static string GetIpAndPort()
        {
            string ipport = "127.0.0.1:1624";
            try
            {
                // The file text is returned exactly as read, and a read error keeps the default.
                if (System.IO.File.Exists(SystemInfo.CacheDir + "app-info"))
                {
                    ipport = System.IO.File.ReadAllText(SystemInfo.CacheDir + "app-info");
                }
            }
            catch (Exception)
            {
            }
            return ipport;
        }
    }
}

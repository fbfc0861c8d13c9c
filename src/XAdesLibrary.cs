using System;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Xades;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Windows.Forms;
using System.Security.Cryptography;
using DataObject = System.Security.Cryptography.Xml.DataObject;
namespace Paka
{
    public class XAdesLibrary
    {
        //kto podpisał
        private X509Certificate2 Certificate;
        private X509Chain Chain;
        private XadesSignedXml xadesSignedXml;

        private int documentDataObjectCounter;

        /// <summary>
        /// Metoda umożliwa podpisywanie niepodpisanego pliku(w postaci stringa)
        /// </summary>
        /// <param name="xml_to_sign"></param>
        /// <returns></returns>
        public string Sign(string xml_to_sign)
        {
            Reference reference = new Reference();
            // A fresh XadesSignedXml per call keeps objects and references from earlier calls out
            // of this signature.
            xadesSignedXml = new XadesSignedXml();
            documentDataObjectCounter = 1;

            //tu można wyłączyć podpisywanie atrybutów epp, wystarczy wyłączyć reference dla "#Dokument"

            reference.Uri = "#Dokument";
            reference.Type = "http://www.w3.org/2000/09/xmldsig#Object";

            DataObject dataObject = new DataObject();

            XmlDocument doc = new XmlDocument();

            //flag potrzebne do podpisania atrybutów epp
            doc.PreserveWhitespace = true;
            // XML content is parsed and its nodes become the content of a ds:Object with Id
            // "Dokument"; other content (the base64 text of a bulk zip) becomes the text of that
            // object. Either way the signature envelops the document and the "#Dokument"
            // reference digests that object.
            if (xml_to_sign.TrimStart().StartsWith("<"))
            {
                doc.LoadXml(xml_to_sign);
                dataObject.Data = doc.ChildNodes;
            }
            else
                dataObject.Data = doc.CreateElement("Dokument").AppendChild(doc.CreateTextNode(xml_to_sign)).ParentNode.ChildNodes;
            dataObject.Id = "Dokument";

            xadesSignedXml.AddObject(dataObject);
            xadesSignedXml.AddReference(reference);
            documentDataObjectCounter++;

            //Obsługa certyfikatu i łańcucha certyfikatu
            if (Certificate == null)
            {
                // The chosen certificate is kept on the instance, so the user is asked only on the
                // first call or after a failure.
                Certificate = LetUserChooseCertificate();
            }

            if (Certificate != null)
            {

                Chain = new X509Chain();
                Chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                //30 sekund na zbudowanie łańcucha certyfikatu
                Chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 30);
                Chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

                // zbuduj łańcuch certyfikatu 
                if (Chain.Build(Certificate))
                {
                    AddCertificateInfoToSignature();
                }
                else
                {
                    // Clearing the certificate makes the next Sign call ask the user again;
                    // SigningKey stays unset, so ComputeSignature fails below and Sign returns
                    // null.
                    Certificate = null;
                    Chain = null;
                    MessageBox.Show("Certificate chain status isn't verified");
                }
            }


            XadesObject xadesObject;
            if (Certificate != null)
            {

                #region signed signature properties
                try
                {
                    // Set before the line below, because the qualifying properties target this Id,
                    // here "#Signature-0".
                    xadesSignedXml.Signature.Id = "Signature-0";

                    xadesObject = new XadesObject();
                    xadesObject.Id = "";
                    xadesObject.QualifyingProperties.Target = "#" + xadesSignedXml.Signature.Id;
                    AddSignedSignatureProperties(
                        xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties,
                        xadesObject.QualifyingProperties.SignedProperties.SignedDataObjectProperties,
                        xadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties);

                    // Dodanie obiektu Xades XML do obiektu XadesSignedXml
                    xadesSignedXml.AddXadesObject(xadesObject);
                }
                catch (Exception exc)
                {
                    MessageBox.Show("Error occurred: " + exc.ToString());
                    return null;
                }
                #endregion
            }

            try
            {
                xadesSignedXml.ComputeSignature();

                xadesSignedXml.SignatureValueId = "";
            }
            catch (Exception)
            {
                MessageBox.Show("Błąd podczas obliczania podpisu.\n Czy wybrałeś właściwy podpis?", "Podpisywanie danych");
                return null;
            }


            // Returns the Signature element with the document inside it, or null after any error
            // shown above.
            return xadesSignedXml.GetXml().OuterXml;
        }

        /// <summary>
        /// Wyświetla okno z certyfikatami i pyta o wybór
        /// </summary>
        /// <returns></returns>
        private X509Certificate2 LetUserChooseCertificate()
        {
            X509Certificate2 X509Certificate = null;
            try
            {
                //Load the certificate store
                X509Store x509Store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                // OpenExistingOnly throws when the store is missing, which ends in the catch
                // below.
                x509Store.Open(OpenFlags.OpenExistingOnly);
                //Select the certificates
                X509Certificate2Collection x509CertificateCollection = x509Store.Certificates;

                //Only get the valid certificates
                X509Certificate2Collection x509CertificateCollectionValid =
                    x509CertificateCollection.Find(X509FindType.FindByTimeValid, DateTime.Now, false);

                //Let the user select
                X509Certificate2Collection sel = X509Certificate2UI.SelectFromCollection(x509CertificateCollectionValid,
                                                                                         "XAdES sample",
                                                                                         "Choose a certificate",
                                                                                         X509SelectionFlag.
                                                                                             SingleSelection);
                //If a certificate was selected return it. Also make sure that it has a private key.
                if (sel != null && sel.Count == 1)
                {
                    X509Certificate = sel[0];
                    if (!X509Certificate.HasPrivateKey)
                    {

                        MessageBox.Show("This certificate does not have a private key associated with it");
                        X509Certificate = null;
                    }
                }

                x509Store.Close();
            }
            catch (Exception)
            {
                MessageBox.Show("Unable to get the private key");
                X509Certificate = null;
            }
            return X509Certificate;
        }

        /// <summary>
        /// Dodaje informację o certyfikacie do podpisu
        /// </summary>
        private void AddCertificateInfoToSignature()
        {


            // Any RSA key works here, a CNG one included; a key of another type gives null, so
            // ComputeSignature fails in Sign and Sign returns null.
            RSA rsaKey = Certificate.GetRSAPrivateKey();
            xadesSignedXml.SigningKey = rsaKey;

            // Dodanie informacje do KeyInfo
            KeyInfo keyInfo = new KeyInfo();
            // Only the signer certificate is embedded; the chain built in Sign is not added to
            // KeyInfo.
            keyInfo.AddClause(new KeyInfoX509Data(Certificate));
            xadesSignedXml.KeyInfo = keyInfo;
        }

        private void AddSignedSignatureProperties(SignedSignatureProperties signedSignatureProperties, SignedDataObjectProperties signedDataObjectProperties, UnsignedSignatureProperties unsignedSignatureProperties)
        {
            XmlDocument doc = new XmlDocument();
            //dodanie certyfikatu 
            Cert cert = new Cert();
            cert.IssuerSerial.X509IssuerName = Certificate.IssuerName.Name;
            cert.IssuerSerial.X509SerialNumber = Certificate.SerialNumber;
            // Must match GetCertHash, which returns the 20-byte SHA-1 hash of the certificate.
            cert.CertDigest.DigestMethod.Algorithm = "http://www.w3.org/2000/09/xmldsig#sha1";
            cert.CertDigest.DigestValue = Certificate.GetCertHash();
            signedSignatureProperties.SigningCertificate.CertCollection.Add(cert);

            // Local time of the signing machine.
            signedSignatureProperties.SigningTime = DateTime.Now;
            // No explicit policy identifier is written; the policy is implied.
            signedSignatureProperties.SignaturePolicyIdentifier.SignaturePolicyImplied = true;
        }
    }
}

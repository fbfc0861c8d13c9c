using System;
using System.Collections;
using System.IO.Compression;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Microsoft.CSharp;
using Microsoft.Xades;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;


namespace Paka
{
    public class JPKLib
    {
        string url_testowy = Services.Ustawienie("jpk_url_testowy", "https://test-e-dokumenty.mf.gov.pl/api/Storage");
        string url_roboczy = Services.Ustawienie("jpk_url_roboczy", "https://e-dokumenty.mf.gov.pl/api/Storage");

        string klucz_testowy_pem = "-----BEGIN CERTIFICATE-----MIIGQjCCBSqgAwIBAgIQNW5duJ7xtvmwd5qObmTdljANBgkqhkiG9w0BAQUFADB3MQswCQYDVQQGEwJQTDEiMCAGA1UEChMZVW5pemV0byBUZWNobm9sb2dpZXMgUy5BLjEnMCUGA1UECxMeQ2VydHVtIENlcnRpZmljYXRpb24gQXV0aG9yaXR5MRswGQYDVQQDExJDZXJ0dW0gTGV2ZWwgSVYgQ0EwHhcNMTYwNjE1MDU0MTU4WhcNMTkwNjE1MDU0MTU4WjCBvjELMAkGA1UEBhMCUEwxHjAcBgNVBAoMFU1pbmlzdGVyc3R3byBGaW5hbnNvdzEjMCEGA1UECwwaRGVwYXJ0YW1lbnQgSW5mb3JtYXR5emFjamkxETAPBgNVBAcMCFdhcnN6YXdhMRQwEgYDVQQIDAttYXpvd2llY2tpZTEjMCEGA1UEAwwadGVzdC1lLWRva3VtZW50eS5tZi5nb3YucGwxHDAaBgkqhkiG9w0BCQEWDWpwa0BtZi5nb3YucGwwggEiMA0GCSqGSIb3DQEBAQUAA4IBDwAwggEKAoIBAQC6K/2lXWopQyScTXwXduIfWyk+8ZqrGLhUll1F0J7l6gfyYx3rLzqAeFIn9tJSS8v1PKj6EQ61lEDZcLcbxsAzK3nYWHhn31Er4/9jrr02jy9TW+DH9jSNhbeuEO7sEzv3S3wc+/vUSKAW1p5KDcykLD5gfj/79yF68NaG/p+a7rDS0au0Xuj/HMxpRzYa4p+YPHoPJRLCVIhcElxB6w29YRJBqjp+bhe3yhWzMzLEozP8HJKEdYRX8OmvvMgKFxDVlxMSogZlZCw2H7b3Q89dE+Up8EGqXSHSY3N0w3S1WMcWeRI5jcjqcbBBArGPq1DOydn0wh5VqcDtotDGeM/LAgMBAAGjggKAMIICfDAMBgNVHRMBAf8EAjAAMB8GA1UdIwQYMBaAFM1KRsoDZZDmMRAagsalHF7RUM8fMB0GA1UdDgQWBBTnE41tuST6qUvjgrXYaE/sbbPGwjAOBgNVHQ8BAf8EBAMCBPAwYQYIKwYBBQUHAQEEVTBTMCEGCCsGAQUFBzABhhVodHRwOi8vb2NzcC5jZXJ0dW0ucGwwLgYIKwYBBQUHMAKGImh0dHA6Ly9yZXBvc2l0b3J5LmNlcnR1bS5wbC9sNC5jZXIwggE9BgNVHSAEggE0MIIBMDCCASwGCiqEaAGG9ncCAgQwggEcMCUGCCsGAQUFBwIBFhlodHRwczovL3d3dy5jZXJ0dW0ucGwvQ1BTMIHyBggrBgEFBQcCAjCB5TAgFhlVbml6ZXRvIFRlY2hub2xvZ2llcyBTLkEuMAMCAQEagcBVc2FnZSBvZiB0aGlzIGNlcnRpZmljYXRlIGlzIHN0cmljdGx5IHN1YmplY3RlZCB0byB0aGUgQ0VSVFVNIENlcnRpZmljYXRpb24gUHJhY3RpY2UgU3RhdGVtZW50IChDUFMpIGluY29ycG9yYXRlZCBieSByZWZlcmVuY2UgaGVyZWluIGFuZCBpbiB0aGUgcmVwb3NpdG9yeSBhdCBodHRwczovL3d3dy5jZXJ0dW0ucGwvcmVwb3NpdG9yeS4wHQYDVR0lBBYwFAYIKwYBBQUHAwIGCCsGAQUFBwMEMBEGCWCGSAGG+EIBAQQEAwIFoDAsBgNVHR8EJTAjMCGgH6AdhhtodHRwOi8vY3JsLmNlcnR1bS5wbC9sNC5jcmwwGAYDVR0RBBEwD4ENanBrQG1mLmdvdi5wbDANBgkqhkiG9w0BAQUFAAOCAQEAxno58NJnSvAD3eBWI8D2dVPQT8Heqg+dvH1okrrBPLg6OV0E+V/KYzWqFoOAFUsmVBw/B2P17brKecwyYCrHOK0aQsvsIeaABBkxaMhBjkFVz0R4FJtA1/l3lbVRpSAKRHyqw3P7TOzJuAG+kzNxvs0GYOAMhKvUO/ZvghJsYXM4wQ8FLTNOyrRwdy0OuV8f5ahHU9zWH7cEiaMsnn9bIE4clkY/kTm8b2nOsoadH83YV0MrmPKRCleLE1QW7Ytj9b+exAXLoB5D2NJqiLJD+LX8Y7CGMWGGLOPwonN9stRew5pRVPhY4j8RCLn0Cpuay3rBoOWs9mzRTV3IiZZFbw==-----END CERTIFICATE-----";


        string klucz_roboczy_pem = "-----BEGIN CERTIFICATE-----MIIGPjCCBSagAwIBAgIQOvWEOuEdttlO3w6lArXNGjANBgkqhkiG9w0BAQUFADB3MQswCQYDVQQGEwJQTDEiMCAGA1UEChMZVW5pemV0byBUZWNobm9sb2dpZXMgUy5BLjEnMCUGA1UECxMeQ2VydHVtIENlcnRpZmljYXRpb24gQXV0aG9yaXR5MRswGQYDVQQDExJDZXJ0dW0gTGV2ZWwgSVYgQ0EwHhcNMTYwNzI5MDgwNzAzWhcNMTkwNzI5MDgwNzAzWjCBujELMAkGA1UEBhMCUEwxHzAdBgNVBAoMFk1pbmlzdGVyc3R3byBGaW5hbnPDs3cxIzAhBgNVBAsMGkRlcGFydGFtZW50IEluZm9ybWF0eXphY2ppMREwDwYDVQQHDAhXYXJzemF3YTEUMBIGA1UECAwLbWF6b3dpZWNraWUxHjAcBgNVBAMMFWUtZG9rdW1lbnR5Lm1mLmdvdi5wbDEcMBoGCSqGSIb3DQEJARYNanBrQG1mLmdvdi5wbDCCASIwDQYJKoZIhvcNAQEBBQADggEPADCCAQoCggEBALnrCpMwhxsG3ybWSIr2fVW9dk+EX4kaPxoorrn7fl5oqJrNCd73G+gQbdLM15TDYojyBLNeicS6aegsPtnBuevJEBUkQUzqwahtLzHXCdySCxUrHzgmVbA4qsBxOWg403bsrCiCHfUlDynqyqpdO04HnRro+IJ0VIGPl8/SBsDSQKiPMrDIPrIbt+gTtTYRjohT6NB/i6zeMz8+F7mqz/OYQQa/GWlWo8oQDKfKnMeurZUiKxLLTpZe6KH3R5Zqz1lu7zhgUUZ6CwelZ+JLW0Pf2Vj6rgZxP5dPAQWyNMLtBAIBz2OhlvsbSLkhu3kKc6mut307JGey+aggCephl/sCAwEAAaOCAoAwggJ8MAwGA1UdEwEB/wQCMAAwHwYDVR0jBBgwFoAUzUpGygNlkOYxEBqCxqUcXtFQzx8wHQYDVR0OBBYEFAUgU4Gx2FG4iOK7hIgR/p6w1YgHMA4GA1UdDwEB/wQEAwIE8DBhBggrBgEFBQcBAQRVMFMwIQYIKwYBBQUHMAGGFWh0dHA6Ly9vY3NwLmNlcnR1bS5wbDAuBggrBgEFBQcwAoYiaHR0cDovL3JlcG9zaXRvcnkuY2VydHVtLnBsL2w0LmNlcjCCAT0GA1UdIASCATQwggEwMIIBLAYKKoRoAYb2dwICBDCCARwwJQYIKwYBBQUHAgEWGWh0dHBzOi8vd3d3LmNlcnR1bS5wbC9DUFMwgfIGCCsGAQUFBwICMIHlMCAWGVVuaXpldG8gVGVjaG5vbG9naWVzIFMuQS4wAwIBARqBwFVzYWdlIG9mIHRoaXMgY2VydGlmaWNhdGUgaXMgc3RyaWN0bHkgc3ViamVjdGVkIHRvIHRoZSBDRVJUVU0gQ2VydGlmaWNhdGlvbiBQcmFjdGljZSBTdGF0ZW1lbnQgKENQUykgaW5jb3Jwb3JhdGVkIGJ5IHJlZmVyZW5jZSBoZXJlaW4gYW5kIGluIHRoZSByZXBvc2l0b3J5IGF0IGh0dHBzOi8vd3d3LmNlcnR1bS5wbC9yZXBvc2l0b3J5LjAdBgNVHSUEFjAUBggrBgEFBQcDAgYIKwYBBQUHAwQwEQYJYIZIAYb4QgEBBAQDAgWgMCwGA1UdHwQlMCMwIaAfoB2GG2h0dHA6Ly9jcmwuY2VydHVtLnBsL2w0LmNybDAYBgNVHREEETAPgQ1qcGtAbWYuZ292LnBsMA0GCSqGSIb3DQEBBQUAA4IBAQDYFpwrlUo9p0owToVhFJULXb+Pm1jWmtSxl4RhiVltEEiqXhkQAU0l3arMYdDWVTyQVoU1bPxIpR8pGBK05ibAJBqMcwrY9H0by4BhrAUWgstmHCYqwhMwwwp2T4Xwqo0ADbW9zYdK0Q0OCBKFECmZ2rKS+sxHyq5NflFsmNyQE0YhQQ9HXoM0ynkPUy8eShRavJZx8ytIYPMKyT0MThE+XxjbS87Ux8gOOLoGl2sw/X4+qzJLB9ofcJLyCV0sSEk3W7M/OGR6+mvsDvu0jPqfhu1T7neTqX0B4cELWICCnUvx+98P7yBsV9FEUo+DRPv/vzoeA9EWDBnoLaE4Q4re-----END CERTIFICATE-----";


        internal static XAdesLibrary xlib;
        JPKSupport support;
        byte[] IV;
        byte[] key;
        long jpk_length;
        string encrypted_key;

        internal JPKLib(JPKSupport support)
        {
            this.support = support;
        }

        string Url
        {
            get
            {
                if (support.Tryb_roboczy)
                    return url_roboczy;
                else
                    return url_testowy;
            }
        }

        string KluczPem
        {
            get
            {
                if (support.Tryb_roboczy)
                    return klucz_roboczy_pem;
                else
                    return klucz_testowy_pem;
            }
        }

        /// <summary>
        /// Runs the whole submission in a fixed order: each step reads state left by the one before
        /// it. A step that fails, or any exception, stops the chain and returns false (the
        /// exception's message is discarded). Returns true once every step has succeeded.
        /// </summary>
        public bool ProcessJPK()
        {
            try
            {
                //zapisywanie JPK_content_txt (opcjonalnie)

                ZapiszOpcjonalnie("support.JPK_content_txt", support.JPK_content_txt);

                //generowanie jednorazowego klucza AES
                if (!GenerateOneTime256BitKey())
                    return false;
                //tworzenie zaszyfrowanego pliku JPK (długość i MD5 trafiają do pliku Init)
                if (!CreateEncryptedJPK())
                    return false;
                //tworzenie pliku Init
                if (!CreateInitUpload())
                    return false;

                //zapisywanie InitUploadXML (opcjonalnie)
                ZapiszOpcjonalnie("support.InitUploadXML", support.InitUploadXML.InnerXml);

                //podpisywanie pliku Init (pliki xml)
                if (!Sign(false))
                    return false;

                //zapisywanie InitUploadTxtSigned (opcjonalnie)
                ZapiszOpcjonalnie("support.InitUploadTxtSigned", support.InitUploadTxtSigned);



                //pytanie do API Ministerstwa Finansów
                if (!InitUploadSigned())
                    return false;

                //zapisywanie InitUploadXMLResponse (opcjonalnie)
                ZapiszOpcjonalnie("support.InitUploadXMLResponse.InnerXml", support.InitUploadXMLResponse.InnerXml);

                // Uploads the encrypted bytes to the Url, Method and HeaderList given in the
                // InitUploadSigned reply.
                if (!PutBlob())
                    return false;

                // Reports the uploaded blob name under the ReferenceNumber; sent only after the
                // PUT, because it refers to the blob that PUT created.
                if (!FinishUpload())
                    return false;

                // Queries processing state once, right after FinishUpload; nothing here waits or
                // retries.
                if (!Status())
                    return false;
            }
            catch (Exception e)
            {
                string er = e.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Zapisuje dokument pośredni w bieżącym katalogu (opcjonalnie): błąd zapisu nie przerywa
        /// wysyłki.
        /// </summary>
        private static void ZapiszOpcjonalnie(string plik, string tresc)
        {
            try
            {
                System.IO.File.WriteAllText(plik, tresc);
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Generuje ciąg 256bitów za pomocą generatora liczb pseudolosowych odnośnie funkcjonalności interfejsu e-dokumenty Ministerstwa Finansów: 
        /// wymagane cechy algorytmu AES: 
        /// rozmiar klucza 256 bitów, 
        /// rozmiar bloku 128 bitów, 
        /// za pomocą algorytmu szyfrowania: CBC 
        /// i dopełnienia: PKCS#7.
        /// </summary>
        /// <returns></returns>
        public bool GenerateOneTime256BitKey()
        {
            // On any failure the IV, key and encrypted_key fields keep their earlier values, and
            // the method returns false after showing a message.
            try
            {
                //AES
                RijndaelManaged rijndaelCipher = new RijndaelManaged();

                //parametry rijndaela zdefiniowane przez w API interfejsu e-dokumenty Ministerstwa Finansów
                rijndaelCipher.KeySize = 256;
                // 128-bit block means a 16-byte IV, matching bytes="16" and block="16" written
                // into the init file.
                rijndaelCipher.BlockSize = 128;
                rijndaelCipher.Mode = CipherMode.CBC;
                rijndaelCipher.Padding = PaddingMode.PKCS7;

                //generowanie IV
                rijndaelCipher.GenerateIV();
                // A fresh IV on every call; it travels in clear (Base64) in the init file, 16
                // bytes giving 24 characters.
                this.IV = rijndaelCipher.IV;

                //generowanie klucza 
                rijndaelCipher.GenerateKey();
                // 32-byte key; only its RSA-encrypted form leaves this class.
                this.key = rijndaelCipher.Key;

                //szyfrowanie klucza za pomocą klucza publicznego z certyfikatu Ministerstwa Finansów (PEM)
                encrypted_key = EncryptOneTimeKey();
            }
            catch (Exception ef)
            {
                MessageBox.Show("Błąd tworzenia klucza szyfrującego: \r\n" + ef.Message,
                   "Klucz szyfrujący", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }





        /// <summary>
        /// Metoda tworzy zaszyfrowany plik JPK. Przekazuję do niej strumień bajtów do zaszyfrowania - 
        /// zawartość pliku JPK którego generowanie bieżący zapisujemy i funkcja zwraca zaszyfrowany strumień bajtów gotowy do zapisanai
        /// oraz jego długość - parametry plikim inicjującego
        /// </summary>
        /// <returns></returns>
        public bool CreateEncryptedJPK()
        {
            try
            {
                //tworzenie zipa
                byte[] JpkZip = CompressJPKToByteArray();

                //szyfrowanie zipa za pomocą jednorazowego klucza (szyfrowanie: AES, blok: 128, rozmiar klucza: 256, padding: PKCS#7- zgoodnie z https://github.com/ministerstwofinansow/v2-KlientAPI

                byte[] JpkZipEncrypted = EncryptZipedJPKByteArray(JpkZip);

                //zapisz zaszyfrowaną zawartość w obiekcie podpory
                if (!support.CreateEncryptedJPK(JpkZipEncrypted))
                {
                    MessageBox.Show("Błąd zapisu zaszyfrowanego pliku JPK.",
                        "Zaszyfrowany plik JPK");
                    return false;
                }

            }
            catch (Exception e)
            {
                MessageBox.Show("Błąd tworzenia zaszyfrowanego " +
                    "pliku JPK: \r\n" + e.Message, "Zaszyfrowany plik JPK",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Metoda tworzy plik XML do wysłania metodzie InitUpload w celu zainicjowania procesu wysyłki dokumentu JPK.
        /// Struktura tworzonego dokumentu:
        /// <xmp>
        /// <?xml version="1.0" encoding="UTF-8" standalone="yes"?>
        ///    <InitUpload xmlns="http://e-dokumenty.mf.gov.pl">
        ///        <DocumentType>JPK</DocumentType>
        ///        <Version>01.02.01.20160617</Version>
        ///        <EncryptionKey algorithm="RSA" 
        ///                       mode="ECB"
        ///                       padding="PKCS#1"
        ///                       encoding="Base64">
        ///            zaszyfrowany_klucz_szyfrujący_kodowany_w_base64
        ///        </EncryptionKey>
        ///    <DocumentList>
        ///        <Document>
        ///            <FormCode
        ///                systemCode="FA (1)"
        ///                schemaVersion="1-0E">
        ///                JPK_FA
        ///            </FormCode>
        ///            <FileName>
        ///                2015-03-01_2015-03-31_16_1_0.jpg
        ///            </FileName>
        ///            <ContentLength>
        ///                nieistotna_długość (np. 278)
        ///            </ContentLength>
        ///            <HashValue algorithm="SHA-256" encoding="Base64">
        ///              cV5sBtT7oAG54AnAVTQ0gQBK8gAaFvZd0AIE7IzUkLA=
        ///            </HashValue>
        ///            <FileSignatureList filesNumber="1">
        ///               <Packaging>
        ///                   <SplitZip type="split" mode="zip"/>
        ///               </Packaging>
        ///               <Encryption>
        ///                   <AES size="256" block="16" mode="CBC" padding="PKCS#7">
        ///                       <IV bytes="16" encoding="Base64">atzbBbAUxFdixLCL0paYNw==</IV>
        ///                   </AES>
        ///               </Encryption>
        ///               <FileSignature>
        ///                   <OrdinalNumber>1</OrdinalNumber>
        ///                   <FileName>jpk_fa.zip.aes</FileName>
        ///                   <ContentLength>nieistotna_długość (np. 234)</ContentLength>
        ///                   <HashValue algorithm="MD5" encoding="Base64">
        ///                       oeuqngndDfR9FbYv6nvfEw==
        ///                   </HashValue>
        ///               </FileSignature>
        ///            </FileSignatureList>
        ///        </Document>
        ///    </DocumentList>
        ///    </InitUpload>
        /// </xmp>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool CreateInitUpload()
        {

            // Builds the InitUpload document in memory and hands it to support. Returns false and
            // shows a message if building or storing fails.
            try
            {
                // tworzenie XmlDocument
                XmlDocument xmlinitupload = new XmlDocument();

                // tworzenie obiektu XmlDeclaration i dodawanie go do dokumentu
                XmlDeclaration xmldecl = xmlinitupload.CreateXmlDeclaration("1.0", "UTF-8", "yes");
                // The declaration is the first child; Sign relies on this to strip it before
                // signing.
                xmlinitupload.AppendChild(xmldecl);

                //root elementy
                XmlNode root_Init_Upload = xmlinitupload.CreateElement("InitUpload");
                {

                    //atrybut root Init_Upload
                    XmlAttribute xarIU = xmlinitupload.CreateAttribute("xmlns");
                    // Namespace declared as a plain attribute on the root; child elements are
                    // created with no namespace argument.
                    xarIU.Value = "http://e-dokumenty.mf.gov.pl";
                    root_Init_Upload.Attributes.Append(xarIU);

                    xmlinitupload.AppendChild(root_Init_Upload);

                    //pierwszy element root'a Init_Upload
                    XmlNode nIU_doc_type = xmlinitupload.CreateElement("DocumentType");
                    nIU_doc_type.AppendChild(xmlinitupload.CreateTextNode("JPK")); //wartość 
                    root_Init_Upload.AppendChild(nIU_doc_type);

                    //drugi element root'a Init_Upload
                    XmlNode nIU_version = xmlinitupload.CreateElement("Version");
                    nIU_version.AppendChild(xmlinitupload.CreateTextNode("01.02.01.20160617")); //wartość 
                    root_Init_Upload.AppendChild(nIU_version);

                    //trzeci element root'a Init_Upload
                    XmlNode nIU_encryption_key = xmlinitupload.CreateElement("EncryptionKey");
                    nIU_encryption_key.AppendChild(xmlinitupload.CreateTextNode(encrypted_key)); //wartość

                    XmlAttribute xarIUEK1 = xmlinitupload.CreateAttribute("algorithm");
                    xarIUEK1.Value = "RSA";
                    nIU_encryption_key.Attributes.Append(xarIUEK1);

                    XmlAttribute xarIUEK2 = xmlinitupload.CreateAttribute("mode");
                    xarIUEK2.Value = "ECB";
                    nIU_encryption_key.Attributes.Append(xarIUEK2);

                    XmlAttribute xarIUEK3 = xmlinitupload.CreateAttribute("padding");
                    xarIUEK3.Value = "PKCS#1";
                    nIU_encryption_key.Attributes.Append(xarIUEK3);

                    XmlAttribute xarIUEK4 = xmlinitupload.CreateAttribute("encoding");
                    xarIUEK4.Value = "Base64";
                    nIU_encryption_key.Attributes.Append(xarIUEK4);

                    root_Init_Upload.AppendChild(nIU_encryption_key);

                    //czwarty element root'a Init_Upload
                    XmlNode nIU_document_list = xmlinitupload.CreateElement("DocumentList");

                    {
                        //element pierwszy DocumentList
                        XmlNode nIU_document = xmlinitupload.CreateElement("Document");
                        {
                            //element pierwszy nIU_document
                            XmlNode nDIU_formcode = xmlinitupload.CreateElement("FormCode");

                            // Form code and the two attributes below are copied from the JPK
                            // itself, matched by local name so any namespace prefix works. A
                            // missing node or the text "(null)" gives an empty value.
                            nDIU_formcode.AppendChild(xmlinitupload.CreateTextNode(GetNodeValue(support.JPK_content_xml, "//*[local-name() = 'KodFormularza']"))); //wartość

                            //<FormCode systemCode="FA (1)" schemaVersion="1-0E">JPK_FA</FormCode>

                            XmlAttribute xarSC = xmlinitupload.CreateAttribute("systemCode");
                            xarSC.Value = GetNodeValue(support.JPK_content_xml, "//@*[local-name() = 'kodSystemowy']");
                            nDIU_formcode.Attributes.Append(xarSC);


                            XmlAttribute xarSV = xmlinitupload.CreateAttribute("schemaVersion");
                            xarSV.Value = GetNodeValue(support.JPK_content_xml, "//@*[local-name() = 'wersjaSchemy']");
                            nDIU_formcode.Attributes.Append(xarSV);

                            nIU_document.AppendChild(nDIU_formcode);


                            //drugi element nIU_document
                            XmlNode nDIU_fileName = xmlinitupload.CreateElement("FileName");
                            nDIU_fileName.AppendChild(xmlinitupload.CreateTextNode(support.JPK_name)); //nazwa pliku JPK
                            nIU_document.AppendChild(nDIU_fileName);

                            //trzeci element nIU_document
                            XmlNode nDIU_content_length = xmlinitupload.CreateElement("ContentLength");
                            // Length of the uncompressed JPK XML as written by Save in
                            // CompressJPKToByteArray. It stays 0 until that method has run.
                            nDIU_content_length.AppendChild(xmlinitupload.CreateTextNode(this.jpk_length.ToString())); //wartość
                            nIU_document.AppendChild(nDIU_content_length);

                            //czwarty element nIU_document
                            XmlNode nDIU_hash_value = xmlinitupload.CreateElement("HashValue");
                            // Hash of the same Save output that gets zipped, so length and hash
                            // describe identical bytes.
                            nDIU_hash_value.AppendChild(xmlinitupload.CreateTextNode(GetSHA256())); //wartość 

                            XmlAttribute xarIUHV1 = xmlinitupload.CreateAttribute("algorithm");
                            xarIUHV1.Value = "SHA-256";
                            nDIU_hash_value.Attributes.Append(xarIUHV1);

                            XmlAttribute xarIUHV2 = xmlinitupload.CreateAttribute("encoding");
                            xarIUHV2.Value = "Base64";
                            nDIU_hash_value.Attributes.Append(xarIUHV2);

                            nIU_document.AppendChild(nDIU_hash_value);

                            //piąty element nIU_document
                            XmlNode nDIU_file_signature_list = xmlinitupload.CreateElement("FileSignatureList");

                            XmlAttribute xarIUFSL1 = xmlinitupload.CreateAttribute("filesNumber");
                            // Always one part: the whole encrypted ZIP is uploaded as a single
                            // blob.
                            xarIUFSL1.Value = "1";
                            nDIU_file_signature_list.Attributes.Append(xarIUFSL1);

                            nIU_document.AppendChild(nDIU_file_signature_list);

                            {

                                //pierwszy element nDIU_file_signature_list
                                XmlNode nDIU_packaging = xmlinitupload.CreateElement("Packaging");
                                {
                                    //element pierwszy nDIU_packaging
                                    XmlNode nDIU_SplitZip = xmlinitupload.CreateElement("SplitZip");

                                    XmlAttribute xarIUPSZ1 = xmlinitupload.CreateAttribute("type");
                                    xarIUPSZ1.Value = "split";
                                    nDIU_SplitZip.Attributes.Append(xarIUPSZ1);

                                    XmlAttribute xarIUPSZ2 = xmlinitupload.CreateAttribute("mode");
                                    xarIUPSZ2.Value = "zip";
                                    nDIU_SplitZip.Attributes.Append(xarIUPSZ2);

                                    nDIU_packaging.AppendChild(nDIU_SplitZip);

                                    nDIU_file_signature_list.AppendChild(nDIU_packaging);
                                }

                                //drugi element nDIU_file_signature_list
                                XmlNode nDIU_encryption = xmlinitupload.CreateElement("Encryption");
                                {
                                    //pierwszy element nDIU_encryption
                                    XmlNode nDIU_AES = xmlinitupload.CreateElement("AES");

                                    XmlAttribute xarIUESAES1 = xmlinitupload.CreateAttribute("size");
                                    xarIUESAES1.Value = "256";
                                    nDIU_AES.Attributes.Append(xarIUESAES1);

                                    XmlAttribute xarIUESAES2 = xmlinitupload.CreateAttribute("block");
                                    // Block size in bytes (16 = 128 bits), unlike size, which is
                                    // in bits.
                                    xarIUESAES2.Value = "16";
                                    nDIU_AES.Attributes.Append(xarIUESAES2);

                                    XmlAttribute xarIUESAES3 = xmlinitupload.CreateAttribute("mode");
                                    xarIUESAES3.Value = "CBC";
                                    nDIU_AES.Attributes.Append(xarIUESAES3);

                                    XmlAttribute xarIUESAES4 = xmlinitupload.CreateAttribute("padding");
                                    xarIUESAES4.Value = "PKCS#7";
                                    nDIU_AES.Attributes.Append(xarIUESAES4);

                                    nDIU_encryption.AppendChild(nDIU_AES);
                                    {
                                        //nDIU_AES element nDIU_AES
                                        XmlNode nDIU_IV = xmlinitupload.CreateElement("IV");
                                        // The same IV passed to CreateEncryptor; the receiver
                                        // needs it to decrypt.
                                        nDIU_IV.AppendChild(xmlinitupload.CreateTextNode(Convert.ToBase64String(IV)));

                                        XmlAttribute xarIUESAESIV1 = xmlinitupload.CreateAttribute("bytes");
                                        xarIUESAESIV1.Value = "16";
                                        nDIU_IV.Attributes.Append(xarIUESAESIV1);

                                        XmlAttribute xarIUESAESIV2 = xmlinitupload.CreateAttribute("encoding");
                                        xarIUESAESIV2.Value = "Base64";
                                        nDIU_IV.Attributes.Append(xarIUESAESIV2);

                                        nDIU_AES.AppendChild(nDIU_IV);
                                    }
                                    nDIU_file_signature_list.AppendChild(nDIU_encryption);
                                }

                                //trzeci element nDIU_file_signature_list
                                XmlNode nDIU_file_signature = xmlinitupload.CreateElement("FileSignature");
                                {
                                    //pierwszy element nDIU_file_signature
                                    XmlNode nDIU_OrdinalNumber = xmlinitupload.CreateElement("OrdinalNumber");
                                    nDIU_OrdinalNumber.AppendChild(xmlinitupload.CreateTextNode("1"));//wartość
                                    nDIU_file_signature.AppendChild(nDIU_OrdinalNumber);



                                    //drugi element nDIU_file_signature
                                    XmlNode nDIU_FileName = xmlinitupload.CreateElement("FileName");
                                    nDIU_FileName.AppendChild(xmlinitupload.CreateTextNode(support.JPK_name));//wartość
                                    nDIU_file_signature.AppendChild(nDIU_FileName);

                                    //trzeci element nDIU_file_signature
                                    XmlNode nDIU_ContentLength = xmlinitupload.CreateElement("ContentLength");
                                    // Encrypted length, which is always a multiple of 16. PKCS#7
                                    // adds 1 to 16 bytes, so a 234-byte ZIP becomes 240, and a
                                    // 240-byte ZIP becomes 256.
                                    nDIU_ContentLength.AppendChild(xmlinitupload.CreateTextNode(support.EncryptedJPKContentBytes.Length.ToString()));//wartość
                                    nDIU_file_signature.AppendChild(nDIU_ContentLength);

                                    //czwarty element nDIU_file_signature
                                    XmlNode nDIU_HashValue = xmlinitupload.CreateElement("HashValue");
                                    // MD5 over the encrypted bytes, unlike HashValue above, which
                                    // covers the plain XML.
                                    nDIU_HashValue.AppendChild(xmlinitupload.CreateTextNode(GetMD5()));

                                    XmlAttribute xarIUESFSHV1 = xmlinitupload.CreateAttribute("algorithm");
                                    xarIUESFSHV1.Value = "MD5";
                                    nDIU_HashValue.Attributes.Append(xarIUESFSHV1);

                                    XmlAttribute xarIUESFSHV2 = xmlinitupload.CreateAttribute("encoding");
                                    xarIUESFSHV2.Value = "Base64";
                                    nDIU_HashValue.Attributes.Append(xarIUESFSHV2);

                                    nDIU_file_signature.AppendChild(nDIU_HashValue);

                                    nDIU_file_signature_list.AppendChild(nDIU_file_signature);
                                }
                            }
                        }

                        nIU_document_list.AppendChild(nIU_document);
                    }

                    
                    root_Init_Upload.AppendChild(nIU_document_list);
                    
                }                           

                // Storing in support makes this document the one later signed and read by
                // ProcessJPK.
                if (!support.CreateInitUpload(xmlinitupload))
                {
                    MessageBox.Show("Błąd zapisu pliku inicjującego.",
                        "Plik inicjujący");
                    return false;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Błąd tworzenia pliku inicjującego: \r\n" + e.Message, "Plik inicjujący",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Metoda podpisuje podany przez support (init) certyfikatem który odczyta, a jeśli nie będzie go w składzie (co najbardziej prawdopodobne) to automaytycznie będzie otwierać 
        /// okienko wyboru różnych certyfikatów (ministerialne, kwalifikowane zaufane itp) a także podpisu ePUAP. 
        /// Zwraca podpisany dokument podmieniając atrybut support.InitUploadTxtSigned
        /// </summary>
        /// <returns></returns>
        public bool Sign(bool ePUAP)
        {
            // Checks only for an empty document; an InitUploadXML that was never set is caught by
            // the exception handler below.
            if (support.InitUploadXML.OuterXml.Length == 0)
            {
                MessageBox.Show("Błąd pobierania pliku inicjującego.",
                    "Plik inicjujący");
                return false;
            }

            try
            {

                string InitUploadTxtSigned = null;

                if (ePUAP)
                {
                    // podpis za pomocą ePUAP

                    EpuapDlg ePUAPDlg = new EpuapDlg(support.InitUploadXML);
                    // Only an OK result yields signed text; cancelling leaves it null and returns
                    // false.
                    ePUAPDlg.ShowDialog();
                    if (ePUAPDlg.DialogResult == DialogResult.OK)
                        InitUploadTxtSigned = ePUAPDlg.podpisane_metadane;

                    if (InitUploadTxtSigned == null)
                        return false;
                }
                else
                {

                    // One XAdES instance is shared by all JPKLib objects and created on first
                    // local signing.
                    if (xlib == null)
                        xlib = new XAdesLibrary();

                    // podpis za pomocą lib do C#
                    XmlDocument initUpload = support.InitUploadXML;

                    // The declaration is stripped so only the InitUpload element is signed, then
                    // put back as text after signing.
                    if (initUpload.FirstChild.NodeType == XmlNodeType.XmlDeclaration)
                        initUpload.RemoveChild(initUpload.FirstChild);

                    InitUploadTxtSigned = xlib.Sign(initUpload.OuterXml);

                    if (InitUploadTxtSigned == null)
                        return false;

                    // Fixed UTF-8 declaration, matching the UTF-8 bytes InitUploadSigned sends.
                    InitUploadTxtSigned = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" + InitUploadTxtSigned;
                }

                // zapis wyniku
                if (!support.Sign(InitUploadTxtSigned))
                {
                    MessageBox.Show("Błąd zapisu podpisanego pliku inicjującego.",
                        "Plik inicjujący");
                    return false;
                }

            }
            catch (Exception e)
            {
                MessageBox.Show("Błąd podpisu pliku inicjującego: \r\n" + e.Message, "Plik inicjujący",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Wysłanie do Ministerstwa Finansów txt'a (w kodowaniu binarnym UTF8) zawierającego między innymi:
        /// - informacje dotyczące zaszyfrowanego klucza jednorazowego (oprócz parametrów odnośnie stosowanego AES przekazywane jest także IV)
        /// - informacje o zaszyfrowanym dokumencie JPK - parametry md5 itp, 
        /// - podpis cyfrowy (kwalifikowany certyfiakt używający algorytmu sha256 z kluczem prywatnym 2048 bitów) dokumentu go zawierającego, 
        /// - także certyfikat którym został podpisany
        /// 
        /// 
        /// Dodatkowo Optional parametr attachment („downloadWithExpiryDate” – dla Upload v2) – ustawiany na „true”, jeżeli wysyłany plik ma być
        /// przygotowany do pobrania z informacjami o zaszyfrowanym pliku wejściowym (nagłówek <ContentLength>,
        /// wartość pliku UDC (Upload Document Confirmation) zwróconego przez MF.
        /// 
        /// Metoda zwraca dokument odpowieodzi
        /// Jeśli odpowiedź nie będzie prawidłowa należy zakończyć transakcję użwając metody FinishTransaction z odpowieido spreparowanymi parametrami.
        /// 
        /// </summary>
        /// <returns></returns>
        public bool InitUploadSigned()
        {
            // The signed text is sent byte for byte as UTF-8, since any change in the bytes would
            // break the signature.
            byte[] IUS_request = Encoding.UTF8.GetBytes(support.InitUploadTxtSigned);

            //API zwraca 2 dokumenty: xml odpowiedź o parametrach serwera i txt (UCD)– odpowiedzi serwera w postaci wskazującej na otwarcie nowej „sesji” transakcji obiegu dokumentów 
            //(handle do upload ReferenceNumber już otwartej transakcji połączenia)

            // The reply is turned into XML under a Response root. After an error without a body
            // the document is empty, and support decides what that means.
            XmlDocument xmlInitUploadSignedResponse = PerformRequest(Url + "/InitUploadSigned", "POST",
                "application/soap+xml", IUS_request, null);

            if (!support.InitUploadSigned(xmlInitUploadSignedResponse))
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// W tym kroku przekazywane są Azure Blob parametry operacji, takie jak jej URL, metoda HTTP i podstawowy nagłówek(Header)
        /// </summary>
        /// <returns></returns>
        public bool PutBlob()
        {
            //nagłówki
            Hashtable nagłówki = new Hashtable();
            // Each HeaderList node holds one Key and one Value child. A repeated key makes
            // Hashtable.Add throw, which ends the upload.
            XmlNodeList l = support.InitUploadXMLResponse.SelectNodes("//HeaderList");
            foreach (XmlNode node in l)
            {
                nagłówki.Add(node.SelectSingleNode("Key").InnerText, node.SelectSingleNode("Value").InnerText);
            }

            // Absent elements give "" here, not an exception.
            string url = GetElementText(support.InitUploadXMLResponse, "Url");
            string metoda = GetElementText(support.InitUploadXMLResponse, "Method");

            // The body is the encrypted bytes whose length and MD5 were declared in the init file,
            // so they must be the same array.
            XmlDocument xmlPutBlobResponse = PerformRequest(url, metoda, "application/zip", support.EncryptedJPKContentBytes, nagłówki);

            if (!support.PutBlob(xmlPutBlobResponse))
            {
                return false;
            }

            return true;

        }


        /// <summary>
        /// Optional - Finish Upload – umieszczenie w obiegu (w skrzynce”wyższego” podmiotu) pliku JPK; operacja wymagana do zakończenia i aktywacji 
        /// dokumentów przyjętych operacją „PUT”. Parametry FinishUpload mogą, ale nie muszą być zawarte w osobnym dokumencie.
        /// </summary>
        /// <returns></returns>
        public bool FinishUpload()
        {
            // Both values come from the InitUploadSigned reply; when absent they are sent as empty
            // strings.
            string referenceNumber = GetElementText(support.InitUploadXMLResponse, "ReferenceNumber");
            string azureBlobName = GetElementText(support.InitUploadXMLResponse, "BlobName");

            //relacja z obiektami biznesowymi (obieg UPO) - obiekt główny, to, że ktoś inny przeczyta, zależy jak 
            //podmiot wyższego rzędu ustawi sobie mechanizmy odbioru i przetwarzania dokumentów JPK

            byte[] request = Encoding.UTF8.GetBytes("{ \"ReferenceNumber\": \"" + referenceNumber
                                                + "\", \"AzureBlobNameList\": [ \""
                                                + azureBlobName
                                                + "\" ]}");
            // JSON body; the reply is parsed by PerformRequest like any other.
            XmlDocument xmlFinishUploadResponse = PerformRequest(Url + "/FinishUpload", "POST", "application/json; encoding='utf-8'", request, null);

            if (!support.FinishUpload(xmlFinishUploadResponse))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Operacja do sprawdzenia statusu przetwarzania dokumentu w dowolnym momencie. Może
        /// zostać wywołana
        /// ponadto do monitoringu nawet po
        /// obsłudze obsługy dokumentu przez odbiorców.
        /// </summary>
        /// <returns></returns>
        public bool Status()
        {
            string referenceNumber = GetElementText(support.InitUploadXMLResponse, "ReferenceNumber");

            // GET with no body, so no ContentLength or request stream is set.
            XmlDocument xmlStatusResponse = PerformRequest(Url + "/Status/" + referenceNumber, "GET", "application/soap+xml; encoding='utf-8'", null, null);

            if (!support.Status(xmlStatusResponse))
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Metoda wykonuje request i zwraca dokument odpowiedzi, z tym że uwaga - request SOAP i POST nie ma atttribute content_type (dokument txt w specyficznym ddokumencie)
        /// a InitUploadSigned ma (dokument xml) i nie wszystkie requesty odpowiedzmi zwracają xmla w body
        /// </summary>
        /// <param name="url"></param>
        /// <param name="method"></param>
        /// <param name="body"></param>
        /// <returns></returns>
        private XmlDocument PerformRequest(string url, string method, string content_type, byte[] body, Hashtable headers)
        {
            // Returned unchanged (empty) when the request fails with no readable error body.
            XmlDocument doc = new XmlDocument();

            try
            {
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
                request.Method = method;

                // Set even for GET; with body null, nothing else is sent.
                request.ContentType = content_type;


                if (headers != null)
                {
                    foreach (DictionaryEntry h in headers)
                    {
                        // Added after ContentType, so the blob-service headers from the init reply
                        // go out as given.
                        request.Headers.Add(h.Key.ToString(), h.Value.ToString());
                    }
                }

                if (body != null)
                {
                    // ContentLength must be set before GetRequestStream, or the request is sent
                    // chunked.
                    request.ContentLength = body.Length;
                    Stream stream = request.GetRequestStream();
                    stream.Write(body, 0, body.Length);
                    stream.Close();
                }

                // Every successful reply is treated as JSON and wrapped under a Response root. An
                // empty body or non-JSON text throws and reaches the caller, since only
                // WebException is caught here.
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var responseStream = response.GetResponseStream())
                using (var reader = new StreamReader(responseStream))
                    doc = JsonConvert.DeserializeXmlNode(reader.ReadToEnd(), "Response");
            }
            catch (WebException e)
            {
                // ContentLength -1 (unknown) also passes this check, so a body of unknown length
                // is read too.
                if (e.Response != null)
                    if (e.Response.ContentLength != 0)
                    {
                        //powstały błąd podczas którego wysypał się serwer robiąc XMLa z błędem internal error w Body, próbujemy go odczytać:
                        {
                            using (var errorStream = e.Response.GetResponseStream())
                            using (StreamReader sr = new StreamReader(errorStream))
                            {
                                string rs = sr.ReadToEnd();

                                // Only the blob PUT passes headers; its error body is read as XML.
                                // Errors from the ministry calls are read as JSON.
                                if (headers == null)
                                {
                                    //to jest błąd requesta bez nagłówków - pakujemy to w <Response></Response>
                                    doc = JsonConvert.DeserializeXmlNode(rs, "Response");
                                }
                                else
                                {
                                    // Malformed text throws from inside the catch and reaches the
                                    // caller.
                                    doc.LoadXml(rs);
                                }
                            }
                        }
                    }
            }

            return doc;
        }

        /// <summary>
        /// Metoda szyfrująca klucz jednorazowy za pomocą algorytmiu RSA w oparciu o klucz publiczny z certyfikatu PEM
        /// </summary>
        /// <returns></returns>
        private string EncryptOneTimeKey()
        {
            //Kod_PEM-jako klucz do otwarcia certyfikatu: base64 między znacznikami to certyfikat DER

            byte[] rawData = Convert.FromBase64String(KluczPem.Replace("-----BEGIN CERTIFICATE-----", "").Replace("-----END CERTIFICATE-----", ""));
            // The choice of PEM follows Tryb_roboczy, so the key is wrapped for the same
            // environment as Url.
            X509Certificate2 cert = new X509Certificate2(rawData);
            System.Security.Cryptography.RSACryptoServiceProvider rsa = (System.Security.Cryptography.RSACryptoServiceProvider)cert.PublicKey.Key;
            // false exports only the public modulus and exponent; that is all encryption needs.
            RSAParameters rsaParams = rsa.ExportParameters(false);

            string encryVal;
            using (RSACryptoServiceProvider rsacrypt = new RSACryptoServiceProvider())
            {
                rsacrypt.ImportParameters(rsaParams);
                // PKCS#1 v1.5, matching padding="PKCS#1" written into EncryptionKey. A 32-byte key
                // fits easily in one block of a 2048-bit modulus.
                bool fOAEP = false; // Use PKCS#1 v1.5 padding

                // Encrypt DataToEncrypt and assign to EncryptedData.
                byte[] EncryptedData = rsacrypt.Encrypt(this.key, fOAEP);
                // The output length equals the modulus size in bytes, e.g. 256 bytes and 344
                // Base64 characters for a 2048-bit key.
                encryVal = Convert.ToBase64String(EncryptedData);
            }
            return encryVal;
        }

        /// <summary>
        /// Metoda przekształca plik JPK w plik ZIP i zwraca jego zawartość jako tablicę bajtów
        /// </summary>
        /// <returns></returns>
        private byte[] CompressJPKToByteArray()
        {
            // The ZIP holds one entry named support.JPK_name containing the saved JPK XML.
            using (var outStream = new MemoryStream())
            {
                using (var archive = ZipStorer.Create(outStream, ""))
                using (MemoryStream ms = new MemoryStream())
                {
                    support.JPK_content_xml.Save(ms);
                    ms.Seek(0, SeekOrigin.Begin);

                    // Side effect: sets the plain length later written to the Document
                    // ContentLength.
                    this.jpk_length = ms.Length;

                    // add zip data
                    archive.AddStream(ZipStorer.Compression.Deflate, support.JPK_name, ms, DateTime.Now, "");
                }
                // Read only after the archive's using block has ended, so anything written on
                // disposal is included.
                return outStream.ToArray();
            }
        }

        /// <summary>
        /// Metoda szyfruje przekazany do niej strumień bajtów i zwraca go zaszyfrowanego za pomocą AES
        /// </summary>
        /// <param name="inputbytes"></param>
        /// <returns></returns>
        private byte[] EncryptZipedJPKByteArray(byte[] inputbytes)
        {
            // Uses the key and IV fields, so GenerateOneTime256BitKey must have run first.
            MemoryStream instream = new MemoryStream(inputbytes);
            try
            {
                using (var rijndael = new RijndaelManaged()
                   {
                       KeySize = 256,
                       BlockSize = 128,
                       Mode = CipherMode.CBC,
                       Padding = PaddingMode.PKCS7
                   })
                using (var msOutput = new MemoryStream())
                {
                    // Settings match the AES element of the init file; decryption with other
                    // settings would fail.
                    using (var encryptor = rijndael.CreateEncryptor(key, IV))
                    using (var cryptoStream = new CryptoStream(msOutput, encryptor, CryptoStreamMode.Write))
                    using (instream) //zaszyfrowany ZIP
                        instream.CopyTo(cryptoStream); //result - zaszyfrowany JPK.ZIP.

                    // Read after the CryptoStream is disposed, so the final padded block has been
                    // flushed.
                    return msOutput.ToArray();

                }
            }
            catch (Exception)
            {
                // Any failure reaches CreateEncryptedJPK, which shows it and returns false.
                throw;
            }
        }

        /// <summary>
        /// Metoda oblicza hash MD5 zaszyfrowanego pliku JPK
        /// </summary>
        /// <returns></returns>
        private string GetMD5()
        {
            using (MD5 md5 = MD5.Create())
            {
                // Throws if the encrypted bytes have not been stored yet.
                byte[] hash = md5.ComputeHash(support.EncryptedJPKContentBytes);
                return Convert.ToBase64String(hash);
            }
        }


        /// <summary>
        /// Metoda oblicza hash JPK używając wybranego w JPK algorytmu SHA256
        /// </summary>
        /// <returns></returns>
        private string GetSHA256()
        {
            // Saves the XML again instead of reusing the ZIP input. This gives the same bytes only
            // while Save output does not change between calls.
            byte[] hash;
            using (MemoryStream inStream = new MemoryStream())
            {
                support.JPK_content_xml.Save(inStream);
                inStream.Seek(0, SeekOrigin.Begin);

                SHA256 sha256 = SHA256.Create();
                hash = sha256.ComputeHash(inStream);
            }
            return Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Przesyłanie elementu z innego dokumentu JPK - gotowca na potrzeby FinishUpload, Status
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="tag"></param>
        /// <returns></returns>
        public string GetElementText(XmlDocument doc, string tag)
        {
            // Matches by element name anywhere in the document and takes the first match in
            // document order. Returns "" when nothing matches.
            XmlNodeList l = doc.GetElementsByTagName(tag);
            if (l.Count > 0)
                return l[0].InnerText;
            return "";
        }


        /// <summary>
        /// Metoda odczytuje tekst (wartość) z węzła wynikającego z wykonania metody xpath - do przesyłania danych z pliku JPK (dane podmiotu, numer wewnętrzy itp
        /// </summary>
        /// <returns></returns>
        private string GetNodeValue(XmlDocument xmlDoc, string xpath)
        {
            // Only the first matching node is used.
            XmlNode node = xmlDoc.SelectSingleNode(xpath);
            if (node != null)
            {
                string tekst = node.InnerText;

                // The literal text "(null)" is treated as missing and becomes empty.
                if (tekst == "(null)")
                    tekst = "";

                return tekst;
            }
            return "";
        }
    }
}

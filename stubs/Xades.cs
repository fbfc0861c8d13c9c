// Stand-in for the Microsoft.Xades library (outside code, not served here): only the members that
// XAdesLibrary calls. It makes a real XAdES-BES enveloping signature on SignedXml: the
// QualifyingProperties go into a ds:Object, and SignedInfo references the SignedProperties.
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Microsoft.Xades
{
    public class XadesSignedXml : SignedXml
    {
        public const string XadesNamespaceUri = "http://uri.etsi.org/01903/v1.3.2#";
        public const string SignedPropertiesType = "http://uri.etsi.org/01903#SignedProperties";

        private XadesObject xadesObject;
        private DataObject xadesDataObject;

        public string SignatureValueId;

        /// <summary>
        /// Only a parameterless constructor over a new empty document exists here. The library also
        /// offers constructors that take the XmlDocument or XmlElement to sign.
        /// </summary>
        public XadesSignedXml() : base(new XmlDocument())
        {
        }

        public void AddXadesObject(XadesObject xadesObject)
        {
            this.xadesObject = xadesObject;
        }

        public new void ComputeSignature()
        {
            if (xadesObject != null)
            {
                // The digests of the signing certificate are known now; the properties are
                // written with a fresh Id and referenced from SignedInfo.
                string signedPropertiesId = Signature.Id + "-SignedProperties";
                XmlDocument doc = new XmlDocument();
                doc.PreserveWhitespace = true;
                doc.AppendChild(xadesObject.GetXml(doc, signedPropertiesId));
                xadesDataObject = new DataObject();
                xadesDataObject.Data = doc.ChildNodes;
                if (xadesObject.Id != null && xadesObject.Id.Length > 0)
                    xadesDataObject.Id = xadesObject.Id;
                AddObject(xadesDataObject);
                Reference reference = new Reference("#" + signedPropertiesId);
                reference.Type = SignedPropertiesType;
                AddReference(reference);
            }
            base.ComputeSignature();
        }

        /// <summary>
        /// Looks the id up in the document and then inside the signature's own ds:Object elements,
        /// where the SignedProperties stand.
        /// </summary>
        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            XmlElement found = document == null ? null : base.GetIdElement(document, idValue);
            if (found != null)
                return found;
            foreach (DataObject obj in Signature.ObjectList)
            {
                XmlElement objXml = obj.GetXml();
                if (objXml.GetAttribute("Id") == idValue)
                    return objXml;
                foreach (XmlNode node in objXml.SelectNodes("descendant::*[@Id]"))
                    if (((XmlElement)node).GetAttribute("Id") == idValue)
                        return (XmlElement)node;
            }
            return null;
        }

        public new XmlElement GetXml()
        {
            XmlElement xml = base.GetXml();
            if (SignatureValueId != null && SignatureValueId.Length > 0)
            {
                XmlNamespaceManager ns = new XmlNamespaceManager(xml.OwnerDocument.NameTable);
                ns.AddNamespace("ds", XmlDsigNamespaceUrl);
                ((XmlElement)xml.SelectSingleNode("ds:SignatureValue", ns)).SetAttribute("Id", SignatureValueId);
            }
            return xml;
        }
    }

    public class XadesObject
    {
        public string Id;
        public QualifyingProperties QualifyingProperties = new QualifyingProperties();

        internal XmlElement GetXml(XmlDocument doc, string signedPropertiesId)
        {
            return QualifyingProperties.GetXml(doc, signedPropertiesId);
        }
    }

    public class QualifyingProperties
    {
        public string Target;
        public SignedProperties SignedProperties = new SignedProperties();
        public UnsignedProperties UnsignedProperties = new UnsignedProperties();

        internal XmlElement GetXml(XmlDocument doc, string signedPropertiesId)
        {
            XmlElement qp = Xades.Element(doc, "QualifyingProperties");
            qp.SetAttribute("Target", Target);
            XmlElement sp = Xades.Append(qp, "SignedProperties");
            sp.SetAttribute("Id", signedPropertiesId);
            SignedProperties.SignedSignatureProperties.AppendXml(sp);
            return qp;
        }
    }

    public class SignedProperties
    {
        public SignedSignatureProperties SignedSignatureProperties = new SignedSignatureProperties();
        public SignedDataObjectProperties SignedDataObjectProperties = new SignedDataObjectProperties();
    }

    public class UnsignedProperties
    {
        public UnsignedSignatureProperties UnsignedSignatureProperties = new UnsignedSignatureProperties();
    }

    /// <summary>
    /// Empty here, so no data object properties are ever written. In the library this class holds
    /// them, for example DataObjectFormat entries.
    /// </summary>
    public class SignedDataObjectProperties
    {
    }

    /// <summary>
    /// Empty here, so no unsigned properties are ever written. In the library this class holds
    /// items such as counter signatures and signature time-stamps.
    /// </summary>
    public class UnsignedSignatureProperties
    {
    }

    public class SignedSignatureProperties
    {
        public DateTime SigningTime;
        public SigningCertificate SigningCertificate = new SigningCertificate();
        public SignaturePolicyIdentifier SignaturePolicyIdentifier = new SignaturePolicyIdentifier();

        internal void AppendXml(XmlElement signedProperties)
        {
            XmlElement ssp = Xades.Append(signedProperties, "SignedSignatureProperties");
            Xades.Append(ssp, "SigningTime").InnerText = XmlConvert.ToString(SigningTime, XmlDateTimeSerializationMode.Local);
            XmlElement sc = Xades.Append(ssp, "SigningCertificate");
            foreach (Cert cert in SigningCertificate.CertCollection)
            {
                XmlElement c = Xades.Append(sc, "Cert");
                XmlElement digest = Xades.Append(c, "CertDigest");
                Xades.AppendDs(digest, "DigestMethod").SetAttribute("Algorithm", cert.CertDigest.DigestMethod.Algorithm);
                Xades.AppendDs(digest, "DigestValue").InnerText = Convert.ToBase64String(cert.CertDigest.DigestValue);
                XmlElement issuerSerial = Xades.Append(c, "IssuerSerial");
                Xades.AppendDs(issuerSerial, "X509IssuerName").InnerText = cert.IssuerSerial.X509IssuerName;
                Xades.AppendDs(issuerSerial, "X509SerialNumber").InnerText = cert.IssuerSerial.DecimalSerialNumber();
            }
            XmlElement spi = Xades.Append(ssp, "SignaturePolicyIdentifier");
            // Without the implied flag, an empty SignaturePolicyIdentifier element is written,
            // because this stub has no member for an explicit policy. The library has
            // SignaturePolicyId for that purpose.
            if (SignaturePolicyIdentifier.SignaturePolicyImplied)
                Xades.Append(spi, "SignaturePolicyImplied");
        }
    }

    public class SigningCertificate
    {
        public ArrayList CertCollection = new ArrayList();
    }

    public class SignaturePolicyIdentifier
    {
        public bool SignaturePolicyImplied;
    }

    public class Cert
    {
        public IssuerSerial IssuerSerial = new IssuerSerial();
        public CertDigest CertDigest = new CertDigest();
    }

    public class IssuerSerial
    {
        public string X509IssuerName;
        /// <summary>Hexadecimal, as X509Certificate2.SerialNumber gives it.</summary>
        public string X509SerialNumber;

        internal string DecimalSerialNumber()
        {
            System.Numerics.BigInteger value = System.Numerics.BigInteger.Parse("0" + X509SerialNumber, System.Globalization.NumberStyles.HexNumber);
            return value.ToString();
        }
    }

    public class CertDigest
    {
        public DigestMethod DigestMethod = new DigestMethod();
        public byte[] DigestValue;
    }

    public class DigestMethod
    {
        public string Algorithm;
    }

    static class Xades
    {
        internal static XmlElement Element(XmlDocument doc, string name)
        {
            return doc.CreateElement("xades", name, XadesSignedXml.XadesNamespaceUri);
        }

        internal static XmlElement Append(XmlElement parent, string name)
        {
            return (XmlElement)parent.AppendChild(Element(parent.OwnerDocument, name));
        }

        internal static XmlElement AppendDs(XmlElement parent, string name)
        {
            return (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement("ds", name, SignedXml.XmlDsigNamespaceUrl));
        }
    }
}

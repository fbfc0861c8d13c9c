/*
 * Signs a small declaration with XAdesLibrary while an Okna script picks the first certificate in
 * the picker dialog. It then checks that the signed XML verifies with SignedXml and carries a
 * XAdES signing time.
 */
using System.Security.Cryptography.Xml;
using System.Xml;
using Paka;
using Xunit;

namespace Paka.Tests
{
    public class Podpis
    {
        [Fact]
        public void XAdES_podpis_weryfikuje_sie()
        {
            Certyfikat.Przygotuj();
            string podpisany = null;
            Okna okna = new Okna().Krok(Certyfikat.Wybierz());
            okna.Prowadz(() => podpisany = new XAdesLibrary().Sign("<Deklaracja xmlns=\"urn:x\"><Pozycja>1</Pozycja></Deklaracja>"));
            Assert.True(podpisany != null, string.Join("\n", okna.Komunikaty));
            XmlDocument doc = new XmlDocument();
            // Whitespace must stay exactly as it was signed, or the digest no longer matches.
            doc.PreserveWhitespace = true;
            doc.LoadXml(podpisany);
            SignedXml sx = new SignedXml(doc);
            sx.LoadXml(doc.DocumentElement);
            Assert.True(sx.CheckSignature(), podpisany);
            Assert.Contains("xades:SigningTime", podpisany);
        }
    }
}

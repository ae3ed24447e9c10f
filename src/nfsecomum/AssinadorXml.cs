/*
 * Signs one element of an XML document in place with an enveloped XML-DSig signature, using the
 * certificate's RSA private key and embedding the certificate in KeyInfo.
 */
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace nfsecomum
{
    public static class AssinadorXml
    {
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string reservado, ref XmlDocument doc)
        {
            // Only the first element with this tag name is signed; if none exists the indexer
            // yields null and GetAttribute throws NullReferenceException.
            XmlElement elemento = (XmlElement)doc.GetElementsByTagName(tag)[0];

            SignedXml assinatura = new SignedXml(doc);
            assinatura.SigningKey = certificado.GetRSAPrivateKey();
            assinatura.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

            // The reference points at the element through the value of the named attribute, so the
            // element must carry that attribute.
            Reference referencia = new Reference("#" + elemento.GetAttribute(atributoId));
            referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
            referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            referencia.AddTransform(new XmlDsigC14NTransform());
            assinatura.AddReference(referencia);

            assinatura.KeyInfo = new KeyInfo();
            assinatura.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
            assinatura.ComputeSignature();

            // The signature becomes the last child of the element's parent, a sibling after the
            // element rather than inside it.
            elemento.ParentNode.AppendChild(doc.ImportNode(assinatura.GetXml(), true));
        }
    }
}

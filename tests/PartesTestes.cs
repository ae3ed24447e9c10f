/*
 * xUnit tests for XML signing, schema validation, NFS-e number trimming and the per-CNPJ parameter
 * file. Each test builds its input inline. Tests run one at a time because one of them rewrites
 * and deletes a file in the output directory.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Funcoes;
using nfsecomum;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    public class PartesTestes
    {
        public const string NS = "http://www.abrasf.org.br/nfse.xsd";

        /// <summary>
        /// Makes a new in-memory RSA 2048 key on every call and self-signs it for a window of one
        /// day either side of now.
        /// </summary>
        public static X509Certificate2 Certificado()
        {
            return new CertificateRequest("CN=Prestador de teste", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        }

        [Fact]
        public void AssinaturaConfereEFalhaQuandoOElementoMuda()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<EnviarLoteRpsEnvio xmlns=\"" + NS + "\"><LoteRps Id=\"Lote1\"><NumeroLote>1</NumeroLote></LoteRps></EnviarLoteRpsEnvio>");

            // Signs the LoteRps element, found by its Id attribute. The checks below expect the
            // Signature to be appended as the last child of the root, with the reference "#Lote1".
            AssinadorXml.AssinaXML(Certificado(), "LoteRps", "Id", null, ref doc);

            XmlElement assinatura = (XmlElement)doc.DocumentElement.LastChild;
            Assert.Equal("Signature", assinatura.LocalName);
            SignedXml conferencia = new SignedXml(doc);
            conferencia.LoadXml(assinatura);
            Assert.Equal("#Lote1", ((Reference)conferencia.SignedInfo.References[0]).Uri);
            Assert.True(conferencia.CheckSignature());

            // Changing signed content after signing must break the digest. A fresh SignedXml
            // reloads the same Signature element against the altered document.
            doc.GetElementsByTagName("NumeroLote")[0].InnerText = "2";
            conferencia = new SignedXml(doc);
            conferencia.LoadXml(assinatura);
            Assert.False(conferencia.CheckSignature());
        }

        [Fact]
        public void SchemaAceitaOPedidoDoPluginERecusaOQueFaltaElemento()
        {
            nfsetipos.ConsultarLoteRpsEnvio envio = new nfsetipos.ConsultarLoteRpsEnvio();
            envio.Prestador = new nfsetipos.tcIdentificacaoPrestador();
            envio.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj { Item = "11222333000181", ItemElementName = nfsetipos.ItemChoiceType.Cnpj };
            envio.Protocolo = "1";
            StringWriter xml = new StringWriter();
            // Serializes the plugin's converted request rather than the generic one, so the schema
            // check below covers what the plugin actually sends.
            new XmlSerializer(typeof(nfse_issintegra.ConsultarLoteRpsEnvio)).Serialize(xml, new plugins.plugin_issintegra().ConverteConsultarLoteRpsEnvio(envio));
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml.ToString());

            ValidadorXml.ValidaXML(NS, "nfse_issintegra.xsd", doc);

            // Once the Protocolo element is removed, validation is expected to throw an error
            // whose message names it.
            doc.DocumentElement.RemoveChild(doc.GetElementsByTagName("Protocolo")[0]);
            Exception erro = Assert.Throws<XmlSchemaValidationException>(() => ValidadorXml.ValidaXML(NS, "nfse_issintegra.xsd", doc));
            Assert.Contains("Protocolo", erro.Message);
        }

        [Fact]
        public void NumeroNfseSemAnoSoNaFormaAbrasf()
        {
            // Only the 15-digit form is trimmed, as "202600000000123" to "123". A 16-digit value
            // or one containing a letter comes back unchanged.
            Assert.Equal("123", FunGenericas.retornaNumeroNfse("202600000000123"));
            Assert.Equal("123", FunGenericas.retornaNumeroNfse("123"));
            Assert.Equal("2026000000001234", FunGenericas.retornaNumeroNfse("2026000000001234"));
            Assert.Equal("2026A0000000123", FunGenericas.retornaNumeroNfse("2026A0000000123"));
        }

        [Fact]
        public void ParametroNumeroNotaPrefeituraPorCnpj()
        {
            string arquivo = Path.Combine(AppContext.BaseDirectory, "ParamNumeroNotaPrefeitura.txt");
            string original = File.ReadAllText(arquivo);
            try
            {
                // Appends a CNPJ on its own line. Deleting the file afterwards shows that a
                // missing file yields false.
                File.WriteAllText(arquivo, original + "99888777000166\n");
                Assert.True(FunGenericas.CarregaParamNumeroNotaPrefeitura("99888777000166"));
                Assert.False(FunGenericas.CarregaParamNumeroNotaPrefeitura("11222333000181"));
                File.Delete(arquivo);
                Assert.False(FunGenericas.CarregaParamNumeroNotaPrefeitura("99888777000166"));
            }
            finally
            {
                // Restores the original content even if an assertion fails, which also recreates
                // the deleted file.
                File.WriteAllText(arquivo, original);
            }
        }
    }
}
